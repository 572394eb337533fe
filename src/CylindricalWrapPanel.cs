/*
 * Builds continuous-rotary NC for a cylinder from this WPF control's inputs and a rotary-axis
 * configuration, in one of two modes: a single-helix or cross-hatch groove pattern wrapped round
 * the cylinder, or already generated 2D profile toolpaths cut while the rotary axis turns in step.
 * Configure and ApplyUserConfig load state, and once the control is loaded, edits to its text
 * boxes, combo boxes and check boxes rerun GeneratePreview. GeneratePreview validates the rotary
 * setup, builds a job and post config from the form, asks a planner for a plan and an NC generator
 * for code, and keeps the newest job, plan and NC in fields. TryGenerateNc and the preview getters
 * read those fields, and only one mode's job and plan are held at a time. Results and errors go
 * out through StatusMessageChanged, and pattern mode also draws an unrolled groove map and a
 * fixture sketch on a canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace CalneDex
{
    public partial class CylindricalWrapPanel : UserControl
    {
        /// <summary>
        /// Counts successful generations only; the number is shown in each success status so
        /// repeated previews can be told apart.
        /// </summary>
        private int _previewGenerationCount;
        /// <summary>
        /// Pattern-mode result of the last successful generation, kept so the canvas can be redrawn
        /// on resize and handed out by TryGetPatternPreview; null whenever profile mode succeeded
        /// or any generation failed.
        /// </summary>
        private CylindricalWrapPlan? _lastPlan;
        private CylindricalWrapJob? _lastJob;
        /// <summary>
        /// Profile-mode result of the last successful generation; null after pattern-mode success,
        /// SetIdle or SetError, and its absence at load time triggers the first profile preview.
        /// </summary>
        private CylindricalProfileWrapPlan? _lastProfilePlan;
        private CylindricalProfileWrapJob? _lastProfileJob;
        /// <summary>
        /// Origin of the source profile passed to Configure; profile mode throws if it is still
        /// null when a job is built.
        /// </summary>
        private CamVector2? _profileOrigin;
        private double _defaultProfileH1Value;
        /// <summary>
        /// Rotary-axis setup from Configure; GeneratePreview refuses to run while it is null, and
        /// the Resolve helpers read the child and parent axes from it.
        /// </summary>
        private RotaryIndexingConfig? _rotaryConfig;
        /// <summary>
        /// Sole source of the current mode (true for profile wrap), set from Configure or from the
        /// saved mode index in ApplyUserConfig.
        /// </summary>
        private bool _profileMode;
        private string _lastNc = string.Empty;
        private string _lastSummary = string.Empty;
        /// <summary>
        /// Parts used by profile mode, already filtered to non-null parts with at least one path;
        /// order is kept because traversal plans refer to parts by index.
        /// </summary>
        private List<CamPart> _profileParts = new List<CamPart>();
        private string _defaultProfileConditionCode = "C001";
        private double _defaultWireDiameter = 0.18;
        private JobConfig _defaultJobConfig = new JobConfig();
        /// <summary>
        /// Starts true so no preview runs while the constructor and XAML fill controls; the Loaded
        /// handler clears it, and Configure and ApplyUserConfig raise it while they write fields.
        /// </summary>
        private bool _suppressAutoPreview = true;
        /// <summary>
        /// Invariant culture, so inputs are parsed and shown with '.' as the decimal point
        /// regardless of the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo UiCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Hooks the auto-preview handlers over the tree that exists after InitializeComponent, and
        /// registers the Loaded handler, which is the first point where edits may trigger previews.
        /// </summary>
        public CylindricalWrapPanel()
        {
            InitializeComponent();
            // Sets the pitch label to match the combo box's initial selection.
            UpdatePitchValueLabel();
            EnsureSlotWidthAtMinimum();
            HookAutoPreviewHandlers();
            // Loading clears the suppression flag, and if Configure already supplied profile parts
            // in profile mode but no profile plan exists yet, the first profile preview is
            // produced here.
            Loaded += (_, _) =>
            {
                _suppressAutoPreview = false;
                if (_profileParts.Count > 0 && IsProfileWrapMode() && _lastProfilePlan is null)
                {
                    GeneratePreview();
                }
            };
            // Leaves the control with no job, plan or NC and an empty canvas until the first
            // generation.
            SetIdle();
        }

        public event Action<string, bool>? StatusMessageChanged;
        internal event Action? UserSettingsChanged;

        public string LastNc
        {
            get { return _lastNc; }
        }

        /// <summary>
        /// Copies saved settings into the form; combo indexes are clamped to their valid ranges (a
        /// saved pitch mode of 5 becomes 2) so an out-of-range value cannot leave the box without a
        /// selection.
        /// </summary>
        internal void ApplyUserConfig(UserConfig config)
        {
            // Suppression is saved and restored rather than cleared, so a call made before loading
            // or inside Configure keeps previews off afterwards.
            bool previousSuppressAutoPreview = _suppressAutoPreview;
            _suppressAutoPreview = true;
            try
            {
                _profileMode = config.CylindricalWrapModeIndex == 1;
                TxtOuterDiameter.Text = Format(config.CylindricalWrapOuterDiameter);
                TxtLength.Text = Format(config.CylindricalWrapLength);
                TxtStartLinear.Text = Format(config.CylindricalWrapStartLinear);
                TxtProfileRotaryScale.Text = Format(config.CylindricalWrapProfileRotaryScale);
                TxtProfileRotaryOffset.Text = Format(config.CylindricalWrapProfileRotaryOffsetDeg);
                TxtProfileMaxSpacingError.Text = Format(config.CylindricalWrapProfileMaxSpacingError);
                CmbProfileRotaryDirection.SelectedIndex = Math.Clamp(config.CylindricalWrapProfileRotaryDirectionIndex, 0, 1);
                CmbPatternKind.SelectedIndex = Math.Clamp(config.CylindricalWrapPatternKindIndex, 0, 1);
                CmbPitchMode.SelectedIndex = Math.Clamp(config.CylindricalWrapPitchModeIndex, 0, 2);
                TxtPitchValue.Text = Format(config.CylindricalWrapPitchValue);
                TxtHelixAngle.Text = Format(config.CylindricalWrapHelixAngleDeg);
                TxtStartAngle.Text = Format(config.CylindricalWrapStartAngleDeg);
                TxtStartOffset.Text = Format(config.CylindricalWrapStartCircumferenceOffset);
                TxtStartMargin.Text = Format(config.CylindricalWrapAxialStartMargin);
                TxtEndMargin.Text = Format(config.CylindricalWrapAxialEndMargin);
                ChkReverseAlternate.IsChecked = config.CylindricalWrapReverseCutAlternateLines;
                TxtSlotWidth.Text = Format(config.CylindricalWrapSlotWidth);
                TxtSparkGap.Text = Format(config.CylindricalWrapSparkGapPerSide);
                TxtSafeRadial.Text = Format(config.CylindricalWrapSafeRadialPosition);
                TxtCutRadial.Text = Format(config.CylindricalWrapCutRadialPosition);
                UpdatePitchValueLabel();
                // Mode was set from the config above, so panels are shown or hidden only after it.
                UpdateWrapModeUi();
                // Raises the slot width text if the loaded value is below wire diameter plus twice
                // the loaded spark gap.
                EnsureSlotWidthAtMinimum();
            }
            finally
            {
                // Runs even if a control setter throws, so suppression never stays on by accident.
                _suppressAutoPreview = previousSuppressAutoPreview;
            }
        }

        /// <summary>
        /// Writes the form back into the config; any text box that does not parse to a finite
        /// number keeps the value the config already held, so a half-typed entry never overwrites a
        /// saved setting.
        /// </summary>
        internal void CaptureUserConfig(UserConfig config)
        {
            config.CylindricalWrapModeIndex = IsProfileWrapMode() ? 1 : 0;
            config.CylindricalWrapOuterDiameter = ReadDoubleOrDefault(TxtOuterDiameter, config.CylindricalWrapOuterDiameter);
            config.CylindricalWrapLength = ReadDoubleOrDefault(TxtLength, config.CylindricalWrapLength);
            config.CylindricalWrapStartLinear = ReadDoubleOrDefault(TxtStartLinear, config.CylindricalWrapStartLinear);
            config.CylindricalWrapProfileRotaryScale = ReadDoubleOrDefault(TxtProfileRotaryScale, config.CylindricalWrapProfileRotaryScale);
            config.CylindricalWrapProfileRotaryOffsetDeg = ReadDoubleOrDefault(TxtProfileRotaryOffset, config.CylindricalWrapProfileRotaryOffsetDeg);
            config.CylindricalWrapProfileMaxSpacingError = ReadDoubleOrDefault(TxtProfileMaxSpacingError, config.CylindricalWrapProfileMaxSpacingError);
            config.CylindricalWrapProfileRotaryDirectionIndex = Math.Clamp(CmbProfileRotaryDirection.SelectedIndex, 0, 1);
            config.CylindricalWrapPatternKindIndex = Math.Max(0, CmbPatternKind.SelectedIndex);
            config.CylindricalWrapPitchModeIndex = Math.Max(0, CmbPitchMode.SelectedIndex);
            config.CylindricalWrapPitchValue = ReadDoubleOrDefault(TxtPitchValue, config.CylindricalWrapPitchValue);
            config.CylindricalWrapHelixAngleDeg = ReadDoubleOrDefault(TxtHelixAngle, config.CylindricalWrapHelixAngleDeg);
            config.CylindricalWrapStartAngleDeg = ReadDoubleOrDefault(TxtStartAngle, config.CylindricalWrapStartAngleDeg);
            config.CylindricalWrapStartCircumferenceOffset = ReadDoubleOrDefault(TxtStartOffset, config.CylindricalWrapStartCircumferenceOffset);
            config.CylindricalWrapAxialStartMargin = ReadDoubleOrDefault(TxtStartMargin, config.CylindricalWrapAxialStartMargin);
            config.CylindricalWrapAxialEndMargin = ReadDoubleOrDefault(TxtEndMargin, config.CylindricalWrapAxialEndMargin);
            config.CylindricalWrapReverseCutAlternateLines = ChkReverseAlternate.IsChecked == true;
            config.CylindricalWrapSlotWidth = ReadDoubleOrDefault(TxtSlotWidth, config.CylindricalWrapSlotWidth);
            config.CylindricalWrapSparkGapPerSide = ReadDoubleOrDefault(TxtSparkGap, config.CylindricalWrapSparkGapPerSide);
            config.CylindricalWrapSafeRadialPosition = ReadDoubleOrDefault(TxtSafeRadial, config.CylindricalWrapSafeRadialPosition);
            config.CylindricalWrapCutRadialPosition = ReadDoubleOrDefault(TxtCutRadial, config.CylindricalWrapCutRadialPosition);
        }

        /// <summary>
        /// Loads a new set of profile parts and machine defaults, switches mode, and either
        /// generates a preview at once or clears any previous result.
        /// </summary>
        public void Configure(
            IEnumerable<CamPart> profileParts,
            CamVector2? profileOrigin = null,
            string? defaultProfileConditionCode = null,
            double? defaultProfileH1Value = null,
            double? defaultWireDiameter = null,
            RotaryIndexingConfig? rotaryConfig = null,
            JobConfig? defaultJobConfig = null,
            bool preferProfileMode = false,
            bool generatePreview = false)
        {
            // Raised so that field writes below, which fire SelectionChanged and similar events,
            // do not start previews in the middle of set-up.
            _suppressAutoPreview = true;
            // Null parts and parts with no paths are dropped, so later code can index Paths
            // without checking.
            var nextProfileParts = (profileParts ?? Enumerable.Empty<CamPart>())
                .Where(part => part is not null && part.Paths.Count > 0)
                .ToList();
            // Parts count as changed unless the new list holds the same instances in the same
            // order; for example, the same two parts swapped counts as changed.
            bool partsChanged = _profileParts.Count != nextProfileParts.Count ||
                                _profileParts.Where((part, index) => !ReferenceEquals(part, nextProfileParts[index])).Any();
            bool modeChanged = _profileMode != preferProfileMode;
            _profileParts = nextProfileParts;
            _profileOrigin = profileOrigin;
            _profileMode = preferProfileMode;
            // Condition code is trimmed, stripped of trailing semicolons and upper-cased; a null
            // or blank code becomes "C001".
            _defaultProfileConditionCode = NormalizeConditionCode(defaultProfileConditionCode) ?? "C001";
            _defaultProfileH1Value = defaultProfileH1Value ?? 0;
            _defaultWireDiameter = defaultWireDiameter ?? 0.18;
            _rotaryConfig = rotaryConfig;
            // Cloned when given, so later changes made by the caller to its JobConfig do not reach
            // this control.
            _defaultJobConfig = defaultJobConfig?.Clone() ?? new JobConfig();
            // Keeps the cross-hatch entry visible in the pattern kind combo box whenever parts are
            // configured.
            ItemPatternCrossHatch.Visibility = Visibility.Visible;
            EnsureSlotWidthAtMinimum();
            UpdateWrapModeUi();
            // Profile defaults overwrite the start, scale, offset and direction fields only when
            // entering profile mode or when a different part list arrives, so re-configuring the
            // same parts keeps the user's edits.
            if (_profileMode && (partsChanged || modeChanged))
            {
                ApplyProfileDefaults();
            }
            // Cleared unconditionally here, unlike ApplyUserConfig, so later input changes may
            // preview as soon as the control is loaded.
            _suppressAutoPreview = false;
            if (generatePreview)
            {
                GeneratePreview();
            }
            else
            {
                // Without a requested preview, results from the previous configuration are
                // discarded so nothing stale can be exported.
                SetIdle();
            }
        }

        /// <summary>
        /// Always regenerates from the current form instead of reusing _lastNc, and succeeds only
        /// when generation worked and produced non-blank code.
        /// </summary>
        public bool TryGenerateNc(out string nc)
        {
            nc = string.Empty;
            if (!GeneratePreview())
            {
                return false;
            }

            nc = _lastNc;
            return !string.IsNullOrWhiteSpace(nc);
        }

        /// <summary>
        /// Hands out the last profile job and plan together with the outer diameter parsed from the
        /// current text; fails when either is missing or the diameter is not a positive number.
        /// </summary>
        internal bool TryGetProfilePreview(out CylindricalProfileWrapJob? job, out CylindricalProfileWrapPlan? plan, out double outerDiameter)
        {
            job = _lastProfileJob;
            plan = _lastProfilePlan;
            outerDiameter = 0;
            return job is not null &&
                   plan is not null &&
                   double.TryParse(TxtOuterDiameter.Text, NumberStyles.Float, UiCulture, out outerDiameter) &&
                   outerDiameter > 0;
        }

        /// <summary>
        /// Succeeds only when a pattern job and plan exist and the plan contains at least one
        /// groove.
        /// </summary>
        internal bool TryGetPatternPreview(out CylindricalWrapJob? job, out CylindricalWrapPlan? plan)
        {
            job = _lastJob;
            plan = _lastPlan;
            return job is not null &&
                   plan is not null &&
                   plan.Grooves.Count > 0;
        }

        private void HookAutoPreviewHandlers()
        {
            // This walks the visual tree as it exists when the constructor runs. Controls added
            // later are not hooked. The walk starts at the content: the control's own template,
            // which would lead to it, is applied only at the first layout.
            if (Content is DependencyObject content) HookAutoPreviewHandlers(content);
        }

        /// <summary>
        /// Recursive walk that hooks every editable text box on LostFocus, every combo box on
        /// SelectionChanged and every check box on both Checked and Unchecked; read-only text boxes
        /// are skipped so displayed values never trigger a preview.
        /// </summary>
        private void HookAutoPreviewHandlers(DependencyObject root)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox textBox && !textBox.IsReadOnly)
                {
                    textBox.LostFocus += AutoPreviewInputChanged;
                }
                else if (child is ComboBox comboBox)
                {
                    comboBox.SelectionChanged += AutoPreviewInputChanged;
                }
                else if (child is CheckBox checkBox)
                {
                    checkBox.Checked += AutoPreviewInputChanged;
                    checkBox.Unchecked += AutoPreviewInputChanged;
                }

                // Descends into every child, including hooked controls, so inputs nested anywhere
                // under the content are found.
                HookAutoPreviewHandlers(child);
            }
        }

        /// <summary>
        /// Handler for text box focus loss and check box toggles; it first raises the slot width to
        /// its minimum in case the spark gap or slot width just changed, then regenerates and
        /// reports that user settings changed.
        /// </summary>
        private void AutoPreviewInputChanged(object sender, RoutedEventArgs e)
        {
            // IsLoaded is checked as well because focus or selection events can fire before the
            // Loaded handler clears suppression.
            if (_suppressAutoPreview || !IsLoaded)
            {
                return;
            }

            EnsureSlotWidthAtMinimum();
            GeneratePreview();
            UserSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Overload chosen for ComboBox.SelectionChanged because its parameter type matches
        /// SelectionChangedEventHandler exactly; unlike the other overload it does not enforce the
        /// minimum slot width.
        /// </summary>
        private void AutoPreviewInputChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressAutoPreview || !IsLoaded)
            {
                return;
            }

            GeneratePreview();
            UserSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Listeners receive the message text and whether it is an error.
        /// </summary>
        private void NotifyStatus(string message, bool isError = false)
        {
            StatusMessageChanged?.Invoke(message, isError);
        }

        /// <summary>
        /// Stores the summary and publishes the status line and the summary as one message
        /// separated by a newline.
        /// </summary>
        private void SetGeneratedStatus(string status, string summary)
        {
            _lastSummary = summary;
            NotifyStatus($"{status}{Environment.NewLine}{summary}");
        }

        private void SetGeneratedError(string message)
        {
            NotifyStatus($"生成失败: {message}", isError: true);
        }

        /// <summary>
        /// Clears every cached result of both modes along with the canvas, so TryGetPatternPreview
        /// and TryGetProfilePreview fail until the next successful generation.
        /// </summary>
        private void SetIdle()
        {
            _lastJob = null;
            _lastPlan = null;
            _lastProfileJob = null;
            _lastProfilePlan = null;
            _lastSummary = string.Empty;
            _lastNc = string.Empty;
            CanvasWrapPreview.Children.Clear();
        }

        /// <summary>
        /// Keeps the pitch label in step with the pitch mode selection.
        /// </summary>
        private void CmbPitchMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePitchValueLabel();
        }

        private void UpdatePitchValueLabel()
        {
            // The named controls can still be null when the selection changes during
            // InitializeComponent, so the method does nothing until both exist.
            if (TxtPitchLabel is null || CmbPitchMode is null)
            {
                return;
            }

            // Index 0 is count mode; both pitch distance modes share the spacing label.
            TxtPitchLabel.Text = CmbPitchMode.SelectedIndex == 0 ? "条数" : "间距";
        }

        /// <summary>
        /// Single generation entry point for both modes; any exception from validation, input
        /// parsing or job building is caught and shown through SetError, so callers only see the
        /// returned bool.
        /// </summary>
        private bool GeneratePreview()
        {
            try
            {
                // Runs before the mode branch, so the rotary-axis rules, including a vertical wire
                // and an axis parallel to X, apply to profile mode too.
                ValidateRotaryConfigForWrap();
                if (IsProfileWrapMode())
                {
                    return GenerateProfilePreview();
                }

                var job = BuildJobFromUi();
                // The post config is built from the finished job because it copies the job's axis
                // addresses.
                var post = BuildPostFromUi(job);
                // Planning is run before NC generation; the plan itself is used only for the
                // summary and the drawing, as the NC generator receives only the job and post.
                if (!CylindricalWrapPlanner.TryBuildPlan(job, out var plan, out var planError))
                {
                    SetError(planError);
                    return false;
                }

                if (!CylindricalWrapNcGenerator.TryGenerate(job, post, out var nc, out var ncError))
                {
                    SetError(ncError);
                    return false;
                }

                _lastNc = nc;
                _lastJob = job;
                _lastPlan = plan;
                // Profile results are cleared on pattern success so only one mode's data is ever
                // available to the preview getters.
                _lastProfileJob = null;
                _lastProfilePlan = null;
                _previewGenerationCount++;
                string summary = BuildSummaryText(job, plan);
                // Drawing happens after the fields are set, so a later resize redraws the same job
                // and plan.
                DrawWrapPreview(job, plan);
                SetGeneratedStatus($"[圆柱纹线阵列] 已生成 {plan.Grooves.Count} 条纹线 #{_previewGenerationCount} {DateTime.Now:HH:mm:ss}", summary);
                return true;
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
                return false;
            }
        }

        private bool IsProfileWrapMode()
        {
            return _profileMode;
        }

        private void UpdateWrapModeUi()
        {
            bool profileMode = IsProfileWrapMode();
            if (PanelPatternWrap is not null)
                PanelPatternWrap.Visibility = profileMode ? Visibility.Collapsed : Visibility.Visible;
            if (PanelArrayProcess is not null)
                PanelArrayProcess.Visibility = profileMode ? Visibility.Collapsed : Visibility.Visible;
            if (PanelPatternCylinderLength is not null)
                PanelPatternCylinderLength.Visibility = profileMode ? Visibility.Collapsed : Visibility.Visible;
            if (PanelProfileRotaryScale is not null)
                PanelProfileRotaryScale.Visibility = profileMode ? Visibility.Visible : Visibility.Collapsed;
            if (PanelWrap2dPreview is not null)
                PanelWrap2dPreview.Visibility = profileMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Profile-mode branch of GeneratePreview; exceptions thrown while building the job or
        /// passes propagate to GeneratePreview's catch. No canvas drawing happens here, since the
        /// 2D preview panel is collapsed in this mode.
        /// </summary>
        private bool GenerateProfilePreview()
        {
            if (_profileParts.Count == 0)
            {
                SetError("轮廓同步旋转切割需要先生成轨迹，再选中对应的加工图元。");
                return false;
            }

            var job = BuildProfileJobFromUi();
            var post = BuildProfilePostFromUi(job);
            if (!CylindricalProfileWrapPlanner.TryBuildPlan(job, out var plan, out var planError))
            {
                SetError(planError);
                return false;
            }

            // Unlike pattern mode, the profile NC generator also takes the plan.
            if (!CylindricalProfileWrapNcGenerator.TryGenerate(job, plan, post, out var nc, out var ncError))
            {
                SetError(ncError);
                return false;
            }

            _lastNc = nc;
            _lastJob = null;
            _lastPlan = null;
            _lastProfileJob = job;
            _lastProfilePlan = plan;
            _previewGenerationCount++;
            string summary = BuildProfileSummaryText(job, plan);
            SetGeneratedStatus(
                $"[轮廓同步旋转] 已生成 {plan.Toolpaths.Count} 条同步旋转轨迹 / {plan.Segments.Count} 段 #{_previewGenerationCount} {DateTime.Now:HH:mm:ss}",
                summary);
            return true;
        }

        /// <summary>
        /// Reads the pattern-mode form into a job; ReadDouble and ReadInt throw with the field's
        /// label on bad text, which GeneratePreview reports as the error message.
        /// </summary>
        private CylindricalWrapJob BuildJobFromUi()
        {
            // Spark gap is read first because the minimum slot width depends on it.
            double sparkGapPerSide = ReadDouble(TxtSparkGap, "单边间隙");
            // May rewrite the slot width text box when the entered value is below the minimum.
            double slotWidth = ReadSlotWidthWithMinimum(sparkGapPerSide);

            var pattern = new CylindricalWrapPattern
            {
                Kind = ReadPatternKind(),
                PitchMode = ReadPitchMode(),
                HelixAngleDeg = ReadDouble(TxtHelixAngle, "螺旋角"),
                AxialStartMargin = ReadDouble(TxtStartMargin, "起始边距"),
                AxialEndMargin = ReadDouble(TxtEndMargin, "结束边距"),
                ReverseCutAlternateLines = ChkReverseAlternate.IsChecked == true
            };
            // Count mode needs a whole number, so an entry like 3.5 throws here; the other modes
            // read the same text box as a distance.
            if (pattern.PitchMode == CylindricalPitchMode.ByCount)
            {
                pattern.Count = ReadInt(TxtPitchValue, "条数");
            }
            else
            {
                pattern.PitchValue = ReadDouble(TxtPitchValue, "节距");
            }

            var job = new CylindricalWrapJob
            {
                OuterDiameter = ReadDouble(TxtOuterDiameter, "外径"),
                Length = ReadDouble(TxtLength, "长度"),
                LinearAxis = CylindricalLinearAxis.X,
                RadialAxis = CylindricalLinearAxis.Y,
                RadialAxisCenterG54 = ResolveRadialAxisCenterG54(),
                KinematicTopology = _rotaryConfig?.KinematicTopology ?? RotaryKinematicTopology.SingleAxisTable,
                RotaryAxisAddress = ResolveRotaryAxisAddress(),
                ParentRotaryAxisAddress = ResolveParentRotaryAxisAddress(),
                ParentRotaryDirectionFactor = ResolveParentRotaryDirectionFactor(),
                ParentRotaryZeroOffsetDeg = ResolveParentRotaryZeroOffsetDeg(),
                ParentRotaryMinDeg = ResolveParentRotaryMinDeg(),
                ParentRotaryMaxDeg = ResolveParentRotaryMaxDeg(),
                RotaryDirectionFactor = ResolveRotaryDirectionFactor(),
                RotaryZeroOffsetDeg = ResolveRotaryZeroOffsetDeg(),
                RotaryMinDeg = ResolveRotaryMinDeg(),
                RotaryMaxDeg = ResolveRotaryMaxDeg(),
                StartLinear = ReadDouble(TxtStartLinear, "轴向起点"),
                StartAngleDeg = ReadDouble(TxtStartAngle, "起始角"),
                StartCircumferenceOffset = ReadDouble(TxtStartOffset, "圆周偏移"),
                SafeRadialPosition = ReadDouble(TxtSafeRadial, "安全径向位"),
                CutRadialPosition = ReadDouble(TxtCutRadial, "切深位置"),
                SlotWidth = slotWidth,
                WireDiameter = _defaultWireDiameter,
                SparkGapPerSide = sparkGapPerSide,
                FixtureSetup = new CylindricalFixtureSetup
                {
                    Mode = CylindricalSetupMode.TiltedFixtureLinearRotary,
                    FixtureTiltDeg = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                        ? 0
                        : _rotaryConfig?.WorkpieceMountAngleDeg ?? 0,
                    WireVertical = _rotaryConfig?.WireVertical ?? true
                },
                AnglePlanMode = CylindricalAnglePlanMode.PerGrooveReset,
                OutputOrder = CylindricalOutputOrder.GroupByDirection
            };
            job.Patterns.Add(pattern);
            return job;
        }

        /// <summary>
        /// Pattern-mode post config; axis addresses come from the job (enum names X and Y for the
        /// linear axes), and factory, work offset and start and end codes come from the default job
        /// config.
        /// </summary>
        private ContinuousRotaryPostConfig BuildPostFromUi(CylindricalWrapJob job)
        {
            return new ContinuousRotaryPostConfig
            {
                Enabled = true,
                LinearAxisAddress = job.LinearAxis.ToString(),
                RadialAxisAddress = job.RadialAxis.ToString(),
                RotaryAxisAddress = job.RotaryAxisAddress,
                ParentRotaryAxisAddress = job.ParentRotaryAxisAddress,
                AllowSameBlockLinearRotary = true,
                Factory = _defaultJobConfig.Factory,
                WorkOffset = _defaultJobConfig.WorkOffset,
                PartStartCodes = _defaultJobConfig.NcPartStartCodes,
                ProgramEndCodes = _defaultJobConfig.NcProgramEndCodes,
                SupportsAutoThreading = _defaultJobConfig.SupportsAutoThreading,
                ManualPauseCode = _defaultJobConfig.ManualPauseCode,
                CutStartCode = _defaultProfileConditionCode,
                IncludeH1Definition = true,
                H1Value = _defaultProfileH1Value
            };
        }

        /// <summary>
        /// Profile mode accepts only software-offset toolpaths, checked for the default config and
        /// for every part, and needs a profile origin; either failure throws.
        /// </summary>
        private CylindricalProfileWrapJob BuildProfileJobFromUi()
        {
            if (_defaultJobConfig.CompensationMode != PathCompensationMode.SoftwareOffset ||
                _profileParts.Any(part => part.Config.CompensationMode != PathCompensationMode.SoftwareOffset))
            {
                throw new InvalidOperationException("轮廓同步旋转切割当前仅支持软件补偿轨迹，请把补偿方式设为“软件补偿”。");
            }

            CamVector2 profileOrigin = _profileOrigin ?? throw new InvalidOperationException("无法从已生成零件解析母轮廓原点。");
            var job = new CylindricalProfileWrapJob
            {
                RotaryAxisAddress = ResolveRotaryAxisAddress(),
                RotaryScale = ReadDouble(TxtProfileRotaryScale, "W角度比例") * (CmbProfileRotaryDirection.SelectedIndex == 1 ? -1.0 : 1.0),
                RotaryOffset = ReadDouble(TxtProfileRotaryOffset, "W起始角度"),
                OuterDiameter = ReadDouble(TxtOuterDiameter, "外径"),
                MaxSpacingError = ReadDouble(TxtProfileMaxSpacingError, "三维间距误差"),
                RotaryMinDeg = ResolveRotaryMinDeg(),
                RotaryMaxDeg = ResolveRotaryMaxDeg(),
                Origin = profileOrigin,
                ProgramNumber = "N0001",
                IncludeH1Definition = true,
                H1Value = _defaultProfileH1Value,
                IncludeLineNumbers = false,
                CutStartCode = _defaultProfileConditionCode
            };
            job.Passes.AddRange(BuildProfilePasses());
            return job;
        }

        /// <summary>
        /// Validates every part before building anything, so either all passes are returned or an
        /// exception leaves nothing half built.
        /// </summary>
        private List<CylindricalProfileWrapPass> BuildProfilePasses()
        {
            foreach (var part in _profileParts)
            {
                if (part.SourceBottom is null)
                {
                    throw new InvalidOperationException("已生成零件缺少母轮廓，无法锁定旋转相位。");
                }

                if (part.Config.EnableNoCore)
                {
                    throw new InvalidOperationException("2D 无芯暂不支持轮廓同步旋转切割，请关闭 2D 无芯后重新生成普通 2D 轨迹。");
                }

                if (part.IsExplicit4Axis || part.IsFourAxisNoCore || (part.TopPaths is { Count: > 0 }))
                {
                    throw new InvalidOperationException("轮廓同步旋转切割暂不支持上下异形或四轴无芯轨迹。");
                }
            }

            // The traversal plan is a list of (part index, pass index) pairs in cutting order,
            // shared with the ordinary NC generator so both sequence passes the same way.
            var plan = NcGenerator.BuildTraversalPlan(_profileParts, _defaultJobConfig);
            var passes = new List<CylindricalProfileWrapPass>(plan.Count);
            for (int sequenceIndex = 0; sequenceIndex < plan.Count; sequenceIndex++)
            {
                var (partIndex, passIndex) = plan[sequenceIndex];
                var part = _profileParts[partIndex];
                var path = part.Paths[passIndex];
                // Wire is always threaded before the first pass and cut after the last; between
                // passes the shared transition rule decides, so consecutive passes that need no
                // transition stay on the same threading.
                bool threadWireBefore = sequenceIndex == 0 || NcGenerator.RequiresCutWireTransition(_profileParts, _defaultJobConfig, plan[sequenceIndex - 1], plan[sequenceIndex]);
                bool cutWireAfter = sequenceIndex == plan.Count - 1 || NcGenerator.RequiresCutWireTransition(_profileParts, _defaultJobConfig, plan[sequenceIndex], plan[sequenceIndex + 1]);
                passes.Add(new CylindricalProfileWrapPass
                {
                    PartIndex = partIndex,
                    PassIndex = passIndex,
                    Path = path,
                    SourceProfile = part.SourceBottom!,
                    ThreadingPoint = part.ThreadingHolePoint ?? path.GetPointAt(0),
                    ThreadWireBefore = threadWireBefore,
                    CutWireAfter = cutWireAfter,
                    Offset = passIndex < part.Config.Offsets.Count ? part.Config.Offsets[passIndex] : 0,
                    CutStartCode = ResolveProfilePassCondition(part.Config, passIndex)
                });
            }
            return passes;
        }

        /// <summary>
        /// Pass details are read one position ahead of the pass index, so pass 0 uses
        /// PassDetails[1] and PassDetails[0] is never read here; a missing or blank code falls back
        /// to the default condition code.
        /// </summary>
        private string ResolveProfilePassCondition(JobConfig config, int passIndex)
        {
            int detailIndex = passIndex + 1;
            if (detailIndex < config.PassDetails.Count)
            {
                string? code = NormalizeConditionCode(config.PassDetails[detailIndex].ConditionCode);
                if (!string.IsNullOrWhiteSpace(code))
                {
                    return code!;
                }
            }

            return _defaultProfileConditionCode;
        }

        /// <summary>
        /// Profile-mode post config; it carries only the rotary address and the end, threading and
        /// pause settings, and the job itself supplies the program number, H1 and cut start code.
        /// </summary>
        private ContinuousRotaryPostConfig BuildProfilePostFromUi(CylindricalProfileWrapJob job)
        {
            return new ContinuousRotaryPostConfig
            {
                Enabled = true,
                RotaryAxisAddress = job.RotaryAxisAddress,
                AllowSameBlockLinearRotary = true,
                ProgramEndCodes = _defaultJobConfig.NcProgramEndCodes,
                SupportsAutoThreading = _defaultJobConfig.SupportsAutoThreading,
                ManualPauseCode = _defaultJobConfig.ManualPauseCode
            };
        }

        /// <summary>
        /// Builds the multi-line summary text shown under the status line: topology and fixture,
        /// wire state, the single-axis side notes, circumference, minimum kerf, rotary range, one
        /// line per pattern and one per planner warning.
        /// </summary>
        private string BuildSummaryText(CylindricalWrapJob job, CylindricalWrapPlan plan)
        {
            var sb = new StringBuilder();
            string rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
            string topologyText = job.KinematicTopology == RotaryKinematicTopology.TableTable
                ? $"双轴父子 ({job.ParentRotaryAxisAddress.Trim().ToUpperInvariant()} -> {rotaryAxis})"
                : $"单旋转轴 ({rotaryAxis})";
            string fixtureText = job.KinematicTopology == RotaryKinematicTopology.TableTable
                ? "夹装角不参与，父轴按纹线方向定位"
                : $"装夹角(X基准) {Format(job.FixtureSetup.FixtureTiltDeg)} deg";
            sb.AppendLine($"装夹模式: {topologyText}, 线性轴 {job.LinearAxis}, {fixtureText}");
            sb.AppendLine($"线丝状态: {(job.FixtureSetup.WireVertical ? "竖直" : "非竖直")}, 主切削块: G01 {job.LinearAxis}... {rotaryAxis}...");
            // Opposite-side and cross-hatch notes apply only to the single-axis topology; a
            // pattern counts as opposite-side when the planner resolves a positive side phase for
            // it.
            if (job.KinematicTopology == RotaryKinematicTopology.SingleAxisTable)
            {
                int autoSidePatternCount = job.Patterns.Count(pattern =>
                    CylindricalWrapPlanner.ResolveAutoSidePhaseDeg(job, pattern) > 0);
                if (autoSidePatternCount > 0)
                {
                    sb.AppendLine($"自动加工面: 对面 (+180 deg)，涉及 {autoSidePatternCount} 组纹线");
                }
                if (job.Patterns.Any(pattern => pattern.Kind == CylindricalPatternKind.CrossHatch))
                {
                    sb.AppendLine("单轴双面交叉网纹: 两组方向分段加工，组间退刀后按 0/180 deg 相位安全换面");
                }
            }
            sb.AppendLine($"圆周长: {Format(plan.Summary.Circumference)} mm");
            sb.AppendLine($"最小割缝: {Format(plan.Summary.MinimumKerf)} mm");
            sb.AppendLine($"旋转角范围: {Format(plan.Summary.MinThetaDeg)} -> {Format(plan.Summary.MaxThetaDeg)} deg");
            foreach (var patternSummary in plan.Summary.Patterns)
            {
                sb.AppendLine(
                    $"纹线#{patternSummary.PatternIndex + 1}: {patternSummary.Kind}, " +
                    $"每组 {patternSummary.LinesPerGroup} 条, " +
                    $"圆周实际间距 {Format(patternSummary.ActualCircumferencePitch)} mm, " +
                    $"法向实际间距 {Format(patternSummary.ActualNormalPitch)} mm, " +
                    $"单条角度 {Format(patternSummary.ThetaDeltaAbsDeg)} deg, " +
                    $"导程 {FormatLead(patternSummary.Lead)}");
            }
            foreach (var warning in plan.Warnings)
            {
                sb.AppendLine($"工艺警告: {warning}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Summary for profile mode, built only from the plan's summary figures and the job
        /// settings.
        /// </summary>
        private string BuildProfileSummaryText(CylindricalProfileWrapJob job, CylindricalProfileWrapPlan plan)
        {
            var sb = new StringBuilder();
            string rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
            sb.AppendLine($"模式: 轮廓同步旋转切割, 已生成零件 {plan.Summary.ProfileCount} 个, 刀次 {plan.Summary.ToolpathCount} 条, 段数 {plan.Summary.SegmentCount}");
            sb.AppendLine($"工件范围: X {Format(plan.Summary.MinX)} -> {Format(plan.Summary.MaxX)}, Y {Format(plan.Summary.MinY)} -> {Format(plan.Summary.MaxY)}");
            sb.AppendLine($"实际轨迹: X {Format(plan.Summary.MinPathX)} -> {Format(plan.Summary.MaxPathX)}, Y {Format(plan.Summary.MinPathY)} -> {Format(plan.Summary.MaxPathY)}");
            sb.AppendLine($"旋转轴: {rotaryAxis}, W角度比例 {Format(job.RotaryScale)} deg/mm, 旋转范围 {Format(plan.Summary.MinRotary)} -> {Format(plan.Summary.MaxRotary)} deg");
            // Spacing retention is stored as a fraction and shown as a percentage, so 0.97 prints
            // as 97%.
            sb.AppendLine($"刀次平行度: 保持率 {Format(plan.Summary.SpacingRetention * 100)}%, 最大刀次间距 {Format(plan.Summary.MaxPassSpacing)} mm, 估算损失 {Format(plan.Summary.MaxEstimatedSpacingLoss)} / {Format(job.MaxSpacingError)} mm");
            sb.AppendLine($"工艺: 放电条件 {FormatOptional(job.CutStartCode)}, H001 {Format(job.H1Value)}, 丝径 {Format(_defaultWireDiameter)}");
            sb.AppendLine($"流程: 已生成刀路 -> 母轮廓相位锁定 -> 同步旋转 NC; 主切削块 G01/G02/G03 X... Y... {rotaryAxis}...。");
            return sb.ToString();
        }

        /// <summary>
        /// Clears every cached result and the canvas before reporting, so a failed run never leaves
        /// older NC or a preview that TryGenerateNc or the getters could return.
        /// </summary>
        private void SetError(string message)
        {
            _lastNc = string.Empty;
            _lastJob = null;
            _lastPlan = null;
            _lastProfileJob = null;
            _lastProfilePlan = null;
            _lastSummary = string.Empty;
            CanvasWrapPreview.Children.Clear();
            SetGeneratedError(message);
        }

        /// <summary>
        /// The continuously turning axis is Axis2 in table-table topology and Axis1 otherwise; its
        /// first letter, upper-cased, is the address, with W when no config or address exists.
        /// </summary>
        private string ResolveRotaryAxisAddress()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig?.Axis1;
            return NormalizeAxisAddress(axis?.Address, "W");
        }

        /// <summary>
        /// Radial centre is the Y component of the continuous axis's point at zero, or 0 when that
        /// point is not set.
        /// </summary>
        private double ResolveRadialAxisCenterG54()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig?.Axis1;
            return axis?.PointAtZero is Vector3 point ? point.Y : 0f;
        }

        /// <summary>
        /// Needs a non-null config and a set direction vector, which ValidateRotaryConfigForWrap
        /// ensures before any job is built. A negative positive-direction starts the factor at -1,
        /// and a vector pointing towards +X flips it; for example, axis 1,0,0 with positive
        /// direction gives -1, and -1,0,0 gives 1.
        /// </summary>
        private int ResolveRotaryDirectionFactor()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig!.Axis2
                : _rotaryConfig!.Axis1;
            int factor = axis.PositiveDirection == RotaryDirection.Negative ? -1 : 1;
            var vector = Vector3.Normalize(axis.DirectionAtZero!.Value);
            return vector.X > 0 ? -factor : factor;
        }

        private double ResolveRotaryZeroOffsetDeg()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig?.Axis1;
            return axis?.ZeroOffsetDeg ?? 0;
        }

        private double? ResolveRotaryMinDeg()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig?.Axis1;
            // An unlimited axis reports no limits, so the job receives null rather than the stored
            // min and max.
            return axis?.Unlimited == true ? null : axis?.MinDeg;
        }

        private double? ResolveRotaryMaxDeg()
        {
            var axis = _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig?.Axis1;
            return axis?.Unlimited == true ? null : axis?.MaxDeg;
        }

        /// <summary>
        /// A parent axis exists only in table-table topology, where it is Axis1; otherwise the
        /// address falls back to B.
        /// </summary>
        private string ResolveParentRotaryAxisAddress()
        {
            return NormalizeAxisAddress(_rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis1?.Address
                : null, "B");
        }

        /// <summary>
        /// Parent direction, zero offset and limits are only read from Axis1 in table-table
        /// topology; other topologies get 1, 0 and no limits.
        /// </summary>
        private int ResolveParentRotaryDirectionFactor()
        {
            return _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable &&
                   _rotaryConfig.Axis1.PositiveDirection == RotaryDirection.Negative
                ? -1
                : 1;
        }

        private double ResolveParentRotaryZeroOffsetDeg()
        {
            return _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis1.ZeroOffsetDeg
                : 0;
        }

        private double? ResolveParentRotaryMinDeg()
        {
            return _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable &&
                   !_rotaryConfig.Axis1.Unlimited
                ? _rotaryConfig.Axis1.MinDeg
                : null;
        }

        private double? ResolveParentRotaryMaxDeg()
        {
            return _rotaryConfig?.KinematicTopology == RotaryKinematicTopology.TableTable &&
                   !_rotaryConfig.Axis1.Unlimited
                ? _rotaryConfig.Axis1.MaxDeg
                : null;
        }

        /// <summary>
        /// Throws with a user-facing message on the first broken rule: missing config, an X or Y
        /// address, bad limits or zero offset on the continuous axis, then, for table-table, bad
        /// parent offset or limits or a shared address, a non-vertical wire, and a missing or non-X
        /// axis vector.
        /// </summary>
        private void ValidateRotaryConfigForWrap()
        {
            if (_rotaryConfig is null)
            {
                throw new InvalidOperationException("请先在工艺控制台 > 旋转轴设置中确认轴1参数。");
            }

            string axis = ResolveRotaryAxisAddress();
            if (string.Equals(axis, "X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(axis, "Y", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("工艺控制台旋转轴轴1地址不能是 X/Y，请设置为 W。");
            }

            RotaryAxisConfig kinematicAxis = _rotaryConfig.KinematicTopology == RotaryKinematicTopology.TableTable
                ? _rotaryConfig.Axis2
                : _rotaryConfig.Axis1;
            // Limits are checked only for a limited axis and must be finite with max strictly
            // above min; for example min 0 and max 0 is rejected.
            if (!kinematicAxis.Unlimited &&
                (!double.IsFinite(kinematicAxis.MinDeg) || !double.IsFinite(kinematicAxis.MaxDeg) || kinematicAxis.MaxDeg <= kinematicAxis.MinDeg))
            {
                throw new InvalidOperationException("工艺控制台连续旋转轴限位无效，请检查子轴限位，或勾选无限。");
            }
            if (!double.IsFinite(kinematicAxis.ZeroOffsetDeg))
            {
                throw new InvalidOperationException("工艺控制台连续旋转轴零偏无效，请输入有效数字。");
            }

            if (_rotaryConfig.KinematicTopology == RotaryKinematicTopology.TableTable)
            {
                if (!double.IsFinite(_rotaryConfig.Axis1.ZeroOffsetDeg))
                {
                    throw new InvalidOperationException("工艺控制台父轴零偏无效，请输入有效数字。");
                }
                if (!_rotaryConfig.Axis1.Unlimited &&
                    (!double.IsFinite(_rotaryConfig.Axis1.MinDeg) || !double.IsFinite(_rotaryConfig.Axis1.MaxDeg) || _rotaryConfig.Axis1.MaxDeg <= _rotaryConfig.Axis1.MinDeg))
                {
                    throw new InvalidOperationException("工艺控制台父轴限位无效，请检查轴1最小/最大角度，或勾选轴1无限。");
                }
                if (string.Equals(_rotaryConfig.Axis1.Address, kinematicAxis.Address, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("双轴父子模式下父轴和子轴地址不能相同。");
                }
            }

            if (!_rotaryConfig.WireVertical)
            {
                throw new InvalidOperationException("圆柱纹线阵列要求工艺控制台装夹线丝竖直。");
            }

            Vector3? direction = kinematicAxis.DirectionAtZero;
            // Vectors shorter than 1e-4 are rejected before normalising, since Normalize of a zero
            // vector does not give a usable direction.
            if (direction is null || direction.Value.LengthSquared() < 1e-8f)
            {
                throw new InvalidOperationException("工艺控制台连续旋转轴向量无效，请设置为圆柱轴线方向，例如 1,0,0。");
            }

            Vector3 unit = Vector3.Normalize(direction.Value);
            // The unit vector's X must be within 0.0001 of ±1; 1,0.01,0 normalises to X about
            // 0.99995 and passes, while 1,0.1,0 gives about 0.995 and fails.
            if (Math.Abs(Math.Abs(unit.X) - 1f) > 0.0001f)
            {
                throw new InvalidOperationException("圆柱纹线阵列要求连续旋转轴向量与 X 轴平行；请把子轴向量设为 1,0,0 或 -1,0,0。");
            }
        }

        /// <summary>
        /// Redraws the stored pattern preview at the new size; in profile mode or after a failure
        /// nothing is stored, so the canvas stays empty.
        /// </summary>
        private void CanvasWrapPreview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_lastJob is not null && _lastPlan is not null)
            {
                DrawWrapPreview(_lastJob, _lastPlan);
            }
        }

        /// <summary>
        /// Draws the groove map to scale: axial position s runs left to right over the span the
        /// grooves cover, and the full circumference runs vertically, with one scale so that
        /// neither axis is stretched.
        /// </summary>
        private void DrawWrapPreview(CylindricalWrapJob job, CylindricalWrapPlan plan)
        {
            CanvasWrapPreview.Children.Clear();

            double width = CanvasWrapPreview.ActualWidth;
            double height = CanvasWrapPreview.ActualHeight;
            // Canvases under 20 pixels in either direction, or a plan with no grooves, draw
            // nothing, which also guarantees Grooves[0] exists for the fixture sketch below.
            if (width < 20 || height < 20 || plan.Grooves.Count == 0)
            {
                return;
            }

            double minS = double.PositiveInfinity;
            double maxS = double.NegativeInfinity;
            foreach (var groove in plan.Grooves)
            {
                minS = Math.Min(minS, Math.Min(groove.S0, groove.S1));
                maxS = Math.Max(maxS, Math.Max(groove.S0, groove.S1));
            }

            double circumference = plan.Summary.Circumference;
            // Floor on the span keeps the division defined when every groove starts and ends at
            // the same s.
            double sSpan = Math.Max(1e-9, maxS - minS);
            const double mapLeftMargin = 42;
            // Fixture sketch is shown only when the canvas is at least 340 wide; for a width of
            // 500 it takes min(150, 160) = 150 pixels, leaving 500 - 42 - 168 = 290 for the map.
            double fixtureWidth = width >= 340 ? Math.Min(150, width * 0.32) : 0;
            double mapRightReserve = fixtureWidth > 0 ? fixtureWidth + 18 : 12;
            const double mapTopMargin = 24;
            const double mapBottomMargin = 24;
            double outerWidth = Math.Max(1, width - mapLeftMargin - mapRightReserve);
            double outerHeight = Math.Max(1, height - mapTopMargin - mapBottomMargin);
            // The smaller of the two ratios fits the map; for example a span of 50, circumference
            // 100 and 290 by 252 free pixels give min(5.8, 2.52) = 2.52, so the map is 126 by 252
            // and is centred horizontally at left 124.
            double scale = Math.Min(outerWidth / sSpan, outerHeight / circumference);
            double plotWidth = Math.Max(1, sSpan * scale);
            double plotHeight = Math.Max(1, circumference * scale);
            double plotLeft = mapLeftMargin + (outerWidth - plotWidth) / 2;
            double plotTop = mapTopMargin + (outerHeight - plotHeight) / 2;

            AddPreviewText("等比例展开", plotLeft, 4, new SolidColorBrush(Color.FromRgb(185, 185, 185)), 11, true);
            AddPreviewText($"C={circumference:F1}mm", 6, plotTop + plotHeight / 2 - 8, new SolidColorBrush(Color.FromRgb(150, 150, 150)), 10, false);
            AddPreviewText($"L={sSpan:F1}mm", plotLeft + plotWidth / 2 - 24, plotTop + plotHeight + 6, new SolidColorBrush(Color.FromRgb(150, 150, 150)), 10, false);

            var rect = new Rectangle
            {
                Width = plotWidth,
                Height = plotHeight,
                Stroke = new SolidColorBrush(Color.FromRgb(88, 88, 88)),
                StrokeThickness = 1
            };
            Canvas.SetLeft(rect, plotLeft);
            Canvas.SetTop(rect, plotTop);
            CanvasWrapPreview.Children.Add(rect);

            // Three lines in each direction divide the map into quarters.
            for (int i = 1; i < 4; i++)
            {
                double x = plotLeft + plotWidth * i / 4.0;
                CanvasWrapPreview.Children.Add(new Line
                {
                    X1 = x,
                    Y1 = plotTop,
                    X2 = x,
                    Y2 = plotTop + plotHeight,
                    Stroke = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                    StrokeThickness = 1
                });
                double y = plotTop + plotHeight * i / 4.0;
                CanvasWrapPreview.Children.Add(new Line
                {
                    X1 = plotLeft,
                    Y1 = y,
                    X2 = plotLeft + plotWidth,
                    Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                    StrokeThickness = 1
                });
            }

            foreach (var groove in plan.Grooves)
            {
                // Circumference runs downward for the single-axis topology and upward otherwise.
                DrawGroovePreview(groove, minS, sSpan, circumference, plotLeft, plotTop, plotWidth, plotHeight, job.KinematicTopology == RotaryKinematicTopology.SingleAxisTable);
            }

            AddLegend(plotLeft + plotWidth + 8, plotTop);
            if (fixtureWidth > 0)
            {
                // The sketch uses the first groove's start tilt as the one shown for the whole
                // job.
                DrawFixturePreview(job, plan.Grooves[0].WorkpieceTiltStartDeg, width - fixtureWidth, mapTopMargin, fixtureWidth - 4, outerHeight);
            }
        }

        /// <summary>
        /// Draws one groove as a chain of short lines sampled between its end points, with group 0
        /// in blue and other groups in yellow, and every sixth line index drawn bolder and more
        /// opaque.
        /// </summary>
        private void DrawGroovePreview(
            CylindricalWrapGroove groove,
            double minS,
            double sSpan,
            double circumference,
            double plotLeft,
            double plotTop,
            double plotWidth,
            double plotHeight,
            bool useViewPositiveCircumference)
        {
            // Roughly one sample per 6 degrees of turn plus 12, clamped to 12 to 160; a 90 degree
            // groove gets 15 + 12 = 27 steps, and 1800 degrees is capped at 160.
            int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(groove.ThetaDeltaDeg) / 6.0) + 12, 12, 160);
            Point? previous = null;
            bool majorLine = groove.LineIndex % 6 == 0;
            Brush stroke = groove.GroupIndex == 0
                ? new SolidColorBrush(Color.FromRgb(79, 195, 247))
                : new SolidColorBrush(Color.FromRgb(255, 209, 102));

            for (int i = 0; i <= steps; i++)
            {
                double t = i / (double)steps;
                // Samples are interpolated on the raw, unwrapped circumferential value and wrapped
                // only while mapping, so a groove that turns more than once still follows its true
                // path.
                double s = groove.S0 + (groove.S1 - groove.S0) * t;
                double u = groove.U0Raw + (groove.U1Raw - groove.U0Raw) * t;
                Point current = MapPreviewPoint(
                    s,
                    u,
                    minS,
                    sSpan,
                    circumference,
                    plotLeft,
                    plotTop,
                    plotWidth,
                    plotHeight,
                    useViewPositiveCircumference);

                if (previous.HasValue)
                {
                    // Directed helices intentionally cross cyclic seam. Connecting such
                    // samples would create a false full-height diagonal in this card.
                    if (Math.Abs(current.Y - previous.Value.Y) < plotHeight * 0.5)
                    {
                        CanvasWrapPreview.Children.Add(new Line
                        {
                            X1 = previous.Value.X,
                            Y1 = previous.Value.Y,
                            X2 = current.X,
                            Y2 = current.Y,
                            Stroke = stroke,
                            StrokeThickness = majorLine ? 1.35 : 0.75,
                            Opacity = majorLine ? 0.95 : 0.35
                        });
                    }
                }
                previous = current;
            }
        }

        /// <summary>
        /// Skipped when fewer than 42 pixels remain to the right of the map.
        /// </summary>
        private void AddLegend(double left, double top)
        {
            if (left + 42 > CanvasWrapPreview.ActualWidth)
            {
                return;
            }

            AddLegendLine(left, top + 6, new SolidColorBrush(Color.FromRgb(79, 195, 247)), "A");
            AddLegendLine(left, top + 24, new SolidColorBrush(Color.FromRgb(255, 209, 102)), "B");
        }

        private void AddLegendLine(double left, double y, Brush stroke, string label)
        {
            CanvasWrapPreview.Children.Add(new Line
            {
                X1 = left,
                Y1 = y,
                X2 = left + 18,
                Y2 = y,
                Stroke = stroke,
                StrokeThickness = 2
            });
            AddPreviewText(label, left + 22, y - 8, new SolidColorBrush(Color.FromRgb(150, 150, 150)), 10, false);
        }

        private void AddPreviewText(string text, double left, double top, Brush foreground, double fontSize, bool semiBold)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = fontSize,
                FontWeight = semiBold ? FontWeights.SemiBold : FontWeights.Normal
            };
            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, top);
            CanvasWrapPreview.Children.Add(textBlock);
        }

        /// <summary>
        /// Draws a side sketch of the wire as a vertical line and the workpiece as a tilted
        /// cylinder outline with a yellow axis line, rotated by the tilt angle, with the X
        /// direction and the rotary address labelled.
        /// </summary>
        private void DrawFixturePreview(CylindricalWrapJob job, double workpieceTiltDeg, double left, double top, double width, double height)
        {
            var grayBrush = new SolidColorBrush(Color.FromRgb(185, 185, 185));
            var subtleBrush = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            var workpieceBrush = new SolidColorBrush(Color.FromRgb(88, 166, 255));
            var wireBrush = new SolidColorBrush(Color.FromRgb(238, 238, 238));

            AddPreviewText("装夹示意", left, top - 20, grayBrush, 11, true);
            AddPreviewText($"倾角 {workpieceTiltDeg:F1} deg", left, top - 4, subtleBrush, 10, false);

            double wireX = left + width * 0.22;
            AddPreviewLine(wireX, top + 22, wireX, top + height - 12, wireBrush, 1.4, 0.95);
            AddPreviewText("丝 Z", wireX + 5, top + 26, wireBrush, 10, false);

            // Angle is negated because canvas Y grows downward, so a positive tilt appears rotated
            // counter-clockwise on screen.
            double radians = -workpieceTiltDeg * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            // Unit normal to the workpiece axis, used to offset the two outline edges and the
            // rotary label by the radius.
            double normalX = -sin;
            double normalY = cos;
            double workpieceCenterX = left + width * 0.58;
            double workpieceCenterY = top + height * 0.56;
            double workpieceLength = Math.Min(width * 0.62, height * 0.45);
            // Radius is 8% of the sketch width clamped to 10 to 18 pixels; a 100-pixel sketch gets
            // 10 and a 300-pixel one 18.
            double radius = Math.Min(18, Math.Max(10, width * 0.08));
            double x1 = workpieceCenterX - cos * workpieceLength / 2;
            double y1 = workpieceCenterY - sin * workpieceLength / 2;
            double x2 = workpieceCenterX + cos * workpieceLength / 2;
            double y2 = workpieceCenterY + sin * workpieceLength / 2;

            AddPreviewLine(x1 + normalX * radius, y1 + normalY * radius, x2 + normalX * radius, y2 + normalY * radius, workpieceBrush, 1.3, 0.9);
            AddPreviewLine(x1 - normalX * radius, y1 - normalY * radius, x2 - normalX * radius, y2 - normalY * radius, workpieceBrush, 1.3, 0.9);
            AddPreviewLine(x1, y1, x2, y2, new SolidColorBrush(Color.FromRgb(255, 209, 102)), 1.1, 0.9);

            AddRotatedEndEllipse(x1, y1, radius, -workpieceTiltDeg, workpieceBrush);
            AddRotatedEndEllipse(x2, y2, radius, -workpieceTiltDeg, workpieceBrush);

            double xAxisY = workpieceCenterY + radius + 18;
            AddPreviewLine(workpieceCenterX - workpieceLength / 2, xAxisY, workpieceCenterX + workpieceLength / 2, xAxisY, subtleBrush, 1.0, 0.55);
            AddPreviewText("X", workpieceCenterX + workpieceLength / 2 + 2, xAxisY - 8, subtleBrush, 10, false);

            string rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
            AddPreviewText(rotaryAxis, workpieceCenterX + normalX * (radius + 10), workpieceCenterY + normalY * (radius + 10), grayBrush, 12, true);
            AddPreviewText($"G01 X... {rotaryAxis}...", left, top + height - 4, new SolidColorBrush(Color.FromRgb(156, 220, 254)), 10, false);
        }

        private void AddPreviewLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness, double opacity)
        {
            CanvasWrapPreview.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = stroke,
                StrokeThickness = thickness,
                Opacity = opacity
            });
        }

        /// <summary>
        /// The ellipse is positioned by its top-left corner at the given centre minus half its size
        /// and rotated about its own middle, so the end cap stays centred on the line end whatever
        /// the angle.
        /// </summary>
        private void AddRotatedEndEllipse(double centerX, double centerY, double radius, double angleDeg, Brush stroke)
        {
            var ellipse = new Ellipse
            {
                Width = radius * 0.9,
                Height = radius * 2,
                Stroke = stroke,
                StrokeThickness = 1.2,
                Opacity = 0.85,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(angleDeg)
            };
            Canvas.SetLeft(ellipse, centerX - ellipse.Width / 2);
            Canvas.SetTop(ellipse, centerY - ellipse.Height / 2);
            CanvasWrapPreview.Children.Add(ellipse);
        }

        /// <summary>
        /// Maps an axial position s and raw circumferential position u to canvas coordinates; u is
        /// wrapped into one turn first, so with circumference 100 and a 200-pixel plot, u = -30
        /// becomes 70 and lands 140 pixels below the top in view-positive mode, or 60 otherwise.
        /// </summary>
        private static Point MapPreviewPoint(
            double s,
            double u,
            double minS,
            double sSpan,
            double circumference,
            double plotLeft,
            double plotTop,
            double plotWidth,
            double plotHeight,
            bool useViewPositiveCircumference)
        {
            double theta = NormalizeU(u, circumference);
            double x = plotLeft + (s - minS) / sSpan * plotWidth;
            double y = useViewPositiveCircumference
                ? plotTop + theta / circumference * plotHeight
                : plotTop + plotHeight - theta / circumference * plotHeight;
            return new Point(x, y);
        }

        /// <summary>
        /// Resets axial start to 0, rotary scale to 1, rotary offset to 0 and direction to its
        /// first entry when Configure enters profile mode or receives new parts.
        /// </summary>
        private void ApplyProfileDefaults()
        {
            TxtStartLinear.Text = Format(0);
            TxtProfileRotaryScale.Text = Format(1);
            TxtProfileRotaryOffset.Text = Format(0);
            CmbProfileRotaryDirection.SelectedIndex = 0;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negatives are shifted up one turn; with
        /// circumference 100, -30 gives 70 and 250 gives 50.
        /// </summary>
        private static double NormalizeU(double value, double circumference)
        {
            double normalized = value % circumference;
            return normalized < 0 ? normalized + circumference : normalized;
        }

        /// <summary>
        /// Raises the slot width text to wire diameter plus twice the spark gap when it falls
        /// below; for example wire 0.18 and gap 0.02 give 0.22, so an entry of 0.2 becomes 0.22.
        /// Unparsable or negative inputs leave the text as it is, and the 1e-9 tolerance keeps
        /// values equal to the minimum from being rewritten.
        /// </summary>
        private void EnsureSlotWidthAtMinimum()
        {
            if (!double.TryParse(TxtSparkGap.Text?.Trim(), NumberStyles.Float, UiCulture, out double sparkGapPerSide) ||
                sparkGapPerSide < 0)
            {
                return;
            }

            if (!double.TryParse(TxtSlotWidth.Text?.Trim(), NumberStyles.Float, UiCulture, out double currentSlotWidth))
            {
                return;
            }

            double minimumSlotWidth = GetMinimumSlotWidth(sparkGapPerSide);
            if (currentSlotWidth + 1e-9 < minimumSlotWidth)
            {
                TxtSlotWidth.Text = Format(minimumSlotWidth);
            }
        }

        /// <summary>
        /// Same rule as EnsureSlotWidthAtMinimum, but used while building a job: bad text throws,
        /// and a too-small width is both written back to the form and returned.
        /// </summary>
        private double ReadSlotWidthWithMinimum(double sparkGapPerSide)
        {
            double slotWidth = ReadDouble(TxtSlotWidth, "槽宽");
            double minimumSlotWidth = GetMinimumSlotWidth(sparkGapPerSide);
            if (slotWidth + 1e-9 >= minimumSlotWidth)
            {
                return slotWidth;
            }

            TxtSlotWidth.Text = Format(minimumSlotWidth);
            return minimumSlotWidth;
        }

        private double GetMinimumSlotWidth(double sparkGapPerSide)
        {
            return _defaultWireDiameter + 2.0 * sparkGapPerSide;
        }

        /// <summary>
        /// Any index other than 0, including -1 for no selection, yields cross-hatch.
        /// </summary>
        private CylindricalPatternKind ReadPatternKind()
        {
            return CmbPatternKind.SelectedIndex switch
            {
                0 => CylindricalPatternKind.SingleHelix,
                1 => CylindricalPatternKind.CrossHatch,
                _ => CylindricalPatternKind.CrossHatch
            };
        }

        /// <summary>
        /// Any index other than 0 or 1, including -1, yields normal pitch.
        /// </summary>
        private CylindricalPitchMode ReadPitchMode()
        {
            return CmbPitchMode.SelectedIndex switch
            {
                0 => CylindricalPitchMode.ByCount,
                1 => CylindricalPitchMode.ByCircumferencePitch,
                2 => CylindricalPitchMode.ByNormalPitch,
                _ => CylindricalPitchMode.ByNormalPitch
            };
        }

        private static int ReadInt(TextBox textBox, string label)
        {
            if (!int.TryParse(textBox.Text?.Trim(), NumberStyles.Integer, UiCulture, out int value))
            {
                throw new InvalidOperationException(label + " 不是有效整数。");
            }
            return value;
        }

        private static double ReadDouble(TextBox textBox, string label)
        {
            return ParseDouble(textBox.Text, label);
        }

        private static double ReadDoubleOrDefault(TextBox textBox, double fallback)
        {
            // Non-finite values such as NaN or Infinity also count as failure and return the
            // fallback.
            return double.TryParse(textBox.Text?.Trim(), NumberStyles.Float, UiCulture, out double value) && double.IsFinite(value)
                ? value
                : fallback;
        }

        private static double ParseDouble(string? text, string label)
        {
            if (!double.TryParse(text?.Trim(), NumberStyles.Float, UiCulture, out double value))
            {
                throw new InvalidOperationException(label + " 不是有效数字。");
            }
            return value;
        }

        /// <summary>
        /// Blank input gives the fallback, otherwise only the first character is kept and
        /// upper-cased; " w2 " gives "W".
        /// </summary>
        private static string NormalizeAxisAddress(string? value, string fallback)
        {
            string text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            return text.Length == 0 ? fallback : text.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the trimmed text, or null when nothing is left.
        /// </summary>
        private static string? NormalizeOptionalCode(string? value)
        {
            string text = value?.Trim() ?? string.Empty;
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Trims, drops trailing semicolons and upper-cases; " c002; " becomes "C002", and null or
        /// blank input stays null.
        /// </summary>
        private static string? NormalizeConditionCode(string? value)
        {
            string? text = NormalizeOptionalCode(value);
            return text is null ? null : text.TrimEnd(';').Trim().ToUpperInvariant();
        }

        private static string FormatOptional(string? value)
        {
            string text = value?.Trim() ?? string.Empty;
            return text.Length == 0 ? "(无)" : text;
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped: 2 prints as "2", 0.22 as "0.22" and
        /// 1.23456 as "1.2346".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.####", UiCulture);
        }

        private static string FormatLead(double value)
        {
            // An infinite lead prints as "INF" instead of the framework's infinity symbol.
            return double.IsInfinity(value) ? "INF" : Format(value) + " mm";
        }
    }
}

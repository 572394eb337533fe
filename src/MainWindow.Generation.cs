using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace CalneDex
{
    public partial class MainWindow
    {
        internal const string TabHandlingPauseDescription = "夹位处理暂停";
        internal const string RoughFinishTransitionPauseDescription = "粗精转换暂停";

        // Settings compare as serialized text; enums as numbers keep the text short and stable.
        private static readonly JsonSerializerOptions ToolpathCacheConfigJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        // Set when a generation step refuses unsafe geometry; the caller stops and reports it.
        private bool _safetyAbortRequested;
        // Set when the user chose to stop a batch from a generation prompt.
        private bool _generationAbortRequestedByUser;
        private bool _debug4AxisExit;
        private bool _debugResidualExit;
        // Developer toggle: the top layer uses the bottom parameters (start/end driven by the bottom).
        private bool _compareTopUseBottomParams;
        // Per-pass top offsets that replace the pass offsets of a four-axis no-core U-key top.
        private List<double> _fourAxisNoCoreUKeyTopOffsetOverrides;
        // The entity the taper zones of the next generated part were drawn on.
        private CamPolyline _pendingTaperSourceEntity;
        // Partial no-core configs quick generate promoted for entities without a stored one.
        private Dictionary<CamPolyline, PartialNoCoreConfig> _quickGeneratePromotedPartialNoCoreConfigMap;
        private readonly Dictionary<CamPart, List<RefLine>> _refLineMap = new Dictionary<CamPart, List<RefLine>>();
        // Interior start points of no-core contours, per contour and kerf.
        private readonly Dictionary<(CamPolyline Contour, double Kerf), CamVector2> _noCoreAutoStartCache = new Dictionary<(CamPolyline Contour, double Kerf), CamVector2>();
        // The risky geometry of the last generation, shown as a preview until the next one.
        private List<CamPolyline> _topologyRiskPreviewBottom = new List<CamPolyline>();
        private List<CamPolyline> _topologyRiskPreviewTop = new List<CamPolyline>();
        private string _topologyRiskMessage = string.Empty;

        private void Debug4AxisExit(string message)
        {
            if (_debug4AxisExit)
            {
                RuntimeDebugLog.WriteLine(message);
            }
        }

        private void DebugResidualExit(string message)
        {
            if (_debugResidualExit)
            {
                RuntimeDebugLog.WriteLine(message);
            }
        }

        private static string FormatVec(CamVector2 v)
        {
            return $"({v.X:F4},{v.Y:F4})";
        }

        private void DebugLeadRouteDecision(string scope, int pass, LeadRouteState state, bool isExitPass, bool missingLeadLine, double offset, double? nextOffset, bool reverse, bool? nextReverse)
        {
            Debug4AxisExit($"[LeadRoute] scope={scope} k={pass} route={state} exit={isExitPass} missingLead={missingLeadLine} " +
                           $"off={offset:F3} nextOff={(nextOffset.HasValue ? nextOffset.Value.ToString("F3") : "null")} " +
                           $"rev={reverse} nextRev={(nextReverse.HasValue ? nextReverse.Value.ToString() : "null")}");
        }

        private static double ResolveActualExitLengthLimit(JobConfig config)
        {
            return config.ActualExitLen > 1e-9 ? config.ActualExitLen : Math.Max(0.0, config.ExitLen);
        }

        private void ResetTopologyRiskSession()
        {
            _topologyRiskPreviewBottom = new List<CamPolyline>();
            _topologyRiskPreviewTop = new List<CamPolyline>();
            _topologyRiskMessage = string.Empty;
        }

        private void SetTopologyRiskPreview(IEnumerable<CamPolyline> bottom, IEnumerable<CamPolyline> top, string message)
        {
            _topologyRiskPreviewBottom = bottom?.Where(p => p != null).ToList() ?? new List<CamPolyline>();
            _topologyRiskPreviewTop = top?.Where(p => p != null).ToList() ?? new List<CamPolyline>();
            _topologyRiskMessage = message ?? string.Empty;
            if (!string.IsNullOrEmpty(_topologyRiskMessage))
            {
                WriteLog("\n[拓扑风险] " + _topologyRiskMessage);
            }
        }

        private void ResetNoCorePerformanceCaches()
        {
            _noCoreAutoStartCache.Clear();
        }

        /// <summary>
        /// The interior point farthest from the contour (kerf-aware start for coreless cutting),
        /// found on a grid and refined around the best cell; cached per contour and kerf.
        /// </summary>
        private CamVector2 GetCachedNoCoreAutoStartPoint(CamPolyline contour, double kerf = 0.0)
        {
            if (contour == null || contour.NumberOfVertices == 0)
            {
                return CamVector2.Zero;
            }

            var key = (contour, kerf);
            if (_noCoreAutoStartCache.TryGetValue(key, out CamVector2 cached))
            {
                return cached;
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < contour.NumberOfVertices; i++)
            {
                CamVector2 p = contour.GetPointAt(i);
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }

            CamVector2 best = GeometryHelper.GetCentroid(contour);
            double bestClearance = GeometryHelper.IsPointInsidePolyline(contour, best) ? DistanceToContour(contour, best) : -1.0;
            double cell = Math.Max(maxX - minX, maxY - minY) / 24.0;
            CamVector2 center = new CamVector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
            double half = Math.Max(maxX - minX, maxY - minY) * 0.5;
            // Three refinement rounds around the best grid point.
            for (int round = 0; round < 3 && cell > 1e-6; round++)
            {
                for (double x = center.X - half; x <= center.X + half + 1e-9; x += cell)
                {
                    for (double y = center.Y - half; y <= center.Y + half + 1e-9; y += cell)
                    {
                        var p = new CamVector2((float)x, (float)y);
                        if (!GeometryHelper.IsPointInsidePolyline(contour, p)) continue;
                        double clearance = DistanceToContour(contour, p);
                        if (clearance > bestClearance)
                        {
                            bestClearance = clearance;
                            best = p;
                        }
                    }
                }
                center = best;
                half = cell * 2.0;
                cell /= 6.0;
            }

            // A kerf wider than the clearance cannot be threaded there; the point still stands as
            // the best interior point.
            _noCoreAutoStartCache[key] = best;
            return best;
        }

        private static double DistanceToContour(CamPolyline contour, CamVector2 point)
        {
            return CamVector2.Distance(GeometryHelper.GetClosestPointToPolyline(contour, point, out _), point);
        }

        private void MarkGenerationProblemEntity(CamPolyline ent)
        {
            if (ent == null)
            {
                return;
            }

            var marker = GeometryHelper.ClonePolyline(ent);
            _topologyRiskPreviewBottom.Add(marker);
            _topologyRiskMessage = "生成问题图元已标出。";
        }

        private void NotifySafetyAbort(string reason)
        {
            string text = string.IsNullOrWhiteSpace(reason) ? "生成已按安全规则中止。" : reason;
            WriteLog("\n[安全中止] " + text, true);
            MessageBox.Show(text, "安全中止", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowTopWarning(string message, int durationMs)
        {
            if (TxtTopWarning == null || TopWarningOverlay == null)
            {
                return;
            }

            TxtTopWarning.Text = message;
            TopWarningOverlay.Visibility = Visibility.Visible;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(500, durationMs)) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // A newer warning keeps the overlay up.
                if (string.Equals(TxtTopWarning.Text, message, StringComparison.Ordinal))
                {
                    TopWarningOverlay.Visibility = Visibility.Collapsed;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Tolerance in world units that covers the given number of screen pixels in the current
        /// view (orthographic width over viewport width).
        /// </summary>
        private double GetWorldToleranceByPixel(double pixels)
        {
            double viewWidthPx = viewPort?.ActualWidth ?? 0.0;
            if (viewPort?.Camera is System.Windows.Media.Media3D.OrthographicCamera ortho && viewWidthPx > 1.0)
            {
                return pixels * ortho.Width / viewWidthPx;
            }

            if (viewPort?.Camera is System.Windows.Media.Media3D.PerspectiveCamera persp && viewWidthPx > 1.0)
            {
                double distance = (persp.Position - new System.Windows.Media.Media3D.Point3D()).Length;
                double width = 2.0 * distance * Math.Tan(persp.FieldOfView * Math.PI / 360.0);
                return pixels * width / viewWidthPx;
            }

            return pixels * 0.05;
        }

        private static bool IsPointOnPolyline(CamPolyline polyline, CamVector2 point, double tolerance)
        {
            if (polyline == null || polyline.NumberOfVertices == 0)
            {
                return false;
            }

            CamVector2 closest = GeometryHelper.GetClosestPointToPolyline(polyline, point, out _);
            return CamVector2.DistanceSquared(closest, point) <= tolerance * tolerance;
        }

        private static bool IsRoughFinishSortingMode(NcSortingMode mode)
        {
            return mode == NcSortingMode.PassFirstGrouping || mode == NcSortingMode.TwoStageByPart;
        }

        private NcSortingMode NcSortingModeFromUiIndex(int uiIndex)
        {
            int stored = StoredNcSortingIndexFromUiIndex(uiIndex);
            return Enum.IsDefined(typeof(NcSortingMode), stored) ? (NcSortingMode)stored : NcSortingMode.PerPartComplete;
        }

        private static PathAnchor BuildPassEndAnchor()
        {
            return new PathAnchor { Domain = PathAnchorDomain.PassEnd };
        }

        private static PathAnchor WithVertexHint(PathAnchor anchor, int vertexIndex)
        {
            anchor.VertexHint = vertexIndex;
            return anchor;
        }

        private static List<SyncLink> CloneSyncLinks(IEnumerable<SyncLink> links)
        {
            return links?.Where(l => l != null).Select(l => new SyncLink
            {
                BottomRatio = l.BottomRatio,
                TopRatio = l.TopRatio,
                BottomPoint = l.BottomPoint,
                TopPoint = l.TopPoint,
                IsSelected = l.IsSelected
            }).ToList() ?? new List<SyncLink>();
        }

        /// <summary>
        /// The job settings as the parameter panel shows them now.
        /// </summary>
        private JobConfig GetJobConfigFromUI()
        {
            static double Num(System.Windows.Controls.TextBox box, double fallback)
            {
                return box != null && double.TryParse(box.Text, out double v) ? v : fallback;
            }

            string ItemText(System.Windows.Controls.ComboBox box, string fallback)
            {
                object item = box?.SelectedItem;
                string text = (item as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? item?.ToString();
                return string.IsNullOrWhiteSpace(text) ? fallback : text;
            }

            var type = (CmbMachiningType?.SelectedIndex ?? 0) == 1 ? PartType.Die : PartType.Punch;
            var rows = (type == PartType.Die && _uiPassListDie != null && _uiPassListDie.Count > 0 ? _uiPassListDie : _uiPassListPunch)?
                .OrderBy(r => r.PassIndex).ToList() ?? new List<PassUiModel>();
            int skimCount = Math.Max(0, CmbSkimCount?.SelectedIndex ?? 0);
            bool taper = ChkTaper?.IsChecked == true;
            var config = new JobConfig
            {
                Factory = ItemText(CmbFactory, "HB"),
                Material = ItemText(CmbMaterial, "钢"),
                GuideState = ItemText(CmbGuideState, string.Empty),
                Height = Num(TxtHeight, 40.0),
                WireDia = Num(TxtWireDia, 0.18),
                Type = type,
                SkimCount = skimCount,
                Offsets = rows.Select(r => r.Offset).ToList(),
                PassDetails = rows.Select(r => r.Params?.Clone() ?? new ConditionParams()).ToList(),
                CompensationMode = (CmbCompensationMode?.SelectedIndex ?? 0) == 1 ? PathCompensationMode.ControllerH : PathCompensationMode.SoftwareOffset,
                Taper = taper ? Num(TxtTaper, 0.0) : 0.0,
                UseTaperComp = ChkTaperComp?.IsChecked == true,
                TaperCompValue = Num(TxtTaperComp, 0.0),
                Use4Axis = UseTaperCompCheckBox?.IsChecked == true,
                ExitLen = Num(TxtExitLen, 2.0),
                StayLen = Num(TxtStayLen, 0.0),
                UseFinishCut = ChkUseFinish?.IsChecked == true,
                CutoffEnabled = ChkCutoffEnable?.IsChecked == true,
                EnableTabProtection = ChkTabEnable?.IsChecked == true,
                ResidualCutoffOffset = string.IsNullOrWhiteSpace(TxtResidualCutoffOffset?.Text) ? null
                    : (double.TryParse(TxtResidualCutoffOffset.Text, out double rco) ? rco : (double?)null),
                AntiDropEnabled = ChkAntiDropEnable?.IsChecked == true,
                TabHandlingPauseEnabled = ChkTabHandlingPause?.IsChecked != false,
                DieTakeSlugPauseEnabled = ChkDieTakeSlugPauseEnable?.IsChecked != false,
                ReturnToThreadingHoleBeforeCut = ChkReturnToThreadingHole?.IsChecked == true,
                EnableSelfIntersectionTrim = ChkSelfIntersectionTrim?.IsChecked == true,
                OpenLeadMode = (OpenLeadMode)GetOpenLeadModeModeIndexFromUi(),
                OpenSkimMode = ChkOpenRecip?.IsChecked == false ? OpenSkimMode.OneWay : OpenSkimMode.Reciprocating,
                OpenDefaultSide = (CmbOpenSide?.SelectedIndex ?? 0) == 1 ? OpenOffsetSide.Right : OpenOffsetSide.Left,
                OpenStopMode = ChkOpenEndPause?.IsChecked == true ? OpenStopMode.EndPause : OpenStopMode.None,
                PassExtEnabled = new List<bool> { ChkExtMain?.IsChecked == true, ChkExt1?.IsChecked == true, ChkExt2?.IsChecked == true, ChkExt3?.IsChecked == true, ChkExt4?.IsChecked == true },
                PassIntEnabled = new List<bool> { ChkIntMain?.IsChecked == true, ChkInt1?.IsChecked == true, ChkInt2?.IsChecked == true, ChkInt3?.IsChecked == true, ChkInt4?.IsChecked == true },
                NoCorePattern = (NoCorePattern)Math.Max(0, CmbNoCorePattern?.SelectedIndex ?? 0),
                NoCoreStartPoint = (NoCoreStartPoint)Math.Max(0, CmbNoCoreStart?.SelectedIndex ?? 0),
                NoCoreStitchMode = (NoCoreStitchMode)Math.Max(0, CmbNoCoreStitch?.SelectedIndex ?? 0),
                NoCoreStepOver = Num(TxtNoCoreStepOver, 0.2),
                NoCoreFinishAllowance = Num(TxtNoCoreFinish, 0.0),
                NoCoreAutoLwThreshold = Num(TxtNoCoreAutoLW, 4.0),
                NoCoreAllowMultiThreadingHoles = ChkNoCoreAllowMultiHole?.IsChecked != false,
                NoCoreKerf = Num(TxtNoCoreKerf, 0.0),
                NcSortingMode = NcSortingModeFromUiIndex(Math.Max(0, CmbNcSortingMode?.SelectedIndex ?? 0)),
                RoughFinishNcOutputMode = (CmbRoughFinishNcOutputMode?.SelectedIndex ?? 0) == 1
                    ? RoughFinishNcOutputMode.SplitRoughAndFinishFiles
                    : RoughFinishNcOutputMode.SingleFileWithRoughPause,
                InterlaceSkipFactor = int.TryParse(TxtInterlaceSkipFactor?.Text, out int isf) && isf >= 2 ? isf : 2,
                AllowSerialPunchCut = IsSerialPunchWorkModeEnabled(),
                SupportsAutoThreading = ChkSupportsAwt?.IsChecked == true,
                ManualPauseCode = string.IsNullOrWhiteSpace(TxtManualPauseCode?.Text) ? "M00" : TxtManualPauseCode.Text.Trim(),
                AwtResumeCode = TxtAwtResumeCode?.Text?.Trim() ?? string.Empty,
                WorkOffset = ItemText(CmbCoordWorkOffset, string.Empty)
            };

            if (TxtCoordStartToolPoint != null && TryParseStartToolPoint(TxtCoordStartToolPoint.Text, out CamVector2 startTool))
            {
                config.StartToolPoint = startTool;
            }
            config.ExtCornerType = config.GlobalExtStrategy;
            config.IntCornerType = config.GlobalIntStrategy;
            return config;
        }

        private static bool TryParseStartToolPoint(string text, out CamVector2 point)
        {
            point = CamVector2.Zero;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string[] parts = text.Split(new[] { ',', ' ', ';', '，' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && double.TryParse(parts[0], out double x) && double.TryParse(parts[1], out double y))
            {
                point = new CamVector2((float)x, (float)y);
                return true;
            }
            return false;
        }
    }
}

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
        // An optional override: null (the pass offsets) unless a flow sets it; none does yet, the
        // four-axis no-core mode builds its parts without GenerateSinglePart.
        private List<double> _fourAxisNoCoreUKeyTopOffsetOverrides;
        // The entity the taper zones of the next generated part were drawn on.
        private CamPolyline _pendingTaperSourceEntity;
        // Partial no-core configs quick generate promoted for entities without a stored one.
        // An optional override: null (the stored operation configs) unless a flow fills it; no
        // code writes such configs under another name.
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
            RefreshTopologyRiskVisual();
        }

        private void SetTopologyRiskPreview(IEnumerable<CamPolyline> bottom, IEnumerable<CamPolyline> top, string message)
        {
            _topologyRiskPreviewBottom = bottom?.Where(p => p != null).ToList() ?? new List<CamPolyline>();
            _topologyRiskPreviewTop = top?.Where(p => p != null).ToList() ?? new List<CamPolyline>();
            _topologyRiskMessage = message ?? string.Empty;
            RefreshTopologyRiskVisual();
            if (!string.IsNullOrEmpty(_topologyRiskMessage))
            {
                WriteLog("\n[拓扑风险] " + _topologyRiskMessage);
            }
        }

        // Red outline of the risky geometry; it stays in the scene (the redraw keeps visuals it
        // did not add) until the next generation resets it.
        private HelixToolkit.Wpf.LinesVisual3D _topologyRiskVisual;

        private void RefreshTopologyRiskVisual()
        {
            var points = new System.Windows.Media.Media3D.Point3DCollection();
            foreach (CamPolyline path in _topologyRiskPreviewBottom.Concat(_topologyRiskPreviewTop))
            {
                int segments = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
                for (int i = 0; i < segments; i++)
                {
                    CamVector2 a = path.GetPointAt(i);
                    CamVector2 b = path.GetPointAt((i + 1) % path.NumberOfVertices);
                    points.Add(new System.Windows.Media.Media3D.Point3D(a.X, a.Y, 0));
                    points.Add(new System.Windows.Media.Media3D.Point3D(b.X, b.Y, 0));
                }
            }

            if (points.Count == 0)
            {
                if (_topologyRiskVisual != null) modelContainer?.Children.Remove(_topologyRiskVisual);
                return;
            }

            _topologyRiskVisual ??= new HelixToolkit.Wpf.LinesVisual3D { Color = System.Windows.Media.Colors.Red, Thickness = 2.0 };
            _topologyRiskVisual.Points = points;
            if (modelContainer != null && !modelContainer.Children.Contains(_topologyRiskVisual))
            {
                modelContainer.Children.Add(_topologyRiskVisual);
            }
        }

        /// <summary>
        /// Each generated part starts with empty no-core caches (route grids, closest points and
        /// auto start points), so nothing cached for an earlier contour or setting is reused.
        /// </summary>
        private void ResetNoCorePerformanceCaches()
        {
            ClearNoCoreRouteCaches();
            _noCoreAutoStartCache.Clear();
        }

        /// <summary>
        /// The interior start point of a coreless contour, cached per contour and kerf until the
        /// next generation resets the caches.
        /// </summary>
        private CamVector2 GetCachedNoCoreAutoStartPoint(CamPolyline contour, double kerf = 0.0)
        {
            if (contour == null || contour.NumberOfVertices == 0)
            {
                return CamVector2.Zero;
            }

            var key = (contour, kerf);
            if (!_noCoreAutoStartCache.TryGetValue(key, out CamVector2 point))
            {
                // The pole of inaccessibility is the interior point with the widest clearance,
                // searched to a tenth of the kerf (at least 1 µm).
                point = ComputePoleOfInaccessibility(contour, Math.Max(1e-3, Math.Abs(kerf) * 0.1));
                _noCoreAutoStartCache[key] = point;
            }
            return point;
        }

        private void MarkGenerationProblemEntity(CamPolyline ent)
        {
            if (ent == null)
            {
                return;
            }

            _topologyRiskPreviewBottom.Add(GeometryHelper.ClonePolyline(ent));
            _topologyRiskMessage = "生成问题图元已用红色标出。";
            RefreshTopologyRiskVisual();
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
            double upp = GetViewportUnitsPerPixel();
            return pixels * (upp > 0 ? upp : 0.05);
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

        /// <summary>
        /// The sorting list shows the modes in enum order: per part, pass-first, interlaced,
        /// two-stage; anything else is per part.
        /// </summary>
        private static NcSortingMode NcSortingModeFromUiIndex(int uiIndex)
        {
            return uiIndex switch
            {
                1 => NcSortingMode.PassFirstGrouping,
                2 => NcSortingMode.InterlacedThermal,
                3 => NcSortingMode.TwoStageByPart,
                _ => NcSortingMode.PerPartComplete
            };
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
        /// Offsets and conditions from the pass table of the config's part type (the die table
        /// only where a match or an edit filled it, as in HB). Row 0 is the lead-in (引线): its conditions lead
        /// PassDetails, while the offsets are the cutting passes only, main first.
        /// </summary>
        private void ApplyPassRowsForType(JobConfig config, bool allPasses = false)
        {
            bool dieFilled = _uiPassListDie != null && _uiPassListDie.Any(r => r.Params?.ConditionCode != null || Math.Abs(r.Offset) > 1e-9);
            // The passes are the main cut and SkimCount skims (the whole table for local skim),
            // as the generator and the NC H table count them.
            var rows = (config.Type == PartType.Die && dieFilled ? _uiPassListDie : _uiPassListPunch)?
                .Where(r => allPasses || r.PassIndex <= config.SkimCount + 1)
                .OrderBy(r => r.PassIndex).ToList() ?? new List<PassUiModel>();
            (config.Offsets, config.PassDetails) = PassUiModel.ToJobConfigTables(rows);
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

            // Without a start point the part type is the no-hole default; the generation flow
            // sets it from where the start lies.
            var type = GetNoHoleDefaultPartType();
            int skimCount = Math.Max(0, CmbSkimCount?.SelectedIndex ?? 0);
            bool taper = ChkTaper?.IsChecked == true;
            var config = new JobConfig
            {
                Factory = (CmbFactory?.SelectedIndex ?? 0) == 1 ? "BQ" : "HB",
                Material = ItemText(CmbMaterial, "钢"),
                GuideState = ItemText(CmbGuideState, string.Empty),
                Height = Num(TxtHeight, 40.0),
                WireDia = Num(TxtWireDia, 0.18),
                Type = type,
                SkimCount = skimCount,
                CompensationMode = (CmbCompensationMode?.SelectedIndex ?? 0) == 1 ? PathCompensationMode.ControllerH : PathCompensationMode.SoftwareOffset,
                Taper = taper ? Num(TxtTaper, 0.0) : 0.0,
                UseTaperComp = ChkTaperComp?.IsChecked == true,
                TaperCompValue = Num(TxtTaperComp, 0.0),
                Use4Axis = UseTaperCompCheckBox?.IsChecked == true,
                ExitLen = Num(TxtExitLen, 2.0),
                StayLen = Num(TxtStayLen, 0.0),
                StayLengthMode = CmbStayLengthMode.SelectedIndex == 1 ? StayLengthMode.EndSegmentPercent : StayLengthMode.AbsoluteMm,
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
                OpenLeadMode = (OpenLeadMode)GetOpenLeadModeIndexFromUi(),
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
                // Chains made in serial punch mode stay chained after the mode is left.
                AllowSerialPunchCut = IsSerialPunchWorkModeEnabled() || (_generatedParts?.Any(p => p?.SerialConnectorFromPrevious != null) ?? false),
                SupportsAutoThreading = ChkSupportsAwt?.IsChecked == true,
                ManualPauseCode = string.IsNullOrWhiteSpace(TxtManualPauseCode?.Text) ? "M00" : TxtManualPauseCode.Text.Trim(),
                AwtResumeCode = TxtAwtResumeCode?.Text?.Trim() ?? string.Empty,
                // The work offset and the start tool point belong to the document's active
                // coordinate system.
                WorkOffset = ActiveDocument?.ActiveCoordinateSystem?.WorkOffset ?? string.Empty,
                StartToolPoint = ActiveDocument?.ActiveCoordinateSystem?.StartToolPoint
            };

            ApplyPassRowsForType(config);

            // Variable taper: one zone per edge of the taper source, the angle of the zone whose
            // edge range holds it (the fixed taper elsewhere).
            if (taper && ChkVariableTaper?.IsChecked == true && _pendingTaperZones != null && _pendingTaperZones.Count > 0)
            {
                int edges = _pendingTaperSourceEntity?.NumberOfVertices ?? (int)_pendingTaperZones.Max(z => z.ToZ) + 1;
                config.TaperZones = Enumerable.Range(0, Math.Max(1, edges))
                    .Select(edge => new TaperZone
                    {
                        TaperAngleDeg = _pendingTaperZones.FirstOrDefault(z => edge >= z.FromZ && edge <= z.ToZ)?.Angle ?? config.Taper
                    })
                    .ToList();
            }

            // The corner strategies come from the chosen corner template's defaults.
            AngleStrategyConfig template = ResolveSelectedCornerTemplate();
            if (template != null)
            {
                AngleStrategySelection selection = AngleStrategyEvaluator.SelectDefault(template);
                config.GlobalExtStrategy = selection.OuterStrategy;
                config.GlobalIntStrategy = selection.InnerStrategy;
            }
            config.ExtCornerType = config.GlobalExtStrategy;
            config.IntCornerType = config.GlobalIntStrategy;
            return config;
        }
    }
}

namespace CalneDex
{
    public partial class MainWindow
    {
        // The offset contour each generated pass was cut from; the die pre-cut remainder is taken
        // from it.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CamPolyline, CamPolyline> _passOffsetContours =
            new System.Runtime.CompilerServices.ConditionalWeakTable<CamPolyline, CamPolyline>();
        // Copies of a source bottom (alias entity id) resolve to the source bottom's sync record.
        private readonly Dictionary<Guid, Guid> _syncConstraintBottomAliases = new Dictionary<Guid, Guid>();

        private CamPolyline FindLoadedEntityById(Guid id)
        {
            return _loadedEntities?.FirstOrDefault(e => e != null && ActiveDocument.EnsureEntityId(e) == id);
        }

        private bool TryGetSyncConstraintRecordByBottomEntity(CamPolyline bottom, out SyncConstraintPairRecord record)
        {
            record = null;
            if (bottom == null)
            {
                return false;
            }

            Guid id = ActiveDocument.EnsureEntityId(bottom);
            if (_syncConstraintPairs.TryGetValue(id, out record) && record != null)
            {
                return true;
            }
            return _syncConstraintBottomAliases.TryGetValue(id, out Guid sourceId) &&
                   _syncConstraintPairs.TryGetValue(sourceId, out record) && record != null;
        }

        private void SetSyncConstraintForSourcePair(CamPolyline bottom, CamPolyline top, List<SyncLink> links)
        {
            if (bottom == null || top == null)
            {
                return;
            }

            Guid bottomId = ActiveDocument.EnsureEntityId(bottom);
            _syncConstraintPairs[bottomId] = new SyncConstraintPairRecord
            {
                BottomEntityId = bottomId,
                TopEntityId = ActiveDocument.EnsureEntityId(top),
                Links = CloneSyncLinks(links)
            };
        }

        private void RegisterSyncConstraintForBottomAlias(CamPolyline alias, CamPolyline sourceBottom)
        {
            if (alias == null || sourceBottom == null || ReferenceEquals(alias, sourceBottom))
            {
                return;
            }

            _syncConstraintBottomAliases[ActiveDocument.EnsureEntityId(alias)] = ActiveDocument.EnsureEntityId(sourceBottom);
        }

        private List<SyncLink> GetSyncConstraintLinksForPart(CamPart part)
        {
            if (part?.SourceBottom != null && TryGetSyncConstraintRecordByBottomEntity(part.SourceBottom, out var record))
            {
                return CloneSyncLinks(record.Links);
            }
            return part?.UserSyncLines != null ? CloneSyncLinks(part.UserSyncLines) : null;
        }

        /// <summary>
        /// Stores the part's own sync links as its pair constraint when none is stored yet (or
        /// always, with overwrite).
        /// </summary>
        private void EnsureSyncConstraintSeedForPart(CamPart part, bool overwrite)
        {
            if (part?.SourceBottom == null || part.SourceTop == null || part.UserSyncLines == null || !overwrite && part.UserSyncLines.Count == 0)
            {
                return;
            }

            if (overwrite || !TryGetSyncConstraintRecordByBottomEntity(part.SourceBottom, out _))
            {
                SetSyncConstraintForSourcePair(part.SourceBottom, part.SourceTop, part.UserSyncLines);
            }
        }

        private bool TryResolveExplicitSourcePairByBottomEntity(CamPolyline bottomEntity, out CamPolyline bottom, out CamPolyline top, out List<SyncLink> links)
        {
            bottom = null;
            top = null;
            links = null;
            if (!TryGetSyncConstraintRecordByBottomEntity(bottomEntity, out var record))
            {
                return false;
            }

            bottom = FindLoadedEntityById(record.BottomEntityId) ?? bottomEntity;
            top = FindLoadedEntityById(record.TopEntityId);
            links = CloneSyncLinks(record.Links);
            return top != null;
        }

        /// <summary>
        /// The sync links for generating a source pair. A stored constraint naming another top
        /// conflicts. For a copy of the source bottom only the length ratios of the links hold.
        /// </summary>
        private bool TryPrepareSyncLinksForGeneration(CamPolyline sourceBottom, CamPolyline sourceTop, CamPolyline bottom, CamPolyline top, out List<SyncLink> links)
        {
            links = new List<SyncLink>();
            if (TryGetSyncConstraintRecordByBottomEntity(sourceBottom, out var record))
            {
                if (record.TopEntityId != ActiveDocument.EnsureEntityId(sourceTop) && FindLoadedEntityById(record.TopEntityId) != null)
                {
                    return false;
                }
                links = CloneSyncLinks(record.Links);
            }

            bool copied = !ReferenceEquals(bottom, sourceBottom) || !ReferenceEquals(top, sourceTop);
            if (copied)
            {
                var nan = new CamVector2(float.NaN, float.NaN);
                foreach (var link in links)
                {
                    link.BottomPoint = nan;
                    link.TopPoint = nan;
                }
            }
            return true;
        }

        private CamPart ResolveUKeyGenerationPart(CamPolyline ent)
        {
            if (ent == null)
            {
                return null;
            }

            return _generatedParts?.FirstOrDefault(p => p != null && p.IsExplicit4Axis && (ReferenceEquals(p.SourceBottom, ent) || ReferenceEquals(p.SourceTop, ent)))
                   ?? ActiveDocument.Runtime.AllParts.FirstOrDefault(p => p != null && ReferenceEquals(p.SourceBottom, ent) && p.SourceTop != null);
        }

        /// <summary>
        /// A pre-drawn lead counts only with both its cut-in point and its threading hole.
        /// </summary>
        private static void EnsureUKeyPreDrawnLeadStateForGeneration(CamPart part)
        {
            foreach (var source in new[] { part?.SourceBottom, part?.SourceTop })
            {
                if (source != null)
                {
                    source.HasPreDrawnLead = source.ExplicitCutInPoint.HasValue && source.ExplicitThreadingHole.HasValue;
                }
            }
        }

        /// <summary>
        /// Rotates the closed top's vertex order so vertex i lies nearest bottom vertex i (least
        /// summed distance over all rotations).
        /// </summary>
        private static void AlignClosedTopPathPhase(CamPolyline bottom, CamPolyline top)
        {
            int n = top.NumberOfVertices;
            if (bottom == null || n != bottom.NumberOfVertices || n < 2)
            {
                return;
            }

            int bestShift = 0;
            double bestScore = double.MaxValue;
            for (int shift = 0; shift < n; shift++)
            {
                double score = 0;
                for (int i = 0; i < n && score < bestScore; i++)
                {
                    score += CamVector2.DistanceSquared(bottom.GetPointAt(i), top.GetPointAt((i + shift) % n));
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    bestShift = shift;
                }
            }

            if (bestShift == 0)
            {
                return;
            }

            var points = Enumerable.Range(0, n).Select(i => (top.GetPointAt((i + bestShift) % n), top.GetBulgeAt((i + bestShift) % n))).ToList();
            top.Clear();
            foreach (var (p, b) in points)
            {
                top.AddVertex(p.X, p.Y, b);
            }
        }

        /// <summary>
        /// Cuts the loops a closed offset forms where it crosses itself (straight segments),
        /// keeping the larger part each time. Null when the polyline does not cross itself.
        /// </summary>
        private CamPolyline TrimSelfIntersections(CamPolyline poly, int passIndex, string scope)
        {
            if (poly == null || !poly.IsClosed || poly.NumberOfVertices < 4)
            {
                return null;
            }

            var pts = Enumerable.Range(0, poly.NumberOfVertices).Select(i => (Point: poly.GetPointAt(i), Bulge: poly.GetBulgeAt(i))).ToList();
            bool changed = false;
            for (int guard = 0; guard < 64; guard++)
            {
                int n = pts.Count;
                bool found = false;
                for (int i = 0; i < n && !found; i++)
                {
                    if (Math.Abs(pts[i].Bulge) > 1e-9) continue;
                    for (int j = i + 2; j < n && !found; j++)
                    {
                        if ((j + 1) % n == i || Math.Abs(pts[j].Bulge) > 1e-9) continue;
                        if (!TrySegmentIntersection(pts[i].Point, pts[(i + 1) % n].Point, pts[j].Point, pts[(j + 1) % n].Point, out CamVector2 hit, out _, out _)) continue;
                        // The loop i+1..j is cut out; when it is the bigger part the rest is.
                        var inner = pts.Skip(i + 1).Take(j - i).Select(v => v.Point).ToList();
                        var outer = pts.Take(i + 1).Select(v => v.Point).Concat(pts.Skip(j + 1).Select(v => v.Point)).ToList();
                        var keep = new List<(CamVector2 Point, double Bulge)>();
                        if (Math.Abs(PolygonArea(inner, hit)) > Math.Abs(PolygonArea(outer, hit)))
                        {
                            keep.Add((hit, 0.0));
                            keep.AddRange(pts.Skip(i + 1).Take(j - i));
                            keep[keep.Count - 1] = (keep[keep.Count - 1].Point, 0.0);
                        }
                        else
                        {
                            keep.AddRange(pts.Take(i + 1));
                            keep[keep.Count - 1] = (keep[keep.Count - 1].Point, 0.0);
                            keep.Add((hit, 0.0));
                            keep.AddRange(pts.Skip(j + 1));
                        }
                        pts = keep;
                        found = true;
                        changed = true;
                    }
                }
                if (!found) break;
            }

            if (!changed || pts.Count < 3)
            {
                return null;
            }

            var result = new CamPolyline { IsClosed = true };
            foreach (var (p, b) in pts) result.AddVertex(p.X, p.Y, b);
            Debug4AxisExit($"[SelfTrim] scope={scope} k={passIndex} verts {poly.NumberOfVertices}->{result.NumberOfVertices}");
            return result;
        }

        private static double PolygonArea(List<CamVector2> points, CamVector2 closing)
        {
            var ring = new List<CamVector2>(points) { closing };
            double area = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                CamVector2 a = ring[i];
                CamVector2 b = ring[(i + 1) % ring.Count];
                area += a.X * (double)b.Y - b.X * (double)a.Y;
            }
            return area * 0.5;
        }

        /// <summary>
        /// The bottom entry nearest the bottom centre reference, mapped to the top through the
        /// sync links; the top parameter fixes the top entry, and the length is that of the top
        /// lead from the top centre.
        /// </summary>
        private bool TryResolveUKeyDieCenterReferenceEntryParam(
            CamPolyline bottom,
            CamPolyline top,
            CamVector2 bottomCenter,
            CamVector2 topCenter,
            List<SyncLink> links,
            out double topEntryParam,
            out double topEntryLength,
            out CamVector2 bottomEntryPoint,
            out CamVector2 topEntryPoint)
        {
            topEntryParam = 0;
            topEntryLength = 0;
            bottomEntryPoint = GeometryHelper.GetClosestPointToPolyline(bottom, bottomCenter, out double bottomParam);
            topEntryPoint = CamVector2.Zero;
            if (!TryGetContourRangeOrWhole(bottom, out int bs, out int be) || !TryGetContourRangeOrWhole(top, out int ts, out int te) ||
                !TryBuildRuntimeSyncMapContext(bottom, top, links, bottom.IsClosed && top.IsClosed, bs, be, ts, te, out RuntimeSyncMapContext map) ||
                !TryMapRuntimeSyncParam(map, bottomParam, out double mapped, out _))
            {
                return false;
            }

            if (top.IsClosed)
            {
                mapped %= top.NumberOfVertices;
                if (mapped < 0) mapped += top.NumberOfVertices;
            }
            topEntryParam = mapped;
            topEntryPoint = GeometryHelper.GetPointAtGlobalParam(top, mapped);
            topEntryLength = CamVector2.Distance(topCenter, topEntryPoint);
            return true;
        }

        private PartialNoCorePhase1Context CreatePartialNoCorePhase1Context(CamPolyline ent, bool fullNoCore, PartialNoCoreConfig config, CamVector2 startPt)
        {
            if (fullNoCore || ent == null || !ent.IsClosed || !IsEnabledPartialNoCoreConfig(config))
            {
                return null;
            }

            // A start inside exactly one zone threads at that zone's interior start point.
            CamVector2? threadingPoint = TryGetSingleCenteredPartialNoCoreStartZone(config, startPt, out DestructionZone zone)
                ? zone.StartHole ?? GetCachedNoCoreAutoStartPoint(zone.Boundary)
                : (CamVector2?)null;
            return new PartialNoCorePhase1Context(ent, config, startPt, threadingPoint);
        }

        /// <summary>
        /// Clears one pocket from the start point: nested inward rings stitched inside-out (or a
        /// spiral for a circle), then a closing loop on the boundary. Null when the pocket cannot
        /// be routed from one hole.
        /// </summary>
        private CamPolyline BuildPocketClearingRoute(CamPolyline boundary, CamVector2 start, JobConfig config, out CamVector2 end)
        {
            end = start;
            if (boundary == null || boundary.NumberOfVertices < 3)
            {
                return null;
            }

            bool isCircle = GeometryHelper.TryGetCircleCenterAndRadius(boundary, out CamVector2 center, out _);
            bool ccw = GeometryHelper.IsCounterClockwise(boundary);
            NoCorePattern pattern = ResolveNoCorePattern(boundary, config);
            if (isCircle && pattern == NoCorePattern.Spiral)
            {
                return BuildNoCoreSpiralCircle(boundary, start, config.NoCoreFinishAllowance, config.NoCoreStepOver, center, out end);
            }

            var route = new CamPolyline();
            route.AddVertex(start.X, start.Y);
            CamVector2 current = start;
            CamVector2 centroid = GeometryHelper.GetCentroid(boundary);
            foreach (OffsetNode root in ComputeNoCoreTree(boundary, config.NoCoreFinishAllowance, config.NoCoreStepOver, isCircle, center, ccw))
            {
                if (!StitchOffsetTree_InsideOut(root, ref current, route, config, centroid, isCircle))
                {
                    return null;
                }
            }
            end = current;
            return route;
        }

        /// <summary>
        /// The 2-D coreless pass: the pocket inside the die-side offset is cleared from the start
        /// hole, then the offset contour is cut once around from the nearest point.
        /// </summary>
        private CamPolyline BuildNoCorePass(
            CamPolyline ent,
            CamVector2 targetStart,
            JobConfig config,
            double offset,
            bool reverse,
            out CamVector2 contourEnd,
            out CamVector2 passEnd,
            out bool contourCcw,
            out List<CamPolyline> threadingPaths)
        {
            contourEnd = CamVector2.Zero;
            passEnd = CamVector2.Zero;
            contourCcw = false;
            threadingPaths = new List<CamPolyline>();
            bool ccw = GeometryHelper.IsCounterClockwise(ent);
            double inward = ccw ? Math.Abs(offset) : -Math.Abs(offset);
            CamPolyline contour = Math.Abs(offset) < 1e-9 ? GeometryHelper.ClonePolyline(ent) : GeometryHelper.OffsetPolylineRaw(ent, inward);
            if (contour == null || contour.NumberOfVertices < 3)
            {
                return null;
            }
            contour.IsClosed = true;
            if (reverse)
            {
                contour = GeometryHelper.ReversePolyline(contour);
            }

            CamVector2 start = ResolveNoCoreStartPoint(contour, targetStart, config, out _, out bool userInvalid);
            if (userInvalid)
            {
                WriteLog("\n[无芯] 所选起点离边界不足一个割缝，已改用自动起点。");
            }

            // One hole first; where more holes are allowed, a single-hole route that fails below a
            // split restarts the pocket with the split children cut from holes of their own.
            var splitRestart = config.NoCoreAllowMultiThreadingHoles ? new NoCoreSplitRestartState() : null;
            _noCoreSplitRestart = splitRestart;
            CamPolyline? route;
            CamVector2 routeEnd;
            try
            {
                route = BuildPocketClearingRoute(contour, start, config, out routeEnd);
            }
            finally
            {
                _noCoreSplitRestart = null;
            }
            if (route != null && splitRestart?.SingleHoleRouteFailed == true)
            {
                route = BuildNoCoreMultiHolePocketRoute(contour, start, config, threadingPaths, out routeEnd);
            }
            if (route == null || route.NumberOfVertices == 0)
            {
                threadingPaths.Clear();
                return null;
            }

            CamVector2 entry = GeometryHelper.GetClosestPointToPolyline(contour, routeEnd, out double entryParam);
            if (CamVector2.DistanceSquared(entry, route.GetPointAt(route.NumberOfVertices - 1)) > 1e-10f)
            {
                route.AddVertex(entry.X, entry.Y);
            }
            int contourStart = route.NumberOfVertices - 1;
            GeometryHelper.ExtractPartialPolyline(route, contour, entryParam, entryParam + contour.NumberOfVertices);
            route.ContourStartIndex = contourStart;
            route.ContourEndIndex = route.NumberOfVertices - 1;
            route.IsClosed = false;
            route.HasLocalNoCoreBody = true;
            contourEnd = route.GetPointAt(route.ContourEndIndex);
            passEnd = contourEnd;
            contourCcw = GeometryHelper.IsCounterClockwise(contour);
            return route;
        }

        /// <summary>
        /// Phase 1 of partial coreless cutting as passes of their own: each zone is cleared from
        /// its start hole before the main passes (a vertical wire on a four-axis part).
        /// </summary>
        private bool TryAppendPartialNoCoreLegacyPhase1Paths(
            CamPolyline ent,
            PartialNoCorePhase1Context context,
            JobConfig config,
            double offset,
            bool reverse,
            bool is4Axis,
            CamPolyline rawTop,
            List<CamPolyline> partPath,
            List<CamPolyline> topPaths)
        {
            foreach (DestructionZone zone in context.Config.Zones.Where(z => z?.Boundary != null && z.Boundary.NumberOfVertices >= 3))
            {
                CamVector2 start = zone.StartHole ?? context.ThreadingHolePoint ?? GetCachedNoCoreAutoStartPoint(zone.Boundary, config.NoCoreKerf);
                CamPolyline route = BuildPocketClearingRoute(zone.Boundary, start, config, out _);
                if (route == null || route.NumberOfVertices < 2)
                {
                    WriteLog($"\n[局部无芯] 危险区 {zone.Index + 1} 无法从单孔清除，已取消生成。", false);
                    return false;
                }

                route.IsClosed = false;
                route.SuppressPause = true;
                route.OpenLogicalIndex = 0;
                route.HasLocalNoCoreBody = true;
                route.ContourStartIndex = 0;
                route.ContourEndIndex = route.NumberOfVertices - 1;
                partPath.Add(route);
                if (is4Axis && rawTop != null)
                {
                    topPaths.Add(GeometryHelper.ClonePolyline(route));
                }
            }
            return true;
        }

        /// <summary>
        /// Partial coreless cutting inside the first main pass: the zones are cleared first and
        /// the wire then runs on to the pass's own lead-in.
        /// </summary>
        private bool TryIntegratePartialNoCoreIntoMainPass(PartialNoCorePhase1Context context, JobConfig config, double offset, bool reverse, CamPolyline pass, out CamPolyline integrated)
        {
            integrated = pass;
            var prefix = new CamPolyline();
            foreach (DestructionZone zone in context.Config.Zones.Where(z => z?.Boundary != null && z.Boundary.NumberOfVertices >= 3))
            {
                CamVector2 start = prefix.NumberOfVertices > 0
                    ? prefix.GetPointAt(prefix.NumberOfVertices - 1)
                    : zone.StartHole ?? context.ThreadingHolePoint ?? GetCachedNoCoreAutoStartPoint(zone.Boundary, config.NoCoreKerf);
                CamPolyline route = BuildPocketClearingRoute(zone.Boundary, start, config, out _);
                if (route == null)
                {
                    WriteLog($"\n[局部无芯] 危险区 {zone.Index + 1} 无法并入主割，已取消生成。", false);
                    return false;
                }

                for (int i = prefix.NumberOfVertices > 0 ? 1 : 0; i < route.NumberOfVertices; i++)
                {
                    CamVector2 p = route.GetPointAt(i);
                    if (prefix.NumberOfVertices > 0) prefix.SetBulgeAt(prefix.NumberOfVertices - 1, route.GetBulgeAt(i - 1 < 0 ? 0 : i - 1));
                    prefix.AddVertex(p.X, p.Y);
                }
            }

            if (prefix.NumberOfVertices == 0)
            {
                return true;
            }

            var result = new CamPolyline { IsClosed = pass.IsClosed };
            for (int i = 0; i < prefix.NumberOfVertices; i++)
            {
                CamVector2 p = prefix.GetPointAt(i);
                result.AddVertex(p.X, p.Y, i < prefix.NumberOfVertices - 1 ? prefix.GetBulgeAt(i) : 0.0);
            }
            int shift = result.NumberOfVertices;
            for (int i = 0; i < pass.NumberOfVertices; i++)
            {
                CamVector2 p = pass.GetPointAt(i);
                result.AddVertex(p.X, p.Y, pass.GetBulgeAt(i));
            }
            CopyPassMarks(pass, result);
            result.ContourStartIndex = pass.ContourStartIndex + shift;
            result.ContourEndIndex = pass.ContourEndIndex + shift;
            result.HasLocalNoCoreBody = true;
            integrated = result;
            return true;
        }

        /// <summary>
        /// Bottom and top passes must pair segment for segment, or be mapped by at least two sync
        /// links. With a one-to-one source pair the top takes the bottom's contour indices.
        /// </summary>
        private bool CheckAndHandle4AxisSyncCore(CamPolyline bottom, CamPolyline top, string label, bool isImplicitTop, List<SyncLink> links, bool isPairClosed, bool require1to1SyncAlignFix)
        {
            if (bottom == null || top == null)
            {
                return false;
            }

            if (bottom.NumberOfVertices == top.NumberOfVertices)
            {
                if (require1to1SyncAlignFix)
                {
                    top.ContourStartIndex = bottom.ContourStartIndex;
                    top.ContourEndIndex = bottom.ContourEndIndex;
                }
                return true;
            }

            if (!isImplicitTop && links != null && links.Count >= 2)
            {
                Debug4AxisExit($"[4AxisSync] {label} mapped by {links.Count} links (closed={isPairClosed})");
                return true;
            }

            // Same contour, different lead or lead-out vertex counts: the shorter lead (exit) is
            // padded with a repeat of its first (last) vertex, so the guides move in step.
            if (bottom.ContourStartIndex >= 0 && top.ContourStartIndex >= 0 &&
                bottom.ContourEndIndex - bottom.ContourStartIndex == top.ContourEndIndex - top.ContourStartIndex)
            {
                PadPassLead(bottom, top.ContourStartIndex - bottom.ContourStartIndex);
                PadPassLead(top, bottom.ContourStartIndex - top.ContourStartIndex);
                int bottomTail = bottom.NumberOfVertices - 1 - bottom.ContourEndIndex;
                int topTail = top.NumberOfVertices - 1 - top.ContourEndIndex;
                PadPassTail(bottom, topTail - bottomTail);
                PadPassTail(top, bottomTail - topTail);
                if (bottom.NumberOfVertices == top.NumberOfVertices)
                {
                    return true;
                }
            }

            WriteLog($"\n[异形同步] {label}：上下轨迹段数不一致 (下 {bottom.NumberOfVertices} / 上 {top.NumberOfVertices})，且无可用同步线。", false);
            return false;
        }

        private static void PadPassLead(CamPolyline path, int count)
        {
            if (count <= 0 || path.NumberOfVertices == 0)
            {
                return;
            }

            var vertices = Enumerable.Range(0, path.NumberOfVertices).Select(i => (path.GetPointAt(i), path.GetBulgeAt(i))).ToList();
            CamVector2 first = vertices[0].Item1;
            vertices.InsertRange(0, Enumerable.Repeat((first, 0.0), count));
            int pause = path.OpenPauseIndex >= 0 ? path.OpenPauseIndex + count : -1;
            RebuildPolylineInPlace(path, vertices, path.ContourStartIndex + count, path.ContourEndIndex + count, pause, -1, old => old + count);
        }

        private static void PadPassTail(CamPolyline path, int count)
        {
            if (count <= 0 || path.NumberOfVertices == 0)
            {
                return;
            }

            CamVector2 last = path.GetPointAt(path.NumberOfVertices - 1);
            for (int i = 0; i < count; i++)
            {
                path.AddVertex(last.X, last.Y);
            }
        }

        private bool CheckAndHandle4AxisSync(CamPolyline bottom, CamPolyline top, string label, bool isImplicitTop, List<SyncLink> links, bool isPairClosed)
        {
            return CheckAndHandle4AxisSyncCore(bottom, top, label, isImplicitTop, links, isPairClosed, false);
        }

        /// <summary>
        /// A residual (tab) piece is short, so none of its arcs can sweep over half a turn; one
        /// that does was taken the long way round and is replaced by its complement arc.
        /// </summary>
        private void ApplyResidualArcComplementFix(CamPolyline residual, CamPolyline ent, bool isPlain2D, string scope)
        {
            if (residual == null || residual.ContourStartIndex < 0)
            {
                return;
            }

            int last = Math.Min(residual.ContourEndIndex, residual.NumberOfVertices - 1);
            for (int i = residual.ContourStartIndex; i < last; i++)
            {
                double bulge = residual.GetBulgeAt(i);
                if (Math.Abs(bulge) > 1.0 + 1e-9)
                {
                    residual.SetBulgeAt(i, -1.0 / bulge);
                    DebugResidualExit($"[ResidualArcFix] scope={scope} seg={i} bulge={bulge:F4} plain2D={isPlain2D}");
                }
            }
        }

        /// <summary>
        /// A die kept on a tab: the first cut stops before the tab, the remainder of the contour
        /// becomes pass 1 (an open pass carrying the slug pause at its end), and the first cut
        /// loses its lead-out. The top gets the same split.
        /// </summary>
        private bool TryInjectDiePreCutPauseEvents(CamPart part, double stayLen, out string failureReason)
        {
            failureReason = string.Empty;
            if (part?.Paths == null || part.Paths.Count == 0 || stayLen < 0.001)
            {
                return true;
            }

            if (!TryBuildDiePreCutRemainder(part.Paths[0], stayLen, out CamPolyline bottomRemainder))
            {
                failureReason = "凹模预切：无法确定留料段，已中止生成。";
                return false;
            }

            CamPolyline topRemainder = null;
            bool hasTop = part.TopPaths != null && part.TopPaths.Count == part.Paths.Count;
            if (hasTop && !TryBuildDiePreCutRemainder(part.TopPaths[0], stayLen, out topRemainder))
            {
                failureReason = "凹模预切：上层留料段无法与下层对应，已中止生成。";
                return false;
            }

            int pauseVertex = bottomRemainder.ContourEndIndex;
            bottomRemainder.Events.Add(new MachineEvent
            {
                Position = bottomRemainder.GetPointAt(pauseVertex),
                Code = "M00",
                Description = NcGenerator.DieMainEndPauseDescription,
                VertexIndex = pauseVertex,
                Reason = MachineEventReason.AntiDrop,
                Anchor = WithVertexHint(BuildPassEndAnchor(), pauseVertex)
            });
            part.Paths[0] = TrimPassLeadOutByContourEnd(part.Paths[0]);
            part.Paths.Insert(1, bottomRemainder);
            if (hasTop)
            {
                part.TopPaths[0] = TrimPassLeadOutByContourEnd(part.TopPaths[0]);
                part.TopPaths.Insert(1, topRemainder);
            }
            return true;
        }

        private bool TryBuildDiePreCutRemainder(CamPolyline main, double stayLen, out CamPolyline remainder)
        {
            remainder = null;
            if (main == null || main.ContourStartIndex < 0 || main.ContourEndIndex <= main.ContourStartIndex ||
                !_passOffsetContours.TryGetValue(main, out CamPolyline contour))
            {
                return false;
            }

            CamVector2 endPoint = main.GetPointAt(main.ContourEndIndex);
            CamVector2 startPoint = main.GetPointAt(main.ContourStartIndex);
            GeometryHelper.GetClosestPointToPolyline(contour, endPoint, out double pEnd);
            GeometryHelper.GetClosestPointToPolyline(contour, startPoint, out double pStart);
            // The remainder runs on in the cutting direction; of the two arcs between the points
            // that is the shorter one, the tab.
            var forward = new CamPolyline();
            forward.AddVertex(endPoint.X, endPoint.Y);
            GeometryHelper.ExtractPartialPolyline(forward, contour, pEnd, pStart);
            var backward = new CamPolyline();
            backward.AddVertex(startPoint.X, startPoint.Y);
            GeometryHelper.ExtractPartialPolyline(backward, contour, pStart, pEnd);
            CamPolyline tab = forward.Length <= backward.Length ? forward : GeometryHelper.ReversePolyline(backward);
            if (tab.NumberOfVertices < 2 || tab.Length > stayLen * 3.0 + 1e-3)
            {
                return false;
            }

            remainder = new CamPolyline { IsClosed = false };
            for (int i = 0; i < tab.NumberOfVertices; i++)
            {
                CamVector2 p = tab.GetPointAt(i);
                remainder.AddVertex(p.X, p.Y, i < tab.NumberOfVertices - 1 ? tab.GetBulgeAt(i) : 0.0);
            }
            remainder.ContourStartIndex = 0;
            remainder.ContourEndIndex = remainder.NumberOfVertices - 1;
            // The first cut's lead-out is carried over to the end of the remainder.
            if (main.ContourEndIndex < main.NumberOfVertices - 1)
            {
                CamVector2 exit = main.GetPointAt(main.NumberOfVertices - 1) - endPoint;
                CamVector2 end = remainder.GetPointAt(remainder.ContourEndIndex) + exit;
                remainder.AddVertex(end.X, end.Y);
            }
            remainder.OpenLogicalIndex = 0;
            remainder.OpenCompIsLeft = main.ContourDirIsCCW == true;
            remainder.ContourDirIsCCW = main.ContourDirIsCCW;
            return true;
        }

        /// <summary>
        /// Gives the implicit top source vertices where the first top pass enters and leaves the
        /// contour, so the bridge ends line up with the bottom's.
        /// </summary>
        private static bool TryPadSourceTopForBridgeAlignment(CamPart part)
        {
            CamPolyline top = part?.SourceTop;
            CamPolyline topPass = part?.TopPaths != null && part.TopPaths.Count > 0 ? part.TopPaths[0] : null;
            if (top == null || topPass == null || topPass.ContourStartIndex < 0 || topPass.ContourEndIndex < 0)
            {
                return false;
            }

            bool changed = false;
            foreach (int index in new[] { topPass.ContourStartIndex, topPass.ContourEndIndex })
            {
                CamVector2 foot = GeometryHelper.GetClosestPointToPolyline(top, topPass.GetPointAt(index), out double param);
                int seg = (int)Math.Floor(param);
                double frac = param - seg;
                if (frac < 1e-6 || frac > 1 - 1e-6 || (!top.IsClosed && seg >= top.NumberOfVertices - 1))
                {
                    continue;
                }

                var vertices = Enumerable.Range(0, top.NumberOfVertices).Select(i => (top.GetPointAt(i), top.GetBulgeAt(i))).ToList();
                double bulge = vertices[seg].Item2;
                double first = Math.Abs(bulge) > 1e-9 ? Math.Tan(Math.Atan(bulge) * frac) : 0.0;
                double second = Math.Abs(bulge) > 1e-9 ? Math.Tan(Math.Atan(bulge) * (1 - frac)) : 0.0;
                vertices[seg] = (vertices[seg].Item1, first);
                vertices.Insert(seg + 1, (foot, second));
                top.Clear();
                foreach (var (p, b) in vertices) top.AddVertex(p.X, p.Y, b);
                changed = true;
            }
            return changed;
        }
    }
}

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// A die whose pass 1 is the pre-cut remainder: the first skim starts where the remainder
        /// ended instead of at the threading hole.
        /// </summary>
        private static bool ApplyDiePreCutPassFirstEntryPathReuse(CamPart part)
        {
            if (part?.Paths == null || part.Paths.Count < 3 || !NcGenerator.IsDiePreCutRemainingMainPass(part, 1))
            {
                return false;
            }

            bool changed = AlignTwoStageFollowPassToPreviousEnd(part.Paths[1], part.Paths[2], null, out bool usedContourEnd);
            if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
            {
                changed |= AlignTwoStageFollowPassToPreviousEnd(part.TopPaths[1], part.TopPaths[2], usedContourEnd, out _);
            }
            return changed;
        }

        /// <summary>
        /// Rebuilds a pass's lead-out as one straight move along the contour normal at its end,
        /// on the side the old lead-out left to, as long as the exit length (with keepLonger an
        /// already longer lead-out stays; for the first finish pass the old length is the cap).
        /// </summary>
        private static bool ResetPassExitToMainOffsetNormal(CamPolyline path, JobConfig config, bool keepLonger, bool isFirstFinishPass = false)
        {
            if (path == null || config == null || path.ContourEndIndex < 1 || path.ContourEndIndex >= path.NumberOfVertices - 1)
            {
                return false;
            }

            int ce = path.ContourEndIndex;
            CamVector2 end = path.GetPointAt(ce);
            CamVector2 oldExit = path.GetPointAt(path.NumberOfVertices - 1);
            double oldLength = CamVector2.Distance(end, oldExit);
            double length = ResolveActualExitLengthLimit(config);
            if (isFirstFinishPass) length = Math.Min(length, oldLength);
            if ((keepLonger && oldLength >= length) || length <= 1e-6)
            {
                return false;
            }

            CamVector2 before = path.GetPointAt(ce - 1);
            CamVector2 tangent = end - before;
            if (Math.Abs(path.GetBulgeAt(ce - 1)) > 1e-9)
            {
                ArcParams arc = GeometryHelper.GetArcParams(before, end, path.GetBulgeAt(ce - 1));
                CamVector2 radial = end - arc.Center;
                tangent = path.GetBulgeAt(ce - 1) > 0 ? new CamVector2(-radial.Y, radial.X) : new CamVector2(radial.Y, -radial.X);
            }
            if (tangent.LengthSquared() < 1e-12f)
            {
                return false;
            }

            CamVector2 normal = CamVector2.Normalize(new CamVector2(-tangent.Y, tangent.X));
            if (CamVector2.Dot(oldExit - end, normal) < 0) normal = -normal;
            CamVector2 exit = end + normal * (float)length;
            if (path.NumberOfVertices - 1 == ce + 1 && CamVector2.DistanceSquared(exit, oldExit) <= 1e-10f)
            {
                return false;
            }

            var vertices = Enumerable.Range(0, ce + 1).Select(i => (path.GetPointAt(i), i < ce ? path.GetBulgeAt(i) : 0.0)).ToList();
            vertices.Add((exit, 0.0));
            RebuildPolylineInPlace(path, vertices, path.ContourStartIndex, ce, path.OpenPauseIndex, ce, old => old <= ce ? old : (int?)null);
            path.ControllerExitOuterPoint = exit;
            return true;
        }

        /// <summary>
        /// An intermediate two-stage pass hands the wire straight to the next pass at its
        /// contour end, so its lead-out is dropped.
        /// </summary>
        private static bool TrimTwoStageIntermediateMainExit(CamPolyline path)
        {
            if (path == null || path.ContourEndIndex < 0 || path.ContourEndIndex >= path.NumberOfVertices - 1)
            {
                return false;
            }

            int ce = path.ContourEndIndex;
            var vertices = Enumerable.Range(0, ce + 1).Select(i => (path.GetPointAt(i), i < ce ? path.GetBulgeAt(i) : 0.0)).ToList();
            RebuildPolylineInPlace(path, vertices, path.ContourStartIndex, ce, path.OpenPauseIndex, ce, old => old <= ce ? old : (int?)null);
            path.ControllerExitOuterPoint = path.GetPointAt(ce);
            return true;
        }

        /// <summary>
        /// Two-stage order by part: each pass after the first continues from where the one
        /// before it ended (the intermediate lead-outs dropped), top passes following the bottom.
        /// </summary>
        private static bool ApplyTwoStageEntryPathReuse(CamPart part)
        {
            if (part?.Paths == null || part.Paths.Count < 2 || part.UKeySlantThreading)
            {
                return false;
            }

            bool pairedTop = part.TopPaths != null && part.TopPaths.Count == part.Paths.Count;
            bool changed = false;
            for (int i = 1; i < part.Paths.Count; i++)
            {
                changed |= TrimTwoStageIntermediateMainExit(part.Paths[i - 1]);
                changed |= AlignTwoStageFollowPassToPreviousEnd(part.Paths[i - 1], part.Paths[i], null, out bool usedContourEnd);
                if (pairedTop)
                {
                    bool resolvable = IsTwoStagePassEndpointResolvable(part.Paths[i - 1], part.Paths[i]);
                    changed |= TrimTwoStageIntermediateMainExit(part.TopPaths[i - 1]);
                    changed |= AlignTwoStageFollowPassToPreviousEnd(part.TopPaths[i - 1], part.TopPaths[i], resolvable ? usedContourEnd : (bool?)null, out _);
                }
            }
            return changed;
        }

        /// <summary>
        /// Return to the threading hole before the wire cut: the pass gets a last move back to
        /// the hole, directly or (rough/finish order) back along its entry lead first.
        /// </summary>
        private static void ApplyReturnBeforeCutToPass(CamPart part, int passIndex, bool returnDirectly)
        {
            if (part?.Paths == null || passIndex < 0 || passIndex >= part.Paths.Count)
            {
                return;
            }

            AppendReturnToHole(part.Paths[passIndex], part.ThreadingHolePoint, returnDirectly);
            if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
            {
                CamVector2? topHole = part.UKeyTopThreadPointT ?? part.ThreadingHolePoint;
                AppendReturnToHole(part.TopPaths[passIndex], topHole, returnDirectly);
            }
        }

        private static void AppendReturnToHole(CamPolyline path, CamVector2? hole, bool returnDirectly)
        {
            if (path == null || path.NumberOfVertices == 0)
            {
                return;
            }

            CamVector2 target = hole ?? path.GetPointAt(0);
            if (CamVector2.DistanceSquared(path.GetPointAt(path.NumberOfVertices - 1), target) <= 1e-10f)
            {
                return;
            }

            if (!returnDirectly && path.ControllerEntryOuterPoint.HasValue &&
                CamVector2.DistanceSquared(path.ControllerEntryOuterPoint.Value, target) > 1e-10f &&
                CamVector2.DistanceSquared(path.ControllerEntryOuterPoint.Value, path.GetPointAt(path.NumberOfVertices - 1)) > 1e-10f)
            {
                path.AddVertex(path.ControllerEntryOuterPoint.Value.X, path.ControllerEntryOuterPoint.Value.Y);
            }
            path.AddVertex(target.X, target.Y);
            path.ControllerExitOuterPoint = target;
        }
    }
}

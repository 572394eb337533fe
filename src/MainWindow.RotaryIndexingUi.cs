/*
 * Runs the main window's rotary-axis work: it shows or hides the rotary controls, applies an
 * indexing pose and angle array to selected parts, builds the posed 3-D preview geometry, and
 * turns the cylindrical wrap panel's preview into a simulation session. A setting change goes
 * through RotaryIndexingSettingChanged, which refreshes the controls, saves the user config,
 * reconfigures the wrap panel when that function is selected, rebuilds the simulation and redraws.
 * While RefreshRotaryIndexingUiState sets controls, the _isRefreshingRotaryUi flag makes the
 * change handler ignore the events those updates raise. Preview polylines are mapped back to the
 * source polylines they stand for, and both preview maps are cleared on each registration. The
 * wrap simulation replaces the shared simulation maps and the last results with paths unrolled
 * onto the cylinder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 旋转轴分度界面、姿态预览与柱面缠绕入口
    // ==========================================

    // Rotary texts are written and read back in one culture, whatever the system's is.
    private static readonly CultureInfo RotaryUiCulture = CultureInfo.InvariantCulture;

    // The unwind limit margin (degrees) the rotary configs are built with; it equals the
    // RotaryIndexingConfig default.
    private const double RotaryUnwindLimitMarginDeg = 10.0;

    // 3-D shape of each rotary preview polyline: line-segment point pairs (outline and, for plain
    // parts, the workpiece cage), keyed by the displayed polyline.
    private readonly Dictionary<CamPolyline, Point3DCollection> _rotaryPreview3DPolylines = new();
    private IReadOnlyList<CamPart>? _rotaryPreviewCoordinateSourceParts;
    private CamCoordinateSystem? _rotaryPreviewCoordinateSystem;
    /// <summary>
    /// Set only while RefreshRotaryIndexingUiState runs. It stops that method from running again
    /// inside itself and makes the change handler skip events raised by its own control updates.
    /// </summary>
    private bool _isRefreshingRotaryUi;
    /// <summary>
    /// Makes sure the wrap panel's events are subscribed only once per window.
    /// </summary>
    private bool _cylindricalWrapPanelHooked;

    private void RotaryIndexingSettingChanged(object sender, RoutedEventArgs e)
    {
        // Events raised while the user config is applied, during start-up, or by a UI refresh are
        // ignored, so those changes made by code do not save or redraw.
        if (_isApplyingUserConfig || _isInitializingUi || _isRefreshingRotaryUi) return;
        // A typed diameter switches to manual; an empty or unreadable one returns to the estimate.
        if (ReferenceEquals(sender, TxtRotaryCylinderDiameter))
        {
            // For example, "25" keeps manual mode, while "0", "-3" or "abc" switch to auto and the
            // text is replaced by the estimated diameter.
            _rotaryCylinderDiameterAuto = !TryReadRotaryDouble(TxtRotaryCylinderDiameter.Text, out double typed) || typed <= 0;
            if (_rotaryCylinderDiameterAuto) SetRotaryText(TxtRotaryCylinderDiameter, ResolveRotaryCylinderDiameterDefault());
        }

        RefreshRotaryIndexingUiState();
        // The config is saved only once the window is loaded. Before that, the controls may still
        // be holding their initial values.
        if (IsLoaded) SaveUserConfig();
        if (IsCylindricalWrapFunctionSelected()) ConfigureCylindricalWrapPanel(false);
        // The preview and any simulation follow the new axes.
        if (_generatedParts.Count > 0) RebuildSimulationData();
        DrawResults();
        Update3DPreview();
    }

    private void RefreshRotaryIndexingUiState()
    {
        // Stops the method from running again when a control it sets raises a change event that
        // leads back here.
        if (_isRefreshingRotaryUi) return;
        _isRefreshingRotaryUi = true;
        try
        {
            EnsureCylindricalWrapPanelHooked();
            // The controls may not exist yet, so a missing combo box counts as index 0, which is
            // single-axis. Index 1 is the dual-axis topology.
            bool dualAxis = (CmbRotaryTopology?.SelectedIndex ?? 0) == 1;
            SetRotaryAxis2UiEnabled(dualAxis);
            if (TxtRotaryPoseSpin != null) TxtRotaryPoseSpin.IsEnabled = dualAxis;
            // TableTable mounts the work on the second table; the mount angle only applies to TiltSpin.
            if (PanelRotaryMountAngle != null) PanelRotaryMountAngle.Visibility = dualAxis ? Visibility.Collapsed : Visibility.Visible;
            // Each header shows its axis address in normalized form; "W" is passed as the fallback
            // when the address box is null.
            if (TxtRotaryAxis1Header != null) TxtRotaryAxis1Header.Text = $"轴1（{NormalizeRotaryAxisAddress(TxtRotaryTiltAddress?.Text, "W")}）";
            if (TxtRotaryAxis2Header != null) TxtRotaryAxis2Header.Text = $"轴2（{NormalizeRotaryAxisAddress(TxtRotarySpinAddress?.Text, "W")}）";

            // Selecting the wrap function swaps the indexing settings for the wrap settings and
            // shows the wrap preview button.
            bool wrap = IsCylindricalWrapFunctionSelected();
            if (PanelRotaryIndexingSettings != null) PanelRotaryIndexingSettings.Visibility = wrap ? Visibility.Collapsed : Visibility.Visible;
            if (PanelCylindricalWrapSettings != null) PanelCylindricalWrapSettings.Visibility = wrap ? Visibility.Visible : Visibility.Collapsed;
            if (BtnCylindricalWrapPreview != null) BtnCylindricalWrapPreview.Visibility = wrap ? Visibility.Visible : Visibility.Collapsed;

            bool indexing = IsRotaryIndexingEnabledFromUi();
            // Apply-mode index 1 shows the angle-array settings.
            bool array = (CmbRotaryApplyMode?.SelectedIndex ?? 0) == 1;
            if (PanelRotaryIndexingParameters != null) PanelRotaryIndexingParameters.IsEnabled = indexing;
            if (PanelRotaryArraySettings != null) PanelRotaryArraySettings.Visibility = array ? Visibility.Visible : Visibility.Collapsed;
            // The fixed-station processes exist only for angle arrays.
            if (CmbRotaryProcessMode != null) CmbRotaryProcessMode.IsEnabled = indexing && array;
            if (BtnRotaryApplyPose != null) BtnRotaryApplyPose.IsEnabled = indexing;
            if (TxtRotarySelectedPose != null) TxtRotarySelectedPose.Text = GetSelectedRotaryPoseSummary();
        }
        finally
        {
            // Cleared in finally, so an exception during a refresh does not block every later
            // refresh.
            _isRefreshingRotaryUi = false;
        }
    }

    /// <summary>
    /// The wrap panel's own inputs are saved to the user config as they change; its status
    /// messages (summary, warnings, errors) go to the log.
    /// </summary>
    private void EnsureCylindricalWrapPanelHooked()
    {
        // A missing panel leaves the flag unset, so a later refresh can still hook it. The
        // handlers are never removed.
        if (_cylindricalWrapPanelHooked || CylindricalWrapPanel == null) return;
        _cylindricalWrapPanelHooked = true;
        CylindricalWrapPanel.StatusMessageChanged += (message, isError) => WriteLog((isError ? "\n[错误] " : "\n") + message);
        CylindricalWrapPanel.UserSettingsChanged += () =>
        {
            // Uses the same guards as the rotary change handler, so panel changes made while a
            // config is loaded are not saved again.
            if (IsLoaded && !_isApplyingUserConfig && !_isInitializingUi) SaveUserConfig();
        };
    }

    private void BtnRotaryApplyPose_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: selection, indexing mode, config, reading the pose and pattern,
        // each index pose, and then each pattern. No part is changed until all of them pass.
        var targets = ResolveSelectedRotaryTargetParts();
        if (targets.Count == 0)
        {
            MessageBox.Show("请先选中已生成轨迹或对应源图元，再应用旋转轴姿态。", "旋转轴分度");
            return;
        }

        var config = BuildRotaryIndexingConfigFromUi();
        if (config.Mode != RotaryPoseMode.Indexing)
        {
            MessageBox.Show("请先启用旋转轴分度。", "旋转轴分度");
            return;
        }

        if (!RotaryIndexing.TryValidateConfig(config, out string error))
        {
            MessageBox.Show(error, "旋转轴分度");
            return;
        }

        // If reading the pose or the pattern fails, the method returns here without showing a
        // message box of its own.
        if (!TryReadRotaryPoseFromUi(out var pose) || !TryReadRotaryPatternFromUi(pose, out var pattern)) return;
        // An angle array starts at its first index; every index must lie within the axis limits.
        var partPose = new RotaryPose { Axis1Deg = pattern.StartAxis1Deg, Axis2Deg = pattern.Axis2Deg };
        for (int i = 0; i < targets.Count; i++)
        {
            // Math.Max(1, Count) still validates the start pose when the count is zero or less.
            // For example, start 0, step 90 and count 4 check 0, 90, 180 and 270 degrees.
            for (int k = 0; k < Math.Max(1, pattern.Count); k++)
            {
                var indexPose = new RotaryPose { Axis1Deg = pattern.StartAxis1Deg + (pattern.StepAxis1Deg * k), Axis2Deg = pattern.Axis2Deg };
                if (!RotaryIndexing.TryValidatePose(config, indexPose, i, out error))
                {
                    MessageBox.Show(error, "旋转轴分度");
                    return;
                }
            }

            // The pattern is also checked against each target part, in addition to the single-pose
            // checks above.
            if (!RotaryIndexing.TryValidatePattern(targets[i], pattern, config, out error))
            {
                MessageBox.Show(error, "旋转轴分度");
                return;
            }
        }

        foreach (var part in targets)
        {
            part.RotaryPoseMode = RotaryPoseMode.Indexing;
            // Clone gives each part and each operation its own pose and pattern objects instead of
            // one shared instance.
            part.RotaryPose = partPose.Clone();
            part.RotaryIndexingPattern = pattern.Clone();
            // Stored on the source operations too, so regenerating the part keeps the pose.
            foreach (var source in ResolvePartSourceEntities(part))
            {
                // The source gets an entity id first, so that an operation can be found or created
                // for it. A new operation targets that id.
                var entityId = ActiveDocument.EnsureEntityId(source);
                var operation = ActiveDocument.GetOrCreateOperation(entityId, () => new CamOperation { TargetEntityId = entityId });
                operation.RotaryPoseMode = RotaryPoseMode.Indexing;
                operation.RotaryPose = partPose.Clone();
                operation.RotaryIndexingPattern = pattern.Clone();
            }
        }

        // The simulation, controls, drawing and 3-D view are rebuilt, and the session is saved so
        // the new poses carry over.
        RebuildSimulationData();
        RefreshRotaryIndexingUiState();
        DrawResults();
        Update3DPreview();
        SaveLastSession();
        WriteLog($"\n[旋转轴分度] 已为 {targets.Count} 个零件应用：{FormatRotaryPatternForUi(pattern)}");
    }

    private static bool HasRotaryIndexingAngleArray(IReadOnlyList<CamPart>? parts)
    {
        // A null list gives false. A part counts only when it is in indexing mode with an angle
        // array of more than one index, so a one-index array is treated as a single pose.
        return parts != null && parts.Any(part =>
            part?.RotaryPoseMode == RotaryPoseMode.Indexing &&
            part.RotaryIndexingPattern?.ApplyMode == RotaryIndexingApplyMode.AngleArray &&
            part.RotaryIndexingPattern.Count > 1);
    }

    /// <summary>
    /// True when a turn takes geometry out of the XY plane: a used axis not parallel to Z.
    /// </summary>
    private static bool UsesNonPlanarRotaryPreview(RotaryIndexingConfig config)
    {
        static bool Tilted(Vector3? direction)
        {
            // A missing direction is read as Z, and a near-zero vector also counts as untilted.
            var axis = direction ?? Vector3.UnitZ;
            if (axis.LengthSquared() < 1e-12f) return false;
            // After normalizing, only the Z component matters. (0,0,-1) gives |Z| = 1, which is
            // not tilted; (1,0,0) gives Z = 0, which is tilted.
            return Math.Abs(Math.Abs(Vector3.Normalize(axis).Z) - 1.0) > 1e-6;
        }

        // Axis 2 is considered only for TableTable, where it also turns the work.
        return Tilted(config.Axis1.DirectionAtZero) ||
               (config.KinematicTopology == RotaryKinematicTopology.TableTable && Tilted(config.Axis2.DirectionAtZero));
    }

    /// <summary>
    /// An explicit four-axis part that only stands for its definition: no pass has been generated.
    /// </summary>
    private static bool IsExplicitDefinitionPlaceholderPart(CamPart part)
    {
        // Null paths and paths with fewer than two vertices count as empty.
        return part != null &&
               part.IsExplicit4Axis &&
               (part.Paths.Count == 0 || part.Paths.All(path => path == null || path.NumberOfVertices < 2));
    }

    /// <summary>
    /// The outlines that size the workpiece cylinder: the source contours, else the passes.
    /// </summary>
    private static IEnumerable<CamPolyline> EnumerateRotaryCylinderSourcePolylines(CamPart part)
    {
        // If either source contour exists, only the contours are used, even if just one of them is
        // present, and the passes are ignored.
        if (part.SourceBottom != null || part.SourceTop != null)
        {
            if (part.SourceBottom != null) yield return part.SourceBottom;
            if (part.SourceTop != null) yield return part.SourceTop;
            yield break;
        }

        // Bottom passes come first, then top passes when there are any. Null entries are skipped.
        foreach (var path in part.Paths.Concat(part.TopPaths ?? Enumerable.Empty<CamPolyline>()))
        {
            if (path != null) yield return path;
        }
    }

    /// <summary>
    /// A click on a posed preview polyline selects the source polyline it stands for. A new preview
    /// registration starts from empty maps.
    /// </summary>
    private void RegisterRotaryPreviewSelectionTargets(
        IReadOnlyList<CamPart> displayParts,
        IReadOnlyList<CamPart> sourceParts,
        IReadOnlyDictionary<int, int> sourcePartIndexByPartIndex)
    {
        _rotaryPreviewSelectionTargets.Clear();
        _rotaryPreview3DPolylines.Clear();
        // Each key is a display-part index and each value is a source-part index. Pairs out of
        // range on either side are skipped.
        foreach (var pair in sourcePartIndexByPartIndex)
        {
            if (pair.Key < 0 || pair.Key >= displayParts.Count || pair.Value < 0 || pair.Value >= sourceParts.Count) continue;
            CamPart display = displayParts[pair.Key];
            CamPart source = sourceParts[pair.Value];
            // Paths are paired by position, up to the shorter of the two lists.
            for (int j = 0; j < display.Paths.Count && j < source.Paths.Count; j++) Map(display.Paths[j], source.Paths[j]);
            if (display.TopPaths != null && source.TopPaths != null)
            {
                for (int j = 0; j < display.TopPaths.Count && j < source.TopPaths.Count; j++) Map(display.TopPaths[j], source.TopPaths[j]);
            }

            Map(display.SourceBottom, source.SourceBottom);
            Map(display.SourceTop, source.SourceTop);
        }

        void Map(CamPolyline? display, CamPolyline? source)
        {
            // A display polyline registered again keeps only its latest source.
            if (display != null && source != null) _rotaryPreviewSelectionTargets[display] = source;
        }
    }

    /// <summary>
    /// Posed parts, computed in the coordinate system, back on the drawing.
    /// </summary>
    private List<CamPart> BuildRotaryPreviewWorldParts(IReadOnlyList<CamPart> parts, CamCoordinateSystem system)
    {
        return BuildTransformedOutputParts(
            parts,
            polyline => CloneAndTransformPolyline(polyline, point => CoordToWorld(point, system)),
            point => CoordToWorld(point, system));
    }

    /// <summary>
    /// A source point at the guide plane planeZ, turned by the pose, as displayed: XY back on the
    /// drawing through the coordinate system, Z measured from the plane and lifted to displayZ.
    /// </summary>
    private Point3D TransformRotaryPreviewPoint(
        CamVector2 point,
        double planeZ,
        double displayZ,
        RotaryIndexingConfig config,
        RotaryPose pose,
        CamCoordinateSystem? displayCoordinateSystem)
    {
        // The point is lifted to the guide plane and turned in single precision, because the pose
        // math takes Vector3.
        var turned = RotaryIndexing.TransformPoint(config, pose, new Vector3((float)point.X, (float)point.Y, (float)planeZ));
        var xy = new CamVector2(turned.X, turned.Y);
        if (displayCoordinateSystem != null) xy = CoordToWorld(xy, displayCoordinateSystem);
        // Only the height change caused by the turn is kept. For example, planeZ 5, turned Z 8 and
        // displayZ 0 give a shown Z of 3. XY stays in coordinate-system space when no display
        // system is given.
        return new Point3D(xy.X, xy.Y, displayZ + (turned.Z - planeZ));
    }

    /// <summary>
    /// The posed polyline as 3-D line segments (arcs in chords); with a cage plane the workpiece
    /// prism is added: the outline at the upper plane and the edges between both.
    /// </summary>
    private Point3DCollection BuildRotaryPreview3DPolyline(
        CamPolyline source,
        RotaryIndexingConfig config,
        RotaryPose pose,
        double planeZ,
        double displayZ,
        CamCoordinateSystem? displayCoordinateSystem,
        double? cagePlaneZ,
        double cageHeight)
    {
        var segments = new Point3DCollection();
        var outline = SampleRotaryPreviewOutline(source);
        var bottom = outline.Select(p => TransformRotaryPreviewPoint(p, planeZ, displayZ, config, pose, displayCoordinateSystem)).ToList();
        // The bottom outline goes in as consecutive point pairs, one pair per drawn segment.
        AppendRotaryPreviewStrip(segments, bottom);
        // The cage is added only when a cage plane is given and the height is above 1e-6.
        // Otherwise only the outline is returned.
        if (cagePlaneZ.HasValue && cageHeight > 1e-6)
        {
            var top = outline.Select(p => TransformRotaryPreviewPoint(p, cagePlaneZ.Value, displayZ + cageHeight, config, pose, displayCoordinateSystem)).ToList();
            AppendRotaryPreviewStrip(segments, top);
            // Vertical edges are drawn only at the polyline vertices, not at the arc sample
            // points. Each edge is one bottom-top point pair.
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                segments.Add(TransformRotaryPreviewPoint(source.GetPointAt(i), planeZ, displayZ, config, pose, displayCoordinateSystem));
                segments.Add(TransformRotaryPreviewPoint(source.GetPointAt(i), cagePlaneZ.Value, displayZ + cageHeight, config, pose, displayCoordinateSystem));
            }
        }

        return segments;
    }

    private static List<CamVector2> SampleRotaryPreviewOutline(CamPolyline polyline)
    {
        var points = new List<CamVector2>();
        // A polyline with no vertices gives no points and therefore no segments.
        if (polyline.NumberOfVertices == 0) return points;
        points.Add(polyline.GetPointAt(0));
        // A closed polyline adds the segment from the last vertex back to the first.
        int segmentCount = polyline.IsClosed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        for (int i = 0; i < segmentCount; i++)
        {
            double bulge = polyline.GetBulgeAt(i);
            // Arcs are drawn in chords of at most 10 degrees.
            int steps = Math.Abs(bulge) > 1e-6 ? Math.Max(2, (int)Math.Ceiling(Math.Abs(4 * Math.Atan(bulge)) / (Math.PI / 18))) : 1;
            // The global parameter i + k/steps reaches the next vertex when k equals steps, so
            // each vertex is added once.
            for (int k = 1; k <= steps; k++) points.Add(GeometryHelper.GetPointAtGlobalParam(polyline, i + (k / (double)steps)));
        }

        return points;
    }

    private static void AppendRotaryPreviewStrip(Point3DCollection segments, IReadOnlyList<Point3D> strip)
    {
        // A strip of n points gives n−1 segments; a strip with one point or none adds nothing.
        for (int i = 1; i < strip.Count; i++)
        {
            segments.Add(strip[i - 1]);
            segments.Add(strip[i]);
        }
    }

    // ---------- Cylindrical wrap ----------

    private void CmbRotaryFunctionMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingUserConfig || _isInitializingUi) return;
        bool wrap = IsCylindricalWrapFunctionSelected();
        // A rebuild is needed only when a profile or pattern wrap session exists.
        if (!wrap && (_simCylindricalProfile != null || _simCylindricalWrapPattern != null))
        {
            // Leaving the wrap function drops its simulation; the parts' own simulation comes back.
            RebuildSimulationData();
        }

        RefreshRotaryIndexingUiState();
        if (wrap) ConfigureCylindricalWrapPanel(false);
        if (IsLoaded) SaveUserConfig();
        DrawResults();
    }

    private void BtnCylindricalWrapPreview_Click(object sender, RoutedEventArgs e)
    {
        // The panel is configured before its preview is read. The result message is logged whether
        // or not the build succeeds.
        ConfigureCylindricalWrapPanel(true);
        TryBuildCylindricalSimulationSession(out string message);
        WriteLog($"\n[柱面缠绕] {message}");
    }

    /// <summary>
    /// The wrap panel's current preview as a simulation: its toolpaths (profile) or grooves with
    /// the moves between them (pattern), unrolled onto the outer diameter.
    /// </summary>
    private bool TryBuildCylindricalSimulationSession(out string message)
    {
        // Any running or stepping simulation is stopped before the cylindrical sessions are
        // cleared and replaced.
        if (_simContinuousRunning) PauseContinuousSimulation();
        if (_simStepActive) FinishSimulationSession();
        ClearCylindricalSimulationSessions();
        var results = new List<CamPolyline>();
        SimCylinderSession session;
        // Function index 2 selects the profile wrap. Every other index reaches this method as the
        // pattern wrap.
        bool profileMode = (CmbRotaryFunctionMode?.SelectedIndex ?? 0) == 2;
        if (profileMode)
        {
            // Fails both when no preview exists and when the plan has no toolpaths.
            if (!CylindricalWrapPanel.TryGetProfilePreview(out var job, out var plan, out double outerDiameter) || plan!.Toolpaths.Count == 0)
            {
                message = "没有可模拟的轮廓缠绕预览，请先检查柱面缠绕参数。";
                return false;
            }

            // The wire height is 1.6 times the outer diameter. Every result path later gets this
            // height in the height map.
            session = new SimCylinderSession { OuterDiameter = outerDiameter, WireHeight = outerDiameter * 1.6 };
            // Turns a rotary angle into an arc length on the session radius. For example, a radius
            // of 10 and 90 degrees give about 15.708.
            double ArcLength(double deg) => deg * Math.PI / 180.0 * session.Radius;
            foreach (var toolpath in plan.Toolpaths.Where(t => t.Segments.Count > 0))
            {
                var path = new CamPolyline();
                // X is the axial position and Y the unrolled angle. The first segment's start is
                // added, then each segment's end, so consecutive segments are treated as
                // connected.
                path.AddVertex(toolpath.Segments[0].Start.X, ArcLength(toolpath.Segments[0].RotaryStart), 0.0);
                foreach (var segment in toolpath.Segments) path.AddVertex(segment.End.X, ArcLength(segment.RotaryEnd), 0.0);
                session.Paths.Add(path);
                results.Add(path);
            }

            // The session starts at the first toolpath's rotary start, even if that toolpath has
            // no segments.
            session.StartRotationDeg = plan.Toolpaths[0].StartRotary;
            _simCylindricalProfile = session;
        }
        else
        {
            if (!CylindricalWrapPanel.TryGetPatternPreview(out var job, out var plan))
            {
                message = "没有可模拟的花纹缠绕预览，请先检查柱面缠绕参数。";
                return false;
            }

            session = new SimCylinderSession
            {
                OuterDiameter = job!.OuterDiameter,
                WireHeight = job.OuterDiameter * 1.6,
                SafeRadial = CylindricalWrapPlanner.ResolvePhysicalSideDisplayY(job, plan!.Grooves[0]),
                PatternJob = job
            };
            double ArcLength(double deg) => deg * Math.PI / 180.0 * session.Radius;
            for (int i = 0; i < plan!.Grooves.Count; i++)
            {
                var groove = plan.Grooves[i];
                var path = new CamPolyline();
                // Each groove becomes a straight line from S0 at its raw start angle to S1 at its
                // raw end angle.
                path.AddVertex(groove.S0, ArcLength(groove.ThetaStartRawDeg), 0.0);
                path.AddVertex(groove.S1, ArcLength(groove.ThetaEndRawDeg), 0.0);
                session.GroovesByPath[path] = groove;
                results.Add(path);
                // The last groove has no following groove, so it gets no transition.
                if (i + 1 >= plan.Grooves.Count) continue;

                var next = plan.Grooves[i + 1];
                // Runs from this groove's end to the next groove's start. It is kept as a
                // physical-side transition and added to results, so results alternate groove,
                // transition, groove.
                var transition = new CamPolyline();
                transition.AddVertex(groove.S1, ArcLength(groove.ThetaEndRawDeg), 0.0);
                transition.AddVertex(next.S0, ArcLength(next.ThetaStartRawDeg), 0.0);
                session.PhysicalSideTransitions.Add(transition);
                results.Add(transition);
            }

            session.StartRotationDeg = plan.Grooves[0].ThetaStartRawDeg;
            _simCylindricalWrapPattern = session;
        }

        // The simulation maps are replaced: no top paths, no sync maps, the wire height for every
        // path and no step ranges.
        _simTopMap = new Dictionary<CamPolyline, CamPolyline>();
        _simBottomToTopSyncMap = new Dictionary<CamPolyline, RuntimeSyncMapContext>();
        _simHeightMap = results.ToDictionary(path => path, _ => session.WireHeight);
        _simStepRanges = null;
        _lastResults = results;
        // The rotation starts at the start angle before the transform is applied.
        session.CurrentRotationDeg = session.StartRotationDeg;
        ApplyCylindricalProfileSimulationTransform();
        // The count includes the transitions. The outer diameter is shown to three decimals.
        message = $"已准备 {results.Count} 段柱面缠绕模拟（外径 {session.OuterDiameter:F3}），按 F5 连续或 F10 单步模拟。";
        return true;
    }
}

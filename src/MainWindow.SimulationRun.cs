using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 模拟运行：会话数据、逐段推进、连续运行、扫掠面与显示变换
    // ==========================================

    // Continuous runs draw up to this many interpolation steps per segment, single steps up to the
    // larger count; the yield interval also caps the frames of a rotary transition.
    private const int ContinuousSimulationMaxStepsPerSegment = 120;
    private const int SingleStepSimulationMaxStepsPerSegment = 400;
    private const int ContinuousSimulationYieldSampleInterval = 24;
    private const int ContinuousSimulationFrameInterval = 16;

    private List<CamPolyline> _lastResults
    {
        get => ActiveDocument.Runtime.LastResults;
        set => ActiveDocument.Runtime.LastResults = value ?? new List<CamPolyline>();
    }

    private bool _simStepActive;
    private int _simStepPathIndex;
    private int _simStepRangeIndex;
    private int _simStepSubIndex;
    private bool _simContinuousRunning;
    private Task? _simContinuousTask;
    private CancellationTokenSource? _simCts;
    private bool _simStopRequested;
    private string? _simPrepareError;
    private Dictionary<CamPolyline, List<SimulationStepRange>>? _simStepRanges;
    private readonly HashSet<CamPolyline> _simStage3SimulationPaths = new();

    private readonly LinesVisual3D _wireLine = new() { Color = Colors.Red, Thickness = 2 };
    private readonly LinesVisual3D _simCutLine = new() { Color = Colors.Lime, Thickness = 2 };
    private readonly LinesVisual3D _simCutActiveLine = new() { Color = Colors.OrangeRed, Thickness = 3 };
    private Point3DCollection _simCutPoints = new();
    private LinesVisual3D? _simJumpLine = new() { Color = Colors.Yellow, Thickness = 2 };
    private Point3DCollection _simJumpPoints = new();
    private readonly HashSet<CamPolyline> _simJumpHighlightedPaths = new();
    // Dash phase carried over from one jump to the next, so the dashes run on evenly.
    private double _simJumpDashPhase;
    private const double SimJumpDashLength = 2.0;
    private const double SimJumpGapLength = 1.5;

    private ModelVisual3D? _simSweepActiveVisual;
    private readonly List<ModelVisual3D> _simSweepHistoryVisuals = new();
    private readonly List<Point3D> _simSweepActivePositions = new();
    private readonly List<int> _simSweepActiveIndices = new();

    // Rotary indexing simulation state, filled by RebuildSimulationData.
    private RotaryIndexingConfig? _simRotaryConfig;
    private RotaryIndexingOutputContext? _simRotaryOutputContext;
    private List<CamPart>? _simRotaryDisplayParts;
    private IReadOnlyList<CamPart>? _simRotaryDisplaySourceParts;
    private IReadOnlyList<CamPart>? _simRotaryCoordinateSourceParts;
    private IReadOnlyList<CamPart>? _simRotaryDisplayOverrideParts;
    private int _simRotaryDisplayPartIndex = -1;
    private readonly Dictionary<CamPolyline, int> _simRotaryDisplayPartIndexByPath = new();
    private readonly Dictionary<CamPolyline, RotarySimCutPathRef> _simRotaryCutPathRefByPath = new();
    private readonly HashSet<CamPolyline> _simRotaryCompletedCutDisplayPaths = new();
    private readonly List<RotarySimCutPathRef> _simRotaryCompletedCutPaths = new();
    private CamCoordinateSystem? _simRotaryCoordinateSystem;
    private bool _simRotaryUsesCoordinateTransform;
    private CamPolyline? _simRotarySynchronizedTransitionPath;
    private SimRotarySweepProfile? _simRotarySweepProfile;
    private LinesVisual3D? _simRotaryAxisLine;

    private SimCylinderSession? _simCylindricalProfile;
    private SimCylinderSession? _simCylindricalWrapPattern;

    /// <summary>
    /// The craft cylinder of an angle-array job, in rotary-config coordinates: the sweep is
    /// clipped to it.
    /// </summary>
    private sealed class SimRotarySweepProfile
    {
        public System.Numerics.Vector3 AxisPoint;
        public System.Numerics.Vector3 AxisDirection;
        public double Radius;
        public double MinAxial;
        public double MaxAxial;
    }

    /// <summary>
    /// A cylindrical-wrap simulation: the paths are unrolled (X axial, Y arc length on the outer
    /// diameter); the cylinder (axis X) turns by CurrentRotationDeg while the vertical wire stays
    /// beside it at z = 0, so the wire spans the whole stock as UpdateWireVisual draws it.
    /// </summary>
    private sealed class SimCylinderSession
    {
        public double OuterDiameter;
        public double WireHeight;
        // Lateral Y of the wire between grooves, outside the stock (the planner's side display Y).
        public double SafeRadial;
        public CylindricalWrapJob? PatternJob;
        public double CurrentRotationDeg;
        public double StartRotationDeg;
        public readonly HashSet<CamPolyline> Paths = new();
        public readonly HashSet<CamPolyline> PhysicalSideTransitions = new();
        public readonly Dictionary<CamPolyline, CylindricalWrapGroove> GroovesByPath = new();

        public double Radius => OuterDiameter / 2.0;
    }

    // ---------- Session data ----------

    private void RebuildSimulationData()
    {
        if (_simContinuousRunning) PauseContinuousSimulation();
        if (_simStepActive) FinishSimulationSession();
        ClearCylindricalSimulationSessions();
        ClearSimulationRotaryState();
        _simPrepareError = null;
        _simTopMap = new Dictionary<CamPolyline, CamPolyline>();
        _simBottomToTopSyncMap = new Dictionary<CamPolyline, RuntimeSyncMapContext>();
        _simHeightMap = new Dictionary<CamPolyline, double>();
        _simStepRanges = null;
        _simStage3SimulationPaths.Clear();
        var results = new List<CamPolyline>();

        DropStale4AxisNoCorePeelPreview();
        var stage3 = _last4AxisNoCorePeelPreview?.Stage3Preview;
        bool stage3Only = stage3 != null && (_generatedParts.Count == 0 || _generatedParts.All(part =>
            part.IsFourAxisNoCore && part.IsExplicit4Axis &&
            part.FourAxisNoCoreStage3ExportSegments.Count == part.Paths.Count));
        if (stage3Only)
        {
            double height = _generatedParts.Count > 0 ? ResolveSimulationPartHeight(_generatedParts[0]) : ReadRotaryDouble(TxtHeight, 40.0);
            for (int i = 0; i < stage3!.BottomPaths.Count; i++)
            {
                CamPolyline bottom = stage3.BottomPaths[i];
                results.Add(bottom);
                _simStage3SimulationPaths.Add(bottom);
                _simHeightMap[bottom] = height;
                if (i < stage3.TopPaths.Count && stage3.TopPaths[i] != null) _simTopMap[bottom] = stage3.TopPaths[i];
            }

            _lastResults = results;
            return;
        }

        var parts = _generatedParts.ToList();
        if (parts.Count == 0)
        {
            _lastResults = results;
            return;
        }

        var jobConfig = GetJobConfigFromUI();
        var rotaryConfig = BuildRotaryIndexingConfigFromUi();
        if (rotaryConfig.Mode == RotaryPoseMode.Indexing && HasAppliedRotaryIndexingPose(parts))
        {
            if (!TryBuildRotarySimulationResults(parts, rotaryConfig, jobConfig, results))
            {
                _lastResults = new List<CamPolyline>();
                return;
            }

            _lastResults = results;
            return;
        }

        // The simulation runs the passes in the order the NC program cuts them.
        foreach (var step in NcGenerator.BuildTraversalPlan(parts, jobConfig))
        {
            if (step.PartIndex < 0 || step.PartIndex >= parts.Count) continue;
            CamPart part = parts[step.PartIndex];
            if (step.PassIndex < 0 || step.PassIndex >= part.Paths.Count) continue;
            CamPolyline path = part.Paths[step.PassIndex];
            results.Add(path);
            _simHeightMap[path] = ResolveSimulationPartHeight(part);
            if (part.TopPaths != null && step.PassIndex < part.TopPaths.Count && part.TopPaths[step.PassIndex] != null)
            {
                CamPolyline top = part.TopPaths[step.PassIndex];
                _simTopMap[path] = top;
                // The same user sync-line map the NC output follows, so the simulated top matches it.
                if (NcGenerator.TryBuildExplicit4AxisRuntimeSyncMaps(part, path, top, out var bottomToTop, out _))
                    _simBottomToTopSyncMap[path] = bottomToTop;
            }
        }

        _lastResults = results;
    }

    private double ResolveSimulationPartHeight(CamPart part)
    {
        if (part.Height > 1e-6) return part.Height;
        if (part.Config != null && part.Config.Height > 1e-6) return part.Config.Height;
        return ReadRotaryDouble(TxtHeight, 40.0);
    }

    /// <summary>
    /// Each posed part gets its own copies of its source passes (an angle array repeats one source
    /// several times), mapped back to the posed part and the source pass they stand for.
    /// </summary>
    private bool TryBuildRotarySimulationResults(List<CamPart> parts, RotaryIndexingConfig config, JobConfig jobConfig, List<CamPolyline> results)
    {
        var coordinateSystem = ActiveDocument?.ActiveCoordinateSystem;
        bool useCoordinateSystem = HasCoordinateSystemTransform(coordinateSystem);
        IReadOnlyList<CamPart> sourceParts = useCoordinateSystem ? BuildNcOutputParts(parts, coordinateSystem!) : parts;
        if (!TryPrepareRotaryDisplayContext(sourceParts, config, out var context, out string error) || !context.Enabled)
        {
            _simPrepareError = $"\n[错误] 旋转轴分度模拟准备失败：{error}";
            return false;
        }

        _simRotaryConfig = config;
        _simRotaryOutputContext = context;
        _simRotaryDisplayParts = context.Parts;
        _simRotaryDisplaySourceParts = context.SourceParts;
        _simRotaryCoordinateSourceParts = context.SourceParts;
        _simRotaryCoordinateSystem = useCoordinateSystem ? coordinateSystem : null;
        _simRotaryUsesCoordinateTransform = useCoordinateSystem;
        _simRotarySweepProfile = HasRotaryIndexingAngleArray(context.SourceParts)
            ? BuildSimRotarySweepProfile(config, context.SourceParts)
            : null;

        foreach (var step in NcGenerator.BuildTraversalPlan(context.Parts, jobConfig))
        {
            if (!context.SourcePartIndexByPartIndex.TryGetValue(step.PartIndex, out int sourceIndex) ||
                sourceIndex < 0 || sourceIndex >= context.SourceParts.Count)
            {
                continue;
            }

            CamPart source = context.SourceParts[sourceIndex];
            if (step.PassIndex < 0 || step.PassIndex >= source.Paths.Count) continue;
            CamPolyline path = GeometryHelper.ClonePolyline(source.Paths[step.PassIndex]);
            results.Add(path);
            _simRotaryDisplayPartIndexByPath[path] = step.PartIndex;
            _simRotaryCutPathRefByPath[path] = new RotarySimCutPathRef(sourceIndex, step.PassIndex, step.PartIndex);
            _simHeightMap[path] = ResolveSimulationPartHeight(source);
            if (source.TopPaths != null && step.PassIndex < source.TopPaths.Count && source.TopPaths[step.PassIndex] != null)
            {
                CamPolyline top = source.TopPaths[step.PassIndex];
                _simTopMap[path] = GeometryHelper.ClonePolyline(top);
                if (NcGenerator.TryBuildExplicit4AxisRuntimeSyncMaps(source, source.Paths[step.PassIndex], top, out var bottomToTop, out _))
                    _simBottomToTopSyncMap[path] = bottomToTop;
            }
        }

        return true;
    }

    private static SimRotarySweepProfile? BuildSimRotarySweepProfile(RotaryIndexingConfig config, IReadOnlyList<CamPart> parts)
    {
        var axisPoint = config.Axis1.PointAtZero ?? System.Numerics.Vector3.Zero;
        var axis = config.Axis1.DirectionAtZero ?? System.Numerics.Vector3.UnitZ;
        if (axis.LengthSquared() < 1e-12f) return null;
        axis = System.Numerics.Vector3.Normalize(axis);
        double lowerZ = config.LowerGuidePlaneZ ?? 0.0;
        double upperZ = config.UpperGuidePlaneZ ?? lowerZ;
        double min = double.MaxValue, max = double.MinValue;
        foreach (var polyline in parts.SelectMany(p => p.Paths.Concat(p.TopPaths ?? Enumerable.Empty<CamPolyline>())))
        {
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                var point = polyline.GetPointAt(i);
                foreach (double z in new[] { lowerZ, upperZ })
                {
                    double axial = System.Numerics.Vector3.Dot(new System.Numerics.Vector3((float)point.X, (float)point.Y, (float)z) - axisPoint, axis);
                    min = Math.Min(min, axial);
                    max = Math.Max(max, axial);
                }
            }
        }

        if (min > max) return null;
        return new SimRotarySweepProfile
        {
            AxisPoint = axisPoint,
            AxisDirection = axis,
            Radius = config.WorkpieceOuterDiameter / 2.0,
            MinAxial = min,
            MaxAxial = max
        };
    }

    private void ClearSimulationRotaryState()
    {
        _simRotaryConfig = null;
        _simRotaryOutputContext = null;
        _simRotaryDisplayParts = null;
        _simRotaryDisplaySourceParts = null;
        _simRotaryCoordinateSourceParts = null;
        _simRotaryDisplayOverrideParts = null;
        _simRotaryDisplayPartIndex = -1;
        _simRotaryDisplayPartIndexByPath.Clear();
        _simRotaryCutPathRefByPath.Clear();
        _simRotaryCoordinateSystem = null;
        _simRotaryUsesCoordinateTransform = false;
        _simRotarySynchronizedTransitionPath = null;
        _simRotarySweepProfile = null;
    }

    // ---------- Stepping ----------

    /// <summary>
    /// Runs the next step range (paths with nothing to run are skipped). With inheritSpeed (a
    /// continuous run) the steps are animated at the speed slider's pace and NoPath tells the run
    /// to yield and call again; a single step draws the range at once and returns Busy. Finished
    /// once every path has run.
    /// </summary>
    private async Task<SimulationAdvanceResult> AdvanceSimSegmentAsync(CancellationToken token, bool inheritSpeed)
    {
        while (_simStepActive && _simStepPathIndex < _lastResults.Count)
        {
            CamPolyline path = _lastResults[_simStepPathIndex];
            List<SimulationStepRange> ranges = GetSimulationStepRanges(path);
            if (ranges.Count == 0 || _simStepRangeIndex >= ranges.Count)
            {
                CompleteSimulationPath(path);
                continue;
            }

            if (_simStepRangeIndex == 0 && _simStepSubIndex == 0)
            {
                await BeginSimulationPathAsync(path, token, inheritSpeed);
            }

            await RunSimulationRangeAsync(path, ranges[_simStepRangeIndex], token, inheritSpeed);
            _simStepRangeIndex++;
            _simStepSubIndex = 0;
            if (_simStepRangeIndex >= ranges.Count) CompleteSimulationPath(path);
            if (_simStepPathIndex >= _lastResults.Count) return SimulationAdvanceResult.Finished;
            return inheritSpeed ? SimulationAdvanceResult.NoPath : SimulationAdvanceResult.Busy;
        }

        return SimulationAdvanceResult.Finished;
    }

    private List<SimulationStepRange> GetSimulationStepRanges(CamPolyline path)
    {
        if (!SimStepRanges.TryGetValue(path, out var ranges))
        {
            CamPolyline? top = _simTopMap.TryGetValue(path, out var mappedTop) ? mappedTop : null;
            RuntimeSyncMapContext? bottomToTop = _simBottomToTopSyncMap.TryGetValue(path, out var map) ? map : null;
            ranges = path.NumberOfVertices < 2
                ? new List<SimulationStepRange>()
                : BuildSimulationStepRangesForPair(path, null, top, bottomToTop);
            SimStepRanges[path] = ranges;
        }

        return ranges;
    }

    /// <summary>
    /// At the start of a path: turns the rotary table to the path's part (animated in continuous
    /// runs) and draws the dashed jump from the previous path.
    /// </summary>
    private async Task BeginSimulationPathAsync(CamPolyline path, CancellationToken token, bool delayed)
    {
        int fromPartIndex = _simRotaryDisplayPartIndex;
        if (IsRotaryIndexingSimulationDisplayActive() && TryUpdateSimulationRotaryDisplayPart(path))
        {
            var pattern = _simRotaryDisplayParts![_simRotaryDisplayPartIndex].RotaryIndexingPattern;
            // In the fixed-station modes the wire stays threaded, so this path turns with the table.
            bool keepsWire = pattern != null && pattern.ProcessMode != RotaryIndexingProcessMode.StandardCutAndRethread;
            _simRotarySynchronizedTransitionPath = keepsWire ? path : null;
            try
            {
                await AnimateSimulationRotaryTransitionAsync(fromPartIndex, _simRotaryDisplayPartIndex, token, delayed);
            }
            finally
            {
                _simRotarySynchronizedTransitionPath = null;
            }

            RefreshRotaryCompletedCutLineForCurrentPose();
            DrawResults();
            RestoreSimulationVisualsAfterSceneRedraw();
        }

        if (_simStepPathIndex > 0 && ShouldDrawSimulationJumpPath(path) && _simJumpHighlightedPaths.Add(path))
        {
            CamPolyline previous = _lastResults[_simStepPathIndex - 1];
            Point3D from = ToSimulationDisplayPoint3D(GeometryHelper.GetPointAtGlobalParam(previous, GetSimulationSegmentCount(previous)), previous, true, 0.05, 0.05);
            Point3D to = ToSimulationDisplayPoint3D(path.GetPointAt(0), path, true, 0.05, 0.05);
            AppendSimJumpDashes(from, to);
        }
    }

    private async Task RunSimulationRangeAsync(CamPolyline path, SimulationStepRange range, CancellationToken token, bool delayed)
    {
        CamPolyline? top = _simTopMap.TryGetValue(path, out var mappedTop) ? mappedTop : null;
        RuntimeSyncMapContext? bottomToTop = _simBottomToTopSyncMap.TryGetValue(path, out var map) ? map : null;
        double height = _simHeightMap.TryGetValue(path, out double h) ? h : 40d;
        int segmentIndex = range.BottomSegmentIndex;
        double bottomLength = Math.Abs(GeometryHelper.GetDistAtParam(path, range.BottomEndParam) - GeometryHelper.GetDistAtParam(path, range.BottomStartParam));
        double length = bottomLength;
        if (top != null)
        {
            double topLength = ResolveSimTopRangeLength(bottomToTop, path, top, segmentIndex, range.BottomStartParam, range.BottomEndParam, bottomLength);
            length = Math.Sqrt((bottomLength * bottomLength) + (topLength * topLength));
        }

        int pointCount = ResolveSimulationStepCount(path, segmentIndex, length, delayed);
        int stepsPerFrame = ResolveSimulationStepsPerFrame();
        if (_simStepSubIndex == 0) ResetSimActiveCutSegment();

        for (int step = _simStepSubIndex + 1; step <= pointCount; step++)
        {
            token.ThrowIfCancellationRequested();
            double previousParam = range.BottomStartParam + ((range.BottomEndParam - range.BottomStartParam) * (step - 1) / pointCount);
            double param = range.BottomStartParam + ((range.BottomEndParam - range.BottomStartParam) * step / pointCount);
            CamVector2 previousBottom = GeometryHelper.GetPointAtGlobalParam(path, previousParam);
            CamVector2 bottom = GeometryHelper.GetPointAtGlobalParam(path, param);
            CamVector2 previousTop = ResolveSimTopPoint(bottomToTop, path, top, segmentIndex, previousParam, previousBottom);
            CamVector2 topPoint = ResolveSimTopPoint(bottomToTop, path, top, segmentIndex, param, bottom);
            UpdateCylindricalSimulationRotation(path, bottom);
            AppendSimulationCutStep(path, previousBottom, previousTop, bottom, topPoint, height);
            UpdateWireVisual(bottom, topPoint, height, path);
            _simStepSubIndex = step;
            if (delayed && step % stepsPerFrame == 0)
            {
                RefreshSimulationActiveVisuals();
                await Task.Delay(ContinuousSimulationFrameInterval, token);
            }
        }

        // The finished range moves from the highlighted active line to the completed cut.
        foreach (Point3D point in _simCutActiveLine.Points) _simCutPoints.Add(point);
        _simCutLine.Points = _simCutPoints;
        ResetSimActiveCutSegment();
        RefreshSimulationActiveVisuals();
    }

    /// <summary>
    /// Speed slider at its minimum draws one interpolation step per frame, at its maximum as many
    /// as the yield interval allows.
    /// </summary>
    private int ResolveSimulationStepsPerFrame()
    {
        double span = SldSimSpeed.Maximum - SldSimSpeed.Minimum;
        double amount = span <= 0 ? 1.0 : Math.Clamp((SldSimSpeed.Value - SldSimSpeed.Minimum) / span, 0.0, 1.0);
        return 1 + (int)Math.Round(amount * (ContinuousSimulationYieldSampleInterval - 1));
    }

    private void AppendSimulationCutStep(CamPolyline path, CamVector2 previousBottom, CamVector2 previousTop, CamVector2 bottom, CamVector2 top, double height)
    {
        var cylinder = ResolveSimulationCylinderSession(path);
        if (cylinder != null)
        {
            // Cylinder cuts are kept in the cylinder's own frame; the visual turns with the body.
            _simCutActiveLine.Points.Add(ToCylinderFramePoint(cylinder, path, previousBottom));
            _simCutActiveLine.Points.Add(ToCylinderFramePoint(cylinder, path, bottom));
            return;
        }

        Point3D previousBottom3D = ToSimulationDisplayPoint3D(previousBottom, path, true, 0.02, 0.02);
        Point3D bottom3D = ToSimulationDisplayPoint3D(bottom, path, true, 0.02, 0.02);
        _simCutActiveLine.Points.Add(previousBottom3D);
        _simCutActiveLine.Points.Add(bottom3D);

        Point3D previousBottomSweep = ToSimulationDisplayPoint3D(previousBottom, path, true, 0.0, 0.0);
        Point3D previousTopSweep = ToSimulationDisplayPoint3D(previousTop, path, false, 0.0, height);
        Point3D bottomSweep = ToSimulationDisplayPoint3D(bottom, path, true, 0.0, 0.0);
        Point3D topSweep = ToSimulationDisplayPoint3D(top, path, false, 0.0, height);
        if (TryBuildSimulationSweepSolid(out SimulationSweepSolid solid))
        {
            AppendClippedSimSweepSegment(_simSweepActivePositions, _simSweepActiveIndices, previousBottomSweep, previousTopSweep, bottomSweep, topSweep, solid);
        }
        else
        {
            AppendSimSweepQuad(_simSweepActivePositions, _simSweepActiveIndices, previousBottomSweep, previousTopSweep, bottomSweep, topSweep);
        }
    }

    private void RefreshSimulationActiveVisuals()
    {
        _simCutActiveLine.Points = _simCutActiveLine.Points;
        EnsureSimSweepVisualState();
        _simSweepActiveVisual!.Content = BuildSimSweepModel(_simSweepActivePositions, _simSweepActiveIndices);
        if (IsSimSweepDisplayEnabled && modelContainer != null && !modelContainer.Children.Contains(_simSweepActiveVisual))
            modelContainer.Children.Add(_simSweepActiveVisual);
        ApplyCylindricalProfileSimulationTransform();
        UpdateSimulationRotaryAxisVisuals();
    }

    /// <summary>
    /// A finished path's sweep moves into history; on a rotary display it is recorded so its cut
    /// and sweep are redrawn at every later pose.
    /// </summary>
    private void CompleteSimulationPath(CamPolyline path)
    {
        if (IsRotaryIndexingSimulationDisplayActive() && _simRotaryCutPathRefByPath.ContainsKey(path))
        {
            _simSweepActivePositions.Clear();
            _simSweepActiveIndices.Clear();
            TryRecordCompletedRotaryCutPath(path);
        }
        else if (_simSweepActiveIndices.Count > 0)
        {
            var model = BuildSimSweepModel(_simSweepActivePositions, _simSweepActiveIndices);
            var visual = new ModelVisual3D { Content = model };
            _simSweepHistoryVisuals.Add(visual);
            if (IsSimSweepDisplayEnabled && modelContainer != null) modelContainer.Children.Add(visual);
            _simSweepActivePositions.Clear();
            _simSweepActiveIndices.Clear();
        }

        if (_simSweepActiveVisual != null) _simSweepActiveVisual.Content = null;
        _simStepPathIndex++;
        _simStepRangeIndex = 0;
        _simStepSubIndex = 0;
        BringWireLineToFront();
    }

    private void AppendSimJumpDashes(Point3D from, Point3D to)
    {
        if (_simJumpLine == null) return;
        Vector3D delta = to - from;
        double length = delta.Length;
        if (length <= 1e-9) return;
        delta /= length;
        double period = SimJumpDashLength + SimJumpGapLength;
        double position = 0;
        while (position < length)
        {
            double phase = _simJumpDashPhase % period;
            double run = phase < SimJumpDashLength ? SimJumpDashLength - phase : period - phase;
            double next = Math.Min(length, position + run);
            if (phase < SimJumpDashLength)
            {
                _simJumpPoints.Add(from + (delta * position));
                _simJumpPoints.Add(from + (delta * next));
            }

            _simJumpDashPhase += next - position;
            position = next;
        }

        _simJumpLine.Points = _simJumpPoints;
    }

    private void ResetSimJumpDash()
    {
        _simJumpDashPhase = 0;
    }

    private void ResetSimActiveCutSegment()
    {
        _simCutActiveLine.Points = new Point3DCollection();
    }

    // ---------- Top contour mapping ----------

    /// <summary>
    /// The top point that runs with the bottom parameter: through the sync map when there is one,
    /// at the same parameter on an exact pair, else at the same share of the length.
    /// </summary>
    private static CamVector2 ResolveSimTopPoint(RuntimeSyncMapContext? bottomToTop, CamPolyline bottomPath, CamPolyline? topPath, int segmentIndex, double bottomGlobalParam, CamVector2 bottomPoint)
    {
        if (topPath == null || topPath.NumberOfVertices == 0) return bottomPoint;
        return GeometryHelper.GetPointAtGlobalParam(topPath, ResolveSimTopParam(bottomToTop, bottomPath, topPath, segmentIndex, bottomGlobalParam));
    }

    private static double ResolveSimTopRangeLength(RuntimeSyncMapContext? bottomToTop, CamPolyline bottomPath, CamPolyline topPath, int segmentIndex, double bottomStartParam, double bottomEndParam, double bottomLength)
    {
        if (topPath == null || topPath.NumberOfVertices < 2) return bottomLength;
        double topStart = ResolveSimTopParam(bottomToTop, bottomPath, topPath, segmentIndex, bottomStartParam);
        double topEnd = ResolveSimTopParam(bottomToTop, bottomPath, topPath, segmentIndex, bottomEndParam);
        return Math.Abs(GeometryHelper.GetDistAtParam(topPath, topEnd) - GeometryHelper.GetDistAtParam(topPath, topStart));
    }

    private static double ResolveSimTopParam(RuntimeSyncMapContext? bottomToTop, CamPolyline bottomPath, CamPolyline topPath, int segmentIndex, double bottomGlobalParam)
    {
        if (bottomToTop != null && TryMapRuntimeSyncParam(bottomToTop, bottomGlobalParam, out double mapped, out _))
            return mapped;

        if (HasExactSimulationPair(bottomPath, topPath))
        {
            // The range stays on its segment: an end parameter of segmentIndex + 1 is that segment's end.
            double local = Math.Clamp(bottomGlobalParam - segmentIndex, 0.0, 1.0);
            return segmentIndex + local;
        }

        double bottomTotal = GeometryHelper.GetDistAtParam(bottomPath, GetSimulationSegmentCount(bottomPath));
        double topTotal = GeometryHelper.GetDistAtParam(topPath, GetSimulationSegmentCount(topPath));
        if (bottomTotal <= 1e-9) return 0.0;
        double share = GeometryHelper.GetDistAtParam(bottomPath, bottomGlobalParam) / bottomTotal;
        return GeometryHelper.GetParamAtDist(topPath, share * topTotal);
    }

    /// <summary>
    /// The first and last vertex of a sync contour are its ends, not inner vertices to split at.
    /// </summary>
    private static bool IsRuntimeContourBoundaryParam(double param, int contourStart, int contourEnd)
    {
        return Math.Abs(param - contourStart) <= 1e-6 || Math.Abs(param - contourEnd) <= 1e-6;
    }

    // ---------- Run control ----------

    private void PauseContinuousSimulation()
    {
        if (!_simContinuousRunning) return;
        _simStopRequested = false;
        _simCts?.Cancel();
    }

    private void FinishSimulationSession()
    {
        _simStepActive = false;
        _simStepPathIndex = 0;
        _simStepRangeIndex = 0;
        _simStepSubIndex = 0;
        _simRotaryDisplayOverrideParts = null;
        _simRotarySynchronizedTransitionPath = null;
        if (SimSpeedPopup != null) SimSpeedPopup.IsOpen = false;
        // The rotary display shows the parts at the session's pose; the plain view comes back.
        if (_simRotaryDisplayParts != null) DrawResults();
        UpdateSimulationRotaryAxisVisuals();
        UpdateSimulationButtons();
    }

    /// <summary>
    /// Esc: stops a run, ends the session and clears the simulation visuals. False when no
    /// simulation is open, so Esc goes on to its other uses.
    /// </summary>
    private bool ExitSimulationSession()
    {
        if (!_simStepActive && !_simContinuousRunning) return false;
        if (_simContinuousRunning)
        {
            _simStopRequested = true;
            _simCts?.Cancel();
        }

        FinishSimulationSession();
        if (modelContainer != null)
        {
            foreach (var visual in _simSweepHistoryVisuals.Append(_simSweepActiveVisual).Append(_simCutLine).Append(_simCutActiveLine).Append(_simJumpLine).Append(_wireLine))
            {
                if (visual != null && modelContainer.Children.Contains(visual)) modelContainer.Children.Remove(visual);
            }
        }

        ResetCylindricalProfileSimulationPose();
        ResetCylindricalWrapPatternSimulationPose();
        DrawResults();
        WriteLog("\n[模拟] 已退出模拟。");
        return true;
    }

    private void OpenSimulationSpeedPopup()
    {
        if (SimSpeedPopup == null) return;
        SimSpeedPopup.PlacementTarget = BtnSimulateTop;
        SimSpeedPopup.Placement = PlacementMode.Bottom;
        SimSpeedPopup.StaysOpen = true;
        SimSpeedPopup.IsOpen = true;
    }

    private void UpdateSimulationButtons()
    {
        if (TxtSimulateTopIcon != null) TxtSimulateTopIcon.Text = _simContinuousRunning ? "⏸" : "▶";
        if (BtnSimulateTop != null)
        {
            BtnSimulateTop.ToolTip = _simContinuousRunning
                ? "暂停模拟 (F5)"
                : _simStepActive ? "继续模拟 (F5)" : "开始模拟 (F5)";
        }

        if (BtnSimStepTop != null) BtnSimStepTop.ToolTip = _simStepActive ? "下一段 (F10)，Esc 退出模拟" : "单步模拟 (F10)";
    }

    // ---------- Sweep visuals ----------

    private void EnsureSimSweepVisualState()
    {
        _simSweepActiveVisual ??= new ModelVisual3D();
    }

    private void ResetSimSweepVisual()
    {
        EnsureSimSweepVisualState();
        foreach (var visual in _simSweepHistoryVisuals)
        {
            if (modelContainer != null && modelContainer.Children.Contains(visual)) modelContainer.Children.Remove(visual);
        }

        _simSweepHistoryVisuals.Clear();
        _simSweepActivePositions.Clear();
        _simSweepActiveIndices.Clear();
        _simSweepActiveVisual!.Content = null;
        if (IsSimSweepDisplayEnabled && modelContainer != null && !modelContainer.Children.Contains(_simSweepActiveVisual))
            modelContainer.Children.Add(_simSweepActiveVisual);
    }

    /// <summary>
    /// Adds the quad between the previous and the current wire; the previous wire is shared with
    /// the last quad when it is the last pair of positions.
    /// </summary>
    private static void AppendSimSweepQuad(List<Point3D> positions, List<int> indices, Point3D previousBottom, Point3D previousTop, Point3D currentBottom, Point3D currentTop)
    {
        int count = positions.Count;
        if (count < 2 || positions[count - 2] != previousBottom || positions[count - 1] != previousTop)
        {
            positions.Add(previousBottom);
            positions.Add(previousTop);
        }

        int b0 = positions.Count - 2;
        positions.Add(currentBottom);
        positions.Add(currentTop);
        // A quad with no area (the wire did not move) adds no triangles.
        Vector3D normal = Vector3D.CrossProduct(currentTop - previousBottom, previousTop - currentBottom);
        if (normal.LengthSquared <= SimulationSweepAreaTolSq) return;
        indices.AddRange(new[] { b0, b0 + 2, b0 + 1, b0 + 1, b0 + 2, b0 + 3 });
    }

    /// <summary>
    /// Keeps only the part of each wire inside the craft cylinder and sweeps between those parts;
    /// nothing is added while either wire misses the cylinder.
    /// </summary>
    private static void AppendClippedSimSweepSegment(List<Point3D> positions, List<int> indices, Point3D previousBottom, Point3D previousTop, Point3D currentBottom, Point3D currentTop, SimulationSweepSolid solid)
    {
        if (!solid.TryClipSegment(previousBottom, previousTop, out double p0, out double p1) ||
            !solid.TryClipSegment(currentBottom, currentTop, out double c0, out double c1))
        {
            return;
        }

        Vector3D previousWire = previousTop - previousBottom;
        Vector3D currentWire = currentTop - currentBottom;
        AppendSimSweepQuad(
            positions,
            indices,
            previousBottom + (previousWire * p0),
            previousBottom + (previousWire * p1),
            currentBottom + (currentWire * c0),
            currentBottom + (currentWire * c1));
    }

    private static GeometryModel3D? BuildSimSweepModel(List<Point3D> positions, List<int> indices)
    {
        if (positions.Count == 0 || indices.Count == 0) return null;
        var mesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection(positions),
            TriangleIndices = new Int32Collection(indices)
        };
        var material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(80, 0, 160, 255)));
        var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
        model.Freeze();
        return model;
    }

    // ---------- Rotary display ----------

    /// <summary>
    /// A rotary-config point seen on the simulation display: the coordinate system maps XY back to
    /// the drawing, Z is measured from the lower guide plane as the display's bottom is.
    /// </summary>
    private Point3D ToSimulationDisplayMachinePoint(System.Numerics.Vector3 point)
    {
        var xy = new CamVector2(point.X, point.Y);
        if (_simRotaryUsesCoordinateTransform && _simRotaryCoordinateSystem != null)
            xy = CoordToWorld(xy, _simRotaryCoordinateSystem);
        double lowerZ = _simRotaryConfig?.LowerGuidePlaneZ ?? 0.0;
        return new Point3D(xy.X, xy.Y, point.Z - lowerZ);
    }

    /// <summary>
    /// Axis 1 of the rotary table as a line through the simulation display while a rotary
    /// simulation is shown.
    /// </summary>
    private void UpdateSimulationRotaryAxisVisuals()
    {
        if (modelContainer == null) return;
        bool show = IsRotaryIndexingSimulationDisplayActive() && _simRotaryConfig != null;
        if (!show)
        {
            if (_simRotaryAxisLine != null && modelContainer.Children.Contains(_simRotaryAxisLine))
                modelContainer.Children.Remove(_simRotaryAxisLine);
            return;
        }

        var config = _simRotaryConfig!;
        var point = config.Axis1.PointAtZero ?? System.Numerics.Vector3.Zero;
        var direction = config.Axis1.DirectionAtZero ?? System.Numerics.Vector3.UnitZ;
        if (direction.LengthSquared() < 1e-12f) return;
        direction = System.Numerics.Vector3.Normalize(direction);
        float halfLength = (float)Math.Max(config.WorkpieceOuterDiameter, 50.0);
        _simRotaryAxisLine ??= new LinesVisual3D { Color = Colors.Magenta, Thickness = 1.5 };
        _simRotaryAxisLine.Points = new Point3DCollection
        {
            ToSimulationDisplayMachinePoint(point - (direction * halfLength)),
            ToSimulationDisplayMachinePoint(point + (direction * halfLength))
        };
        if (!modelContainer.Children.Contains(_simRotaryAxisLine)) modelContainer.Children.Add(_simRotaryAxisLine);
    }

    // ---------- Cylindrical wrap display ----------

    private SimCylinderSession? ResolveSimulationCylinderSession(CamPolyline path)
    {
        if (_simCylindricalProfile != null && _simCylindricalProfile.Paths.Contains(path)) return _simCylindricalProfile;
        if (_simCylindricalWrapPattern != null &&
            (_simCylindricalWrapPattern.GroovesByPath.ContainsKey(path) || _simCylindricalWrapPattern.PhysicalSideTransitions.Contains(path)))
        {
            return _simCylindricalWrapPattern;
        }

        return null;
    }

    /// <summary>
    /// The cylinder turns so that the point being cut faces the wire.
    /// </summary>
    private void UpdateCylindricalSimulationRotation(CamPolyline path, CamVector2 point)
    {
        var cylinder = ResolveSimulationCylinderSession(path);
        if (cylinder == null) return;
        if (cylinder.GroovesByPath.TryGetValue(path, out var groove))
        {
            double progress = ResolveCylindricalWrapPatternProgress(cylinder, path, point);
            cylinder.CurrentRotationDeg = groove.ThetaStartRawDeg + ((groove.ThetaEndRawDeg - groove.ThetaStartRawDeg) * progress);
        }
        else
        {
            cylinder.CurrentRotationDeg = ArcLengthToCylinderDeg(cylinder, point.Y);
        }
    }

    private static double ArcLengthToCylinderDeg(SimCylinderSession cylinder, double arcLength)
        => cylinder.Radius <= 1e-9 ? 0.0 : arcLength / cylinder.Radius * 180.0 / Math.PI;

    /// <summary>
    /// An unrolled point (X axial, Y arc length) on the outer surface, in the cylinder's own frame:
    /// turned back by its angle it lies at +Y, z = 0, where the wire passes the stock.
    /// </summary>
    private static Point3D MapCylindricalProfilePoint(SimCylinderSession cylinder, CamVector2 point)
    {
        double theta = ArcLengthToCylinderDeg(cylinder, point.Y) * Math.PI / 180.0;
        return new Point3D(point.X, cylinder.Radius * Math.Cos(theta), -cylinder.Radius * Math.Sin(theta));
    }

    /// <summary>
    /// Turns a point about the X axis by the given angle, from +Z towards +Y.
    /// </summary>
    private static Point3D RotateCylindricalProfilePoint(Point3D point, double angleDeg)
    {
        double angle = angleDeg * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new Point3D(point.X, (point.Y * cos) + (point.Z * sin), (point.Z * cos) - (point.Y * sin));
    }

    /// <summary>
    /// Between grooves the wire waits at the safe radial position at the path's axial position.
    /// </summary>
    private static Point3D MapCylindricalWrapPhysicalSideTransitionPoint(SimCylinderSession cylinder, CamVector2 point)
        => new Point3D(point.X, cylinder.SafeRadial, 0.0);

    private static double ResolveCylindricalWrapPatternProgress(SimCylinderSession cylinder, CamPolyline path, CamVector2 point)
    {
        double total = GeometryHelper.GetDistAtParam(path, GetSimulationSegmentCount(path));
        if (total <= 1e-9) return 0.0;
        GeometryHelper.GetClosestPointToPolyline(path, point, out double param);
        return Math.Clamp(GeometryHelper.GetDistAtParam(path, param) / total, 0.0, 1.0);
    }

    /// <summary>
    /// Where the wire touches a groove at the given progress, in the machine frame: its axial
    /// position between S0 and S1, at the cut radial coordinate the NC program uses (from the axis).
    /// </summary>
    private static Point3D MapCylindricalWrapPatternContact(SimCylinderSession cylinder, CylindricalWrapGroove groove, CamPolyline path, CamVector2 point, double progress)
    {
        double axial = groove.S0 + ((groove.S1 - groove.S0) * progress);
        var job = cylinder.PatternJob!;
        double lateral = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, groove, groove.CutRadial) - job.RadialAxisCenterG54;
        return new Point3D(axial, lateral, 0.0);
    }

    /// <summary>
    /// A cut point kept in the cylinder's frame, so it turns with the body afterwards.
    /// </summary>
    private Point3D ToCylinderFramePoint(SimCylinderSession cylinder, CamPolyline path, CamVector2 point)
    {
        if (cylinder.GroovesByPath.TryGetValue(path, out var groove))
        {
            double progress = ResolveCylindricalWrapPatternProgress(cylinder, path, point);
            Point3D contact = MapCylindricalWrapPatternContact(cylinder, groove, path, point, progress);
            return RotateCylindricalProfilePoint(contact, cylinder.CurrentRotationDeg);
        }

        if (cylinder.PhysicalSideTransitions.Contains(path))
            return RotateCylindricalProfilePoint(MapCylindricalWrapPhysicalSideTransitionPoint(cylinder, point), cylinder.CurrentRotationDeg);
        return MapCylindricalProfilePoint(cylinder, point);
    }

    /// <summary>
    /// Turns the cut lines of the active cylindrical session to its current rotation; with no
    /// cylindrical session the cut lines are shown untransformed.
    /// </summary>
    private void ApplyCylindricalProfileSimulationTransform()
    {
        var cylinder = _simCylindricalProfile ?? _simCylindricalWrapPattern;
        Transform3D transform = cylinder == null
            ? Transform3D.Identity
            : new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), cylinder.CurrentRotationDeg));
        _simCutLine.Transform = transform;
        _simCutActiveLine.Transform = transform;
    }

    private void ResetCylindricalProfileSimulationPose()
    {
        if (_simCylindricalProfile == null) return;
        _simCylindricalProfile.CurrentRotationDeg = _simCylindricalProfile.StartRotationDeg;
        ApplyCylindricalProfileSimulationTransform();
    }

    private void ResetCylindricalWrapPatternSimulationPose()
    {
        if (_simCylindricalWrapPattern == null) return;
        _simCylindricalWrapPattern.CurrentRotationDeg = _simCylindricalWrapPattern.StartRotationDeg;
        ApplyCylindricalProfileSimulationTransform();
    }

    private void ClearCylindricalSimulationSessions()
    {
        _simCylindricalProfile = null;
        _simCylindricalWrapPattern = null;
        ApplyCylindricalProfileSimulationTransform();
    }
}

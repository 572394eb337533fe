/*
 * Drives the step-by-step toolpath simulation and its rotary indexing display. A step click stops
 * any continuous run, makes sure a session exists (rebuilding simulation data if needed), then
 * advances one segment. When paths belong to different rotary parts, the scene is drawn relative
 * to the current part's pose. Switching parts can animate the pose through intermediate frames via
 * a temporary override part. Completed cut lines and sweep surfaces are kept as references and
 * rebuilt in full against whichever pose is current. After any full scene redraw, the simulation
 * visuals are added back to `modelContainer`.
 */
using System;
using System.Collections.Generic;
using HelixToolkit.Wpf;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Clipper2Lib;
using Microsoft.Win32;
using netDxf;
using System.Collections.Concurrent; 
using netDxf.Entities;
using netDxf.Header;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clears the record of completed rotary cuts and rebinds the cut and jump lines to new
        /// empty point collections. It resets the sweep, the active segment and the jump dash. Then
        /// it makes sure every simulation line is a child of `modelContainer`; the `Contains`
        /// checks keep repeated resets from adding a visual a second time.
        /// </summary>
        private void ResetSimCutVisual()
        {
            _simRotaryCompletedCutDisplayPaths.Clear();
            _simRotaryCompletedCutPaths.Clear();
            _simCutPoints = new Point3DCollection(); 
            _simCutLine.Points = _simCutPoints;
            ResetSimSweepVisual();
            ApplyCylindricalProfileSimulationTransform();
            ResetSimActiveCutSegment();
            if (!modelContainer.Children.Contains(_simCutLine)) modelContainer.Children.Add(_simCutLine);
            if (!modelContainer.Children.Contains(_simCutActiveLine)) modelContainer.Children.Add(_simCutActiveLine);

            _simJumpPoints = new Point3DCollection();
            // The jump line is created once, on the first reset, and reused after that; later
            // resets only swap its point collection.
            _simJumpLine ??= new HelixToolkit.Wpf.LinesVisual3D { Color = System.Windows.Media.Colors.Yellow, Thickness = 2 };
            _simJumpLine.Points = _simJumpPoints;
            ResetSimJumpDash();
            _simJumpHighlightedPaths.Clear();
            if (!modelContainer.Children.Contains(_simJumpLine)) modelContainer.Children.Add(_simJumpLine);
        }

        /// <summary>
        /// Waits for any unfinished continuous run to complete before stepping, so that two
        /// advances never run at the same time. A non-`Busy` result ends the session, but the
        /// completion message is logged only for `Finished`. Any other non-`Busy` result closes the
        /// session without a log line.
        /// </summary>
        private async void BtnSimStep_Click(object sender, RoutedEventArgs e)
        {
            if (_simContinuousRunning) PauseContinuousSimulation();
            if (_simContinuousTask is { IsCompleted: false }) await _simContinuousTask;
            if (!TryEnsureSimulationSession()) return;

            SimulationAdvanceResult advanceResult = await AdvanceSimSegmentAsync(CancellationToken.None, false);
            if (advanceResult != SimulationAdvanceResult.Busy)
            {
                FinishSimulationSession();
                if (advanceResult == SimulationAdvanceResult.Finished) WriteLog("\n>>> 单步模拟结束。");
            }
        }
        /// <summary>
        /// `_simStepActive` must be set before `InitializeSimulationRotaryDisplayPart` and the
        /// redraw check. `IsRotaryIndexingSimulationDisplayActive` returns false while it is unset,
        /// so the rotary redraw would be skipped.
        /// </summary>
        private void StartSimStepSession()
        {
            _simStepActive = true; _simStepPathIndex = 0; _simStepRangeIndex = 0; _simStepSubIndex = 0;
            InitializeSimulationRotaryDisplayPart();
            ResetCylindricalProfileSimulationPose();
            ResetCylindricalWrapPatternSimulationPose();
            if (_last4AxisNoCorePeelPreview?.Stage3Preview != null || IsRotaryIndexingSimulationDisplayActive()) DrawResults();
            ResetSimCutVisual();
            _wireLine.Points.Clear(); BringWireLineToFront();
            UpdateSimulationButtons();
        }

        /// <summary>
        /// Rebuilds the simulation data only when no step session is running, no cylindrical
        /// profile or wrap pattern is loaded, and there is something to simulate (generated parts
        /// or a stage-3 peel preview). If no results exist afterwards, the log text is replaced
        /// (not appended) with the prepare error or a prompt to generate toolpaths first.
        /// </summary>
        private bool TryEnsureSimulationSession()
        {
            _simPrepareError = null;
            if (!_simStepActive && _simCylindricalProfile == null && _simCylindricalWrapPattern == null &&
                (_generatedParts.Count > 0 || _last4AxisNoCorePeelPreview?.Stage3Preview != null))
            {
                RebuildSimulationData();
            }
            if (_lastResults == null || _lastResults.Count == 0)
            {
                TxtLog.Text = _simPrepareError ?? "\n[提示] 请先生成轨迹，再进行模拟。";
                return false;
            }
            if (!_simStepActive) StartSimStepSession();
            return true;
        }

        /// <summary>
        /// The early return on an empty `_generatedParts` matters. `All` on an empty list would
        /// return true. Every part must be four-axis no-core and explicit four-axis, with exactly
        /// one stage-3 export segment per path.
        /// </summary>
        private bool Is4AxisNoCoreStage3SimulationActive()
        {
            if (!(_simStepActive || _simContinuousRunning)) return false;
            if (_last4AxisNoCorePeelPreview?.Stage3Preview == null || _generatedParts.Count == 0) return false;
            return _generatedParts.All(part =>
                part.IsFourAxisNoCore &&
                part.IsExplicit4Axis &&
                part.FourAxisNoCoreStage3ExportSegments.Count == part.Paths.Count);
        }

        /// <summary>
        /// The bounds checks run before the indexer thanks to `&amp;&amp;` short-circuiting. An
        /// out-of-range `_simStepPathIndex` therefore yields false instead of throwing.
        /// </summary>
        private bool IsCurrent4AxisNoCoreStage3SimulationPath()
        {
            return (_simStepActive || _simContinuousRunning) &&
                   _simStepPathIndex >= 0 &&
                   _simStepPathIndex < _lastResults.Count &&
                   _simStage3SimulationPaths.Contains(_lastResults[_simStepPathIndex]);
        }

        /// <summary>
        /// Requires a step session; `_simContinuousRunning` alone is not enough. While an animation
        /// override list holds parts, the display counts as active even if the display part index
        /// is out of range.
        /// </summary>
        private bool IsRotaryIndexingSimulationDisplayActive()
        {
            return _simStepActive &&
                   ((_simRotaryDisplayOverrideParts != null && _simRotaryDisplayOverrideParts.Count > 0) ||
                   (_simRotaryDisplayParts != null &&
                   _simRotaryDisplayPartIndex >= 0 &&
                   _simRotaryDisplayPartIndex < _simRotaryDisplayParts.Count));
        }

        /// <summary>
        /// Registers the relative parts as both the display list and the source list. The index
        /// mapping built in `RegisterSimulationRotaryPreview3DPolylines` is therefore one-to-one.
        /// Returns null when the rotary display is inactive.
        /// </summary>
        private IReadOnlyList<CamPart> ResolveSimulationRotaryDisplayParts()
        {
            if (!IsRotaryIndexingSimulationDisplayActive() || _simRotaryDisplayParts == null)
            {
                return null;
            }

            IReadOnlyList<CamPart> relativeDisplayParts = BuildSimulationRotaryRelativeDisplayParts();
            RegisterSimulationRotaryPreview3DPolylines(relativeDisplayParts, relativeDisplayParts);
            return relativeDisplayParts;
        }

        /// <summary>
        /// Maps each display index to the same source index, up to the shorter list's count. When
        /// no poses are supplied, each part uses its own pose, or a new zero pose if it has none. A
        /// coordinate system is passed only when `_simRotaryUsesCoordinateTransform` is set.
        /// </summary>
        private void RegisterSimulationRotaryPreview3DPolylines(
            IReadOnlyList<CamPart> displayParts,
            IReadOnlyList<CamPart> sourceParts,
            IReadOnlyDictionary<int, RotaryPose> posesByPartIndex = null)
        {
            if (_simRotaryOutputContext == null || _simRotaryConfig == null)
            {
                return;
            }

            Dictionary<int, int> sourceIndexByDisplayIndex = Enumerable.Range(
                0,
                Math.Min(displayParts.Count, sourceParts.Count))
                .ToDictionary(index => index, index => index);
            posesByPartIndex ??= sourceIndexByDisplayIndex.ToDictionary(
                pair => pair.Key,
                pair => displayParts[pair.Key].RotaryPose?.Clone() ?? new RotaryPose());
            RegisterRotaryPreview3DPolylines(
                displayParts,
                sourceParts,
                _simRotaryConfig,
                sourceIndexByDisplayIndex,
                posesByPartIndex,
                _simRotaryUsesCoordinateTransform ? _simRotaryCoordinateSystem : null);
        }

        /// <summary>
        /// A path with no rotary part entry is drawn only outside rotary display mode. A mapped
        /// path is drawn only in that mode, and only when it belongs to the part currently shown.
        /// </summary>
        private bool ShouldDrawSimulationJumpPath(CamPolyline path)
        {
            if (!_simRotaryDisplayPartIndexByPath.TryGetValue(path, out int partIndex))
            {
                return !IsRotaryIndexingSimulationDisplayActive();
            }

            return IsRotaryIndexingSimulationDisplayActive() && partIndex == _simRotaryDisplayPartIndex;
        }

        /// <summary>
        /// Starts on the rotary part of the first result path, falling back to part 0 if that path
        /// is unmapped or there are no results.
        /// </summary>
        private void InitializeSimulationRotaryDisplayPart()
        {
            if (_simRotaryDisplayParts == null || _simRotaryDisplayParts.Count == 0)
            {
                return;
            }

            _simRotaryDisplayPartIndex = _lastResults.Count > 0 &&
                                         _simRotaryDisplayPartIndexByPath.TryGetValue(
                                             _lastResults[0],
                                             out int partIndex)
                ? partIndex
                : 0;
        }

        /// <summary>
        /// Returns true only when the path maps to a different part than the one shown. The caller
        /// can use this to tell when a part change happened. Unmapped paths and the current part
        /// leave the index unchanged.
        /// </summary>
        private bool TryUpdateSimulationRotaryDisplayPart(CamPolyline path)
        {
            if (_simRotaryDisplayParts == null ||
                !_simRotaryDisplayPartIndexByPath.TryGetValue(path, out int partIndex) ||
                partIndex == _simRotaryDisplayPartIndex)
            {
                return false;
            }

            _simRotaryDisplayPartIndex = partIndex;
            return true;
        }

        /// <summary>
        /// All three lookups must succeed. A failed `TryGetValue` sets its out value to the default
        /// (null, or 0 for the index), not to the initial -1. Callers must therefore trust only the
        /// return value.
        /// </summary>
        internal static bool TryResolveSimulationRotaryTransition(
            RotaryIndexingOutputContext context,
            int fromPartIndex,
            int toPartIndex,
            out RotaryPose fromPose,
            out RotaryPose toPose,
            out int targetSourceIndex)
        {
            fromPose = null;
            toPose = null;
            targetSourceIndex = -1;
            return context != null &&
                   context.PosesByPartIndex.TryGetValue(fromPartIndex, out fromPose) &&
                   context.PosesByPartIndex.TryGetValue(toPartIndex, out toPose) &&
                   context.SourcePartIndexByPartIndex.TryGetValue(toPartIndex, out targetSourceIndex);
        }

        /// <summary>
        /// Any failed guard clears the override and returns without animating, so the next draw
        /// shows the real pose directly. When `delayed` is false, no animation happens at all.
        /// </summary>
        private async Task AnimateSimulationRotaryTransitionAsync(
            int fromPartIndex,
            int toPartIndex,
            CancellationToken token,
            bool delayed)
        {
            if (!delayed ||
                _simRotaryDisplayParts == null ||
                _simRotaryOutputContext == null ||
                _simRotaryConfig == null ||
                _simRotaryDisplaySourceParts == null ||
                _simRotaryCoordinateSourceParts == null ||
                fromPartIndex < 0 ||
                toPartIndex < 0 ||
                fromPartIndex >= _simRotaryDisplayParts.Count ||
                toPartIndex >= _simRotaryDisplayParts.Count ||
                !TryResolveSimulationRotaryTransition(
                    _simRotaryOutputContext,
                    fromPartIndex,
                    toPartIndex,
                    out RotaryPose fromPose,
                    out RotaryPose toPose,
                    out int targetSourceIndex) ||
                targetSourceIndex < 0 ||
                targetSourceIndex >= _simRotaryDisplaySourceParts.Count)
            {
                _simRotaryDisplayOverrideParts = null;
                return;
            }

            // The frame count grows as the speed slider drops, capped by
            // `ContinuousSimulationYieldSampleInterval` and never below 6. For example, with a
            // slider maximum of 10: a value of 10 gives 12 frames, and a value of 5 gives 24
            // before the cap.
            int frames = Math.Max(
                6,
                Math.Min(
                    ContinuousSimulationYieldSampleInterval,
                    (int)(12d * SldSimSpeed.Maximum / Math.Max(1d, SldSimSpeed.Value))));
            RotaryIndexingPattern singlePattern = new RotaryIndexingPattern
            {
                ApplyMode = RotaryIndexingApplyMode.SinglePose
            };
            // Frames run from 1 to `frames - 1`, so neither end pose is drawn here. After the loop
            // the override is cleared and the target part's own pose takes over. On cancellation,
            // the throw skips that final reset and the last frame's override stays set.
            for (int frame = 1; frame < frames; frame++)
            {
                token.ThrowIfCancellationRequested();

                double amount = frame / (double)frames;
                RotaryPose pose = InterpolateRotaryPose(fromPose, toPose, amount);
                CamPart posePart = CloneRotaryPoseSourcePart(
                    _simRotaryDisplaySourceParts[targetSourceIndex],
                    pose,
                    singlePattern);
                _simRotaryDisplayOverrideParts = new[] { posePart };
                // The completed cut line is rebuilt before `DrawResults`.
                // `TryResolveCurrentSimulationRotaryPose` already sees the new override pose, so
                // the finished cuts turn in step with the part.
                RefreshRotaryCompletedCutLineForCurrentPose();
                DrawResults();
                RestoreSimulationVisualsAfterSceneRedraw();
                await Task.Delay(ContinuousSimulationFrameInterval, token);
            }

            _simRotaryDisplayOverrideParts = null;
        }

        /// <summary>
        /// Returns an empty list when there is no context, config, source list or current pose.
        /// Poses are visited in ascending part index. Parts without a valid source index are
        /// skipped, so the result may be shorter than the pose table.
        /// </summary>
        private IReadOnlyList<CamPart> BuildSimulationRotaryRelativeDisplayParts()
        {
            if (_simRotaryOutputContext == null ||
                _simRotaryConfig == null ||
                _simRotaryDisplaySourceParts == null ||
                !TryResolveCurrentSimulationRotaryPose(out RotaryPose currentPose))
            {
                return Array.Empty<CamPart>();
            }

            List<CamPart> displayParts = new List<CamPart>(_simRotaryOutputContext.PosesByPartIndex.Count);
            RotaryIndexingPattern singlePattern = new RotaryIndexingPattern
            {
                ApplyMode = RotaryIndexingApplyMode.SinglePose
            };
            foreach (var entry in _simRotaryOutputContext.PosesByPartIndex.OrderBy(p => p.Key))
            {
                if (!_simRotaryOutputContext.SourcePartIndexByPartIndex.TryGetValue(entry.Key, out int sourcePartIndex) ||
                    sourcePartIndex < 0 ||
                    sourcePartIndex >= _simRotaryDisplaySourceParts.Count)
                {
                    continue;
                }

                // Each part is placed relative to the current pose. The part being shown gets a
                // zero relative pose, and the others are offset by their angular difference from
                // it.
                RotaryPose relativePose = BuildSimulationRelativePose(entry.Value, currentPose);
                displayParts.Add(CloneRotaryPoseSourcePart(
                    _simRotaryDisplaySourceParts[sourcePartIndex],
                    relativePose,
                    singlePattern));
            }

            return displayParts;
        }

        /// <summary>
        /// Copies the source part through `BuildTransformedOutputParts` using identity point
        /// transforms. It then marks the copy as an indexing pose, attaching the pose and pattern
        /// through their `Clone` results instead of the passed instances.
        /// </summary>
        private CamPart CloneRotaryPoseSourcePart(
            CamPart sourcePart,
            RotaryPose pose,
            RotaryIndexingPattern pattern)
        {
            CamPart posePart = BuildTransformedOutputParts(
                new[] { sourcePart },
                p => CloneAndTransformPolyline(p, pt => pt),
                pt => pt)[0];
            posePart.RotaryPoseMode = RotaryPoseMode.Indexing;
            posePart.RotaryPose = pose.Clone();
            posePart.RotaryIndexingPattern = pattern.Clone();
            return posePart;
        }

        /// <summary>
        /// Each axis is current minus path, with no wrapping. For example, current (90, 0) and path
        /// pose (30, 10) give (60, -10).
        /// </summary>
        internal static RotaryPose BuildSimulationRelativePose(RotaryPose pathPose, RotaryPose currentPose)
        {
            return new RotaryPose
            {
                Axis1Deg = currentPose.Axis1Deg - pathPose.Axis1Deg,
                Axis2Deg = currentPose.Axis2Deg - pathPose.Axis2Deg
            };
        }

        /// <summary>
        /// Moves along the shorter angular direction. From 350 to 10, the raw delta of -340
        /// normalizes to 20, so halfway gives 360. The result itself is not wrapped back into
        /// 0–360.
        /// </summary>
        private static RotaryPose InterpolateRotaryPose(RotaryPose fromPose, RotaryPose toPose, double amount)
        {
            return new RotaryPose
            {
                Axis1Deg = fromPose.Axis1Deg + NormalizeRotaryDisplayDeltaDeg(toPose.Axis1Deg - fromPose.Axis1Deg) * amount,
                Axis2Deg = fromPose.Axis2Deg + NormalizeRotaryDisplayDeltaDeg(toPose.Axis2Deg - fromPose.Axis2Deg) * amount
            };
        }

        /// <summary>
        /// C# `%` keeps the dividend's sign, so after the modulo the value lies in (-360, 360). The
        /// two checks then fold it into [-180, 180]. For example, 190 becomes -170, -190 becomes
        /// 170, and 540 becomes 180.
        /// </summary>
        internal static double NormalizeRotaryDisplayDeltaDeg(double delta)
        {
            delta %= 360.0;
            if (delta > 180.0) delta -= 360.0;
            if (delta < -180.0) delta += 360.0;
            return delta;
        }

        /// <summary>
        /// The path is added to the display-path set before the reference lookup. A path without a
        /// cut reference is therefore still marked as done. A duplicate call stops at the failed
        /// `Add` without a second redraw.
        /// </summary>
        private void TryRecordCompletedRotaryCutPath(CamPolyline path)
        {
            if (!IsRotaryIndexingSimulationDisplayActive() ||
                !_simRotaryCompletedCutDisplayPaths.Add(path) ||
                !_simRotaryCutPathRefByPath.TryGetValue(path, out RotarySimCutPathRef cutPathRef))
            {
                return;
            }

            _simRotaryCompletedCutPaths.Add(cutPathRef);
            RefreshRotaryCompletedCutLineForCurrentPose();
            ResetSimActiveCutSegment();
        }

        /// <summary>
        /// Rebuilds the whole completed-cut line from the stored references at the current pose,
        /// rather than moving existing points. References whose part, pass or pose no longer
        /// resolves are skipped. On an early return, the previous points stay as they were.
        /// </summary>
        private void RefreshRotaryCompletedCutLineForCurrentPose()
        {
            if (!IsRotaryIndexingSimulationDisplayActive() ||
                _simRotaryCompletedCutPaths.Count == 0 ||
                _simRotaryCoordinateSourceParts == null ||
                _simRotaryOutputContext == null ||
                _simRotaryConfig == null ||
                !TryResolveCurrentSimulationRotaryPose(out RotaryPose currentPose))
            {
                return;
            }

            Point3DCollection rebuiltPoints = new Point3DCollection();
            foreach (RotarySimCutPathRef cutPathRef in _simRotaryCompletedCutPaths)
            {
                if (cutPathRef.SourcePartIndex < 0 ||
                    cutPathRef.SourcePartIndex >= _simRotaryCoordinateSourceParts.Count)
                {
                    continue;
                }

                CamPart sourcePart = _simRotaryCoordinateSourceParts[cutPathRef.SourcePartIndex];
                if (cutPathRef.PassIndex < 0 ||
                    cutPathRef.PassIndex >= sourcePart.Paths.Count ||
                    !_simRotaryOutputContext.PosesByPartIndex.TryGetValue(
                        cutPathRef.RotaryPartIndex,
                        out RotaryPose sourcePose))
                {
                    continue;
                }

                RotaryPose relativePose = BuildSimulationRelativePose(sourcePose, currentPose);
                // Completed cuts are drawn on the lower guide plane with display height 0, lifted
                // by 0.02.
                AppendRotaryCompletedPolylineSegments(
                    rebuiltPoints,
                    sourcePart.Paths[cutPathRef.PassIndex],
                    relativePose,
                    _simRotaryConfig.LowerGuidePlaneZ.Value,
                    0d,
                    0.02);
            }

            _simCutPoints = rebuiltPoints;
            _simCutLine.Points = _simCutPoints;
            RefreshRotaryCompletedSweepSurfaceForCurrentPose(currentPose);
        }

        /// <summary>
        /// Removes every earlier history sweep from the scene and merges all completed paths into
        /// one new mesh. An empty mesh leaves no history sweep at all.
        /// </summary>
        private void RefreshRotaryCompletedSweepSurfaceForCurrentPose(RotaryPose currentPose)
        {
            foreach (ModelVisual3D existingSweepVisual in _simSweepHistoryVisuals)
            {
                if (modelContainer.Children.Contains(existingSweepVisual))
                {
                    modelContainer.Children.Remove(existingSweepVisual);
                }
            }
            _simSweepHistoryVisuals.Clear();

            RotaryIndexingOutputContext context = _simRotaryOutputContext;
            RotaryIndexingConfig config = _simRotaryConfig;
            // When a craft cylinder can be built for this pose, each strip is clipped to it.
            // Otherwise, plain quads are appended.
            bool limitSweepToCraftCylinder = TryBuildSimulationSweepSolid(currentPose, out SimulationSweepSolid sweepSolid);
            List<Point3D> sweepPositions = new List<Point3D>();
            List<int> sweepIndices = new List<int>();
            foreach (CamPolyline path in _simRotaryCompletedCutDisplayPaths)
            {
                if (!_simRotaryDisplayPartIndexByPath.TryGetValue(path, out int rotaryPartIndex) ||
                    !context.PosesByPartIndex.TryGetValue(rotaryPartIndex, out RotaryPose sourcePose))
                {
                    continue;
                }

                RotaryPose relativePose = BuildSimulationRelativePose(sourcePose, currentPose);
                CamPolyline top = _simTopMap.TryGetValue(path, out CamPolyline mappedTop) ? mappedTop : null;
                RuntimeSyncMapContext bottomToTop = _simBottomToTopSyncMap.TryGetValue(
                    path,
                    out RuntimeSyncMapContext mappedBottomToTop) ? mappedBottomToTop : null;
                // Paths without a stored height get a sweep height of 40.
                double displayHeight = _simHeightMap.TryGetValue(path, out double h) ? h : 40d;
                foreach (SimulationStepRange range in BuildSimulationStepRangesForPair(path, null, top, bottomToTop))
                {
                    int segmentIndex = range.BottomSegmentIndex;
                    double bottomGlobalDistance = Math.Abs(
                        GeometryHelper.GetDistAtParam(path, range.BottomEndParam) -
                        GeometryHelper.GetDistAtParam(path, range.BottomStartParam));
                    double topGlobalDistance = ResolveSimTopRangeLength(
                        bottomToTop,
                        path,
                        top,
                        segmentIndex,
                        range.BottomStartParam,
                        range.BottomEndParam,
                        bottomGlobalDistance);
                    // With a top path, the step count uses the combined length of the bottom and
                    // top ranges. For example, bottom 3 and top 4 give 5.
                    double path3DLength = top != null
                        ? Math.Sqrt(
                            bottomGlobalDistance * bottomGlobalDistance +
                            topGlobalDistance * topGlobalDistance)
                        : bottomGlobalDistance;
                    int pointCount = ResolveSimulationStepCount(path, segmentIndex, path3DLength, false);

                    Point3D? previousBottom = null;
                    Point3D? previousTop = null;
                    // The loop is inclusive, so `pointCount` segments are sampled from `pointCount
                    // + 1` positions. The bottom edge sits on the lower guide plane at height 0,
                    // and the top edge on the upper guide plane at `displayHeight`.
                    for (int step = 0; step <= pointCount; step++)
                    {
                        double t = step / (double)pointCount;
                        double bottomGlobalParam = range.BottomStartParam +
                            ((range.BottomEndParam - range.BottomStartParam) * t);
                        CamVector2 bottomPoint2D = GeometryHelper.GetPointAtGlobalParam(path, bottomGlobalParam);
                        CamVector2 topPoint2D = ResolveSimTopPoint(
                            bottomToTop,
                            path,
                            top,
                            segmentIndex,
                            bottomGlobalParam,
                            bottomPoint2D);
                        Point3D currentBottom = TransformRotarySimulationPoint(
                            bottomPoint2D,
                            config.LowerGuidePlaneZ.Value,
                            relativePose,
                            0,
                            0.02);
                        Point3D currentTop = TransformRotarySimulationPoint(
                            topPoint2D,
                            config.UpperGuidePlaneZ.Value,
                            relativePose,
                            displayHeight,
                            0.02);

                        if (previousBottom.HasValue && previousTop.HasValue)
                        {
                            if (limitSweepToCraftCylinder)
                            {
                                AppendClippedSimSweepSegment(
                                    sweepPositions,
                                    sweepIndices,
                                    previousBottom.Value,
                                    previousTop.Value,
                                    currentBottom,
                                    currentTop,
                                    sweepSolid);
                            }
                            else
                            {
                                AppendSimSweepQuad(
                                    sweepPositions,
                                    sweepIndices,
                                    previousBottom.Value,
                                    previousTop.Value,
                                    currentBottom,
                                    currentTop);
                            }
                        }
                        else if (!limitSweepToCraftCylinder)
                        {
                            sweepPositions.Add(currentBottom);
                            sweepPositions.Add(currentTop);
                        }

                        previousBottom = currentBottom;
                        previousTop = currentTop;
                    }
                }
            }

            GeometryModel3D sweepModel = BuildSimSweepModel(sweepPositions, sweepIndices);
            if (sweepModel is null)
            {
                return;
            }

            // The visual always goes into the history list, even when sweep display is off. That
            // lets `RestoreSimulationVisualsAfterSceneRedraw` add it later once display is
            // enabled.
            ModelVisual3D sweepVisual = new ModelVisual3D { Content = sweepModel };
            _simSweepHistoryVisuals.Add(sweepVisual);
            if (IsSimSweepDisplayEnabled) modelContainer.Children.Add(sweepVisual);

            // 将连线层级提至最高，优先于扫描体的透明显示渲染
            BringWireLineToFront();
        }

        /// <summary>
        /// Resolves the current pose first. Without one, there is no sweep solid.
        /// </summary>
        private bool TryBuildSimulationSweepSolid(out SimulationSweepSolid solid)
        {
            solid = default;
            return TryResolveCurrentSimulationRotaryPose(out RotaryPose currentPose) &&
                   TryBuildSimulationSweepSolid(currentPose, out solid);
        }

        /// <summary>
        /// The solid is built only for rotary indexing display, not for cylindrical profile or wrap
        /// simulations. It also needs a radius above `ExitLenConstraintTolerance`.
        /// </summary>
        private bool TryBuildSimulationSweepSolid(RotaryPose currentPose, out SimulationSweepSolid solid)
        {
            solid = default;
            if (!IsRotaryIndexingSimulationDisplayActive() ||
                _simCylindricalProfile != null ||
                _simCylindricalWrapPattern != null ||
                _simRotaryConfig == null ||
                _simRotarySweepProfile == null ||
                _simRotarySweepProfile.Radius <= ExitLenConstraintTolerance)
            {
                return false;
            }

            // The axis is mapped as two points (base, and base plus direction) and their
            // difference is taken. The resulting direction keeps whatever length the transform
            // produces. A near-zero difference is rejected as degenerate.
            System.Numerics.Vector3 worldStart = RotaryIndexing.TransformPoint(
                _simRotaryConfig,
                currentPose,
                _simRotarySweepProfile.AxisPoint);
            System.Numerics.Vector3 worldEnd = RotaryIndexing.TransformPoint(
                _simRotaryConfig,
                currentPose,
                _simRotarySweepProfile.AxisPoint + _simRotarySweepProfile.AxisDirection);
            Point3D machineStart = ToSimulationDisplayMachinePoint(worldStart);
            Vector3D machineDirection = ToSimulationDisplayMachinePoint(worldEnd) - machineStart;
            if (machineDirection.LengthSquared <= SimulationSweepAreaTolSq)
            {
                return false;
            }

            solid = new SimulationSweepSolid(
                machineStart,
                machineDirection,
                _simRotarySweepProfile.Radius,
                _simRotarySweepProfile.MinAxial,
                _simRotarySweepProfile.MaxAxial);
            return true;
        }

        /// <summary>
        /// Uses the animation override's pose first, then the pose of the shown part. If neither
        /// exists, it returns a zero pose with false, which callers treat as "no pose".
        /// </summary>
        private bool TryResolveCurrentSimulationRotaryPose(out RotaryPose pose)
        {
            RotaryPose overridePose = _simRotaryDisplayOverrideParts is { Count: > 0 }
                ? _simRotaryDisplayOverrideParts[0].RotaryPose
                : null;
            if (overridePose != null)
            {
                pose = overridePose;
                return true;
            }

            if (_simRotaryOutputContext != null &&
                _simRotaryOutputContext.PosesByPartIndex.TryGetValue(_simRotaryDisplayPartIndex, out RotaryPose currentPose))
            {
                pose = currentPose;
                return true;
            }

            pose = new RotaryPose();
            return false;
        }

        /// <summary>
        /// Paths outside the rotary mapping, or with no resolvable pose, get a zero pose and false.
        /// </summary>
        private bool TryResolveSimulationRotaryDisplayPoseForPath(CamPolyline path, out RotaryPose pose)
        {
            if (ReferenceEquals(path, _simRotarySynchronizedTransitionPath) &&
                _simRotaryDisplayOverrideParts != null)
            {
                // During a rotary transition, normal generic paths are displayed relative to the
                // target pose. The transition path lives in the already-moving physical frame.
                pose = new RotaryPose();
                return true;
            }

            if (_simRotaryOutputContext != null &&
                _simRotaryDisplayPartIndexByPath.TryGetValue(path, out int rotaryPartIndex) &&
                _simRotaryOutputContext.PosesByPartIndex.TryGetValue(rotaryPartIndex, out RotaryPose sourcePose) &&
                TryResolveCurrentSimulationRotaryPose(out RotaryPose currentPose))
            {
                pose = BuildSimulationRelativePose(sourcePose, currentPose);
                return true;
            }

            pose = new RotaryPose();
            return false;
        }

        /// <summary>
        /// Writes points as separate pairs (previous, current) for each step, so every join point
        /// appears twice. For example, four steps add eight points. Ranges shorter than 1e-8 are
        /// skipped.
        /// </summary>
        private void AppendRotaryCompletedPolylineSegments(
            Point3DCollection points,
            CamPolyline path,
            RotaryPose pose,
            double planeZ,
            double displayZ,
            double zOffset)
        {
            foreach (SimulationStepRange range in BuildSimulationStepRanges(path, null))
            {
                double distance = Math.Abs(
                    GeometryHelper.GetDistAtParam(path, range.BottomEndParam) -
                    GeometryHelper.GetDistAtParam(path, range.BottomStartParam));
                if (distance <= 1e-8)
                {
                    continue;
                }

                int pointCount = ResolveSimulationStepCount(path, range.BottomSegmentIndex, distance, false);
                CamVector2 previousPoint = GeometryHelper.GetPointAtGlobalParam(
                    path,
                    range.BottomStartParam);
                for (int step = 1; step <= pointCount; step++)
                {
                    double t = step / (double)pointCount;
                    double globalParam = range.BottomStartParam +
                        ((range.BottomEndParam - range.BottomStartParam) * t);
                    CamVector2 currentPoint = GeometryHelper.GetPointAtGlobalParam(path, globalParam);
                    points.Add(TransformRotarySimulationPoint(
                        previousPoint,
                        planeZ,
                        pose,
                        displayZ,
                        zOffset));
                    points.Add(TransformRotarySimulationPoint(
                        currentPoint,
                        planeZ,
                        pose,
                        displayZ,
                        zOffset));
                    previousPoint = currentPoint;
                }
            }
        }

        /// <summary>
        /// Sweep visuals are re-added only while sweep display is enabled. The cut, active-cut and
        /// jump lines are always re-added. The rotary axis visuals are then refreshed, and the wire
        /// line is raised to the top last.
        /// </summary>
        private void RestoreSimulationVisualsAfterSceneRedraw()
        {
            if (modelContainer == null)
            {
                return;
            }

            EnsureSimSweepVisualState();
            if (IsSimSweepDisplayEnabled)
            {
                foreach (ModelVisual3D sweepVisual in _simSweepHistoryVisuals)
                {
                    if (!modelContainer.Children.Contains(sweepVisual))
                    {
                        modelContainer.Children.Add(sweepVisual);
                    }
                }

                if (!modelContainer.Children.Contains(_simSweepActiveVisual))
                {
                    modelContainer.Children.Add(_simSweepActiveVisual);
                }
            }

            if (!modelContainer.Children.Contains(_simCutLine))
            {
                modelContainer.Children.Add(_simCutLine);
            }
            if (!modelContainer.Children.Contains(_simCutActiveLine))
            {
                modelContainer.Children.Add(_simCutActiveLine);
            }
            if (!modelContainer.Children.Contains(_simJumpLine))
            {
                modelContainer.Children.Add(_simJumpLine);
            }
            UpdateSimulationRotaryAxisVisuals();
            BringWireLineToFront();
        }
    }
}

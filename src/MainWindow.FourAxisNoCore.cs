using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CalneDex
{
    public partial class MainWindow
    {
        // Upper bound on offset levels per side; a level stops the loop earlier once both sides
        // have vanished.
        private const int FourAxisNoCoreMaxOffsetLevels = 5000;

        /// <summary>
        /// Enters (or leaves) 4-axis no-core mode for the pending U-key pair, the selected
        /// explicit 4-axis part, or two selected closed contours (bottom first); the next click
        /// picks the threading point and generates the part.
        /// </summary>
        private void Btn4AxisNoCoreTop_Click(object sender, RoutedEventArgs e)
        {
            if (_is4AxisNoCoreMode)
            {
                Exit4AxisNoCoreMode(true);
                return;
            }

            if (UseTaperCompCheckBox?.IsChecked != true)
            {
                // The toggle button checked itself on the click; the mode was refused.
                Btn4AxisNoCoreTop.IsChecked = false;
                WriteLog("\n[4轴无芯] 请先勾选“启用 4轴异形”。");
                return;
            }

            if (_isNoCorePickMode) ExitNoCorePickMode(false);
            if (_isPartialNoCoreMode) ExitPartialNoCoreMode(false);

            var picked = (_selectedEntities ?? Enumerable.Empty<CamPolyline>())
                .Select(entity => ResolveGenerationSelectionSource(entity))
                .Where(entity => entity != null)
                .Cast<CamPolyline>()
                .Distinct()
                .ToList();
            CamPart? part = _pendingUKeyDefinitionPart ??
                            picked.Select(entity => _entityPartMap.TryGetValue(entity, out var p) ? p : null)
                                  .FirstOrDefault(p => p != null && p.IsExplicit4Axis && p.SourceBottom != null && p.SourceTop != null);
            if (part == null)
            {
                var closed = picked.Where(entity => entity.IsClosed && entity.NumberOfVertices >= 2).ToList();
                if (closed.Count != 2)
                {
                    Btn4AxisNoCoreTop.IsChecked = false;
                    WriteLog("\n[4轴无芯] 请先选中底面/顶面两个闭合轮廓（先底面后顶面），或先用 U 键配对。");
                    return;
                }
                part = CreateUKeyDefinitionPart(closed[0], closed[1]);
            }

            if (_isSyncLineEditMode) ExitSyncLineEditMode(false);
            // The mode takes over from the U-key wizard: its threading-point pick replaces the
            // wizard's "生成轨迹".
            UKeyActionPopup.IsOpen = false;
            _pending4AxisNoCoreDefinitionPart = part;
            _is4AxisNoCoreMode = true;
            _activeSingleEntity = part.SourceBottom;
            _pendingManualStartReferenceRequested = false;
            _isWaitingForStartPoint = true;
            _currentState = CamInteractionState.WaitingForStartPoint;
            Cursor = Cursors.Cross;
            DrawResults();
            WriteLog("\n[4轴无芯] ✓ 已进入 4轴无芯模式：请点击底面轮廓内的穿丝点（Esc 退出）。");
        }

        /// <summary>
        /// Builds the 4-axis no-core part of the definition pair: both contours are offset inward
        /// level by level (finish allowance first, then one step-over per level); the levels are
        /// cut inside-out, each bottom ring opened where the entry line from the threading point
        /// crosses it and its top ring at the synchronised point, joined by the stage-3 threading
        /// lead and connectors. A side that has
        /// collapsed while the other still has a ring follows it as a collapsed companion path.
        /// </summary>
        private bool TryGenerate4AxisNoCorePart(
            CamPart definitionPart,
            CamVector2 startPt,
            bool useAsManualStart,
            CamVector2? pendingLeadOutBoundaryStart,
            CamVector2? pendingLeadOutBoundaryEnd)
        {
            _last4AxisNoCoreGenerationRouted = true;
            ClearNoCoreRouteCaches();
            CamPolyline bottom = definitionPart.SourceBottom;
            CamPolyline top = definitionPart.SourceTop;
            if (bottom == null || top == null || !bottom.IsClosed || !top.IsClosed ||
                bottom.NumberOfVertices < 2 || top.NumberOfVertices < 2)
            {
                WriteLog("\n[4轴无芯] ⚠ 需要闭合的底面与顶面轮廓。");
                return false;
            }

            JobConfig config = (definitionPart.Config ?? GetJobConfigFromUI()).Clone();
            config.Use4Axis = true;
            double step = Math.Max(0.0001, config.NoCoreStepOver);
            double finish = Math.Max(0.0, config.NoCoreFinishAllowance);
            var prep = new FourAxisNoCoreInputPreparation { NoCoreConfig = config, PeelTopBoundary = top };

            // Threading points: the slant points when set, else the picked point inside the
            // bottom (or its pole), carried to the top by the offset between the two poles.
            CamVector2 bottomPole = ComputePoleOfInaccessibility(bottom, Math.Max(0.001, step * 0.25));
            CamVector2 topPole = ComputePoleOfInaccessibility(top, Math.Max(0.001, step * 0.25));
            CamVector2 bottomThread;
            CamVector2 topThread;
            if (definitionPart.UKeySlantThreading && definitionPart.UKeyBottomThreadPointB.HasValue && definitionPart.UKeyTopThreadPointT.HasValue)
            {
                bottomThread = definitionPart.UKeyBottomThreadPointB.Value;
                topThread = definitionPart.UKeyTopThreadPointT.Value;
            }
            else
            {
                bottomThread = useAsManualStart && GeometryHelper.IsPointInsidePolyline(bottom, startPt) ? startPt : bottomPole;
                topThread = bottomThread + (topPole - bottomPole);
                if (!GeometryHelper.IsPointInsidePolyline(top, topThread))
                {
                    topThread = topPole;
                }
            }

            var referenceLines = new List<RefLine>
            {
                Build4AxisNoCoreEntryLine(bottom, bottomThread, pendingLeadOutBoundaryStart, pendingLeadOutBoundaryEnd, "L_in_bottom"),
                Build4AxisNoCoreEntryLine(top, topThread, null, null, "L_in_top")
            };

            var levels = Build4AxisNoCoreOffsetLevels(bottom, top, step, finish);
            if (levels.Count == 0)
            {
                WriteLog("\n[4轴无芯] ⚠ 轮廓小于精修余量加一个步距，无法生成无芯轨迹。");
                return false;
            }

            var stage3 = new FourAxisNoCoreStage3Preview
            {
                BottomThreadPoint = bottomThread,
                TopThreadPoint = topThread
            };
            int stage1Index = 0;
            // Inside-out: the deepest level is cut first and the outermost ring last.
            for (int levelIndex = levels.Count - 1; levelIndex >= 0; levelIndex--)
            {
                var level = levels[levelIndex];
                // The ring one level out (the source contour outside the first level) gives the
                // entry line a hit when the level's own ring has collapsed.
                CamPolyline outerBottom = levelIndex > 0 ? levels[levelIndex - 1].Pairs[0].Bottom : bottom;
                for (int pairIndex = 0; pairIndex < level.Pairs.Count; pairIndex++)
                {
                    var (bottomRing, topRing) = level.Pairs[pairIndex];
                    if (!TryOpen4AxisNoCoreRingPair(bottomRing, topRing, outerBottom, referenceLines, bottomThread, definitionPart.UserSyncLines,
                            out CamPolyline bottomPath, out CamVector2 bottomEntry, out CamPolyline topPath, out CamVector2 topEntry))
                    {
                        continue;
                    }

                    bool isMain = pairIndex == 0;
                    stage3.Segments.Add(new FourAxisNoCoreStage3Segment
                    {
                        Source = FourAxisNoCoreStage3Source.CombinedContour,
                        BottomPath = bottomPath,
                        TopPath = topPath,
                        BottomContainmentBoundary = bottom,
                        TopContainmentBoundary = top,
                        BottomOffsetDistance = level.Offset,
                        TopOffsetDistance = level.Offset,
                        // Islands of a split level are reached back through the threading points.
                        Stage1Index = isMain ? stage1Index++ : -1,
                        BottomConnectorEntryAnchor = bottomEntry,
                        TopConnectorEntryAnchor = topEntry
                    });
                    stage3.BottomPaths.Add(bottomPath);
                    stage3.TopPaths.Add(topPath);
                    if (isMain)
                    {
                        stage3.CombinedContourSegmentCount++;
                    }
                    else
                    {
                        stage3.Stage2IslandSegmentCount++;
                    }
                }
            }

            if (stage3.Segments.Count == 0)
            {
                WriteLog("\n[4轴无芯] ⚠ 没有可切割的剥离环。");
                return false;
            }

            Add4AxisNoCoreStage3ThreadingLead(stage3, referenceLines);
            Add4AxisNoCoreStage3Connectors(stage3, referenceLines);
            string missing = Build4AxisNoCoreStage3MissingDiagnostics(stage3);
            if (!string.IsNullOrEmpty(missing))
            {
                RuntimeDebugLog.WriteLine($"[4ANoCoreStage3] missing={missing}");
            }
            Log4AxisNoCoreStage3CrossDiagnostics(prep, stage3);
            Log4AxisNoCoreStage1CombinedDiagnostics(prep, stage3);

            var part = new CamPart(stage3.BottomPaths.ToList(), config, stage3.TopPaths.ToList())
            {
                SourceBottom = bottom,
                SourceTop = top,
                IsExplicit4Axis = true,
                IsFourAxisNoCore = true,
                UKeySlantThreading = definitionPart.UKeySlantThreading,
                UKeyBottomThreadPointB = bottomThread,
                UKeyTopThreadPointT = topThread,
                ThreadingHolePoint = bottomThread,
                FourAxisNoCoreBottomCenter = bottomThread,
                FourAxisNoCoreTopCenter = topThread,
                FourAxisNoCoreCenterFromSlantThreading = definitionPart.UKeySlantThreading,
                FourAxisNoCoreCenterSource = "Stage3Preview",
                UKeySyncMode = definitionPart.UKeySyncMode,
                UKeySmartFillEnabled = definitionPart.UKeySmartFillEnabled,
                UserSyncLines = CloneSyncLinks(definitionPart.UserSyncLines)
            };
            for (int i = 0; i < stage3.Segments.Count; i++)
            {
                part.FourAxisNoCoreStage3ExportSegments.Add(Build4AxisNoCoreStage3ExportMetadata(i, stage3.Segments[i]));
            }

            foreach (var entity in new[] { bottom, top })
            {
                if (_entityPartMap.TryGetValue(entity, out var oldPart) && oldPart != null)
                {
                    _generatedParts.Remove(oldPart);
                }
                _entityPartMap[entity] = part;
            }
            _generatedParts.Add(part);
            Guid bottomId = ActiveDocument.EnsureEntityId(bottom);
            ActiveDocument.GetOrCreateOperation(bottomId, () => new CamOperation { TargetEntityId = bottomId })
                .SetResult(part, config, bottomThread, true, false, false);
            _last4AxisNoCorePeelPreview = new FourAxisNoCorePeelPreview { Stage3Preview = stage3 };
            if (ReferenceEquals(_pendingUKeyDefinitionPart, definitionPart))
            {
                _pendingUKeyDefinitionPart = null;
            }

            Exit4AxisNoCoreMode(false);
            _allParts = new List<CamPart>(_generatedParts);
            RebuildSimulationData();
            DrawResults();
            SaveLastSession();
            WriteLog($"\n[4轴无芯] ✓ 已生成：剥离环 {stage3.CombinedContourSegmentCount} 圈，岛 {stage3.Stage2IslandSegmentCount} 个，共 {stage3.Segments.Count} 段。");
            return true;
        }

        /// <summary>
        /// The peel preview belongs to the 4-axis no-core part generated with it; once no generated
        /// part holds its passes (deleted, undone, regenerated) it is dropped, so neither the view
        /// nor the simulation shows it any longer.
        /// </summary>
        private void DropStale4AxisNoCorePeelPreview()
        {
            var stage3 = _last4AxisNoCorePeelPreview?.Stage3Preview;
            if (stage3 != null && !_generatedParts.Any(part => part != null && part.IsFourAxisNoCore && stage3.BottomPaths.Any(part.Paths.Contains)))
            {
                _last4AxisNoCorePeelPreview = null;
            }
        }

        /// <summary>
        /// The entry line of one side: the given boundary segment when both ends are set, else the
        /// ray from the threading point to the nearest point of the source contour.
        /// </summary>
        private static RefLine Build4AxisNoCoreEntryLine(CamPolyline source, CamVector2 threadPoint, CamVector2? boundaryStart, CamVector2? boundaryEnd, string label)
        {
            if (boundaryStart.HasValue && boundaryEnd.HasValue &&
                CamVector2.DistanceSquared(boundaryStart.Value, boundaryEnd.Value) > 1e-12)
            {
                return new RefLine { Start = boundaryStart.Value, End = boundaryEnd.Value, Label = label };
            }

            CamVector2 outer = GeometryHelper.GetClosestPointToPolyline(source, threadPoint, out _);
            if (CamVector2.DistanceSquared(outer, threadPoint) <= 1e-12)
            {
                outer = threadPoint + new CamVector2(1f, 0f);
            }
            return new RefLine { Start = threadPoint, End = outer, Label = label };
        }

        /// <summary>
        /// Offset levels of both contours, outermost first. Each level pairs the bottom and top
        /// loops by size (largest first); a side without a loop at a level follows the other side
        /// with a collapsed companion built from its last loop.
        /// </summary>
        private List<(double Offset, List<(CamPolyline Bottom, CamPolyline Top)> Pairs)> Build4AxisNoCoreOffsetLevels(
            CamPolyline bottom,
            CamPolyline top,
            double step,
            double finish)
        {
            var levels = new List<(double Offset, List<(CamPolyline Bottom, CamPolyline Top)> Pairs)>();
            var bottomInput = BuildClipperOffsetInput(bottom);
            var topInput = BuildClipperOffsetInput(top);
            double bottomSign = bottom.Area >= 0 ? 1.0 : -1.0;
            double topSign = top.Area >= 0 ? 1.0 : -1.0;
            double firstOffset = finish <= 1e-9 ? step : finish;
            CamPolyline lastBottom = bottom;
            CamPolyline lastTop = top;
            for (int k = 0; k < FourAxisNoCoreMaxOffsetLevels; k++)
            {
                double offset = firstOffset + k * step;
                var bottomLoops = ComputeClipperOffsetLoopsFromInput(bottomInput, bottomSign * offset)
                    .Where(loop => HasUsableCollapsedOffsetResidual(loop, step)).OrderByDescending(loop => Math.Abs(loop.Area)).ToList();
                var topLoops = ComputeClipperOffsetLoopsFromInput(topInput, topSign * offset)
                    .Where(loop => HasUsableCollapsedOffsetResidual(loop, step)).OrderByDescending(loop => Math.Abs(loop.Area)).ToList();
                if (bottomLoops.Count == 0 && topLoops.Count == 0)
                {
                    break;
                }

                var pairs = new List<(CamPolyline Bottom, CamPolyline Top)>();
                int count = Math.Max(bottomLoops.Count, topLoops.Count);
                for (int i = 0; i < count; i++)
                {
                    CamPolyline? b = i < bottomLoops.Count ? bottomLoops[i] : null;
                    CamPolyline? t = i < topLoops.Count ? topLoops[i] : null;
                    b ??= Build4AxisNoCoreCompanion(lastBottom, step, t!);
                    t ??= Build4AxisNoCoreCompanion(lastTop, step, b);
                    pairs.Add((b, t));
                }

                if (bottomLoops.Count > 0) lastBottom = bottomLoops[0];
                if (topLoops.Count > 0) lastTop = topLoops[0];
                levels.Add((offset, pairs));
            }

            return levels;
        }

        /// <summary>
        /// The collapsed companion of a side that has no loop left: its last loop collapsed one
        /// more step, with the vertex count of the other side's ring.
        /// </summary>
        private CamPolyline Build4AxisNoCoreCompanion(CamPolyline lastLoop, double step, CamPolyline reference)
        {
            if (!TryBuild4AxisCollapsedOffsetPathWithReference(lastLoop, step, reference, out CamPolyline companion))
            {
                return Build4AxisCollapsedPointPathWithReference(Resolve4AxisNoCoreCollapsedInteriorAnchor(lastLoop, step), reference);
            }

            // A line found at a smaller collapse distance may reach nearer the last loop than one
            // step: its tips (or the heads next to its collapsed runs) are cut back to the step.
            if (TryTrimCollapsedPathByOffsetDistance(lastLoop, companion, step, out CamPolyline? trimmed) ||
                TryTrimCollapsedLineheadsByOffsetDistance(lastLoop, companion, step, out trimmed))
            {
                return trimmed!;
            }
            return companion;
        }

        /// <summary>
        /// Opens a bottom/top ring pair into one lap each: the bottom starts where its entry line
        /// crosses it (paired with the outer ring, snapped to the ring seam when it lies there);
        /// the top starts at the bottom start mapped through the sync links (else the same vertex
        /// slot, else the segment ratio). An open (collapsed) ring is kept as it is.
        /// </summary>
        private bool TryOpen4AxisNoCoreRingPair(
            CamPolyline bottomRing,
            CamPolyline topRing,
            CamPolyline outerBottom,
            IReadOnlyList<RefLine> referenceLines,
            CamVector2 bottomThread,
            IReadOnlyList<SyncLink> syncLinks,
            out CamPolyline bottomPath,
            out CamVector2 bottomEntry,
            out CamPolyline topPath,
            out CamVector2 topEntry)
        {
            bottomPath = null!;
            topPath = null!;
            bottomEntry = CamVector2.Zero;
            topEntry = CamVector2.Zero;
            if (bottomRing == null || topRing == null || bottomRing.NumberOfVertices < 2 || topRing.NumberOfVertices < 2)
            {
                return false;
            }

            double bottomStart = 0.0;
            if (bottomRing.IsClosed)
            {
                RefLine entryLine = Find4AxisNoCoreReferenceLine(referenceLines, "L_in_bottom");
                // The line through the entry lead may also cross the ring behind the threading
                // point; only an entry on the lead itself is taken from the paired resolution.
                bool paired = TryResolve4AxisNoCoreStage3PairedEntryLoop(bottomRing, outerBottom, referenceLines, "L_in_bottom", bottomThread, null,
                                  out bottomStart, out _, out bottomEntry, out _, out _) &&
                              IsPointOn4AxisNoCoreReferenceLeadPrefix(bottomEntry, entryLine);
                if (!paired &&
                    !TryResolve4AxisNoCoreHandoffLoop(bottomRing, entryLine, null, bottomThread, out bottomStart, out _, out bottomEntry))
                {
                    bottomEntry = GeometryHelper.GetClosestPointToPolyline(bottomRing, bottomThread, out bottomStart);
                }
                Snap4AxisNoCoreStage3StartToTemplateSeam(bottomRing, entryLine, ref bottomStart, ref bottomEntry);
            }

            double topStart = 0.0;
            if (topRing.IsClosed && !TryResolve4AxisNoCoreStage3SyncedTopEntryLoop(bottomRing, topRing, syncLinks, bottomRing.IsClosed && topRing.IsClosed,
                    bottomStart, bottomRing.NumberOfVertices == topRing.NumberOfVertices, out topStart, out topEntry, out _))
            {
                return false;
            }

            bottomPath = Open4AxisNoCoreRing(bottomRing, bottomStart, bottomEntry);
            topPath = Open4AxisNoCoreRing(topRing, topStart, topEntry);
            // A side collapsed to a point stays there for as many vertices as the other side's lap,
            // so the pair is synchronised vertex by vertex.
            if (Is4AxisNoCoreCollapsedPointPath(bottomPath) && !Is4AxisNoCoreCollapsedPointPath(topPath))
            {
                bottomPath = Build4AxisNoCoreStage3CollapsedBaselineSlot(bottomPath.GetPointAt(0), Resolve4AxisNoCoreCollapsedPhaseVertexCount(bottomPath, topPath));
            }
            else if (Is4AxisNoCoreCollapsedPointPath(topPath) && !Is4AxisNoCoreCollapsedPointPath(bottomPath))
            {
                topPath = Build4AxisNoCoreStage3CollapsedBaselineSlot(topPath.GetPointAt(0), Resolve4AxisNoCoreCollapsedPhaseVertexCount(topPath, bottomPath));
            }
            bottomEntry = bottomPath.GetPointAt(0);
            topEntry = topPath.GetPointAt(0);
            return bottomPath.NumberOfVertices >= 2 && topPath.NumberOfVertices >= 2;
        }

        private static CamPolyline Open4AxisNoCoreRing(CamPolyline ring, double startParam, CamVector2 startPoint)
        {
            if (!ring.IsClosed)
            {
                var open = GeometryHelper.ClonePolyline(ring);
                open.SuppressPause = true;
                open.ContourStartIndex = 0;
                open.ContourEndIndex = open.NumberOfVertices - 1;
                return open;
            }

            var path = Build4AxisNoCoreStage3OpenBaselinePath(ring, startParam, startParam + ring.NumberOfVertices, startPoint, startPoint);
            path.ContourDirIsCCW = ring.Area >= 0;
            return path;
        }

        private static FourAxisNoCoreStage3ExportSegmentMetadata Build4AxisNoCoreStage3ExportMetadata(int index, FourAxisNoCoreStage3Segment segment)
        {
            bool cutting = Is4AxisNoCoreStage3Cutting(segment.Source);
            return new FourAxisNoCoreStage3ExportSegmentMetadata
            {
                Index = index,
                SourceKind = segment.Source.ToString(),
                NcSemantic = segment.Source switch
                {
                    FourAxisNoCoreStage3Source.ThreadingLead => "LeadTransition",
                    FourAxisNoCoreStage3Source.Route => "RouteTransition",
                    FourAxisNoCoreStage3Source.Connector => "ConnectorTransition",
                    _ => "Cutting"
                },
                IsCutting = cutting,
                IsLeadOrTransition = !cutting,
                // Rings of different vertex counts are paired through a runtime sync map; the
                // opened laps use the open-loop map.
                RequiresRuntimeSyncMap = cutting && segment.BottomPath.NumberOfVertices != segment.TopPath.NumberOfVertices,
                PreferOpenLoopSyncMap = cutting && !segment.BottomPath.IsClosed
            };
        }

        private static bool Is4AxisNoCoreStage3Cutting(FourAxisNoCoreStage3Source source)
        {
            return source == FourAxisNoCoreStage3Source.CombinedContour || source == FourAxisNoCoreStage3Source.Finish;
        }

        /// <summary>
        /// The start of a threading lead: the threading point itself when there is no entry line
        /// or the line starts there; otherwise where the line crosses the path, nearest the path
        /// start (the path start when it misses).
        /// </summary>
        private static CamVector2 IntersectPolylineWithLine(CamPolyline path, CamVector2 pathStart, CamVector2 threadPoint, RefLine? entryLine)
        {
            if (entryLine == null || CamVector2.DistanceSquared(entryLine.Start, threadPoint) <= 1e-8)
            {
                return threadPoint;
            }

            return TryFind4AxisNoCoreStage3PathHitOnLine(path, entryLine.Start, entryLine.End, pathStart, out CamVector2 hit)
                ? hit
                : pathStart;
        }

        /// <summary>
        /// Samples each segment of the path (about every tolerance of length, at most 64 samples)
        /// and reports the first sample outside the boundary by more than the tolerance.
        /// </summary>
        private static bool TryFind4AxisNoCoreOutOfBoundarySample(
            CamPolyline? boundary,
            CamPolyline path,
            double tolerance,
            out int segmentIndex,
            out int sampleIndex,
            out CamVector2 point,
            out double distance)
        {
            segmentIndex = -1;
            sampleIndex = -1;
            point = CamVector2.Zero;
            distance = 0.0;
            if (boundary == null || boundary.NumberOfVertices < 3 || path == null || path.NumberOfVertices == 0)
            {
                return false;
            }

            int segmentCount = path.NumberOfVertices == 1 ? 1 : (path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1);
            for (int i = 0; i < segmentCount; i++)
            {
                double length = path.NumberOfVertices == 1
                    ? 0.0
                    : GeometryHelper.GetSegmentLength(path.GetPointAt(i), path.GetPointAt(i + 1), path.GetBulgeAt(i));
                int samples = Math.Clamp((int)Math.Ceiling(length / Math.Max(1e-6, tolerance)), 1, 64);
                for (int s = 0; s <= samples; s++)
                {
                    CamVector2 sample = path.NumberOfVertices == 1
                        ? path.GetPointAt(0)
                        : GeometryHelper.GetPointAtGlobalParam(path, i + (double)s / samples);
                    if (GeometryHelper.IsPointInsidePolyline(boundary, sample))
                    {
                        continue;
                    }

                    double d = CamVector2.Distance(sample, GeometryHelper.GetClosestPointToPolyline(boundary, sample, out _));
                    if (d > tolerance)
                    {
                        segmentIndex = i;
                        sampleIndex = s;
                        point = sample;
                        distance = d;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A path whose vertices all lie on one straight line (a collapsed sliver or a lead): its
        /// two extreme points along the line and the distance between them.
        /// </summary>
        private static bool TryGet4AxisNoCoreLineLikeEndpoints(CamPolyline path, out CamVector2 start, out CamVector2 end, out double length)
        {
            start = CamVector2.Zero;
            end = CamVector2.Zero;
            length = 0.0;
            if (path == null || path.NumberOfVertices < 2 || !TryResolveCollapsedPathAxis(path, out CamVector2 center, out CamVector2 axis, out double minAlong, out double maxAlong))
            {
                return false;
            }

            start = center + axis * (float)minAlong;
            end = center + axis * (float)maxAlong;
            length = maxAlong - minAlong;
            return true;
        }

        /// <summary>
        /// Straight chords of the path for crossing checks: one per straight segment, eight per
        /// arc.
        /// </summary>
        private static List<(int Segment, int Chord, CamVector2 Start, CamVector2 End)> Build4AxisNoCoreDiagChords(CamPolyline path)
        {
            var chords = new List<(int Segment, int Chord, CamVector2 Start, CamVector2 End)>();
            if (path == null || path.NumberOfVertices < 2)
            {
                return chords;
            }

            int segmentCount = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                int parts = Math.Abs(path.GetBulgeAt(i)) > 1e-9 ? 8 : 1;
                CamVector2 previous = path.GetPointAt(i);
                for (int c = 1; c <= parts; c++)
                {
                    CamVector2 next = c == parts
                        ? path.GetPointAt((i + 1) % path.NumberOfVertices)
                        : GeometryHelper.GetPointAtGlobalParam(path, i + (double)c / parts);
                    chords.Add((i, c - 1, previous, next));
                    previous = next;
                }
            }

            return chords;
        }

        /// <summary>
        /// Chords of the same or neighbouring segments (the closing neighbour included) share a
        /// vertex and do not count as crossing.
        /// </summary>
        private static bool Are4AxisNoCoreDiagAdjacent(CamPolyline path, int segmentA, int segmentB)
        {
            int diff = Math.Abs(segmentA - segmentB);
            if (diff <= 1)
            {
                return true;
            }

            int segmentCount = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            return path.IsClosed && diff == segmentCount - 1;
        }

        /// <summary>
        /// Proper crossing of two segments; the touching of an end point within 1e-9 of the
        /// parameter range counts too. ta and tb are the fractions along each segment.
        /// </summary>
        private static bool TrySegmentIntersection(CamVector2 a1, CamVector2 a2, CamVector2 b1, CamVector2 b2, out CamVector2 point, out double ta, out double tb)
        {
            point = CamVector2.Zero;
            ta = 0.0;
            tb = 0.0;
            double rx = a2.X - a1.X, ry = a2.Y - a1.Y;
            double sx = b2.X - b1.X, sy = b2.Y - b1.Y;
            double denom = rx * sy - ry * sx;
            if (Math.Abs(denom) < 1e-12)
            {
                return false;
            }

            double qx = b1.X - a1.X, qy = b1.Y - a1.Y;
            ta = (qx * sy - qy * sx) / denom;
            tb = (qx * ry - qy * rx) / denom;
            const double eps = 1e-9;
            if (ta < -eps || ta > 1 + eps || tb < -eps || tb > 1 + eps)
            {
                return false;
            }

            point = new CamVector2(a1.X + rx * ta, a1.Y + ry * ta);
            return true;
        }

        /// <summary>
        /// Collapses a closed path that no longer fits a full step: the source offset inward by
        /// the collapse distance when a usable loop remains; otherwise the largest loop found by
        /// halving the distance, turned into a line along its major axis when it is line-like
        /// (spread over the reference's vertices when given) or into its average point.
        /// </summary>
        private CamPolyline Build4AxisNoCoreProgressiveCollapsedCompanionPath(CamPolyline source, double sourceTolerance, double collapseTolerance, CamPolyline? referenceContour)
        {
            var input = BuildClipperOffsetInput(source);
            double sign = source.Area >= 0 ? 1.0 : -1.0;
            double distance = collapseTolerance;
            for (int attempt = 0; attempt < 8 && distance > 1e-6; attempt++, distance *= 0.5)
            {
                var loop = ComputeClipperOffsetLoopsFromInput(input, sign * distance)
                    .OrderByDescending(l => Math.Abs(l.Area))
                    .FirstOrDefault();
                if (loop == null)
                {
                    continue;
                }

                if (attempt == 0 && HasUsableCollapsedOffsetResidual(loop, sourceTolerance))
                {
                    return loop;
                }

                if (TryResolveCollapsedPathAxis(loop, out CamVector2 center, out CamVector2 axis, out double minAlong, out double maxAlong))
                {
                    return referenceContour != null && referenceContour.NumberOfVertices > 2
                        ? RebuildCollapsedPathAlongAxis(referenceContour, center, axis, -minAlong, maxAlong)
                        : Build4AxisNoCoreCollapsedCompanionClosedLine(center + axis * (float)minAlong, center + axis * (float)maxAlong);
                }

                var point = new CamPolyline { IsClosed = true };
                CamVector2 average = Get4AxisNoCorePathAveragePoint(loop);
                point.AddVertex(average.X, average.Y, 0.0);
                return point;
            }

            return new CamPolyline { IsClosed = true };
        }

        private CamVector2 Resolve4AxisNoCoreCollapsedInteriorAnchor(CamPolyline source, double step)
        {
            return ComputePoleOfInaccessibility(source, Math.Max(1e-4, Math.Abs(step) * 0.01));
        }

        /// <summary>
        /// A closed "line" that runs from start to end and back, so it pairs with closed rings.
        /// </summary>
        private static CamPolyline Build4AxisNoCoreCollapsedCompanionClosedLine(CamVector2 start, CamVector2 end)
        {
            var line = new CamPolyline { IsClosed = true, SuppressPause = true };
            line.AddVertex(start.X, start.Y, 0.0);
            line.SetJoinPairAt(0, start, start);
            line.AddVertex(end.X, end.Y, 0.0);
            line.SetJoinPairAt(1, end, end);
            line.ContourStartIndex = 0;
            line.ContourEndIndex = 1;
            return line;
        }

        private static CamVector2 Get4AxisNoCorePathAveragePoint(CamPolyline path)
        {
            if (path.NumberOfVertices == 0)
            {
                return CamVector2.Zero;
            }

            double x = 0.0, y = 0.0;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                var p = path.GetPointAt(i);
                x += p.X;
                y += p.Y;
            }
            return new CamVector2(x / path.NumberOfVertices, y / path.NumberOfVertices);
        }

        /// <summary>
        /// Principal axis of the vertices about the centre (unit length), with the vertex spread
        /// along it and across it.
        /// </summary>
        private static CamVector2 Resolve4AxisNoCoreCollapsedMajorAxis(CamPolyline path, CamVector2 center, out double majorExtent, out double minorExtent)
        {
            double sxx = 0.0, syy = 0.0, sxy = 0.0;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                var d = path.GetPointAt(i) - center;
                sxx += d.X * d.X;
                syy += d.Y * d.Y;
                sxy += d.X * d.Y;
            }

            double angle = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
            var axis = new CamVector2(Math.Cos(angle), Math.Sin(angle));
            var normal = new CamVector2(-axis.Y, axis.X);
            Resolve4AxisNoCoreProjectionRange(path, center, axis, out double minAlong, out double maxAlong);
            Resolve4AxisNoCoreProjectionRange(path, center, normal, out double minAcross, out double maxAcross);
            majorExtent = maxAlong - minAlong;
            minorExtent = maxAcross - minAcross;
            return axis;
        }

        private static void Resolve4AxisNoCoreProjectionRange(CamPolyline path, CamVector2 center, CamVector2 axis, out double minAlong, out double maxAlong)
        {
            minAlong = 0.0;
            maxAlong = 0.0;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                double along = CamVector2.Dot(path.GetPointAt(i) - center, axis);
                if (i == 0 || along < minAlong) minAlong = along;
                if (i == 0 || along > maxAlong) maxAlong = along;
            }
        }

        private bool TryResolve4AxisNoCoreBaselineLoop(CamPolyline path, RefLine entryLine, out double startParam, out double endParam, out CamVector2 startPoint)
        {
            return TryResolve4AxisNoCoreBaselineLoopWithSeed(path, entryLine, null, out startParam, out endParam, out startPoint);
        }

        /// <summary>
        /// The sync map runs forward on both contours (start index not past the end index).
        /// </summary>
        private static bool Is4AxisNoCoreSyncContextOrdered(RuntimeSyncMapContext context)
        {
            return context.SourceCs >= 0 && context.TargetCs >= 0 &&
                   context.SourceCs <= context.SourceCe && context.TargetCs <= context.TargetCe;
        }

        /// <summary>
        /// Maps a bottom parameter to the top by segment: the same segment and fraction when the
        /// segment counts match, else the same fraction of the segment count.
        /// </summary>
        private static bool TryMapPointBySegmentRatio(CamPolyline bottomPath, CamPolyline topPath, double bottomParam, out CamVector2 topPoint)
        {
            topPoint = CamVector2.Zero;
            if (bottomPath.NumberOfVertices < 2 || topPath.NumberOfVertices < 2)
            {
                return false;
            }

            int bottomSegments = bottomPath.IsClosed ? bottomPath.NumberOfVertices : bottomPath.NumberOfVertices - 1;
            int topSegments = topPath.IsClosed ? topPath.NumberOfVertices : topPath.NumberOfVertices - 1;
            double clamped = bottomPath.IsClosed
                ? bottomParam - Math.Floor(bottomParam / bottomSegments) * bottomSegments
                : Math.Clamp(bottomParam, 0.0, bottomSegments);
            double topParam = bottomSegments == topSegments
                ? clamped
                : clamped / bottomSegments * topSegments;
            topPoint = GeometryHelper.GetPointAtGlobalParam(topPath, Math.Min(topParam, topSegments));
            return true;
        }
    }
}

/*
 * Makes two polylines agree vertex for vertex, and moves a polyline by an offset without changing
 * its vertex count. For the pair, the polyline with more vertices is kept as the reference. The
 * other, the target, has its direction (and, when closed, its start point) chosen to line up with
 * the reference. Its vertices are then matched in order to reference vertices by dynamic
 * programming. Each reference vertex left unmatched gets a new target vertex, found by casting a
 * ray along that vertex's normal. InsertParamsPreservingTargetBulges then rebuilds the target with
 * those extra parameters, splitting arcs and carrying over join pairs, contour indices, skim
 * segments and events. Parameters throughout are in vertex units: the integer part is the segment
 * and the fraction is the position along it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace CalneDex
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Returns the fractional position of pt along one segment. A straight segment gives the
        /// projection onto the chord, not clamped, so p1=(0,0), p2=(10,0), pt=(5,3) gives 0.5 and a
        /// point past p2 gives more than 1. An arc gives the angle swept from its start divided by
        /// the whole sweep.
        /// </summary>
        public static double GetParamOnSegment(CamVector2 p1, CamVector2 p2, double bulge, CamVector2 pt)
        {
            if (Math.Abs(bulge) < 1e-6)
            {
                var v = p2 - p1;
                double lenSq = v.LengthSquared();
                // A zero-length chord has no direction to project onto, so every point maps to the
                // segment start.
                if (lenSq < 1e-9) return 0;
                return CamVector2.Dot(pt - p1, v) / lenSq;
            }
            else
            {
                var a = GetArcParams(p1, p2, bulge);
                double angle = Math.Atan2(pt.Y - a.Center.Y, pt.X - a.Center.X);
                // The angle is wrapped into the sweep's own turning direction. The 0.0001
                // tolerance keeps a point sitting exactly at the start from wrapping to nearly a
                // full turn. Example: sweep π/2 and pt at StartAngle+π/4 gives 0.5. Points off the
                // arc give values above 1, up to 2π divided by the sweep.
                double localDelta = angle - a.StartAngle;
                if (a.SweepAngle > 0)
                {
                    while (localDelta < -0.0001) localDelta += 2 * Math.PI;
                    while (localDelta > 2 * Math.PI) localDelta -= 2 * Math.PI;
                }
                else
                {
                    while (localDelta > 0.0001) localDelta -= 2 * Math.PI;
                    while (localDelta < -2 * Math.PI) localDelta += 2 * Math.PI;
                }
                return localDelta / a.SweepAngle;
            }
        }

        /// <summary>
        /// Returns a representative centre point. Straight-only polylines give the plain mean of
        /// their vertices. Polylines with any arc give the mean of points sampled evenly along
        /// their length. The two branches weight points differently, so the result is not an area
        /// centroid.
        /// </summary>
        public static CamVector2 GetCentroid(CamPolyline polyline)
        {
            if (polyline.NumberOfVertices == 0) return CamVector2.Zero;
            if (polyline.NumberOfVertices == 1) return polyline.GetPointAt(0);

            // 检查是否有弧形段
            bool hasBulge = false;
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-6)
                {
                    hasBulge = true;
                    break;
                }
            }

            // 如果没有弧形段，直接回退到原始顶点平均值计算质心
            if (!hasBulge)
            {
                CamVector2 sumB = CamVector2.Zero;
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    sumB += polyline.GetPointAt(i);
                }
                return sumB / polyline.NumberOfVertices;
            }

            // 包含弧形段的情况，使用离散步数计算近似质心
            double len = polyline.Length;
            // The sample count grows with length, two per unit, with a floor of 50. A length of
            // 100 gives 200 samples at distances 0, 0.5, … 99.5; the end distance itself is never
            // sampled.
            int steps = Math.Max(50, (int)(len * 2)); // 确保足够的采样点
            CamVector2 sum = CamVector2.Zero;
            for (int i = 0; i < steps; i++)
            {
                double distAt = (len * i) / steps;
                double param = polyline.GetParameterAtDistance(distAt);
                sum += GeometryHelper.GetPointAtGlobalParam(polyline, param);
            }
            return sum / steps;
        }

        /// <summary>
        /// Builds an independent copy. Every event becomes a new MachineEvent, and
        /// SyncOriginalVertexPoints becomes a new list, or stays null. Editing the clone's lists
        /// therefore leaves the source's lists alone.
        /// </summary>
        public static CamPolyline ClonePolyline(CamPolyline source)
        {
            var clone = new CamPolyline
            {
                IsClosed = source.IsClosed,
                CadColor = source.CadColor,
                CadLinetype = source.CadLinetype,
                CadLinetypePattern = source.CadLinetypePattern,
                ContourStartIndex = source.ContourStartIndex,
                ContourEndIndex = source.ContourEndIndex,
                ContourDirIsCCW = source.ContourDirIsCCW,
                OpenCompIsLeft = source.OpenCompIsLeft,
                OpenPauseAtEnd = source.OpenPauseAtEnd,
                OpenPauseIndex = source.OpenPauseIndex,
                OpenPauseAnchor = source.OpenPauseAnchor,
                OpenLogicalIndex = source.OpenLogicalIndex,
                OpenUseLeadCondition = source.OpenUseLeadCondition,
                SuppressPause = source.SuppressPause,
                HasLocalNoCoreBody = source.HasLocalNoCoreBody,
                HasPreDrawnLead = source.HasPreDrawnLead,
                ExplicitThreadingHole = source.ExplicitThreadingHole,
                ExplicitCutInPoint = source.ExplicitCutInPoint,
                ControllerEntryOuterPoint = source.ControllerEntryOuterPoint,
                ControllerExitOuterPoint = source.ControllerExitOuterPoint,
                PreserveThreadGuideLeadInForNc = source.PreserveThreadGuideLeadInForNc,
                SyncOriginalVertexPoints = source.SyncOriginalVertexPoints?.ToList()
            };
            // Vertices are added before join pairs are copied, because SetJoinPairAt addresses
            // pairs by vertex index.
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                clone.AddVertex(source.GetPointAt(i).X, source.GetPointAt(i).Y, source.GetBulgeAt(i));
            }
            foreach (int idx in source.LocalSkimSegmentIndices) clone.LocalSkimSegmentIndices.Add(idx);
            foreach (var ev in source.Events)
            {
                clone.Events.Add(new MachineEvent
                {
                    Position = ev.Position,
                    Code = ev.Code,
                    Description = ev.Description,
                    VertexIndex = ev.VertexIndex,
                    Reason = ev.Reason,
                    Anchor = ev.Anchor
                });
            }
            // Only indices where the source actually reports a pair are copied; the other indices
            // are left as the new polyline sets them.
            for (int pairIndex = 0; pairIndex < source.JoinPairCount; pairIndex++)
            {
                if (source.TryGetJoinPairAt(pairIndex, out var left, out var right))
                {
                    clone.SetJoinPairAt(pairIndex, left, right);
                }
            }
            return clone;
        }

        /// <summary>
        /// Offsets a polyline while keeping exactly one output vertex per source vertex. result
        /// starts as a clone, so a caller that gets false still holds an unchanged copy. A zero
        /// offset succeeds at once with that copy.
        /// </summary>
        internal static bool TryScalePolylineByOffset(
            CamPolyline source,
            double displayOffset,
            out CamPolyline result,
            out string error)
        {
            result = ClonePolyline(source);
            error = "";
            if (source.NumberOfVertices < 2)
            {
                error = "点图元不能按偏移量缩放。";
                return false;
            }
            if (Math.Abs(displayOffset) < 1e-9) return true;

            double gutterOffset = displayOffset;
            if (source.IsClosed)
            {
                // 显示偏移用于引导线/排丝/偏心的方向语义：CCW 闭合轮廓向内为正，
                // CW 闭合轮廓向外为正。内核偏移数学仍使用自身的左侧正偏移定义。
                gutterOffset = IsCounterClockwise(source) ? -displayOffset : displayOffset;
            }

            // The kernel offset can add or drop vertices at corners and arcs. When the count
            // changes, each source vertex is snapped back onto the offset curve instead, which
            // restores the one-to-one correspondence.
            var offset = OffsetPolylineRaw(source, gutterOffset, false, true);
            if (offset.NumberOfVertices != source.NumberOfVertices)
            {
                offset = RebuildOffsetScaleBySourceNormals(source, offset, displayOffset);
            }
            // A second count check is needed because the rebuild returns an empty polyline when
            // the kernel offset has no length.
            if (offset.NumberOfVertices != source.NumberOfVertices)
            {
                error = "偏移后无法保持原图元对应点数。";
                return false;
            }
            if (!HasFiniteVertices(offset) || offset.Length < 1e-8)
            {
                error = "偏移量导致图形退化。";
                return false;
            }
            // Catches offsets that were swallowed, for example by collapse, so that an unchanged
            // shape is not reported as scaled.
            if (ArePolylineVerticesCoincident(source, offset, 1e-8))
            {
                error = "偏移量过大或图形退化，结果未发生有效变化。";
                return false;
            }

            result = offset;
            return true;
        }

        /// <summary>
        /// Pads the polyline with fewer vertices until both have the same count; the richer one
        /// keeps its geometry. Outputs are always clones, so the inputs are never modified. Open
        /// and closed cannot be paired.
        /// </summary>
        internal static bool TryNormalizePolylinePairByNormalProjection(
            CamPolyline first,
            CamPolyline second,
            out CamPolyline normalizedFirst,
            out CamPolyline normalizedSecond,
            out string error)
        {
            normalizedFirst = ClonePolyline(first);
            normalizedSecond = ClonePolyline(second);
            error = "";
            if (first.NumberOfVertices < 2 || second.NumberOfVertices < 2)
            {
                error = "上下图元顶点数不足，无法补齐对应点。";
                return false;
            }
            if (first.IsClosed != second.IsClosed)
            {
                error = "上下图元闭合状态不一致，无法补齐对应点。";
                return false;
            }
            // Equal counts are returned as plain clones, with no reordering or rotation.
            if (first.NumberOfVertices == second.NumberOfVertices) return true;

            // Ties cannot reach this point, so the reference is strictly the larger polyline and
            // the number of inserts needed is positive.
            bool firstIsReference = first.NumberOfVertices > second.NumberOfVertices;
            CamPolyline reference = firstIsReference ? first : second;
            CamPolyline target = firstIsReference ? second : first;
            if (!BuildBidirectionalNormalizedPair(
                reference,
                target,
                out var rebuiltReference,
                out var rebuiltTarget,
                out error))
            {
                return false;
            }

            // The rebuilt pair is mapped back to the caller's first/second order, whichever one
            // served as reference.
            normalizedFirst = firstIsReference ? rebuiltReference : rebuiltTarget;
            normalizedSecond = firstIsReference ? rebuiltTarget : rebuiltReference;
            if (normalizedFirst.NumberOfVertices != normalizedSecond.NumberOfVertices
                || !HasFiniteVertices(normalizedFirst)
                || !HasFiniteVertices(normalizedSecond))
            {
                error = "顶点数不匹配，且无法按法向补齐对应点。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the target is reshaped; rebuiltReference is a clone of the reference. The steps run
        /// in a fixed order: orient the target, match its existing vertices to reference vertices,
        /// project each unmatched reference vertex onto the target, then insert all those
        /// parameters in one rebuild.
        /// </summary>
        private static bool BuildBidirectionalNormalizedPair(
            CamPolyline reference,
            CamPolyline target,
            out CamPolyline rebuiltReference,
            out CamPolyline rebuiltTarget,
            out string error)
        {
            error = "";
            rebuiltReference = ClonePolyline(reference);
            rebuiltTarget = ClonePolyline(target);

            var orderedTarget = ClonePolyline(target);
            double targetStartDistance = 0;
            // Closed pairs get the best direction and start distance. The target is then rotated
            // so that start becomes vertex 0, and the later distance arithmetic can use a start of
            // 0.
            if (reference.IsClosed && target.IsClosed)
            {
                orderedTarget = SelectBestOrderedTarget(reference, target, out targetStartDistance);
                double orderedTargetLength = orderedTarget.Length;
                if (orderedTargetLength >= 1e-8)
                {
                    orderedTarget = RotateClosedPolylineToDistancePreservingBulges(
                        orderedTarget,
                        targetStartDistance,
                        orderedTargetLength);
                    targetStartDistance = 0;
                }
            }
            else if (!reference.IsClosed && !target.IsClosed
                && ShouldReverseOpenTarget(reference, target))
            {
                orderedTarget.Reverse();
            }

            double referenceLength = reference.Length;
            double targetLength = orderedTarget.Length;
            // With a degenerate length no ratios can be formed. The oriented target is returned
            // unpadded, and the caller's count check reports the mismatch.
            if (referenceLength < 1e-8 || targetLength < 1e-8)
            {
                rebuiltTarget = ClonePolyline(orderedTarget);
                return true;
            }

            bool referenceCcw = reference.IsClosed && IsCounterClockwise(reference);
            double searchRadius = GetNormalProjectionSearchRadius(reference, orderedTarget);
            // When the reference vertices nearest to each target vertex are all distinct, every
            // other reference vertex is barred from matching and will be filled by projection
            // only.
            var excludedReferences = ComputePaddingOnlyRefs(orderedTarget, reference);
            var matchPairs = new List<(int TargetIndex, int ReferenceIndex)>();
            MatchTargetVerticesToReference(
                orderedTarget,
                reference,
                targetStartDistance,
                targetLength,
                referenceLength,
                referenceCcw,
                excludedReferences,
                out matchPairs);
            var projectedReferences = new HashSet<int>();
            foreach (var pair in matchPairs) projectedReferences.Add(pair.ReferenceIndex);
            // One parameter is collected per unmatched reference vertex. The count comes out right
            // only when the matcher paired every target vertex; otherwise the check after the
            // rebuild fails.
            var insertParams = new List<double>(reference.NumberOfVertices - orderedTarget.NumberOfVertices);
            for (int i = 0; i < reference.NumberOfVertices; i++)
            {
                if (projectedReferences.Contains(i)) continue;

                var referencePoint = reference.GetPointAt(i);
                // The unmatched vertex's fraction of the reference length places an expected point
                // at the same fraction along the target. Example: ratio 0.25 on a target of length
                // 80 gives expected distance 20.
                double referenceRatio = GetVertexPathRatio(reference, i, referenceLength);
                double expectedDistance = targetStartDistance + referenceRatio * targetLength;
                var expectedPoint = GetPointAtDistance(orderedTarget, expectedDistance, targetLength);
                var normal = GetOffsetScaleDisplayNormal(reference, i, referenceCcw);
                CamVector2 projectedPoint;
                var hit = TryGetOrderedNormalProjectionPoint(
                    orderedTarget,
                    referencePoint,
                    normal,
                    expectedPoint,
                    expectedDistance,
                    targetLength,
                    searchRadius,
                    out projectedPoint)
                    ? projectedPoint
                    : expectedPoint;
                // Whichever point is used, the ray hit or the expected fallback, it is turned into
                // a target parameter through the closest point on the target. That keeps the
                // inserted vertex on the target curve.
                GetClosestPointToPolyline(orderedTarget, hit, out double targetParam);
                insertParams.Add(NormalizePolylineParam(orderedTarget, targetParam));
            }

            rebuiltReference = ClonePolyline(reference);
            rebuiltTarget = InsertParamsPreservingTargetBulges(orderedTarget, insertParams);
            if (rebuiltReference.NumberOfVertices != rebuiltTarget.NumberOfVertices)
            {
                error = "顶点数不匹配，且无法按法向补齐对应点。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-orders a closed polyline so its first vertex sits at startDistance along the path. If
        /// that distance falls on an existing vertex, the vertices are only rotated. Otherwise one
        /// vertex is inserted there and becomes the start, so the count grows by one.
        /// </summary>
        private static CamPolyline RotateClosedPolylineToDistancePreservingBulges(
            CamPolyline source,
            double startDistance,
            double totalLength)
        {
            if (!source.IsClosed || source.NumberOfVertices < 2) return ClonePolyline(source);

            double normalizedDistance = NormalizePathDistance(startDistance, totalLength, true);
            double startParam = NormalizePolylineParam(
                source,
                GetParamAtDist(source, normalizedDistance));
            if (TryGetExactVertexIndex(source, startParam, out int existingStart))
            {
                return InsertParamsPreservingTargetBulges(source, new List<double>(), existingStart);
            }
            return InsertParamsPreservingTargetBulges(source, new List<double> { startParam }, startParam);
        }

        /// <summary>
        /// For each target vertex, finds the nearest reference vertex by squared distance; ties go
        /// to the lower index. Example: target 4, reference 6, nearest {0,1,3,4} gives excluded
        /// {2,5}. If two target vertices share a nearest reference vertex, the set is smaller than
        /// the target count and nothing is excluded.
        /// </summary>
        private static HashSet<int> ComputePaddingOnlyRefs(CamPolyline target, CamPolyline reference)
        {
            int targetCount = target.NumberOfVertices;
            int referenceCount = reference.NumberOfVertices;
            var result = new HashSet<int>();
            if (referenceCount <= targetCount || targetCount <= 0) return result;

            var projectedReferences = new HashSet<int>();
            for (int targetIndex = 0; targetIndex < targetCount; targetIndex++)
            {
                var point = target.GetPointAt(targetIndex);
                int bestReference = -1;
                double best = double.PositiveInfinity;
                for (int referenceIndex = 0; referenceIndex < referenceCount; referenceIndex++)
                {
                    double distance = CamVector2.DistanceSquared(point, reference.GetPointAt(referenceIndex));
                    if (distance < best)
                    {
                        best = distance;
                        bestReference = referenceIndex;
                    }
                }
                if (bestReference >= 0) projectedReferences.Add(bestReference);
            }

            if (projectedReferences.Count < targetCount) return result;
            for (int i = 0; i < referenceCount; i++)
            {
                if (!projectedReferences.Contains(i)) result.Add(i);
            }
            return result;
        }

        /// <summary>
        /// Pairs target vertex i with a candidate reference vertex so that candidate indices
        /// strictly increase with i and the summed score is lowest. scores[i,j] holds the best cost
        /// with target i on candidate j, and previous[i,j] holds the candidate used for i-1. The
        /// cost is O(targetCount × candidateCount²). matchPairs is returned in ascending target
        /// order.
        /// </summary>
        private static HashSet<int> MatchTargetVerticesToReference(
            CamPolyline target,
            CamPolyline reference,
            double targetStartDistance,
            double targetLength,
            double referenceLength,
            bool referenceCcw,
            HashSet<int> excludedReferences,
            out List<(int TargetIndex, int ReferenceIndex)> matchPairs)
        {
            var matched = new HashSet<int>();
            matchPairs = new List<(int TargetIndex, int ReferenceIndex)>();
            int targetCount = target.NumberOfVertices;
            int referenceCount = reference.NumberOfVertices;
            if (targetCount <= 0 || referenceCount < targetCount) return matched;

            var candidates = new List<int>(referenceCount);
            for (int i = 0; i < referenceCount; i++)
            {
                if (excludedReferences == null || !excludedReferences.Contains(i)) candidates.Add(i);
            }
            int candidateCount = candidates.Count;
            // After exclusions there may be too few candidates to give each target vertex its own.
            // In that case nothing is matched.
            if (candidateCount < targetCount) return matched;

            var scores = new double[targetCount, candidateCount];
            var previous = new int[targetCount, candidateCount];
            for (int i = 0; i < targetCount; i++)
                for (int j = 0; j < candidateCount; j++)
                {
                    scores[i, j] = double.PositiveInfinity;
                    previous[i, j] = -1;
                }

            // Only cell [0,0] is seeded, so target vertex 0 is always paired with the first
            // candidate, and every other cell in row 0 stays infinite.
            scores[0, 0] = ScoreTargetReferenceVertex(
                target, reference, targetStartDistance, targetLength, referenceLength,
                referenceCcw, 0, candidates[0]);

            for (int targetIndex = 1; targetIndex < targetCount; targetIndex++)
            {
                // The window leaves room on both sides: target i needs i candidates before it and
                // targetCount-1-i after it. With 3 targets and 5 candidates, target 1 may use
                // candidates 1..3 and target 2 may use 2..4.
                int firstCandidate = targetIndex;
                int lastCandidate = candidateCount - (targetCount - targetIndex);
                for (int candidateIndex = firstCandidate; candidateIndex <= lastCandidate; candidateIndex++)
                {
                    double best = double.PositiveInfinity;
                    int bestPrevious = -1;
                    for (int previousCandidate = targetIndex - 1; previousCandidate < candidateIndex; previousCandidate++)
                    {
                        if (scores[targetIndex - 1, previousCandidate] < best)
                        {
                            best = scores[targetIndex - 1, previousCandidate];
                            bestPrevious = previousCandidate;
                        }
                    }
                    // If every earlier cell is unreachable, this cell stays infinite and is never
                    // chosen as a predecessor.
                    if (bestPrevious < 0) continue;

                    scores[targetIndex, candidateIndex] = best + ScoreTargetReferenceVertex(
                        target, reference, targetStartDistance, targetLength, referenceLength,
                        referenceCcw, targetIndex, candidates[candidateIndex]);
                    previous[targetIndex, candidateIndex] = bestPrevious;
                }
            }

            int finalCandidate = -1;
            double finalBest = double.PositiveInfinity;
            for (int candidate = targetCount - 1; candidate < candidateCount; candidate++)
            {
                if (scores[targetCount - 1, candidate] < finalBest)
                {
                    finalBest = scores[targetCount - 1, candidate];
                    finalCandidate = candidate;
                }
            }

            // The backtrack follows previous links from the cheapest final cell and stops at -1,
            // collecting pairs from last to first.
            for (int targetIndex = targetCount - 1; targetIndex >= 0 && finalCandidate >= 0; targetIndex--)
            {
                int referenceIndex = candidates[finalCandidate];
                matched.Add(referenceIndex);
                matchPairs.Add((targetIndex, referenceIndex));
                finalCandidate = previous[targetIndex, finalCandidate];
            }

            matchPairs.Reverse();
            return matched;
        }

        /// <summary>
        /// Scores how well a target vertex stands in for a reference vertex; lower is better.
        /// Offset along the reference tangent is weighted 6. Mismatch in path position, wrapping
        /// around when closed, is weighted 0.25. Straight distance is weighted only 0.02, so a
        /// target shifted uniformly along the normal, as with an offset contour, is barely
        /// penalised.
        /// </summary>
        private static double ScoreTargetReferenceVertex(
            CamPolyline target,
            CamPolyline reference,
            double targetStartDistance,
            double targetLength,
            double referenceLength,
            bool referenceCcw,
            int targetIndex,
            int referenceIndex)
        {
            var targetPoint = target.GetPointAt(targetIndex);
            var referencePoint = reference.GetPointAt(referenceIndex);
            double targetDistance = NormalizePathDistance(
                GetDistAtParam(target, targetIndex), targetLength, target.IsClosed);
            double expectedTargetDistance = targetStartDistance
                + GetVertexPathRatio(reference, referenceIndex, referenceLength) * targetLength;
            double pathDistance = GetPathDistanceDelta(
                targetDistance,
                expectedTargetDistance,
                targetLength,
                target.IsClosed);

            var normal = GetOffsetScaleDisplayNormal(reference, referenceIndex, referenceCcw);
            // Without a usable normal there is no tangent to measure along, so only straight
            // distance and path mismatch count.
            if (normal.LengthSquared() <= 1e-10f)
            {
                return CamVector2.DistanceSquared(targetPoint, referencePoint) + pathDistance * pathDistance * 0.25;
            }
            normal = CamVector2.Normalize(normal);
            // The tangent is the normal turned a quarter turn; its sign is irrelevant because the
            // error is squared. Example: 2 units along the tangent, 5 along the normal, path gap 4
            // gives 6·4 + 0.25·16 + 0.02·29 = 28.58.
            var tangent = new CamVector2(-normal.Y, normal.X);
            double tangentError = CamVector2.Dot(targetPoint - referencePoint, tangent);
            return tangentError * tangentError * 6.0
                + pathDistance * pathDistance * 0.25
                + CamVector2.DistanceSquared(targetPoint, referencePoint) * 0.02;
        }

        /// <summary>
        /// Open polylines clamp to [0, n-1]. Closed ones wrap into [0, n), so with 4 vertices -0.5
        /// becomes 3.5 and 5.25 becomes 1.25.
        /// </summary>
        private static double NormalizePolylineParam(CamPolyline poly, double param)
        {
            if (poly.NumberOfVertices <= 0) return 0;

            if (!poly.IsClosed)
            {
                double maxOpen = Math.Max(0, poly.NumberOfVertices - 1);
                if (param < 0) return 0;
                if (param > maxOpen) return maxOpen;
                return param;
            }

            double closedCount = poly.NumberOfVertices;
            double closedMod = param % closedCount;
            if (closedMod < 0) closedMod += closedCount;
            return closedMod;
        }

        /// <summary>
        /// Maps a parameter to the segment that owns it, or -1 when there is no segment. On an open
        /// polyline the end parameter n-1 is clamped into the last segment, n-2.
        /// </summary>
        private static int GetSegmentIndexAtNormalizedParam(CamPolyline source, double normalizedParam)
        {
            int count = source.IsClosed
                ? source.NumberOfVertices
                : source.NumberOfVertices - 1;
            if (count <= 0) return -1;

            int seg = (int)Math.Floor(NormalizePolylineParam(source, normalizedParam));
            if (source.IsClosed) return ((seg % count) + count) % count;
            return Math.Max(0, Math.Min(seg, count - 1));
        }

        /// <summary>
        /// Rebuilds source with extra vertices at the given parameters, keeping every original
        /// vertex. Each sample records its sort Key, its original normalized parameter Actual, and
        /// whether it was Inserted. Arcs are split with sub-bulges, so the curve shape is kept.
        /// Join pairs, contour start/end, skim segments and events are remapped onto the new
        /// indices.
        /// </summary>
        internal static CamPolyline InsertParamsPreservingTargetBulges(
            CamPolyline source,
            List<double> insertParams,
            double outputStartParam = 0)
        {
            var samples = new List<(double Key, double Actual, bool Inserted)>(
                source.NumberOfVertices + insertParams.Count);
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                samples.Add(((double)i, (double)i, false));
            }
            foreach (double insert in insertParams)
            {
                double normalized = NormalizePolylineParam(source, insert);
                samples.Add((normalized, normalized, true));
            }
            // For closed polylines, keys are shifted into [origin, origin+n) so that output starts
            // at outputStartParam. Example: 4 vertices, origin 2.5, insert 2.5 gives keys 2.5, 3,
            // 4 (v0), 5 (v1), 6 (v2).
            if (source.IsClosed)
            {
                double origin = NormalizePolylineParam(source, outputStartParam);
                double closedCount = source.NumberOfVertices;
                for (int i = 0; i < samples.Count; i++)
                {
                    double delta = samples[i].Actual - origin;
                    if (delta < -1e-9) delta += closedCount;
                    samples[i] = (origin + delta, samples[i].Actual, samples[i].Inserted);
                }
            }
            // Ties put original vertices before inserted ones. An insert landing exactly on a
            // vertex therefore becomes a duplicate right after it, joined by a zero-span, straight
            // segment.
            samples.Sort((a, b) =>
            {
                int comparison = a.Key.CompareTo(b.Key);
                if (comparison != 0) return comparison;
                return a.Inserted.CompareTo(b.Inserted);
            });

            var result = new CamPolyline
            {
                IsClosed = source.IsClosed,
                CadColor = source.CadColor,
                CadLinetype = source.CadLinetype,
                CadLinetypePattern = source.CadLinetypePattern,
                ContourDirIsCCW = source.ContourDirIsCCW,
                OpenCompIsLeft = source.OpenCompIsLeft,
                OpenPauseAtEnd = source.OpenPauseAtEnd,
                OpenPauseIndex = source.OpenPauseIndex,
                OpenPauseAnchor = source.OpenPauseAnchor,
                OpenLogicalIndex = source.OpenLogicalIndex,
                OpenUseLeadCondition = source.OpenUseLeadCondition,
                SuppressPause = source.SuppressPause,
                HasLocalNoCoreBody = source.HasLocalNoCoreBody,
                HasPreDrawnLead = source.HasPreDrawnLead,
                ExplicitThreadingHole = source.ExplicitThreadingHole,
                ExplicitCutInPoint = source.ExplicitCutInPoint,
                ControllerEntryOuterPoint = source.ControllerEntryOuterPoint,
                ControllerExitOuterPoint = source.ControllerExitOuterPoint
            };
            var oldToNew = new Dictionary<int, int>();
            var newTerminals = new Dictionary<int, int>();

            for (int i = 0; i < samples.Count; i++)
            {
                var pt = GetPointAtGlobalParam(source, samples[i].Key);
                if (i > 0)
                {
                    double start = samples[i - 1].Key;
                    double end = samples[i].Key;
                    // The bulge belongs to the segment that starts at the previous vertex, so it
                    // is set only once the next sample's key is known. Every original vertex is
                    // itself a sample, so consecutive keys never straddle a source vertex.
                    result.SetBulgeAt(result.NumberOfVertices - 1, GetSubBulgeBetweenParams(source, start, end));
                }
                result.AddVertex(pt.X, pt.Y, 0);
                var actualIndex = 0;
                // Sample i becomes output vertex i, because exactly one vertex is added per
                // sample. Original vertices keep their source join pair, and inserted vertices get
                // a degenerate pair at their own point.
                if (!samples[i].Inserted && TryGetExactVertexIndex(source, samples[i].Actual, out actualIndex)
                    && source.TryGetJoinPairAt(actualIndex, out var sourceLeft, out var sourceRight))
                {
                    result.SetJoinPairAt(i, sourceLeft, sourceRight);
                }
                else
                {
                    result.SetJoinPairAt(i, pt, pt);
                }

                var exactIndex = 0;
                if (!samples[i].Inserted && TryGetExactVertexIndex(source, samples[i].Actual, out exactIndex))
                {
                    // oldToNew keeps the first output index of a source vertex and newTerminals
                    // keeps the last. The contour start maps through the first and the contour end
                    // through the last.
                    if (!oldToNew.ContainsKey(exactIndex)) oldToNew[exactIndex] = i;
                    newTerminals[exactIndex] = i;
                }
            }

            // Closes the loop from the last key back to the first key plus n, so the wrap-around
            // segment gets its share of the source arc.
            if (source.IsClosed && result.NumberOfVertices > 0)
            {
                double start = samples[samples.Count - 1].Key;
                double end = samples[0].Key + source.NumberOfVertices;
                result.SetBulgeAt(result.NumberOfVertices - 1, GetSubBulgeBetweenParams(source, start, end));
            }

            if (source.ContourStartIndex >= 0 && oldToNew.TryGetValue(source.ContourStartIndex, out int newStart))
                result.ContourStartIndex = newStart;
            else
                result.ContourStartIndex = source.ContourStartIndex;
            if (source.ContourEndIndex >= 0 && newTerminals.TryGetValue(source.ContourEndIndex, out int newEnd))
                result.ContourEndIndex = newEnd;
            else
                result.ContourEndIndex = source.ContourEndIndex;

            result.LocalSkimSegmentIndices.Clear();
            int resultSegmentCount = result.IsClosed
                ? result.NumberOfVertices
                : result.NumberOfVertices - 1;
            for (int i = 0; i < resultSegmentCount; i++)
            {
                int next = (i + 1) % samples.Count;
                double startParam = samples[i].Key;
                double endParam = samples[next].Key;
                if (source.IsClosed && next == 0) endParam += source.NumberOfVertices;
                // The midpoint of each new segment picks the source segment it came from. An
                // endpoint would not do: the end key is often an integer and would floor into the
                // following segment. Example: keys 1.0–1.5 give midpoint 1.25, so source segment
                // 1.
                double midpointAfterInsertions = NormalizePolylineParam(
                    source,
                    (startParam + endParam) * 0.5);
                if (source.LocalSkimSegmentIndices.Contains(
                    GetSegmentIndexAtNormalizedParam(source, midpointAfterInsertions)))
                {
                    result.LocalSkimSegmentIndices.Add(i);
                }
            }

            foreach (var ev in source.Events)
            {
                // Event vertex indices move through the first-occurrence map. Position is
                // refreshed from the new vertex when the index is in range; otherwise the old
                // position is kept.
                int newVertexIndex = ev.VertexIndex;
                if (newVertexIndex >= 0 && oldToNew.TryGetValue(newVertexIndex, out int mapped))
                    newVertexIndex = mapped;
                result.Events.Add(new MachineEvent
                {
                    Position = newVertexIndex >= 0 && newVertexIndex < result.NumberOfVertices
                        ? result.GetPointAt(newVertexIndex)
                        : ev.Position,
                    Code = ev.Code,
                    Description = ev.Description,
                    VertexIndex = newVertexIndex,
                    Reason = ev.Reason,
                    Anchor = ev.Anchor
                });
            }

            return result;
        }

        /// <summary>
        /// Accepts a parameter within 1e-6 of a whole number. On a closed polyline a value rounding
        /// to n, such as 3.9999995 with 4 vertices, is folded to vertex 0.
        /// </summary>
        private static bool TryGetExactVertexIndex(CamPolyline source, double param, out int index)
        {
            index = -1;
            double normalized = NormalizePolylineParam(source, param);
            double rounded = Math.Round(normalized);
            if (Math.Abs(normalized - rounded) > 1e-6) return false;
            int candidate = (int)rounded;
            if (source.IsClosed && candidate == source.NumberOfVertices) candidate = 0;
            if (candidate < 0 || candidate >= source.NumberOfVertices) return false;
            index = candidate;
            return true;
        }

        /// <summary>
        /// A bulge is tan(θ/4) for included angle θ, and parameter fraction maps linearly to angle
        /// on an arc. A sub-range of fraction span therefore has bulge tan(θ·span/4). Example:
        /// bulge 1 (a semicircle) and span 0.5 give tan(π/8) ≈ 0.414. The whole range is taken from
        /// the segment holding startParam.
        /// </summary>
        internal static double GetSubBulgeBetweenParams(CamPolyline source, double startParam, double endParam)
        {
            double span = endParam - startParam;
            if (span <= 1e-10) return 0;
            int source_seg = (int)Math.Floor(NormalizePolylineParam(source, startParam));
            if (!source.IsClosed && source_seg >= source.NumberOfVertices - 1) return 0;
            double bulge = source.GetBulgeAt(source_seg);
            if (Math.Abs(bulge) <= 1e-9) return 0;
            // Spans wider than one segment cannot be expressed with one segment's bulge, so they
            // fall back to straight.
            if (span > 1.0) return 0;
            return Math.Tan(4 * Math.Atan(bulge) * span / 4.0);
        }

        /// <summary>
        /// Tries the target in both directions and keeps the one whose best start scores lower.
        /// Reversal must win by more than 1e-6, so ties keep the forward order.
        /// </summary>
        private static CamPolyline SelectBestOrderedTarget(
            CamPolyline reference,
            CamPolyline target,
            out double startDistance)
        {
            var forward = ClonePolyline(target);
            double forwardScore = FindBestTargetStartDistance(reference, forward, out startDistance);

            var reversed = ClonePolyline(target);
            reversed.Reverse();
            double reversedScore = FindBestTargetStartDistance(reference, reversed, out double reversedStart);

            if (reversedScore + 1e-6 < forwardScore)
            {
                startDistance = reversedStart;
                return reversed;
            }

            return forward;
        }

        /// <summary>
        /// Candidate starts are distance 0 and the path distance of each target vertex, with
        /// duplicates removed. The chosen start therefore always lies on a target vertex.
        /// Degenerate lengths return double.MaxValue with start 0.
        /// </summary>
        private static double FindBestTargetStartDistance(
            CamPolyline reference,
            CamPolyline target,
            out double bestStartDistance)
        {
            bestStartDistance = 0;
            double referenceLength = reference.Length;
            double targetLength = target.Length;
            if (referenceLength < 1e-8 || targetLength < 1e-8) return double.MaxValue;

            var starts = new List<double> { 0 };
            for (int i = 0; i < target.NumberOfVertices; i++)
            {
                AddUniqueDistance(starts,
                    NormalizePathDistance(GetDistAtParam(target, i), targetLength, target.IsClosed),
                    targetLength);
            }

            double bestScore = double.MaxValue;
            foreach (double start in starts)
            {
                double score = ScoreOrderedTargetStart(reference, target, referenceLength, targetLength, start);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestStartDistance = start;
                }
            }
            return bestScore;
        }

        /// <summary>
        /// Sums squared gaps between each reference vertex and the point at the same length
        /// fraction along the target, counted from the start distance. Example: ratio 0.5, target
        /// length 40, start 10 samples distance 30.
        /// </summary>
        private static double ScoreOrderedTargetStart(
            CamPolyline reference,
            CamPolyline target,
            double referenceLength,
            double targetLength,
            double targetStartDistance)
        {
            double score = 0;
            for (int i = 0; i < reference.NumberOfVertices; i++)
            {
                double ratio = GetVertexPathRatio(reference, i, referenceLength);
                var p = GetPointAtDistance(target, targetStartDistance + ratio * targetLength, targetLength);
                score += CamVector2.DistanceSquared(reference.GetPointAt(i), p);
            }
            return score;
        }

        /// <summary>
        /// Compares start-to-start plus end-to-end distances with the crossed pairing; reversal
        /// needs a strict margin of 1e-6.
        /// </summary>
        private static bool ShouldReverseOpenTarget(CamPolyline reference, CamPolyline target)
        {
            if (reference.NumberOfVertices < 2 || target.NumberOfVertices < 2) return false;
            var refStart = reference.GetPointAt(0);
            var refEnd = reference.GetPointAt(reference.NumberOfVertices - 1);
            var targetStart = target.GetPointAt(0);
            var targetEnd = target.GetPointAt(target.NumberOfVertices - 1);
            double keep = CamVector2.DistanceSquared(refStart, targetStart)
                + CamVector2.DistanceSquared(refEnd, targetEnd);
            double reverse = CamVector2.DistanceSquared(refStart, targetEnd)
                + CamVector2.DistanceSquared(refEnd, targetStart);
            return reverse + 1e-6 < keep;
        }

        /// <summary>
        /// Returns how far along the path a vertex sits, as a fraction in [0,1]. On a closed
        /// polyline a distance equal to the full length wraps to 0.
        /// </summary>
        private static double GetVertexPathRatio(CamPolyline poly, int vertexIndex, double totalLength)
        {
            if (totalLength < 1e-8) return 0;
            double distance = NormalizePathDistance(GetDistAtParam(poly, vertexIndex), totalLength, poly.IsClosed);
            double ratio = distance / totalLength;
            if (ratio < 0) return 0;
            if (ratio > 1) return 1;
            return ratio;
        }

        private static CamVector2 GetPointAtDistance(CamPolyline poly, double distance, double totalLength)
        {
            double normalized = NormalizePathDistance(distance, totalLength, poly.IsClosed);
            double param = GetParamAtDist(poly, normalized);
            return GetPointAtGlobalParam(poly, param);
        }

        /// <summary>
        /// Open paths clamp to [0, length]; closed paths wrap, so with length 100, -5 becomes 95
        /// and 250 becomes 50.
        /// </summary>
        private static double NormalizePathDistance(double distance, double totalLength, bool isClosed)
        {
            if (totalLength < 1e-8) return 0;
            if (!isClosed)
            {
                if (distance < 0) return 0;
                if (distance > totalLength) return totalLength;
                return distance;
            }
            double result = distance % totalLength;
            if (result < 0) result += totalLength;
            return result;
        }

        private static void AddUniqueDistance(List<double> distances, double value, double totalLength)
        {
            // The tolerance scales with length but never drops below 1e-6. Values about one full
            // length apart, such as 0 and L on a closed path, count as the same start.
            double epsilon = Math.Max(1e-6, totalLength * 1e-8);
            foreach (double existing in distances)
            {
                double delta = Math.Abs(existing - value);
                if (delta <= epsilon || Math.Abs(delta - totalLength) <= epsilon) return;
            }
            distances.Add(value);
        }

        /// <summary>
        /// Casts a line through the reference point along its normal, reaching searchRadius both
        /// ways, and keeps the intersection with the target that best fits the expected point. Hits
        /// on the opposite side of the reference point from the expected point are skipped.
        /// Path-position mismatch adds a lighter 0.05 term. hitPoint may hold the best hit even
        /// when false is returned; the caller then uses the expected point instead.
        /// </summary>
        private static bool TryGetOrderedNormalProjectionPoint(
            CamPolyline target,
            CamVector2 referencePoint,
            CamVector2 normal,
            CamVector2 expectedPoint,
            double expectedDistance,
            double targetLength,
            double searchRadius,
            out CamVector2 hitPoint)
        {
            hitPoint = expectedPoint;
            if (normal.LengthSquared() < 1e-10f) return false;
            normal = CamVector2.Normalize(normal);

            // CamVector2 arithmetic takes the scalar as float, so the ray ends are built in single
            // precision.
            var rayStart = referencePoint - normal * (float)searchRadius;
            var rayEnd = referencePoint + normal * (float)searchRadius;
            double expectedSide = CamVector2.Dot(expectedPoint - referencePoint, normal);
            double bestScore = double.MaxValue;
            double bestExpectedDistanceSquared = double.MaxValue;
            // The accepted distance from the expected point is the larger of four average target
            // segment lengths and 2% of the search radius. Example: length 120 over 6 vertices
            // with radius 50 gives max(80, 1) = 80.
            double maximumPathDeviation = Math.Max(
                targetLength / Math.Max(1, target.NumberOfVertices) * 4.0,
                searchRadius * 0.02);
            double maximumPathDeviationSquared = maximumPathDeviation * maximumPathDeviation;

            int sc = target.IsClosed ? target.NumberOfVertices : target.NumberOfVertices - 1;
            for (int i = 0; i < sc; i++)
            {
                var p1 = target.GetPointAt(i);
                var p2 = target.GetPointAt(i + 1);
                var segmentHits = GetSegmentLineIntersections(p1, p2, target.GetBulgeAt(i), rayStart, rayEnd, includeExtensions: false);
                foreach (var hit in segmentHits)
                {
                    double side = CamVector2.Dot(hit - referencePoint, normal);
                    if (Math.Abs(expectedSide) > 1e-6 && side * expectedSide < -1e-6) continue;

                    GetClosestPointToPolyline(target, hit, out double targetParam);
                    double hitDistance = NormalizePathDistance(GetDistAtParam(target, targetParam), targetLength, target.IsClosed);
                    double pathDeviation = GetPathDistanceDelta(hitDistance, expectedDistance, targetLength, target.IsClosed);
                    double pointDeviation = CamVector2.DistanceSquared(hit, expectedPoint);
                    double score = pointDeviation + pathDeviation * pathDeviation * 0.05;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestExpectedDistanceSquared = pointDeviation;
                        hitPoint = hit;
                    }
                }
            }
            return bestScore < double.MaxValue && bestExpectedDistanceSquared <= maximumPathDeviationSquared;
        }

        /// <summary>
        /// On a closed path the gap is measured the shorter way round: with length 100, positions 5
        /// and 95 are 10 apart.
        /// </summary>
        private static double GetPathDistanceDelta(double first, double second, double totalLength, bool isClosed)
        {
            double delta = Math.Abs(
                NormalizePathDistance(first, totalLength, isClosed)
                - NormalizePathDistance(second, totalLength, isClosed));
            if (!isClosed) return delta;
            return Math.Min(delta, totalLength - delta);
        }

        /// <summary>
        /// Uses twice the diagonal of the box around both polylines' vertices, with a minimum of 1.
        /// A normal ray that long crosses the whole drawing from any vertex. Arc bulges beyond the
        /// vertices are not included in the box.
        /// </summary>
        private static double GetNormalProjectionSearchRadius(CamPolyline first, CamPolyline second)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            void Include(CamPolyline polyline)
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var point = polyline.GetPointAt(i);
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }
            Include(first);
            Include(second);
            if (minX > maxX || minY > maxY) return 1;

            double width = maxX - minX;
            double height = maxY - minY;
            return Math.Max(1, Math.Sqrt(width * width + height * height) * 2.0);
        }

        /// <summary>
        /// Snaps each source vertex, pushed by displayOffset along its display normal, to the
        /// nearest point on the kernel offset. The source bulge is reused as is. The display normal
        /// already points to the right of travel on counter-clockwise closed contours, which puts
        /// it on the same side as the kernel offset made with the negated gutterOffset.
        /// </summary>
        private static CamPolyline RebuildOffsetScaleBySourceNormals(
            CamPolyline source,
            CamPolyline offset,
            double displayOffset)
        {
            var result = new CamPolyline { IsClosed = source.IsClosed };
            if (offset.Length < 1e-8) return result;

            bool sourceCcw = source.IsClosed && IsCounterClockwise(source);
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                var sourcePoint = source.GetPointAt(i);
                var normal = GetOffsetScaleDisplayNormal(source, i, sourceCcw);
                var expected = sourcePoint + normal * (float)displayOffset;
                var nearest = GetClosestPointToPolyline(offset, expected, out _);
                result.AddVertex(nearest.X, nearest.Y, source.GetBulgeAt(i));
                result.SetJoinPairAt(i, nearest, nearest);
            }
            return result;
        }

        /// <summary>
        /// Adds the tangents just before and just after the vertex, giving a bisecting direction at
        /// corners; open ends use one side only. Example: turning from (1,0) to (0,1) gives tangent
        /// (0.707, 0.707) and left normal (-0.707, 0.707). On counter-clockwise closed polylines
        /// the right normal is returned instead.
        /// </summary>
        private static CamVector2 GetOffsetScaleDisplayNormal(CamPolyline source, int vertexIndex, bool closedCcw)
        {
            int count = source.NumberOfVertices;
            var tangent = CamVector2.Zero;
            if (source.IsClosed || vertexIndex > 0) tangent += GetTangentAtParam(source, vertexIndex - 0.0001);
            if (source.IsClosed || vertexIndex < count - 1) tangent += GetTangentAtParam(source, vertexIndex + 0.0001);
            // Opposing tangents, as at a hairpin, cancel out. The code then falls back to the
            // tangent at the vertex itself, and finally to the x axis.
            if (tangent.LengthSquared() < 1e-10f) tangent = GetTangentAtParam(source, vertexIndex);
            if (tangent.LengthSquared() < 1e-10f) tangent = new CamVector2(1, 0);
            else tangent = CamVector2.Normalize(tangent);

            var left = new CamVector2(-tangent.Y, tangent.X);
            return source.IsClosed && closedCcw ? -left : left;
        }

    }
}

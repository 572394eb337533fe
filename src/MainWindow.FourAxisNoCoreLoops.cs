/*
 * Finds where a closed contour loop starts relative to a reference entry line, pairs that start
 * with a matching start on a companion contour, and trims collapsed paths so their points keep an
 * offset distance from a source contour. Positions on a polyline are global parameters: the
 * integer part picks a segment and the fraction runs along it, so a loop that starts at p ends at
 * p plus the vertex count. Start resolution falls back in tiers: a ray or line intersection seeded
 * near an anchor, then the anchor's closest point, then a length-ratio phase transfer from the
 * other contour. Collapsed inputs (all vertices at one point, or all on one axis) are trimmed
 * either by sampling each segment against the source or by projecting onto a major axis. Both
 * trimmers then bisect for the exact distance limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gives one full lap of a closed path, starting where the entry line meets the path near a
        /// seed. Example: an 8-vertex loop hit at 3.25 gives start 3.25 and end 11.25.
        /// </summary>
        bool TryResolve4AxisNoCoreBaselineLoopWithSeed(
            CamPolyline path,
            RefLine entryLine,
            CamVector2? seedAnchor,
            out double startParam,
            out double endParam,
            out CamVector2 startPoint)
        {
            startParam = 0d;
            endParam = 0d;
            startPoint = CamVector2.Zero;

            int vertexCount = path.NumberOfVertices;
            // A closed polyline needs at least two vertices to have any segment to intersect. Open
            // paths are rejected, since a lap span would not make sense for them.
            if (!path.IsClosed || vertexCount < 2)
                return false;

            CamVector2 lineEnd = entryLine.End;
            // Without an explicit seed, the entry line's end point picks which crossing is
            // preferred when the line meets the loop more than once.
            CamVector2 anchor = seedAnchor ?? lineEnd;
            GeometryHelper.GetClosestPointToPolyline(path, anchor, out double seedParam);
            if (!TryResolve4AxisNoCoreBaselineHit(
                path,
                entryLine,
                lineEnd,
                seedParam,
                out ContourIntersectionHit baselineHit))
                return false;

            startParam = baselineHit.Param;
            // A closed polyline has as many segments as vertices, so adding the vertex count spans
            // exactly one lap from the hit.
            endParam = startParam + vertexCount;
            startPoint = baselineHit.Point;
            return endParam > startParam + 1e-06;
        }

        /// <summary>
        /// Tries three strategies in order. The first is a directional ray hit, used only when no
        /// seed anchor is given. The second is the seeded baseline loop. The last projects the seed
        /// anchor straight onto the path.
        /// </summary>
        bool TryResolve4AxisNoCoreHandoffLoop(
            CamPolyline path,
            RefLine entryLine,
            CamVector2? seedAnchor,
            CamVector2? threadPoint,
            out double startParam,
            out double endParam,
            out CamVector2 startPoint)
        {
            // A seed anchor suppresses the directional attempt. The ray hit is tried only when the
            // caller has no preferred point and the thread point sits on the entry line's start.
            if (!seedAnchor.HasValue &&
                TryResolve4AxisNoCoreLeadDirectionHit(
                    path,
                    entryLine,
                    threadPoint,
                    out ContourIntersectionHit directionalHit))
            {
                startParam = directionalHit.Param;
                endParam = startParam + path.NumberOfVertices;
                startPoint = directionalHit.Point;
                return endParam > startParam + 1e-06;
            }

            if (TryResolve4AxisNoCoreBaselineLoopWithSeed(
                path,
                entryLine,
                seedAnchor,
                out startParam,
                out endParam,
                out startPoint))
                return true;

            // Last resort when the entry line cannot be intersected. The seed's closest point on
            // the path becomes the start, with no line crossing needed.
            if (seedAnchor.HasValue &&
                path.IsClosed &&
                path.NumberOfVertices >= 2)
            {
                startPoint = GeometryHelper.GetClosestPointToPolyline(path, seedAnchor.Value, out startParam);
                endParam = startParam + path.NumberOfVertices;
                return endParam > startParam + 1e-06;
            }

            return false;
        }

        /// <summary>
        /// Perpendicular distance to the infinite line through lineA and lineB: the cross-product
        /// magnitude divided by the line length. Example: a line from (0,0) to (2,0) and the point
        /// (1,3) give |1·0 − 3·2| / 2 = 3.
        /// </summary>
        static double DistanceTo4AxisNoCoreStage3Line(CamVector2 point, CamVector2 lineA, CamVector2 lineB)
        {
            CamVector2 dxy = lineB - lineA;
            double len = dxy.Length();
            // A line that is too short has no usable direction, so the plain distance to lineA is
            // returned instead.
            if (len <= ExitLenConstraintTolerance)
                return CamVector2.Distance(point, lineA);

            return Math.Abs((point.X - lineA.X) * dxy.Y - (point.Y - lineA.Y) * dxy.X) / len;
        }

        /// <summary>
        /// Intersects the path with a finite segment, preferring the crossing nearest preferPoint.
        /// It passes the segment length to the six-argument intersection overload.
        /// </summary>
        bool TryResolve4AxisNoCoreFiniteLineHit(
            CamPolyline path,
            CamVector2 lineStart,
            CamVector2 lineEnd,
            CamVector2 preferPoint,
            out ContourIntersectionHit hit)
        {
            hit = default;

            if (!path.IsClosed || path.NumberOfVertices < 2)
                return false;

            double lineLength = (lineEnd - lineStart).Length();
            // A zero-length segment has no direction to intersect along.
            if (lineLength <= 1e-06)
                return false;

            GeometryHelper.GetClosestPointToPolyline(path, preferPoint, out double seedParam);
            return TryGetIntersectionHitNearLine(
                path,
                lineStart,
                lineEnd,
                seedParam,
                lineLength,
                out hit);
        }

        /// <summary>
        /// Resolves a start on the actual path and a paired start on the outer path, both taken
        /// from the entry line found under referenceLabel. The actual start is resolved first, and
        /// the outer start is seeded from it. If the actual start cannot be found and no thread
        /// point is given, the order reverses: the outer loop start is found first and its length
        /// fraction is carried over to the actual path.
        /// </summary>
        bool TryResolve4AxisNoCoreStage3PairedEntryLoop(
            CamPolyline actualPath,
            CamPolyline outerPath,
            IReadOnlyList<RefLine> referenceLines,
            string referenceLabel,
            CamVector2? threadPoint,
            CamVector2? actualEntryAnchor,
            out double actualStartParam,
            out double outerStartParam,
            out CamVector2 actualStartPoint,
            out CamVector2 outerStartPoint,
            out bool usedRadialEntry)
        {
            actualStartParam = 0.0;
            outerStartParam = 0.0;
            actualStartPoint = CamVector2.Zero;
            outerStartPoint = CamVector2.Zero;
            usedRadialEntry = false;

            RefLine? actualEntryLine = Find4AxisNoCoreReferenceLine(referenceLines, referenceLabel);
            // No reference line with this label means there is nothing to intersect, so neither
            // start is set.
            if (actualEntryLine == null)
                return false;

            // Every vertex of a collapsed path is the same point, so vertex 0 at parameter 0
            // stands for the whole path. Only the outer start still needs a line hit, anchored at
            // the entry anchor or the line end.
            if (Is4AxisNoCoreCollapsedPointPath(actualPath))
            {
                actualStartPoint = actualPath.GetPointAt(0);
                actualStartParam = 0.0;

                CamVector2 collapsedAnchor = actualEntryAnchor ?? actualEntryLine.End;
                GeometryHelper.GetClosestPointToPolyline(outerPath, collapsedAnchor, out double collapsedSeedParam);
                if (TryResolve4AxisNoCoreBaselineHit(
                    outerPath,
                    actualEntryLine,
                    collapsedAnchor,
                    collapsedSeedParam,
                    out ContourIntersectionHit collapsedOuterHit))
                {
                    outerStartParam = collapsedOuterHit.Param;
                    outerStartPoint = collapsedOuterHit.Point;
                    return true;
                }

                return false;
            }

            bool resolvedActual;
            if (actualEntryAnchor.HasValue)
            {
                CamVector2 entryAnchor = actualEntryAnchor.Value;
                actualStartPoint = GeometryHelper.GetClosestPointToPolyline(actualPath, entryAnchor, out actualStartParam);
                // A squared distance of about 1e-6 means the anchor lies within about 0.001 of the
                // path. The exact anchor coordinates are kept instead of the projected point, so
                // the start matches the caller's point.
                if (CamVector2.DistanceSquared(actualStartPoint, entryAnchor) <= 9.999999974752427e-07)
                {
                    actualStartPoint = entryAnchor;
                    resolvedActual = true;
                }
                else if (TryResolve4AxisNoCoreBaselineHit(
                    actualPath,
                    actualEntryLine,
                    entryAnchor,
                    actualStartParam,
                    out ContourIntersectionHit actualHit))
                {
                    actualStartParam = actualHit.Param;
                    actualStartPoint = actualHit.Point;
                    resolvedActual = true;
                }
                else
                {
                    resolvedActual = false;
                }
            }
            else
            {
                // Without an anchor, the line end seeds the search, as in the baseline loop.
                GeometryHelper.GetClosestPointToPolyline(
                    actualPath,
                    actualEntryLine.End,
                    out double actualSeedParam);
                resolvedActual = TryResolve4AxisNoCoreBaselineHit(
                    actualPath,
                    actualEntryLine,
                    actualEntryLine.End,
                    actualSeedParam,
                    out ContourIntersectionHit actualHit);
                actualStartParam = actualHit.Param;
                actualStartPoint = actualHit.Point;
            }

            if (resolvedActual)
            {
                // Seeding the outer search from the actual start makes the outer hit the crossing
                // nearest the actual start, not some other crossing of the same line.
                GeometryHelper.GetClosestPointToPolyline(outerPath, actualStartPoint, out double seedParamOuter);
                if (TryResolve4AxisNoCoreBaselineHit(
                    outerPath,
                    actualEntryLine,
                    actualStartPoint,
                    seedParamOuter,
                    out ContourIntersectionHit outerHit))
                {
                    outerStartParam = outerHit.Param;
                    outerStartPoint = outerHit.Point;
                }
                else
                {
                    // If the line misses the outer path, its closest point to the actual start is
                    // used. The pair is still reported as resolved.
                    outerStartPoint = GeometryHelper.GetClosestPointToPolyline(outerPath, actualStartPoint, out outerStartParam);
                }

                return true;
            }

            // With a thread point present, a failed actual resolution ends here without the
            // phase-transfer fallback.
            if (threadPoint.HasValue)
                return false;

            RefLine? outerEntryLine = actualEntryLine;
            // Fallback order: resolve the outer loop's start first, then place the actual start at
            // the same fraction of total length along the actual path.
            if (outerEntryLine != null &&
                TryResolve4AxisNoCoreBaselineLoop(
                    outerPath,
                    outerEntryLine,
                    out outerStartParam,
                    out _,
                    out outerStartPoint) &&
                TryResolve4AxisNoCoreStage3ActualParamFromPhase(
                    outerPath,
                    outerStartParam,
                    actualPath,
                    out actualStartParam))
            {
                actualStartPoint = GeometryHelper.GetPointAtGlobalParam(actualPath, actualStartParam);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts a ray from the entry line's start along its direction and takes the hit nearest
        /// that start. This is allowed only when the thread point coincides with the entry line's
        /// start, within about 0.001.
        /// </summary>
        bool TryResolve4AxisNoCoreLeadDirectionHit(
            CamPolyline path,
            RefLine entryLine,
            CamVector2? threadPoint,
            out ContourIntersectionHit hit)
        {
            hit = default;

            if (!threadPoint.HasValue ||
                !path.IsClosed ||
                path.NumberOfVertices < 2)
                return false;

            CamVector2 dxy = entryLine.End - entryLine.Start;
            double len = dxy.Length();
            if (len <= 1e-06)
                return false;
            if (CamVector2.DistanceSquared(threadPoint.Value, entryLine.Start) >
                9.999999974752427e-07)
                return false;

            GeometryHelper.GetClosestPointToPolyline(path, entryLine.Start, out double seedParam);
            // The line length is passed with the ray so the hit search is scaled to the entry
            // line.
            return TryGetIntersectionHitNearRay(path, entryLine.Start, dxy, seedParam, len, out hit);
        }

        /// <summary>
        /// Maps a bottom-contour start parameter onto the top contour. First it tries the runtime
        /// sync map, which needs contour ranges on both paths, a built context and an ordered
        /// mapping. Next it tries a same-index slot when both paths have equal vertex counts and
        /// the bottom start is on a vertex. Last it maps by segment ratio and projects the result
        /// onto the top path. usedSyncMap is set only by the first strategy.
        /// </summary>
        static bool TryResolve4AxisNoCoreStage3SyncedTopEntryLoop(
            CamPolyline bottomPath,
            CamPolyline topPath,
            IReadOnlyList<SyncLink> syncLinks,
            bool syncLinksSourceIsClosed,
            double bottomStartParam,
            bool preferPairedIndexStart,
            out double topStartParam,
            out CamVector2 topStartPoint,
            out bool usedSyncMap)
        {
            topStartParam = 0d;
            topStartPoint = CamVector2.Zero;
            usedSyncMap = false;

            if (TryGet4AxisNoCoreStage3SyncRange(bottomPath, out int bottomContourStart, out int bottomContourEnd) &&
                TryGet4AxisNoCoreStage3SyncRange(topPath, out int topContourStart, out int topContourEnd) &&
                TryBuildRuntimeSyncMapContext(
                    bottomPath,
                    topPath,
                    syncLinks,
                    syncLinksSourceIsClosed,
                    bottomContourStart,
                    bottomContourEnd,
                    topContourStart,
                    topContourEnd,
                    out RuntimeSyncMapContext mapContext) &&
                Is4AxisNoCoreSyncContextOrdered(mapContext) &&
                TryMapRuntimeSyncParam(mapContext, bottomStartParam, out topStartParam, out _))
            {
                topStartPoint = GeometryHelper.GetPointAtGlobalParam(topPath, topStartParam);
                usedSyncMap = true;
                return true;
            }

            // Example: both paths have 12 vertices and the bottom start is 5.0, so the top start
            // is 5.0. A bottom start of 5.3 is not on a vertex, so this tier is skipped.
            if (preferPairedIndexStart &&
                bottomPath.NumberOfVertices == topPath.NumberOfVertices &&
                bottomPath.NumberOfVertices >= 2 &&
                TryResolve4AxisNoCoreStage3LogicalSlotParam(
                    bottomPath,
                    bottomStartParam,
                    out double pairedSlotParam))
            {
                topStartParam = pairedSlotParam;
                topStartPoint = GeometryHelper.GetPointAtGlobalParam(topPath, topStartParam);
                return true;
            }

            if (TryMapPointBySegmentRatio(bottomPath, topPath, bottomStartParam, out CamVector2 mappedTopPoint))
            {
                // The ratio-mapped point may lie off the top path, so it is projected back onto
                // the path to get a valid parameter.
                topStartPoint = GeometryHelper.GetClosestPointToPolyline(topPath, mappedTopPoint, out topStartParam);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the path's own contour range when it has one; otherwise it uses the whole vertex
        /// range. The fallback range is written even when the method returns false, but it only
        /// counts as success for a closed path with at least two vertices.
        /// </summary>
        static bool TryGet4AxisNoCoreStage3SyncRange(CamPolyline path, out int contourStart, out int contourEnd)
        {
            if (TryGetContourRange(path, out contourStart, out contourEnd))
                return true;

            contourStart = 0;
            contourEnd = path.NumberOfVertices - 1;
            return path.IsClosed && path.NumberOfVertices >= 2;
        }

        /// <summary>
        /// Prefers a real crossing of the line near seedParam. Failing that, it accepts the anchor
        /// itself if the anchor lies on the path, within a squared distance of about 1e-8, which is
        /// roughly 1e-4.
        /// </summary>
        bool TryResolve4AxisNoCoreBaselineHit(
            CamPolyline path,
            RefLine line,
            CamVector2 anchor,
            double seedParam,
            out ContourIntersectionHit hit)
        {
            if (TryGetIntersectionHitNearLine(
                path,
                line.Start,
                line.End,
                seedParam,
                out hit))
                return true;

            CamVector2 closestPoint = GeometryHelper.GetClosestPointToPolyline(path, anchor, out double closestParam);
            if (CamVector2.DistanceSquared(closestPoint, anchor) <= 9.99999993922529e-09)
            {
                hit = new ContourIntersectionHit(closestParam, closestPoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an open copy of source between two parameters. The extraction receives a result
        /// that already holds startPoint. The first and last vertices are then overwritten with the
        /// exact given points, so the ends match the resolved start and end rather than any
        /// re-evaluated positions. The contour range covers all vertices.
        /// </summary>
        static CamPolyline Build4AxisNoCoreStage3OpenBaselinePath(
            CamPolyline source,
            double startParam,
            double endParam,
            CamVector2 startPoint,
            CamVector2 endPoint)
        {
            CamPolyline result = new CamPolyline { IsClosed = false, SuppressPause = true };
            result.AddVertex(startPoint.X, startPoint.Y, 0.0);
            GeometryHelper.ExtractPartialPolyline(result, source, startParam, endParam);
            if (result.NumberOfVertices > 0)
            {
                result.SetPointAt(0, startPoint);
                result.SetPointAt(result.NumberOfVertices - 1, endPoint);
                result.ContourStartIndex = 0;
                result.ContourEndIndex = result.NumberOfVertices - 1;
            }

            return result;
        }

        /// <summary>
        /// Moves the start onto the seam at vertex 0 when two things hold: the current start
        /// coincides with vertex 0 (within about 1e-4), and vertex 0 lies within 0.001 of the entry
        /// line. A hit reported at, say, 7.9999 on an 8-vertex loop then becomes exactly 0.
        /// </summary>
        static void Snap4AxisNoCoreStage3StartToTemplateSeam(
            CamPolyline source,
            RefLine entryLine,
            ref double startParam,
            ref CamVector2 startPoint)
        {
            if (!source.IsClosed || source.NumberOfVertices < 2)
                return;

            CamVector2 seamPoint = source.GetPointAt(0);
            if (CamVector2.DistanceSquared(seamPoint, startPoint) > 9.99999993922529e-09)
                return;

            if (DistanceTo4AxisNoCoreStage3Line(seamPoint, entryLine.Start, entryLine.End) > 0.001)
                return;

            startParam = 0d;
            startPoint = seamPoint;
        }

        /// <summary>
        /// Turns a parameter into a vertex index, but only if it lies within 1e-6 of a whole
        /// number. Closed paths wrap, and open paths are clamped to [0, n−1]. Example with a closed
        /// 8-vertex loop: 10.0000004 becomes slot 2, −1 becomes 7, and 2.5 is rejected.
        /// </summary>
        static bool TryResolve4AxisNoCoreStage3LogicalSlotParam(
            CamPolyline source,
            double param,
            out double slotParam)
        {
            slotParam = 0d;

            int vertexCount = source.NumberOfVertices;
            if (vertexCount < 2)
                return false;

            double normalizedParam = param;
            if (source.IsClosed)
            {
                // C# % keeps the sign of the dividend, so negative parameters are shifted up by
                // one lap.
                normalizedParam %= vertexCount;
                if (normalizedParam < 0.0)
                    normalizedParam += vertexCount;
            }
            else
            {
                normalizedParam = Math.Max(0.0, Math.Min(vertexCount - 1.0, normalizedParam));
            }

            double rounded = Math.Round(normalizedParam);
            if (Math.Abs(normalizedParam - rounded) > 1e-06)
                return false;

            int slotIndex = (int)rounded;
            // Rounding can give the vertex count itself (7.9999999 on 8 vertices rounds to 8), so
            // the index is wrapped again to 0.
            if (source.IsClosed)
            {
                slotIndex %= vertexCount;
                if (slotIndex < 0)
                    slotIndex += vertexCount;
            }
            else if (slotIndex < 0 || slotIndex >= vertexCount)
            {
                return false;
            }

            slotParam = slotIndex;
            return true;
        }

        /// <summary>
        /// A collapsed baseline is an open path of at least two copies of the same point. This lets
        /// callers that expect a segment still get one.
        /// </summary>
        static CamPolyline Build4AxisNoCoreStage3CollapsedBaselineSlot(
            CamVector2 baselinePoint,
            int vertexCount)
        {
            return Build4AxisNoCoreCollapsedPointPath(
                baselinePoint,
                Math.Max(2, vertexCount),
                isClosed: false);
        }

        /// <summary>
        /// Carries a position between paths by its fraction of total length. Example: a phase ratio
        /// of 0.25 on an actual path of length 40 gives the parameter at distance 10. A degenerate
        /// phase path fails. A degenerate actual path yields parameter 0 whenever it has any
        /// vertex.
        /// </summary>
        static bool TryResolve4AxisNoCoreStage3ActualParamFromPhase(
            CamPolyline phaseSource,
            double phaseParam,
            CamPolyline actualSource,
            out double actualParam)
        {
            actualParam = 0d;
            if (phaseSource.Length <= ExitLenConstraintTolerance)
                return false;

            if (actualSource.Length <= ExitLenConstraintTolerance)
            {
                actualParam = 0d;
                return actualSource.NumberOfVertices > 0;
            }

            double phaseRatio = GetRatioAtParam(phaseSource, phaseParam);
            // Closed targets pass the ratio to the sync normaliser. Open targets are clamped to
            // [0, 1] so the distance stays on the path.
            phaseRatio = actualSource.IsClosed
                ? NormalizeSyncRatio(phaseRatio, true)
                : Math.Max(0d, Math.Min(1d, phaseRatio));

            actualParam = GeometryHelper.GetParamAtDist(actualSource, actualSource.Length * phaseRatio);
            return true;
        }

        /// <summary>
        /// Repeats one point at least once. Each vertex gets a join pair of that point, so later
        /// join lookups find no offset.
        /// </summary>
        static CamPolyline Build4AxisNoCoreCollapsedPointPath(
            CamVector2 point,
            int vertexCount,
            bool isClosed)
        {
            CamPolyline result = new CamPolyline { IsClosed = false, SuppressPause = true };
            result.IsClosed = isClosed;
            int count = Math.Max(1, vertexCount);
            for (int i = 0; i < count; i++)
            {
                result.AddVertex(point.X, point.Y, 0.0);
                result.SetJoinPairAt(i, point, point);
            }

            result.ContourStartIndex = 0;
            result.ContourEndIndex = count - 1;
            return result;
        }

        static int Resolve4AxisNoCoreCollapsedPhaseVertexCount(
            CamPolyline loop,
            CamPolyline? referenceLoop)
        {
            // Prefers the reference loop's vertex count so a collapsed phase keeps the same slot
            // count as its partner. The result is never below 1.
            return Math.Max(1, referenceLoop?.NumberOfVertices ?? loop.NumberOfVertices);
        }

        /// <summary>
        /// True when every vertex lies within 1e-5 of vertex 0; the squared tolerance is 1e-10. An
        /// empty path is not collapsed, and a single vertex is.
        /// </summary>
        static bool Is4AxisNoCoreCollapsedPointPath(CamPolyline path)
        {
            if (path.NumberOfVertices == 0)
                return false;

            CamVector2 referencePoint = path.GetPointAt(0);
            for (int i = 1; i < path.NumberOfVertices; i++)
            {
                if (CamVector2.DistanceSquared(referencePoint, path.GetPointAt(i)) > 1.000000013351432e-10)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a collapsed candidate still has real geometry. The distinct-point
        /// tolerance scales with step: the distance is max(1e-5, step·1e-4), so step 2 gives 2e-4.
        /// Closed paths need three distinct points and non-zero area. Open paths need two distinct
        /// points and a length above max(0.01, step·0.01), which is 0.02 for step 2.
        /// </summary>
        static bool HasUsableCollapsedOffsetResidual(CamPolyline candidate, double step)
        {
            if (candidate.NumberOfVertices < 2)
                return false;

            // The count stops at three, because no rule below needs more distinct points.
            double minDistinctTolSq = Math.Max(1e-10, step * step * 1e-08);
            int distinctCount = 0;
            List<CamVector2> representatives = new List<CamVector2>();
            for (int i = 0; i < candidate.NumberOfVertices; i++)
            {
                CamVector2 point = candidate.GetPointAt(i);
                bool duplicate = representatives.Any(existing =>
                    CamVector2.DistanceSquared(existing, point) <= minDistinctTolSq);
                if (duplicate)
                    continue;

                representatives.Add(point);
                distinctCount++;
                if (distinctCount >= 3)
                    break;
            }

            return candidate.IsClosed
                ? distinctCount >= 3 && Math.Abs(candidate.Area) > 1e-08
                : distinctCount >= 2 && candidate.Length > Math.Max(0.01, step * 0.01);
        }

        /// <summary>
        /// For each real segment that touches a run of coincident vertices, finds the part of the
        /// segment whose points stay at least limit away from source. The collapsed vertices are
        /// then moved to that part's boundary. Segments are sampled on the unchanged candidate
        /// while edits go to a clone, so earlier moves never affect later segments. Returns false
        /// when nothing moved.
        /// </summary>
        bool TryTrimCollapsedLineheadsByOffsetDistance(
            CamPolyline source,
            CamPolyline candidate,
            double step,
            out CamPolyline? trimmed)
        {
            trimmed = null;
            if (source.NumberOfVertices < 3 ||
                candidate.NumberOfVertices < 3 ||
                step <= ExitLenConstraintTolerance)
                return false;

            double valid = Math.Max(0.005, step * 0.005);
            // The limit sits just under step: step 1 gives 1 − 0.005 = 0.995, and step 2 gives 2 −
            // 0.01 = 1.99.
            double limit = Math.Max(0d, step - valid);
            double duplicateTolSq = Math.Max(1e-10, step * step * 1e-08);
            // Closed paths have a closing segment from the last vertex back to 0, so there is one
            // segment per vertex.
            int segmentCount = candidate.IsClosed
                ? candidate.NumberOfVertices
                : candidate.NumberOfVertices - 1;
            CamPolyline result = GeometryHelper.ClonePolyline(candidate);

            // Walks from anchor in the given direction and collects consecutive vertices that
            // coincide with point; anchor itself is not included. Closed paths wrap around. The
            // walk stops on returning to anchor, or after count−1 indices, so an all-duplicate
            // loop cannot cycle forever.
            List<int> CollectDuplicateRun(int anchor, int direction, CamVector2 point)
            {
                List<int> indices = new List<int>();
                int count = candidate.NumberOfVertices;
                int current = anchor + direction;
                while (candidate.IsClosed || (current >= 0 && current < count))
                {
                    if (current < 0)
                        current = count - 1;
                    else if (current >= count)
                        current = 0;
                    if (current == anchor ||
                        CamVector2.DistanceSquared(candidate.GetPointAt(current), point) > duplicateTolSq)
                        break;

                    indices.Add(current);
                    current += direction;
                    if (indices.Count >= count - 1)
                        break;
                }

                return indices;
            }

            // Moves each listed vertex to point, makes its outgoing segment straight and resets
            // its join pair.
            void MoveCollapsedSlots(IEnumerable<int> indices, CamVector2 point)
            {
                foreach (int index in indices)
                {
                    result.SetPointAt(index, point);
                    result.SetBulgeAt(index, 0d);
                    result.SetJoinPairAt(index, point, point);
                }
            }

            bool changed = false;
            for (int i = 0; i < segmentCount; i++)
            {
                int end = (i + 1) % candidate.NumberOfVertices;
                CamVector2 start = candidate.GetPointAt(i);
                CamVector2 endPoint = candidate.GetPointAt(end);
                double bulge = candidate.GetBulgeAt(i);
                // A zero-length segment is itself part of a duplicate run and has nothing to trim
                // along.
                if (CamVector2.DistanceSquared(start, endPoint) <= duplicateTolSq)
                    continue;

                // −1 marks that the first vertex of an open path has no incoming segment.
                int previous = i == 0
                    ? (candidate.IsClosed ? candidate.NumberOfVertices - 1 : -1)
                    : i - 1;

                List<int> startDuplicates = CollectDuplicateRun(i, -1, start);
                List<int> endDuplicates = CollectDuplicateRun(end, 1, endPoint);
                bool startCollapsed = startDuplicates.Count > 0;
                bool endCollapsed = endDuplicates.Count > 0;
                if (!startCollapsed && !endCollapsed)
                    continue;

                if (!TryResolveValidOffsetIntervalOnSegment(
                    source,
                    candidate,
                    i,
                    start,
                    endPoint,
                    bulge,
                    limit,
                    startCollapsed,
                    endCollapsed,
                    out double keepStart,
                    out double keepEnd))
                    continue;

                // A non-collapsed start may be pulled inward only when the end is collapsed, the
                // kept interval actually cuts the start, and the incoming segment is straight. The
                // incoming segment is straightened afterwards, and moving an arc endpoint would
                // distort that arc.
                bool allowMoveStart = !startCollapsed &&
                    endCollapsed &&
                    keepStart > 1e-05 &&
                    (previous < 0 || Math.Abs(candidate.GetBulgeAt(previous)) <= ExitLenConstraintTolerance);
                // Mirror rule for the end. end >= segmentCount means the last vertex of an open
                // path, which has no outgoing segment to check.
                bool allowMoveEnd = !endCollapsed &&
                    startCollapsed &&
                    keepEnd < 0.99999 &&
                    (end >= segmentCount || Math.Abs(candidate.GetBulgeAt(end)) <= ExitLenConstraintTolerance);

                // A move happens only when the kept interval really shortens that side, beyond
                // 1e-5 of the segment.
                bool moveStart = (startCollapsed || allowMoveStart) && keepStart > 1e-05;
                bool moveEnd = (endCollapsed || allowMoveEnd) && keepEnd < 0.99999;
                if (!moveStart && !moveEnd)
                    continue;

                if (moveStart)
                {
                    // The new position is read from the candidate's original segment at the kept
                    // fraction.
                    CamVector2 validStart = GeometryHelper.GetPointAtGlobalParam(
                        candidate,
                        i + keepStart);
                    // The segment's own start vertex moves together with its duplicates so the run
                    // stays coincident.
                    startDuplicates.Add(i);
                    MoveCollapsedSlots(startDuplicates, validStart);
                    if (allowMoveStart && previous >= 0)
                        result.SetBulgeAt(previous, 0d);
                }

                if (moveEnd)
                {
                    CamVector2 validEnd = GeometryHelper.GetPointAtGlobalParam(
                        candidate,
                        i + keepEnd);
                    endDuplicates.Add(end);
                    MoveCollapsedSlots(endDuplicates, validEnd);
                    if (allowMoveEnd && end < segmentCount)
                        result.SetBulgeAt(end, 0d);
                }

                // For an arc, the bulge is recomputed for the kept sub-arc so the shortened
                // segment follows the same circle. Example: keepStart 0.2 with no end move gives
                // the sub-bulge from i+0.2 to i+1. A straight segment only has its bulge zeroed.
                if (Math.Abs(bulge) > ExitLenConstraintTolerance)
                {
                    double localStart = moveStart ? keepStart : 0d;
                    double localEnd = moveEnd ? keepEnd : 1d;
                    double updatedBulge = localEnd > localStart + 1e-08
                        ? GeometryHelper.GetSubBulgeBetweenParams(candidate, i + localStart, i + localEnd)
                        : 0d;
                    result.SetBulgeAt(i, updatedBulge);
                }
                else if (moveEnd)
                {
                    result.SetBulgeAt(i, 0d);
                }

                changed = true;
            }

            if (!changed)
                return false;

            trimmed = result;
            return true;
        }

        /// <summary>
        /// Samples the segment at evenly spaced fractions and marks each sample valid when it is at
        /// least requiredDistance from source. Arcs are evaluated through the polyline and straight
        /// segments by interpolation. The valid runs are then used to pick which interval to keep,
        /// by which end is collapsed, and its boundaries are refined by bisection. Returns false
        /// when no sample is valid, when neither end is collapsed, or when no suitable run touches
        /// an end.
        /// </summary>
        bool TryResolveValidOffsetIntervalOnSegment(
            CamPolyline source,
            CamPolyline candidate,
            int segmentIndex,
            CamVector2 start,
            CamVector2 end,
            double bulge,
            double requiredDistance,
            bool startIsCollapsedSlot,
            bool endIsCollapsedSlot,
            out double keepStart,
            out double keepEnd)
        {
            keepStart = 0d;
            keepEnd = 1d;

            const int sampleQuads = SimulationSweepBatchQuadCount;
            bool[] valid = new bool[sampleQuads + 1];
            int firstRunStart = -1;
            int firstRunEnd = -1;
            int lastRunStart = -1;
            int lastRunEnd = -1;
            int bestRunStart = -1;
            int bestRunEnd = -1;
            int currentStart = -1;

            // Records the first, the last and the longest run of valid samples. Equal-length runs
            // keep the earlier one because the comparison is strict.
            void CloseRun(int runEnd)
            {
                if (currentStart < 0)
                    return;

                if (firstRunStart < 0)
                {
                    firstRunStart = currentStart;
                    firstRunEnd = runEnd;
                }

                lastRunStart = currentStart;
                lastRunEnd = runEnd;
                if (bestRunStart < 0 || runEnd - currentStart > bestRunEnd - bestRunStart)
                {
                    bestRunStart = currentStart;
                    bestRunEnd = runEnd;
                }

                currentStart = -1;
            }

            for (int i = 0; i <= sampleQuads; i++)
            {
                double t = i / (double)sampleQuads;
                CamVector2 point = Math.Abs(bulge) > ExitLenConstraintTolerance
                    ? GeometryHelper.GetPointAtGlobalParam(candidate, segmentIndex + t)
                    : CamVector2.Lerp(start, end, t);
                valid[i] = DistanceToSource(point, source) >= requiredDistance;

                if (valid[i])
                {
                    if (currentStart < 0)
                        currentStart = i;
                }
                else
                {
                    // When no run is open, currentStart is −1, so CloseRun returns without reading
                    // the i−1 index.
                    CloseRun(i - 1);
                }
            }

            // Closes a run that reaches the final sample at t = 1.
            CloseRun(sampleQuads);
            if (bestRunStart < 0)
                return false;

            int runStart;
            int runEnd;
            // With both ends collapsed, neither end anchors the kept part, so the longest valid
            // stretch is used.
            if (startIsCollapsedSlot && endIsCollapsedSlot)
            {
                runStart = bestRunStart;
                runEnd = bestRunEnd;
            }
            else if (startIsCollapsedSlot)
            {
                // With the start collapsed, the run reaching the real end is preferred, so the
                // kept part stays attached to the non-collapsed vertex. If that fails, the run
                // from the start is used.
                if (valid[sampleQuads])
                {
                    runStart = lastRunStart;
                    runEnd = sampleQuads;
                }
                else if (valid[0])
                {
                    runStart = 0;
                    runEnd = firstRunEnd;
                }
                else
                {
                    return false;
                }
            }
            else if (endIsCollapsedSlot)
            {
                // With the end collapsed, the preference flips to the run touching the real start,
                // then to the run reaching the end.
                if (valid[0])
                {
                    runStart = 0;
                    runEnd = firstRunEnd;
                }
                else if (valid[sampleQuads])
                {
                    runStart = lastRunStart;
                    runEnd = sampleQuads;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // A run starting at sample 0 keeps the segment start exactly. Otherwise the boundary
            // is bisected between the last invalid sample and the first valid one.
            keepStart = runStart == 0
                ? 0d
                : RefineOffsetBoundaryOnSegment(
                    source,
                    candidate,
                    segmentIndex,
                    start,
                    end,
                    bulge,
                    (runStart - 1) / (double)sampleQuads,
                    runStart / (double)sampleQuads,
                    requiredDistance,
                    wantValidHigh: true);
            // The same applies to the end, bisecting between the last valid sample and the next,
            // invalid one.
            keepEnd = runEnd == sampleQuads
                ? 1d
                : RefineOffsetBoundaryOnSegment(
                    source,
                    candidate,
                    segmentIndex,
                    start,
                    end,
                    bulge,
                    runEnd / (double)sampleQuads,
                    (runEnd + 1) / (double)sampleQuads,
                    requiredDistance,
                    wantValidHigh: false);

            return keepEnd >= keepStart;
        }

        /// <summary>
        /// Bisects between low and high for the point where distance to source crosses
        /// requiredDistance. Each step halves the interval, keeping high on the side whose validity
        /// equals wantValidHigh. The valid side is returned: high when valid lies above, low when
        /// valid lies below.
        /// </summary>
        double RefineOffsetBoundaryOnSegment(
            CamPolyline source,
            CamPolyline candidate,
            int segmentIndex,
            CamVector2 start,
            CamVector2 end,
            double bulge,
            double low,
            double high,
            double requiredDistance,
            bool wantValidHigh)
        {
            for (int i = 0; i < DisplayArcMinSteps; i++)
            {
                double mid = (low + high) * 0.5;
                CamVector2 point = Math.Abs(bulge) > ExitLenConstraintTolerance
                    ? GeometryHelper.GetPointAtGlobalParam(candidate, segmentIndex + mid)
                    : CamVector2.Lerp(start, end, mid);
                bool valid = DistanceToSource(point, source) >= requiredDistance;
                if (valid == wantValidHigh)
                    high = mid;
                else
                    low = mid;
            }

            return wantValidHigh ? high : low;
        }

        /// <summary>
        /// Handles a candidate that has collapsed onto a line. It projects the candidate onto its
        /// major axis and shortens the reach on each side of the centre until points keep the
        /// offset distance from source. It then rebuilds the path as a point, a remapped
        /// multi-vertex line or a two-point line. Returns false if the path is not line-like or no
        /// side shrank.
        /// </summary>
        bool TryTrimCollapsedPathByOffsetDistance(
            CamPolyline source,
            CamPolyline candidate,
            double step,
            out CamPolyline? trimmed)
        {
            trimmed = null;
            if (source.NumberOfVertices < 3 || candidate.NumberOfVertices < 2 || step <= ExitLenConstraintTolerance)
                return false;

            if (!TryResolveCollapsedPathAxis(
                candidate,
                out CamVector2 center,
                out CamVector2 axis,
                out double minAlong,
                out double maxAlong))
                return false;

            // Reaches are kept non-negative, so a side that lies entirely on the other side of the
            // centre contributes nothing.
            double negative = Math.Max(0d, -minAlong);
            double positive = Math.Max(0d, maxAlong);
            if (!TrimCollapsedReachByOffsetDistance(source, center, axis, step, ref negative, ref positive))
                return false;

            // If too little length survives, for example less than max(0.01, 0.005) = 0.01 at step
            // 0.5, the path becomes point-like at the centre.
            if (negative + positive <= Math.Max(0.01, step * 0.01))
            {
                trimmed = BuildCollapsedPointLikePath(candidate, center);
                return true;
            }

            if (candidate.NumberOfVertices > 2)
            {
                trimmed = RebuildCollapsedPathAlongAxis(candidate, center, axis, negative, positive);
                return true;
            }

            // Two-vertex case: the ends are placed directly at the trimmed reaches on either side
            // of the centre.
            CamVector2 start = center - axis * negative;
            CamVector2 end = center + axis * positive;
            trimmed = candidate.IsClosed
                ? Build4AxisNoCoreCollapsedCompanionClosedLine(start, end)
                : BuildCollapsedOpenLineLikePath(candidate, start, end);
            trimmed.SuppressPause = candidate.SuppressPause;
            trimmed.ContourStartIndex = 0;
            trimmed.ContourEndIndex = trimmed.NumberOfVertices - 1;
            return true;
        }

        /// <summary>
        /// Accepts the path as collapsed onto a line only if it has a real major extent and its
        /// minor extent stays within max(0.02, major·DefaultGapMarkerTolerance). It then reports
        /// the projection range along the major axis, which must be longer than 1e-8.
        /// </summary>
        static bool TryResolveCollapsedPathAxis(
            CamPolyline path,
            out CamVector2 center,
            out CamVector2 axis,
            out double minAlong,
            out double maxAlong)
        {
            center = Get4AxisNoCorePathAveragePoint(path);
            axis = Resolve4AxisNoCoreCollapsedMajorAxis(
                path,
                center,
                out double majorExtent,
                out double minorExtent);
            minAlong = 0d;
            maxAlong = 0d;
            if (majorExtent <= 1e-08)
                return false;

            double majorTol = Math.Max(
                0.02,
                majorExtent * DefaultGapMarkerTolerance);
            if (minorExtent > majorTol)
                return false;

            Resolve4AxisNoCoreProjectionRange(path, center, axis, out minAlong, out maxAlong);
            return maxAlong - minAlong > 1e-08;
        }

        /// <summary>
        /// Trims each side independently from the centre. Reports true only if at least one side
        /// shrank by more than 1e-6, so a candidate that already fits is left to the caller
        /// unchanged.
        /// </summary>
        bool TrimCollapsedReachByOffsetDistance(
            CamPolyline source,
            CamVector2 center,
            CamVector2 axis,
            double step,
            ref double negative,
            ref double positive)
        {
            double originalNegative = negative;
            double originalPositive = positive;
            negative = FindCollapsedReachAtOffsetDistance(source, center, -axis, negative, step);
            positive = FindCollapsedReachAtOffsetDistance(source, center, axis, positive, step);
            return negative < originalNegative - 1e-06 ||
                positive < originalPositive - 1e-06;
        }

        /// <summary>
        /// Finds how far from center along direction points stay at least limit from source, up to
        /// reach. A coarse scan finds the first invalid sample, then bisection narrows the boundary
        /// between the last valid and first invalid distances. Returns the valid side, so the
        /// result never exceeds a tested-valid reach.
        /// </summary>
        double FindCollapsedReachAtOffsetDistance(
            CamPolyline source,
            CamVector2 center,
            CamVector2 direction,
            double reach,
            double step)
        {
            if (reach <= ExitLenConstraintTolerance)
                return 0d;

            const int samples = SingleStepSimulationMaxStepsPerSegment;
            double valid = Math.Max(0.005, step * 0.005);
            double limit = Math.Max(0d, step - valid);
            double low = 0d;
            double high = reach;
            // If the centre itself is already too close, there is no valid stretch to measure
            // from, so the reach is returned unchanged and no trim happens on this side.
            if (DistanceToSource(center, source) < limit)
                return reach;

            bool invalidFound = false;
            for (int i = 1; i <= samples; i++)
            {
                double candidateReach = reach * i / samples;
                if (DistanceToSource(center + direction * candidateReach, source) < limit)
                {
                    high = candidateReach;
                    invalidFound = true;
                    break;
                }

                low = candidateReach;
            }

            // Every sample passed, so the full reach already keeps the distance.
            if (!invalidFound)
                return reach;

            for (int iteration = 0; iteration < DisplayArcMinSteps; iteration++)
            {
                double middle = (low + high) * 0.5;
                if (DistanceToSource(center + direction * middle, source) >= limit)
                    low = middle;
                else
                    high = middle;
            }

            return Math.Max(0d, low);
        }

        /// <summary>
        /// Euclidean distance from point to its closest point on source. This is the test value for
        /// every offset check above.
        /// </summary>
        static double DistanceToSource(CamVector2 point, CamPolyline source)
        {
            CamVector2 closestPoint = GeometryHelper.GetClosestPointToPolyline(source, point, out _);
            return CamVector2.Distance(point, closestPoint);
        }

        /// <summary>
        /// Keeps each template vertex's relative position along the axis but remaps the range to
        /// [−negative, +positive]. Example: template range [−4, 6] with a vertex at 1 gives
        /// fraction 0.5. With negative 2 and positive 3, that vertex goes to −2 + 5·0.5 = 0.5. All
        /// rebuilt vertices lie exactly on the axis.
        /// </summary>
        static CamPolyline RebuildCollapsedPathAlongAxis(
            CamPolyline template,
            CamVector2 center,
            CamVector2 axis,
            double negative,
            double positive)
        {
            Resolve4AxisNoCoreProjectionRange(template, center, axis, out double templateMin, out double templateMax);
            double templateReach = templateMax - templateMin;
            // A template with no extent along the axis has no fractions to map, so it collapses to
            // a point.
            if (templateReach <= 1e-08)
                return BuildCollapsedPointLikePath(template, center);

            CamPolyline rebuilt = new CamPolyline
            {
                IsClosed = template.IsClosed,
                SuppressPause = template.SuppressPause,
                ContourDirIsCCW = template.ContourDirIsCCW,
                OpenCompIsLeft = template.OpenCompIsLeft
            };

            for (int i = 0; i < template.NumberOfVertices; i++)
            {
                double templateAlong = CamVector2.Dot(template.GetPointAt(i) - center, axis);
                double fraction = Math.Clamp((templateAlong - templateMin) / templateReach, 0d, 1d);
                double targetAlong = -negative + (negative + positive) * fraction;
                CamVector2 point = center + axis * targetAlong;
                rebuilt.AddVertex(point.X, point.Y, 0d);
                rebuilt.SetJoinPairAt(i, point, point);
            }

            rebuilt.ContourStartIndex = 0;
            rebuilt.ContourEndIndex = rebuilt.NumberOfVertices - 1;
            return rebuilt;
        }

        /// <summary>
        /// Two-vertex open line from start to end that keeps the template's direction and
        /// compensation flags.
        /// </summary>
        static CamPolyline BuildCollapsedOpenLineLikePath(
            CamPolyline template,
            CamVector2 start,
            CamVector2 end)
        {
            CamPolyline line = new CamPolyline
            {
                IsClosed = false,
                SuppressPause = template.SuppressPause,
                ContourDirIsCCW = template.ContourDirIsCCW,
                OpenCompIsLeft = template.OpenCompIsLeft
            };
            line.AddVertex(start.X, start.Y, 0d);
            line.SetJoinPairAt(0, start, start);
            line.AddVertex(end.X, end.Y, 0d);
            line.SetJoinPairAt(1, end, end);
            line.ContourStartIndex = 0;
            line.ContourEndIndex = 1;
            return line;
        }

        /// <summary>
        /// Places every vertex at point, using at least two vertices. Join pairs are copied from
        /// the template wherever it has one at that index, so the join data survives the collapse.
        /// </summary>
        static CamPolyline BuildCollapsedPointLikePath(CamPolyline template, CamVector2 point)
        {
            int count = Math.Max(2, template.NumberOfVertices);
            CamPolyline result = new CamPolyline
            {
                IsClosed = template.IsClosed,
                SuppressPause = template.SuppressPause,
                ContourDirIsCCW = template.ContourDirIsCCW,
                OpenCompIsLeft = template.OpenCompIsLeft
            };
            for (int i = 0; i < count; i++)
            {
                result.AddVertex(point.X, point.Y, 0d);
                if (i < template.NumberOfVertices &&
                    template.TryGetJoinPairAt(i, out CamVector2 prevPoint, out CamVector2 nextPoint))
                {
                    result.SetJoinPairAt(i, prevPoint, nextPoint);
                }
                else
                {
                    result.SetJoinPairAt(i, point, point);
                }
            }

            result.ContourStartIndex = 0;
            result.ContourEndIndex = result.NumberOfVertices - 1;
            return result;
        }

    }
}

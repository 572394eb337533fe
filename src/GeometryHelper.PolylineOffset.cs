/*
 * Offsets and scales polylines whose segments are straight or arc-shaped, with each arc stored as
 * a bulge on its start vertex. The scaling methods move every vertex about a centre and copy each
 * bulge unchanged. OffsetPolylineByNormal turns a height and a taper angle into a signed distance
 * whose sign follows the winding. It then hands that distance to OffsetPolylineRaw, except for a
 * two-vertex full circle, which it rescales directly. OffsetPolylineRaw runs fixed passes over
 * per-vertex arrays shared with its corner helpers through one build state: flag collapsing arcs,
 * solve each corner, check arc seams, then emit vertices and pass the result through
 * SanitizeResult. TranslatePolyline moves a polyline in place.
 */
using System;
using System.Collections.Generic;

namespace CalneDex
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Returns false as soon as any vertex has a NaN or infinite coordinate. A polyline with no
        /// vertices yields true.
        /// </summary>
        private static bool HasFiniteVertices(CamPolyline poly)
        {
            for (int i = 0; i < poly.NumberOfVertices; ++i)
            {
                var p = poly.GetPointAt(i);
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares vertices pairwise by index only. Bulges and the closed flag are not checked,
        /// and differing vertex counts fail at once. Two empty polylines count as coincident.
        /// </summary>
        internal static bool ArePolylineVerticesCoincident(CamPolyline a, CamPolyline b, double tolerance)
        {
            if (a.NumberOfVertices != b.NumberOfVertices)
                return false;
            // Squaring the tolerance once lets every pair be tested against squared distances,
            // with no square root per vertex.
            double d2 = tolerance * tolerance;
            for (int i = 0; i < a.NumberOfVertices; ++i)
            {
                if (CamVector2.DistanceSquared(a.GetPointAt(i), b.GetPointAt(i)) > d2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shrinks a polyline toward its centroid by the inward step a tapered wall of the given
        /// height would take. The step is measured against the mean vertex distance from the
        /// centroid. Because the scaling is uniform, copied bulges keep describing the same arc
        /// shapes.
        /// </summary>
        public static CamPolyline ScalePolylineFromCenter(CamPolyline source, double height, double taperAngleDegrees)
        {
            // A taper below 1e-6 degrees is treated as none, and a copy is returned instead of the
            // original.
            if (Math.Abs(taperAngleDegrees) < 1e-06)
                return ClonePolyline(source);

            var centroid = GetCentroid(source);

            // The absolute angle is used, so a negative taper also shrinks the shape rather than
            // growing it.
            double angleRad = Math.Abs(taperAngleDegrees) * Math.PI / 180.0;
            double totalReduction = height * Math.Tan(angleRad);

            // The mean centroid-to-vertex distance is the reference radius that the reduction is
            // taken from.
            double avgDist = 0.0;
            int n = source.NumberOfVertices;
            for (int i = 0; i < n; ++i)
                avgDist += CamVector2.Distance(centroid, source.GetPointAt(i));
            avgDist /= n;

            // Example: a mean distance of 10, height 5 and taper 45 degrees give a reduction of 5
            // and a factor of (10 - 5) / 10 = 0.5. A reduction of 9.5 or more would give 0.05 or
            // less, so it is clamped up to 0.1 to keep the outline from collapsing.
            double scaleFactor = Math.Max(0.1, (avgDist - totalReduction) / avgDist);

            var newPoly = new CamPolyline() { IsClosed = source.IsClosed };

            for (int i = 0; i < n; ++i)
            {
                var pt = source.GetPointAt(i);
                var vecFromCenter = pt - centroid;
                // The factor is narrowed to float for the vector multiply, so scaled coordinates
                // carry float precision in the factor.
                var scaledPt = centroid + vecFromCenter * (float)scaleFactor;

                // A bulge depends only on the arc's sweep, so it stays valid under uniform scaling
                // and is copied as is.
                double bulge = source.GetBulgeAt(i);
                newPoly.AddVertex(scaledPt.X, scaledPt.Y, bulge);
            }

            return newPoly;
        }

        /// <summary>
        /// Scales every vertex about an arbitrary centre with no clamping. A factor of 0 collapses
        /// all vertices onto the centre. A negative factor turns the shape half a turn about the
        /// centre, which keeps the winding, so the copied bulges stay valid.
        /// </summary>
        public static CamPolyline ScalePolylineByFactor(CamPolyline source, CamVector2 center, double scaleFactor)
        {
            var newPoly = new CamPolyline() { IsClosed = source.IsClosed };
            int n = source.NumberOfVertices;

            for (int i = 0; i < n; ++i)
            {
                var pt = source.GetPointAt(i);
                var vecFromCenter = pt - center;
                var scaledPt = center + vecFromCenter * (float)scaleFactor;

                double bulge = source.GetBulgeAt(i);
                newPoly.AddVertex(scaledPt.X, scaledPt.Y, bulge);
            }

            return newPoly;
        }

        /// <summary>
        /// Converts height and taper into an offset distance and offsets along the segment normals.
        /// The distance sign is flipped for clockwise input, so a given taper sign moves the
        /// outline the same way relative to the shape whatever the winding. Degenerate input
        /// returns a copy.
        /// </summary>
        public static CamPolyline OffsetPolylineByNormal(
            CamPolyline source,
            double height,
            double taperAngleDegrees,
            bool normalizeCircle = false)
        {
            // A zero taper, fewer than two vertices, or a computed distance under 1e-6 all return
            // an unchanged copy.
            if (Math.Abs(taperAngleDegrees) < 1e-06)
                return ClonePolyline(source);

            int n = source.NumberOfVertices;
            if (n < 2)
                return ClonePolyline(source);

            // Unlike ScalePolylineFromCenter, the signed taper is kept here, so a negative taper
            // gives a negative distance and offsets to the other side.
            double angleRad = taperAngleDegrees * Math.PI / 180.0;
            double offsetDist = height * Math.Tan(angleRad);
            if (Math.Abs(offsetDist) < 1e-06)
                return ClonePolyline(source);

            // When requested, the source is replaced by the result of
            // NormalizeCircleToQuarterArcs, and the vertex count is read again from it.
            if (normalizeCircle)
            {
                source = NormalizeCircleToQuarterArcs(source);
                n = source.NumberOfVertices;
            }

            // OffsetPolylineRaw offsets toward the left normal for positive distances. Negating
            // for clockwise input keeps the offset on the same side of the shape for both
            // windings.
            bool isCCW = IsCounterClockwise(source);
            if (!isCCW)
                offsetDist = -offsetDist;

            // Two closed segments with bulge magnitude near 1 and the same sign are two half
            // circles forming one full circle. It can be rescaled about its centre instead of
            // being offset segment by segment. This is skipped after normalization, which replaces
            // the input with the output of NormalizeCircleToQuarterArcs.
            if (!normalizeCircle && n == 2 && source.IsClosed)
            {
                double b0 = source.GetBulgeAt(0);
                double b1 = source.GetBulgeAt(1);
                if (Math.Abs(Math.Abs(b0) - 1.0) < 1e-4 && Math.Abs(Math.Abs(b1) - 1.0) < 1e-4 && Math.Sign(b0) == Math.Sign(b1))
                {
                    var p0 = source.GetPointAt(0);
                    var p1 = source.GetPointAt(1);
                    var ap = GetArcParams(p0, p1, b0);
                    // This undoes the winding flip above, so newR depends only on height and
                    // taper. Example: radius 10, height 5, taper 45 degrees gives newR = 5 for
                    // either winding.
                    double actualOffsetDist = isCCW ? offsetDist : -offsetDist;
                    double newR = ap.Radius - actualOffsetDist;
                    // If the circle would shrink to nothing or invert, a copy of the input is
                    // returned instead.
                    if (newR < 1e-06)
                        return ClonePolyline(source);
                    
                    // Scaling both vertices by newR / R about the centre keeps both bulges valid,
                    // so they are copied unchanged.
                    double scale = newR / ap.Radius;
                    var result = new CamPolyline() { IsClosed = true };
                    for (int i = 0; i < n; ++i)
                    {
                        var pt = source.GetPointAt(i);
                        var newPt = ap.Center + (pt - ap.Center) * (float)scale;
                        result.AddVertex(newPt.X, newPt.Y, source.GetBulgeAt(i));
                        // Each vertex gets a join pair of itself, meaning there is no gap to
                        // bridge at that corner.
                        result.SetJoinPairAt(i, newPt, newPt);
                    }
                    return result;
                }
            }

            // All other shapes go to the general offsetter with the winding-adjusted distance.
            return OffsetPolylineRaw(source, offsetDist);
        }

        /// <summary>
        /// Offsets every segment by offsetDist toward its left normal, for a positive distance, and
        /// solves each corner where neighbouring offset segments meet. Corners that cannot meet
        /// cleanly get a round bridge arc, recorded as a join pair plus a bulge. Arcs whose offset
        /// radius nearly vanishes are collapsed to a single point. The result also carries a join
        /// pair per vertex, telling callers where the incoming and outgoing offset segments end at
        /// that corner.
        /// </summary>
        public static CamPolyline OffsetPolylineRaw(
            CamPolyline source,
            double offsetDist,
            bool allowBridgeJoin = false,
            bool preferBridgeJoin = true)
        {
            // Fewer than two vertices, or a distance below 1e-6, return a copy unchanged.
            if (source.NumberOfVertices < 2)
                return ClonePolyline(source);
            if (Math.Abs(offsetDist) < 1e-06)
                return ClonePolyline(source);

            int n = source.NumberOfVertices;
            // This is the same full-circle shortcut as in OffsetPolylineByNormal, but driven by
            // the raw signed distance instead of height and taper.
            if (n == 2 && source.IsClosed)
            {
                double b0 = source.GetBulgeAt(0);
                double b1 = source.GetBulgeAt(1);
                if (Math.Abs(Math.Abs(b0) - 1.0) < 1e-4 && Math.Abs(Math.Abs(b1) - 1.0) < 1e-4 && Math.Sign(b0) == Math.Sign(b1))
                {
                    var p0 = source.GetPointAt(0);
                    var p1 = source.GetPointAt(1);
                    var ap = GetArcParams(p0, p1, b0);
                    // A positive bulge shrinks with a positive distance, matching the arc-side
                    // rule used below: radius + (bulge > 0 ? -1 : 1) * distance.
                    double newR = ap.Radius - Math.Sign(b0) * offsetDist;
                    if (newR < 1e-06)
                        return ClonePolyline(source);
                    
                    double scale = newR / ap.Radius;
                    var result = new CamPolyline() { IsClosed = true };
                    for (int i = 0; i < n; ++i)
                    {
                        var pt = source.GetPointAt(i);
                        var newPt = ap.Center + (pt - ap.Center) * (float)scale;
                        result.AddVertex(newPt.X, newPt.Y, source.GetBulgeAt(i));
                        result.SetJoinPairAt(i, newPt, newPt);
                    }
                    return result;
                }
            }

            // From here on the source is always the NormalizeCircleToQuarterArcs form, and n is
            // its vertex count. All later index arithmetic uses that count.
            source = NormalizeCircleToQuarterArcs(source);
            n = source.NumberOfVertices;

            double absOffset = Math.Abs(offsetDist);
            bool isOpen = !source.IsClosed;
            // The trim limit never drops below 50 units, so small offsets still allow long miter
            // corners. Example: offset 1 gives 50, and offset 4 gives 80.
            double offsetTrimLimit = Math.Max(50.0, absOffset * 20.0);
            // These arrays are indexed by vertex. A join pair at vertex i holds the end of the
            // incoming offset segment and the start of the outgoing one. The round-join arrays
            // describe an optional bridge arc between them.
            var newVertices = new CamVector2[n];
            var joinPairIn = new CamVector2[n];
            var joinPairOut = new CamVector2[n];
            var joinPairValid = new bool[n];
            var useRoundJoin = new bool[n];
            var roundLinePt = new CamVector2[n];
            var roundArcPt = new CamVector2[n];
            var roundBulge = new double[n];
            var roundLineIsPrev = new bool[n];
            var useInsertedCorner = new bool[n];
            var preferRoundJoinCorner = new bool[n];
            var isDegenArc = new bool[n];
            var isInsideDegenArc = new bool[n];
            var degenArcCenters = new CamVector2[n];
            // The corner helpers work on these same arrays through the shared build state.
            var state = new OffsetBuildState
            {
                absOffset = absOffset, source = source, count = n, offsetDist = offsetDist,
                joinPairIn = joinPairIn, joinPairOut = joinPairOut, joinPairValid = joinPairValid,
                allowBridgeJoin = allowBridgeJoin, preferBridgeJoin = preferBridgeJoin,
                preferRoundJoinCorner = preferRoundJoinCorner, isDegenArc = isDegenArc, useRoundJoin = useRoundJoin,
                roundLinePt = roundLinePt, roundArcPt = roundArcPt, roundLineIsPrev = roundLineIsPrev,
                roundBulge = roundBulge, newVertices = newVertices
            };

            // First pass: find arc segments whose offset radius would be too small, so later
            // passes can treat them as collapsed.
            for (int i = 0; i < n; ++i)
            {
                double b = source.GetBulgeAt(i);
                if (Math.Abs(b) > 1e-06)
                {
                    int next = (i + 1) % n;
                    var ap = GetArcParams(source.GetPointAt(i), source.GetPointAt(next), b);
                    // A positive bulge grows its radius by -offset and a negative bulge by
                    // +offset, consistent with the left-normal rule for straight segments.
                    double side = b > 0.0 ? -1.0 : 1.0;
                    double candidateR = ap.Radius + side * offsetDist;
                    // The threshold is 5% of the arc radius but at least 0.01. Example: radius 10
                    // gives 0.5, and radius 0.1 gives 0.01.
                    double r0Thresh = Math.Max(0.01, ap.Radius * 0.05);
                    // An arc of at least 135 degrees whose offset radius reaches the threshold is
                    // flagged even when the radius equals it exactly, not only when it falls
                    // below.
                    bool bigArc = candidateR <= r0Thresh && Math.Abs(ap.SweepAngle) >= (Math.PI * 0.75);

                    if (candidateR < r0Thresh || bigArc)
                    {
                        isDegenArc[i] = true;
                        // The collapse point lies on the arc's mid-angle ray at the candidate
                        // radius. A negative candidate radius places it across the centre.
                        // Example: radius 10, offset 9.8 inward gives candidate 0.2, below the 0.5
                        // threshold, so the arc is flagged.
                        double midAng = ap.StartAngle + ap.SweepAngle * 0.5;
                        var midDir = new CamVector2(Math.Cos(midAng), Math.Sin(midAng));
                        degenArcCenters[i] = ap.Center + midDir * (float)candidateR;
                        // Only wide collapsed arcs, of 135 degrees or more, pull their end
                        // vertices onto the collapse point. Narrower degenerate arcs are skipped
                        // over by the neighbour search instead.
                        if (bigArc || (Math.Abs(candidateR) <= r0Thresh && Math.Abs(ap.SweepAngle) >= (Math.PI * 0.75)))
                        {
                            isInsideDegenArc[i] = true;
                        }
                    }
                }
            }

            // Second pass: place each offset vertex and decide how its two neighbouring offset
            // segments are joined.
            for (int i = 0; i < n; ++i)
            {
                int prevIdx = (i - 1 + n) % n;
                int currIdx = i;
                int nextIdx = (i + 1) % n;

                // On an open path the first vertex has no incoming segment and the last has no
                // outgoing one, which is marked by -1.
                if (!source.IsClosed)
                {
                    if (i == 0) prevIdx = -1;
                    if (i == n - 1) nextIdx = -1;
                }

                var orig = source.GetPointAt(currIdx);
                // currIsDeg is checked only when an outgoing segment exists, because segment
                // currIdx is absent at the last vertex of an open path.
                bool prevIsDeg = prevIdx != -1 && isInsideDegenArc[prevIdx];
                bool currIsDeg = nextIdx != -1 && isInsideDegenArc[currIdx];

                // Both ends of a wide collapsed arc go to its collapse point. The outgoing arc
                // wins if both neighbouring arcs collapse, and no corner solving is done.
                if (prevIsDeg || currIsDeg)
                {
                    int didx = currIsDeg ? currIdx : prevIdx;
                    var c = degenArcCenters[didx];
                    newVertices[i] = c;
                    SetJoinPair(i, c, c, ref state);
                    continue;
                }

                // These defaults are only read in the branch matching each side's segment type, so
                // a zero value never stands for real geometry.
                var prevLineStart = CamVector2.Zero;
                var prevLineEnd = CamVector2.Zero;
                var nextLineStart = CamVector2.Zero;
                var nextLineEnd = CamVector2.Zero;
                var prevArcStart = CamVector2.Zero;
                var prevArcEnd = CamVector2.Zero;
                var nextArcStart = CamVector2.Zero;
                var nextArcEnd = CamVector2.Zero;
                double prevBulge = 0.0;
                double nextBulge = 0.0;
                double prevSweepAngle = 0.0;
                double nextSweepAngle = 0.0;
                bool prevHasBulge = false;
                var prevOffsetCenter = CamVector2.Zero;
                var prevDir = CamVector2.Zero;
                double prevArcRadius = 0.0;
                int prevArcSegmentIndex = prevIdx;
                bool prevUsedPastDeg = false;
                // If the previous segment is degenerate, the search walks backwards to the nearest
                // non-degenerate segment. That segment's offset geometry then drives the corner.
                // The search is limited to n - 1 steps, and on an open path it stops at the first
                // segment, so if every segment it reaches is degenerate, the index it ends on is
                // still degenerate.
                if (prevIdx != -1 && isDegenArc[prevIdx])
                {
                    int valid = prevIdx;
                    for (int searchCount = 0; searchCount < n - 1; ++searchCount)
                    {
                        if (isOpen && valid == 0) break;
                        valid = (valid - 1 + n) % n;
                        if (!isDegenArc[valid]) break;
                    }
                    prevArcSegmentIndex = valid;
                    prevUsedPastDeg = true;
                }

                // Builds the incoming offset segment. For a line that is both endpoints moved
                // along the left normal. For an arc it is the same centre with the adjusted
                // radius.
                if (prevIdx != -1)
                {
                    int arcSeg = prevUsedPastDeg ? prevArcSegmentIndex : prevIdx;
                    var pSrc = source.GetPointAt(arcSeg);
                    var pSrcNext = source.GetPointAt((arcSeg + 1) % n);
                    prevBulge = source.GetBulgeAt(arcSeg);
                    prevHasBulge = Math.Abs(prevBulge) > 1e-06;

                    if (!prevHasBulge)
                    {
                        var segDir = CamVector2.Normalize(pSrcNext - pSrc);
                        var leftNormal = new CamVector2(-segDir.Y, segDir.X);
                        // For a line, prevOffsetCenter is not a centre. It is the offset end
                        // point, used as the point on the incoming ray when intersecting.
                        prevOffsetCenter = pSrcNext + leftNormal * (float)offsetDist;
                        prevDir = segDir;
                        prevLineStart = pSrc + leftNormal * (float)offsetDist;
                        prevLineEnd = pSrcNext + leftNormal * (float)offsetDist;
                    }
                    else
                    {
                        var ap = GetArcParams(pSrc, pSrcNext, prevBulge);
                        prevOffsetCenter = ap.Center;
                        prevSweepAngle = ap.SweepAngle;
                        double side = prevBulge > 0.0 ? -1.0 : 1.0;
                        // The offset radius is clamped at 0, so a collapsing arc that is reached
                        // here never gets a negative radius.
                        prevArcRadius = Math.Max(0.0, ap.Radius + side * offsetDist);
                        // The offset arc's ends are the source endpoints projected radially onto
                        // the offset circle.
                        prevArcStart = ProjectPointToCircle(ap.Center, pSrc, prevArcRadius);
                        prevArcEnd = ProjectPointToCircle(ap.Center, pSrcNext, prevArcRadius);
                    }
                }

                bool nextHasBulge = false;
                var nextOffsetCenter = CamVector2.Zero;
                var nextDir = CamVector2.Zero;
                double nextArcRadius = 0.0;
                int nextArcSegmentIndex = currIdx;
                bool nextUsedPastDeg = false;
                // Mirrors the backward search: walk forward past degenerate segments. On an open
                // path it stops at segment n - 2, the last segment there, so it never wraps to the
                // start.
                if (nextIdx != -1 && isDegenArc[currIdx])
                {
                    int valid = currIdx;
                    for (int searchCount = 0; searchCount < n - 1; ++searchCount)
                    {
                        if (isOpen && valid == n - 2) break;
                        valid = (valid + 1) % n;
                        if (!isDegenArc[valid]) break;
                    }
                    nextArcSegmentIndex = valid;
                    nextUsedPastDeg = true;
                }

                if (nextIdx != -1)
                {
                    int arcSeg = nextUsedPastDeg ? nextArcSegmentIndex : currIdx;
                    var pSrc = source.GetPointAt(arcSeg);
                    var pSrcNext = source.GetPointAt((arcSeg + 1) % n);
                    nextBulge = source.GetBulgeAt(arcSeg);
                    nextHasBulge = Math.Abs(nextBulge) > 1e-06;

                    if (!nextHasBulge)
                    {
                        var segDir = CamVector2.Normalize(pSrcNext - pSrc);
                        var leftNormal = new CamVector2(-segDir.Y, segDir.X);
                        // For the outgoing line, the ray starts at the offset start point, which
                        // is the end nearest the current vertex.
                        nextOffsetCenter = pSrc + leftNormal * (float)offsetDist;
                        nextDir = segDir;
                        nextLineStart = pSrc + leftNormal * (float)offsetDist;
                        nextLineEnd = pSrcNext + leftNormal * (float)offsetDist;
                    }
                    else
                    {
                        var ap = GetArcParams(pSrc, pSrcNext, nextBulge);
                        nextOffsetCenter = ap.Center;
                        nextSweepAngle = ap.SweepAngle;
                        double side = nextBulge > 0.0 ? -1.0 : 1.0;
                        nextArcRadius = Math.Max(0.0, ap.Radius + side * offsetDist);
                        nextArcStart = ProjectPointToCircle(ap.Center, pSrc, nextArcRadius);
                        nextArcEnd = ProjectPointToCircle(ap.Center, pSrcNext, nextArcRadius);
                    }
                }

                // The open start has no corner to solve. The vertex just moves along the left
                // normal of the path tangent that GetTangentAtParam returns for parameter 0.
                if (prevIdx == -1)
                {
                    var tang = GetTangentAtParam(source, 0.0);
                    var normal = new CamVector2(-tang.Y, tang.X);
                    newVertices[i] = orig + normal * (float)offsetDist;
                    SetJoinPair(i, newVertices[i], newVertices[i], ref state);
                }
                else if (nextIdx == -1)
                {
                    // The open end is handled the same way, using the tangent GetTangentAtParam
                    // returns at parameter n - 0.001.
                    var tang = GetTangentAtParam(source, n - 0.001);
                    var normal = new CamVector2(-tang.Y, tang.X);
                    newVertices[i] = orig + normal * (float)offsetDist;
                    SetJoinPair(i, newVertices[i], newVertices[i], ref state);
                }
                else
                {
                    // Tangents come from the non-degenerate segments actually used for this
                    // corner, so a skipped degenerate arc does not decide the turn direction.
                    var prevBridgeTangent = GetSegmentTangentForJoin(prevUsedPastDeg ? prevArcSegmentIndex : prevIdx, true, ref state);
                    var nextBridgeTangent = GetSegmentTangentForJoin(nextUsedPastDeg ? nextArcSegmentIndex : currIdx, false, ref state);
                    // The cross product's sign gives the turn direction at the corner. Positive is
                    // a left turn.
                    double cross0 = prevBridgeTangent.X * nextBridgeTangent.Y - prevBridgeTangent.Y * nextBridgeTangent.X;
                    bool leftOrientation = offsetDist > 0.0;
                    // Holds when the turn is not near straight and its direction matches the
                    // offset side: a left turn with a positive offset, or a right turn with a
                    // negative one.
                    bool convexByOrientation = Math.Abs(cross0) > 1e-12 && ((cross0 > 0.0) == leftOrientation);
                    double maxTrimLimit = offsetTrimLimit;
                    // cos 20 degrees is about 0.94. The corner resolvers receive it as their
                    // tangent-alignment limit.
                    double tangentCosLimit = Math.Cos(20.0 * Math.PI / 180.0);
                    // Example: offset 2 gives max(1e-4, 0.002) = 0.002, and offset 0.01 gives the
                    // 1e-4 floor.
                    double minIntersectionDenominator = Math.Max(1e-4, Math.Abs(offsetDist) * 1e-3);

                    // Line to line: try a miter, where both offset lines are extended to their
                    // intersection.
                    if (!prevHasBulge && !nextHasBulge)
                    {
                        maxTrimLimit = offsetTrimLimit;
                        
                        CamVector2 ipCandidate;
                        bool needsFallbackJoin = true;
                        if (TryIntersectRayRay(prevOffsetCenter, prevDir, nextOffsetCenter, nextDir, out ipCandidate))
                        {
                            // This check uses 20 times the offset, without the 50-unit floor of
                            // offsetTrimLimit. Example: offset 1 accepts a miter point within 20
                            // units of the original vertex.
                            double trimLimit = absOffset * 20.0;
                            bool isWithinTrim = CamVector2.Distance(orig, ipCandidate) <= trimLimit;
                            
                            // When a degenerate neighbour was skipped, the two lines may come from
                            // distant parts of a closed shape. Their intersection must then also
                            // land on the expected side of the source and near the offset distance
                            // from it.
                            if (isWithinTrim && source.IsClosed && (prevUsedPastDeg || nextUsedPastDeg))
                            {
                                // The point should be inside when a non-negative area pairs with a
                                // positive offset, or a negative area with a negative one.
                                bool targetInside = (source.Area >= 0.0) ? (offsetDist > 0.0) : (offsetDist < 0.0);
                                double dummyParam;
                                var closestPt = GetClosestPointToPolyline(source, ipCandidate, out dummyParam);
                                // The distance from the source must be within max(0.5, 2 * offset)
                                // of the offset itself. Example: offset 1 accepts distances from 0
                                // to 3.
                                double distToSrc = Math.Abs(CamVector2.Distance(ipCandidate, closestPt) - absOffset);
                                double toleranceSrc = Math.Max(0.5, absOffset * 2.0);
                                bool resInside = IsPointInsidePolyline(source, ipCandidate);
                                
                                isWithinTrim = (resInside == targetInside) && (distToSrc <= toleranceSrc);
                            }

                            if (isWithinTrim)
                            {
                                newVertices[i] = ipCandidate;
                                SetJoinPair(i, ipCandidate, ipCandidate, ref state);
                                needsFallbackJoin = false;
                            }
                        }

                        // No usable miter: the vertex takes the incoming line's offset end, and
                        // the gap to the outgoing line's offset start is kept as a join pair.
                        if (needsFallbackJoin)
                        {
                            var prevTrimTangent = GetSegmentTangentForJoin(prevIdx, true, ref state);
                            var currTrimTangent = GetSegmentTangentForJoin(currIdx, false, ref state);

                            var trimLineCorner = prevLineEnd;
                            var trimArcCorner = nextLineStart;
                            
                            var lineBTang = prevDir;
                            var lineTTang = nextDir;
                            
                            // Near-zero line directions fall back to the join tangents, and a
                            // near-parallel join-tangent cross product falls back to the line
                            // directions. This gives the bridge arc a turning side.
                            if (lineBTang.LengthSquared() < 1e-12) lineBTang = prevTrimTangent;
                            if (lineTTang.LengthSquared() < 1e-12) lineTTang = currTrimTangent;

                            double trimCross = prevTrimTangent.X * currTrimTangent.Y - prevTrimTangent.Y * currTrimTangent.X;
                            if (Math.Abs(trimCross) < 1e-12)
                            {
                                trimCross = lineBTang.X * lineTTang.Y - lineBTang.Y * lineTTang.X;
                            }
                            bool trimConvex = trimCross >= 0.0;
                            // The bridge bulge comes from BulgeForArc with the original vertex and
                            // the two offset endpoints.
                            double trimBridgeBulge = BulgeForArc(orig, trimLineCorner, trimArcCorner, trimConvex);

                            // preferBridgeJoin defaults to true, so with default arguments a
                            // failed miter always records a round bridge here.
                            if (allowBridgeJoin || preferBridgeJoin)
                            {
                                useRoundJoin[i] = true;
                                roundLinePt[i] = trimLineCorner;
                                roundArcPt[i] = trimArcCorner;
                                roundLineIsPrev[i] = true;
                                roundBulge[i] = trimBridgeBulge;
                                MarkPreferRoundJoin(i, ref state);
                            }

                            newVertices[i] = trimLineCorner;
                            SetJoinPair(i, trimLineCorner, trimArcCorner, ref state);
                        }
                    }
                    else if (prevHasBulge != nextHasBulge)
                    {
                        // Line meeting arc: the data is reordered so the resolver sees one line
                        // and one arc whatever their order. lineIsPrev records which side the line
                        // came from.
                        bool lineIsPrev = !prevHasBulge && nextHasBulge;
                        string branchName = lineIsPrev ? "LineInArcOut" : "ArcInLineOut";
                        var linePoint = lineIsPrev ? prevOffsetCenter : nextOffsetCenter;
                        var lineDir = lineIsPrev ? prevDir : nextDir;
                        var lineStart = lineIsPrev ? prevLineStart : nextLineStart;
                        var lineEnd = lineIsPrev ? prevLineEnd : nextLineEnd;
                        // lineCorner and arcCorner are the offset endpoints of each segment at
                        // this vertex: the line's end or start, and the arc's start or end.
                        var lineCorner = lineIsPrev ? prevLineEnd : nextLineStart;
                        var arcCenter = lineIsPrev ? nextOffsetCenter : prevOffsetCenter;
                        double arcRadius = lineIsPrev ? nextArcRadius : prevArcRadius;
                        var arcStart = lineIsPrev ? nextArcStart : prevArcStart;
                        double arcSweepAngle = lineIsPrev ? nextSweepAngle : prevSweepAngle;
                        var arcCorner = lineIsPrev ? nextArcStart : prevArcEnd;
                        double arcBulge = lineIsPrev ? nextBulge : prevBulge;

                        // Long arcs may need trimming farther than the base limit, so the limit
                        // grows to twice the arc's offset radius when that is larger.
                        maxTrimLimit = Math.Max(offsetTrimLimit, arcRadius * 2.0);
                        // The extension limit is 20 times the offset, with a floor of 1. Example:
                        // offset 0.02 gives 1, and offset 3 gives 60.
                        double extLimit = Math.Max(1.0, absOffset * 20.0);
                        CamVector2 newCorner;
                        bool newUseRound;
                        CamVector2 newRoundLinePt;
                        CamVector2 newRoundArcPt;
                        bool newRoundLineIsPrev;
                        double newRoundBulge;
                        CamVector2 newPairIn;
                        CamVector2 newPairOut;
                        
                        if (!ResolveMixedJoin(branchName, i,
                            orig, lineIsPrev,
                            linePoint, lineDir,
                            lineStart, lineEnd, lineCorner,
                            arcCenter, arcRadius, arcStart,
                            arcSweepAngle, arcCorner, arcBulge,
                            prevBridgeTangent, nextBridgeTangent,
                            convexByOrientation, tangentCosLimit, maxTrimLimit, extLimit, minIntersectionDenominator,
                            allowBridgeJoin, preferBridgeJoin,
                            out newCorner, out newUseRound, out newRoundLinePt, out newRoundArcPt, out newRoundLineIsPrev, out newRoundBulge, out newPairIn, out newPairOut))
                        {
                            // If the resolver fails, the vertex sits on the arc end. The join pair
                            // still spans from the line end to the arc end in travel order, so the
                            // bridge step can close the gap.
                            newCorner = arcCorner;
                            newPairIn = lineIsPrev ? lineCorner : arcCorner;
                            newPairOut = lineIsPrev ? arcCorner : lineCorner;
                            LogTrace($"[OffsetLA-RESOLVE] i={i} branch={branchName} result=fail step=5 fallback={FormatPoint(newCorner)}");
                        }

                        LogTrace($"[OffsetLA-CORNER] i={i} branch={branchName} lineIsPrev={lineIsPrev} resolved={FormatPoint(newCorner)} " +
                            $"pairIn={FormatPoint(newPairIn)} pairOut={FormatPoint(newPairOut)} useRoundJoin={newUseRound} " +
                            $"roundLinePt={FormatPoint(newRoundLinePt)} roundArcPt={FormatPoint(newRoundArcPt)} roundBulge={newRoundBulge:F6} " +
                            $"lineCorner={FormatPoint(lineCorner)} arcCorner={FormatPoint(arcCorner)} arcR={arcRadius:F6} trimLimit={maxTrimLimit:F6} extLimit={extLimit:F6}");
                        newVertices[i] = newCorner;
                        SetJoinPair(i, newPairIn, newPairOut, ref state);
                        if (newUseRound)
                        {
                            useRoundJoin[i] = true;
                            roundLinePt[i] = newRoundLinePt;
                            roundArcPt[i] = newRoundArcPt;
                            roundLineIsPrev[i] = newRoundLineIsPrev;
                            roundBulge[i] = newRoundBulge;
                            MarkPreferRoundJoin(i, ref state);
                        }
                    }
                    else
                    {
                        // Arc to arc: the trim limit grows with the larger offset radius.
                        maxTrimLimit = Math.Max(offsetTrimLimit, Math.Max(prevArcRadius, nextArcRadius) * 2.0);
                        CamVector2 newCorner;
                        bool useBridge;
                        CamVector2 roundPtSrc1;
                        CamVector2 roundPtSrc2;
                        // Same-direction arcs with matching offset centres, radii and meeting
                        // ends, each within 0.005, lie on one circle. An example is quarter arcs
                        // from a normalized circle. The corner is then the original vertex
                        // projected onto that circle, with no bridge.
                        if (Math.Sign(prevBulge) == Math.Sign(nextBulge) && CamVector2.Distance(prevOffsetCenter, nextOffsetCenter) <= 0.005 && Math.Abs(prevArcRadius - nextArcRadius) <= 0.005 && CamVector2.Distance(prevArcEnd, nextArcStart) <= 0.005)
                        {
                            newCorner = ProjectPointToCircle(prevOffsetCenter, orig, prevArcRadius);
                            useBridge = false;
                            roundPtSrc1 = newCorner;
                            roundPtSrc2 = newCorner;
                        }
                        else
                        {
                            ResolveOffsetCorner(i, orig,
                                prevOffsetCenter, prevArcRadius, prevArcStart, prevSweepAngle, prevArcEnd,
                                prevBulge > 0.0, nextOffsetCenter, nextArcRadius, nextArcStart, nextSweepAngle, nextArcEnd, nextBulge > 0.0,
                                prevBridgeTangent, nextBridgeTangent, tangentCosLimit, maxTrimLimit,
                                convexByOrientation, allowBridgeJoin, preferBridgeJoin,
                                out newCorner, out useBridge, out roundPtSrc1, out roundPtSrc2);
                        }

                        newVertices[i] = newCorner;
                        SetJoinPair(i, roundPtSrc1, roundPtSrc2, ref state);

                        if (useBridge)
                        {
                            LogTrace($"[OffsetAA] i={i} step=3 tangentBridge best={FormatPoint(newCorner)}");
                        }

                        // If the resolver left two distinct join points more than 1e-5 apart, a
                        // round join is recorded between them. Its bulge is built about the
                        // original vertex.
                        if (CamVector2.DistanceSquared(roundPtSrc1, roundPtSrc2) > 1e-10)
                        {
                            useRoundJoin[i] = true;
                            roundLinePt[i] = roundPtSrc1;
                            roundArcPt[i] = roundPtSrc2;
                            roundLineIsPrev[i] = true;
                            bool bridgeConvex = (prevBridgeTangent.X * nextBridgeTangent.Y - prevBridgeTangent.Y * nextBridgeTangent.X) >= 0.0;
                            roundBulge[i] = BulgeForArc(orig, roundPtSrc1, roundPtSrc2, bridgeConvex);
                            MarkPreferRoundJoin(i, ref state);
                        }
                    }
                }
            }

            // Seam pass: for every existing segment, check that a non-degenerate arc's chosen
            // endpoints still lie on its offset circle. If they do not, TryApplyBridgeJoin gets
            // the chance to fix the seam. This runs before the scan below, so any round join it
            // records in the shared arrays is counted there.
            int seamSegmentCount = source.IsClosed ? n : n - 1;
            for (int i = 0; i < seamSegmentCount; ++i)
            {
                int next = (i + 1) % n;

                var p1Src = source.GetPointAt(i);
                var p2Src = source.GetPointAt(next);
                double b0 = source.GetBulgeAt(i);
                bool isCurvedLocal = Math.Abs(b0) > 1e-06;
                bool isDegenSegment = isDegenArc[i];

                if (isCurvedLocal && !isDegenSegment)
                {
                    var ap = GetArcParams(p1Src, p2Src, b0);
                    double side = b0 > 0.0 ? -1.0 : 1.0;
                    double currentR = Math.Max(0.0, ap.Radius + side * offsetDist);
                    // The endpoints tested are the ones the build will use. Where a round join
                    // exists, these are the join-pair ends instead of the corner vertex.
                    var localP1 = useRoundJoin[i] && joinPairValid[i] ? joinPairOut[i] : newVertices[i];
                    var localP2 = useRoundJoin[next] && joinPairValid[next] ? joinPairIn[next] : newVertices[next];
                    double seamStartDist = CamVector2.Distance(localP1, ap.Center);
                    double seamEndDist = CamVector2.Distance(localP2, ap.Center);
                    double seamStartErr = Math.Abs(seamStartDist - currentR);
                    double seamEndErr = Math.Abs(seamEndDist - currentR);
                    // 0.005 is the drift allowed between an endpoint's distance from the source
                    // centre and the target radius.
                    if (seamStartErr > 0.005 || seamEndErr > 0.005)
                    {
                        TryApplyBridgeJoin(i, next, ap.Center, currentR, ref state);
                    }
                }
            }

            // Any recorded round join or inserted corner forces the build path, which can emit
            // more vertices than the source has.
            bool hasBridge = false;
            for (int i = 0; i < n; ++i) { if (useRoundJoin[i] || useInsertedCorner[i]) { hasBridge = true; break; } }

            // The build path is always used for open paths. Closed paths use it only when some
            // corner needs a bridge vertex.
            if (isOpen || hasBridge)
            {
                var built = new CamPolyline() { IsClosed = !isOpen };
                // An open path has one fewer segment than vertices. The closing segment of a
                // closed path wraps to vertex 0.
                int seamSegmentCountBuild = isOpen ? n - 1 : n;
                var builtJoinIn = new List<CamVector2>(n + 8);
                var builtJoinOut = new List<CamVector2>(n + 8);

                // Keeps the join lists index-aligned with the built vertices, so the pairs can be
                // applied after the loop.
                void AddBuiltVertexWithJoin(CamVector2 point, double bulge, CamVector2 jin, CamVector2 jout)
                {
                    built.AddVertex(point.X, point.Y, bulge);
                    builtJoinIn.Add(jin);
                    builtJoinOut.Add(jout);
                }

                // prevPt is where the next emitted segment starts: the previous segment's end, or
                // the far side of an inserted bridge.
                var prevPt = newVertices[0];
                // These per-segment records are read only by the chain diagnostic, which compares
                // each arc with the one after it.
                var builtVerts = new CamVector2[seamSegmentCountBuild];
                var builtEnds = new CamVector2[seamSegmentCountBuild];
                var builtCenters = new CamVector2[seamSegmentCountBuild];
                var builtRadii = new double[seamSegmentCountBuild];
                var builtBulge = new double[seamSegmentCountBuild];
                var builtHasArc = new bool[seamSegmentCountBuild];

                for (int i = 0; i < seamSegmentCountBuild; ++i)
                {
                    int next = (i + 1) % n;
                    bool isCurvedLocal = Math.Abs(source.GetBulgeAt(i)) > 1e-06;
                    
                    // A gap means the corner is split into two points joined by a bridge arc. The
                    // segment then starts at the join's out point and ends at the next join's in
                    // point.
                    bool i0IsPast = HasRoundJoinGap(i, ref state);
                    bool i1IsPast = HasRoundJoinGap(next, ref state);
                    
                    var p1 = i0IsPast && joinPairValid[i] ? joinPairOut[i] : prevPt;
                    var p2 = i1IsPast && joinPairValid[next] ? joinPairIn[next] : newVertices[next];
                    double builtCurrBulge = 0.0;
                    
                    CamVector2 jin, jout;
                    if (isCurvedLocal)
                    {
                        double origBulge = source.GetBulgeAt(i);
                        var ap = GetArcParams(source.GetPointAt(i), source.GetPointAt(next), origBulge);
                        double side = origBulge > 0.0 ? -1.0 : 1.0;
                        double targetRadius = Math.Max(0.0, ap.Radius + side * offsetDist);
                        
                        // RecomputeOffsetBulge may move p1 and p2, and returns the bulge that
                        // spans them. The moved ends are what get emitted and checked.
                        builtCurrBulge = RecomputeOffsetBulge(i, ref p1, ref p2, ref state);
                        builtHasArc[i] = true;
                        builtVerts[i] = p1;
                        builtEnds[i] = p2;
                        builtCenters[i] = ap.Center;
                        builtRadii[i] = targetRadius;
                        builtBulge[i] = builtCurrBulge;

                        double currentStartDist = CamVector2.Distance(p1, ap.Center);
                        double currentEndDist = CamVector2.Distance(p2, ap.Center);
                        double offFinalStart = Math.Abs(currentStartDist - targetRadius);
                        double offFinalEnd = Math.Abs(currentEndDist - targetRadius);
                        // Only logged, never corrected. An endpoint more than 0.005 off the target
                        // radius means the arc no longer matches its offset circle.
                        if (offFinalStart > 0.005 || offFinalEnd > 0.005)
                        {
                            LogOffsetDiagnostic($"[ArcOffsetCheck] stage=join-local seg={i} center={FormatPoint(ap.Center)} targetR={targetRadius:F6} bulge={builtCurrBulge:F6} " +
                                $"start={FormatPoint(p1)} end={FormatPoint(p2)} rStart={currentStartDist:F6} rEnd={currentEndDist:F6} " +
                                $"rStartErr={offFinalStart:F6} rEndErr={offFinalEnd:F6}");
                        }
                    }
                    
                    // At a gap corner the bridge vertex was already emitted with its own pair.
                    // This segment's start therefore gets a zero-length pair at p1.
                    jin = (i0IsPast ? p1 : (joinPairValid[i] ? joinPairIn[i] : p1));
                    jout = (i0IsPast ? p1 : (joinPairValid[i] ? joinPairOut[i] : p1));
                    
                    AddBuiltVertexWithJoin(p1, builtCurrBulge, jin, jout);

                    // Checks that the previous arc, rebuilt from its start to this shared start
                    // with its bulge, keeps its centre and radius. Any drift over 0.005 is logged.
                    if (i > 0 && builtHasArc[i - 1])
                    {
                        int prevArc = i - 1;
                        var prevLocalEnd = builtEnds[prevArc];
                        var sharedPoint = p1;
                        double sharedMoved = CamVector2.Distance(prevLocalEnd, sharedPoint);
                        double rebuiltPrevEndR = 0.0;
                        double centerDrift = 0.0;
                        if (Math.Abs(builtBulge[prevArc]) > 1e-06 && CamVector2.DistanceSquared(builtVerts[prevArc], sharedPoint) > 1e-10)
                        {
                            var prevMeasured = GetArcParams(builtVerts[prevArc], sharedPoint, builtBulge[prevArc]);
                            centerDrift = CamVector2.Distance(prevMeasured.Center, builtCenters[prevArc]);
                            rebuiltPrevEndR = prevMeasured.Radius;
                        }
                        double rStart = CamVector2.Distance(builtVerts[prevArc], builtCenters[prevArc]);
                        double rEnd = CamVector2.Distance(sharedPoint, builtCenters[prevArc]);
                        double rStartErr = Math.Abs(rStart - builtRadii[prevArc]);
                        double rEndErr = Math.Abs(rEnd - builtRadii[prevArc]);
                        if (sharedMoved > 0.005 || rStartErr > 0.005 || rEndErr > 0.005 || centerDrift > 0.005)
                        {
                            LogOffsetDiagnostic($"[ArcOffsetCheck] stage=chain prevSeg={prevArc} currSeg={i} prevEndLocal={FormatPoint(prevLocalEnd)} actualShared={FormatPoint(sharedPoint)} " +
                                $"sharedMoved={sharedMoved:F6} targetR={builtRadii[prevArc]:F6} rStart={rStart:F6} rEnd={rEnd:F6} " +
                                $"rStartErr={rStartErr:F6} rEndErr={rEndErr:F6} rebuiltR={rebuiltPrevEndR:F6} centerDrift={centerDrift:F6}");
                        }
                    }

                    prevPt = p2;
                    // A gap at the next corner adds an extra vertex at its in point. That vertex
                    // carries the bridge bulge, so the bridge runs to the out point where the next
                    // segment starts. Example: a closed square with four bridged corners builds 8
                    // vertices.
                    if (i1IsPast)
                    {
                        var joinIn = joinPairIn[next];
                        var joinOut = joinPairOut[next];
                        AddBuiltVertexWithJoin(joinIn, roundBulge[next], joinIn, joinOut);
                        prevPt = joinOut;
                    }
                }

                // An open path's last vertex is added only now, with no bulge, because the loop
                // emits segment starts only.
                if (isOpen)
                {
                    AddBuiltVertexWithJoin(prevPt, 0.0, prevPt, prevPt);
                }

                // Join pairs are applied after all vertices exist, by index, from the lists kept
                // in step with AddBuiltVertexWithJoin.
                for (int i = 0; i < built.NumberOfVertices; ++i)
                {
                    built.SetJoinPairAt(i, builtJoinIn[i], builtJoinOut[i]);
                }

                return SanitizeResult(built, ref state);
            }

            // Direct path: one output vertex per source vertex, each with a bulge recomputed for
            // its offset ends.
            var raw = new CamPolyline() { IsClosed = source.IsClosed };
            for (int i = 0; i < n; ++i)
            {
                double b = source.GetBulgeAt(i);
                var p = newVertices[i];

                if (!source.IsClosed && i == n - 1)
                {
                    raw.AddVertex(p.X, p.Y, 0.0);
                }
                else
                {
                    int next = (i + 1) % n;
                    var pNext = newVertices[next];
                    var adjusted = b;

                    if (Math.Abs(b) > 1e-06)
                    {
                        var ap = GetArcParams(source.GetPointAt(i), source.GetPointAt(next), b);
                        double side = b > 0.0 ? -1.0 : 1.0;
                        double targetRadius = Math.Max(0.0, ap.Radius + side * offsetDist);
                        
                        var oldP1 = p;
                        var oldP2 = pNext;
                        
                        // RecomputeOffsetBulge works on copies. The updated start is emitted,
                        // while the updated end is only compared with the stored next vertex,
                        // which the next segment will actually start from.
                        adjusted = RecomputeOffsetBulge(i, ref p, ref pNext, ref state);
                        
                        var finalPNext = newVertices[next];
                        double sharedEnd = CamVector2.Distance(pNext, finalPNext);
                        
                        double startToCenter = CamVector2.Distance(p, ap.Center);
                        double endToCenter = CamVector2.Distance(finalPNext, ap.Center);
                        
                        double measuredFinalR = 0.0;
                        double finalCenterMove = 0.0;
                        
                        // Rebuilding the arc from the emitted endpoints with the new bulge shows
                        // how far its centre moved from the source centre.
                        if (Math.Abs(adjusted) > 1e-06 && CamVector2.DistanceSquared(p, finalPNext) > 1e-10)
                        {
                            var finalAp = GetArcParams(p, finalPNext, adjusted);
                            finalCenterMove = CamVector2.Distance(finalAp.Center, ap.Center);
                            measuredFinalR = finalAp.Radius;
                        }

                        double r1GeoErr = Math.Abs(startToCenter - targetRadius);
                        double r2GeoErr = Math.Abs(endToCenter - targetRadius);
                        
                        // These mismatches are diagnostics only. The vertex is emitted regardless.
                        if (sharedEnd > 0.005 || r1GeoErr > 0.005 || r2GeoErr > 0.005 || finalCenterMove > 0.005)
                        {
                            LogOffsetDiagnostic($"[ArcOffsetCheck] stage=final seg={i} bulge0={b:F6} bulge1={adjusted:F6} center0={FormatPoint(ap.Center)} " +
                                $"targetR={targetRadius:F6} startBefore={FormatPoint(oldP1)} endBefore={FormatPoint(oldP2)} " +
                                $"startAfter={FormatPoint(p)} endAfterLocal={FormatPoint(pNext)} endActual={FormatPoint(finalPNext)} " +
                                $"sharedEndMismatch={sharedEnd:F6} rStartToSrc={startToCenter:F6} rEndToSrc={endToCenter:F6} " +
                                $"rStartErr={r1GeoErr:F6} rEndErr={r2GeoErr:F6} rebuiltR={measuredFinalR:F6} centerDrift={finalCenterMove:F6}");
                        }
                    }

                    // Any non-finite point or bulge discards the whole offset. The result is an
                    // empty polyline with the source's closed flag.
                    if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y) || double.IsNaN(adjusted) || double.IsInfinity(adjusted))
                    {
                        LogTrace($"[OffsetInvalid] seg={i} p={FormatPoint(p)} bulge={adjusted:F6}");
                        return new CamPolyline() { IsClosed = source.IsClosed };
                    }

                    raw.AddVertex(p.X, p.Y, adjusted);
                }
            }

            // Vertices with a recorded join pair keep it. Others get a zero-length pair at their
            // own point, so every vertex carries a pair.
            for (int i = 0; i < raw.NumberOfVertices; ++i)
            {
                if (i < n && joinPairValid[i])
                {
                    raw.SetJoinPairAt(i, joinPairIn[i], joinPairOut[i]);
                }
                else
                {
                    var pt = raw.GetPointAt(i);
                    raw.SetJoinPairAt(i, pt, pt);
                }
            }

            return SanitizeResult(raw, ref state);
        }

        /// <summary>
        /// Shifts every vertex in place by the offset. Bulges are left as they are, since
        /// translation does not change arc shape.
        /// </summary>
        public static void TranslatePolyline(CamPolyline polyline, CamVector2 offset)
        {
            for (int i = 0; i < polyline.NumberOfVertices; ++i)
            {
                var pt = polyline.GetPointAt(i);
                polyline.SetPointAt(i, pt + offset);
            }

            // SyncOriginalVertexPoints, when present, is shifted by the same offset so it stays
            // aligned with the moved vertices.
            if (polyline.SyncOriginalVertexPoints != null)
            {
                for (int i = 0; i < polyline.SyncOriginalVertexPoints.Count; ++i)
                {
                    polyline.SyncOriginalVertexPoints[i] += offset;
                }
            }
        }
    }
}

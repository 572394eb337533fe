/*
 * Removes spike vertices from offset polylines and supplies the vector, arc and intersection
 * helpers used to build joins between offset segments. SanitizeResult calls
 * RemoveOffsetSpikeVertices repeatedly, and each pass deletes at most one vertex: the straight,
 * doubling-back vertex with the largest detour that also sits off the expected offset distance
 * from the source polyline. Each pass carries over every vertex's join pair and remaps contour and
 * pause indices into the shorter polyline. ResolveMixedJoin settles a line-to-arc corner by first
 * calling ResolveLineArcIntersectionPoint, which escalates from an exact trimmed intersection
 * through a near-tangent tolerance pass to an extended-line intersection, then tries a tangent
 * bridge, and finally falls back to a round join centred on the corner point. The spike pass reads
 * the source polyline and offset distance from the OffsetBuildState passed by ref.
 */
using System;

namespace CalneDex
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Returns the same instance when nothing is removed, which SanitizeResult uses as its stop
        /// signal; otherwise returns a new polyline with exactly one vertex dropped.
        /// </summary>
        private static CamPolyline RemoveOffsetSpikeVertices(CamPolyline poly, ref OffsetBuildState ctx)
        {
            // Fewer than four vertices are returned as is, so a removal never leaves fewer than
            // three vertices.
            if (poly.NumberOfVertices < 4)
            {
                return poly;
            }

            OffsetCleanResult result = default;
            // A vertex whose distance to the source is within this band of the offset distance
            // counts as a genuine offset corner; e.g. absOffset 0.1 gives 0.5, absOffset 3 gives
            // 6.
            double spikeTolerance = Math.Max(0.5, ctx.absOffset * 2.0);
            int n = poly.NumberOfVertices;
            bool isOpen = !poly.IsClosed;
            // Open polylines test only interior vertices 1..n-2, since endpoints lack a neighbour
            // on one side; closed ones test every vertex with wrap-around neighbours.
            int loopEnd = poly.IsClosed ? n : n - 1;
            result.removeIdx = -1;
            // Acts as both the minimum detour and the running best: a vertex must add more than 20
            // units over the direct prev-to-next chord, and each accepted vertex raises the bar to
            // its own excess, so the loop ends holding the vertex with the largest excess.
            double maxExcess = 20.0;

            for (int i = isOpen ? 1 : 0; i < loopEnd; i++)
            {
                int prev = poly.IsClosed ? ((i - 1 + n) % n) : (i - 1);
                int next = poly.IsClosed ? ((i + 1) % n) : (i + 1);

                // Only vertices with nearly straight segments on both sides (bulge magnitude at
                // most 0.01) are candidates; the bulge at prev covers the incoming segment and the
                // bulge at i the outgoing one.
                if (Math.Abs(poly.GetBulgeAt(prev)) > 0.01 || Math.Abs(poly.GetBulgeAt(i)) > 0.01)
                {
                    continue;
                }

                CamVector2 p0 = poly.GetPointAt(prev);
                CamVector2 p1 = poly.GetPointAt(i);
                CamVector2 p2 = poly.GetPointAt(next);
                CamVector2 u = p1 - p0;
                CamVector2 v = p2 - p1;
                double lu = u.Length();
                double lv = v.Length();
                // Legs shorter than 5 units disqualify the vertex, so only long folds can be
                // removed.
                if (lu < 5.0 || lv < 5.0)
                {
                    continue;
                }

                // cos is the cosine of the turn between the incoming and outgoing legs; only
                // values at or below -0.985, where the path almost doubles back on itself, pass.
                double cos = CamVector2.Dot(u, v) / (lu * lv);
                if (cos > -0.985)
                {
                    continue;
                }

                // Example: legs of 30 and 28 that fold back to leave p0 and p2 6 apart give excess
                // 30 + 28 - 6 = 52, which beats the initial 20.
                double direct = CamVector2.Distance(p0, p2);
                double excess = lu + lv - direct;
                if (excess <= maxExcess)
                {
                    continue;
                }

                // A folded vertex that still lies at the offset distance from the source is a real
                // sharp corner of the offset and is kept; only vertices off that distance by more
                // than spikeTolerance are removed.
                CamVector2 closest = GetClosestPointToPolyline(ctx.source, p1, out _);
                if (Math.Abs(CamVector2.Distance(p1, closest) - ctx.absOffset) <= spikeTolerance)
                {
                    continue;
                }

                result.removeIdx = i;
                maxExcess = excess;
            }

            if (result.removeIdx < 0)
            {
                return poly;
            }

            // Closed state and CAD display properties are copied here, and the contour and lead
            // metadata below, so the result carries the same settings as the input.
            result.cleaned = new CamPolyline
            {
                IsClosed = poly.IsClosed,
                CadColor = poly.CadColor,
                CadLinetype = poly.CadLinetype,
                CadLinetypePattern = poly.CadLinetypePattern,
            };

            for (int i = 0; i < n; i++)
            {
                if (i == result.removeIdx)
                {
                    continue;
                }

                CamVector2 p = poly.GetPointAt(i);
                int nextIdx = poly.IsClosed ? ((i + 1) % n) : (i + 1);
                // The vertex before the removed one now connects straight to the vertex after it,
                // so its bulge is forced to 0; the candidate test already kept that bulge below
                // 0.01. For open polylines i + 1 equals n on the last vertex, which never matches
                // removeIdx because endpoints are not candidates.
                double outBulge = nextIdx == result.removeIdx ? 0.0 : poly.GetBulgeAt(i);
                result.cleaned.AddVertex(p.X, p.Y, outBulge);
                // realNew is the vertex's index in the new polyline, which is i - 1 for every
                // vertex after the removed one.
                int realNew = result.cleaned.NumberOfVertices - 1;
                if (poly.TryGetJoinPairAt(i, out CamVector2 pin, out CamVector2 pout))
                {
                    result.cleaned.SetJoinPairAt(realNew, pin, pout);
                }
                else
                {
                    // Vertices without a stored join pair get a degenerate pair at the vertex
                    // itself, so every vertex of the result has one.
                    result.cleaned.SetJoinPairAt(realNew, p, p);
                }
            }

            // Index fields are remapped because every vertex after removeIdx shifts down by one;
            // result must already hold removeIdx and cleaned before these calls.
            result.cleaned.ContourStartIndex = RemapRealVertexIndex(poly.ContourStartIndex, ref result);
            result.cleaned.ContourEndIndex = RemapRealVertexIndex(poly.ContourEndIndex, ref result);
            result.cleaned.ContourDirIsCCW = poly.ContourDirIsCCW;
            result.cleaned.OpenCompIsLeft = poly.OpenCompIsLeft;
            result.cleaned.OpenPauseAtEnd = poly.OpenPauseAtEnd;
            result.cleaned.OpenPauseIndex = RemapRealVertexIndex(poly.OpenPauseIndex, ref result);
            result.cleaned.OpenPauseAnchor = poly.OpenPauseAnchor;
            result.cleaned.OpenLogicalIndex = poly.OpenLogicalIndex;
            result.cleaned.OpenUseLeadCondition = poly.OpenUseLeadCondition;
            result.cleaned.SuppressPause = poly.SuppressPause;
            result.cleaned.HasPreDrawnLead = poly.HasPreDrawnLead;
            result.cleaned.ExplicitThreadingHole = poly.ExplicitThreadingHole;
            result.cleaned.ExplicitCutInPoint = poly.ExplicitCutInPoint;
            result.cleaned.ControllerEntryOuterPoint = poly.ControllerEntryOuterPoint;
            result.cleaned.ControllerExitOuterPoint = poly.ControllerExitOuterPoint;
            result.cleaned.HasLocalNoCoreBody = poly.HasLocalNoCoreBody;

            LogTrace($"[OffsetSpikeClean] removed idx={result.removeIdx} excess={maxExcess:F3} verts={n}->{result.cleaned.NumberOfVertices}");
            return result.cleaned;
        }

        /// <summary>
        /// Drops spike vertices from an offset result, one per RemoveOffsetSpikeVertices call,
        /// until none is left.
        /// </summary>
        private static CamPolyline SanitizeResult(CamPolyline poly, ref OffsetBuildState state)
        {
            // Each pass either returns its input unchanged, ending the loop, or a polyline one
            // vertex shorter, so the loop stops at the latest once the count falls below four.
            while (true)
            {
                CamPolyline cleaned = RemoveOffsetSpikeVertices(poly, ref state);
                // Reference identity, not geometry, signals that no spike was found, because
                // RemoveOffsetSpikeVertices returns the input object itself in that case.
                if (ReferenceEquals(cleaned, poly))
                {
                    return poly;
                }
                poly = cleaned;
            }
        }

        /// <summary>
        /// Maps an old index to the new polyline: negative values pass through, indices before
        /// removeIdx keep their value, later ones drop by one, and the removed index lands on the
        /// vertex that followed it, clamped to the last vertex. Example: removeIdx 3 maps 5 to 4
        /// and 3 to 3 (the former vertex 4); on a closed 5-vertex polyline with removeIdx 4, index
        /// 4 becomes min(4, 3) = 3.
        /// </summary>
        private static int RemapRealVertexIndex(int idx, ref OffsetCleanResult result)
        {
            if (idx < 0)
            {
                return idx;
            }

            if (idx == result.removeIdx)
            {
                return Math.Min(idx, result.cleaned.NumberOfVertices - 1);
            }

            return idx > result.removeIdx ? idx - 1 : idx;
        }

        /// <summary>
        /// Returns the zero vector instead of normalizing when the squared length is below 1e-12,
        /// so callers can test the result's length to detect a degenerate direction.
        /// </summary>
        internal static CamVector2 NormalizeDir(CamVector2 v)
        {
            double len2 = v.LengthSquared();
            if (len2 < 1e-12)
            {
                return CamVector2.Zero;
            }

            return CamVector2.Normalize(v);
        }

        /// <summary>
        /// Rotates counter-clockwise by angleRad with the standard 2D rotation matrix; cos and sin
        /// are narrowed to float before the multiply.
        /// </summary>
        internal static CamVector2 RotateDir(CamVector2 v, double angleRad)
        {
            float c = (float)Math.Cos(angleRad);
            float s = (float)Math.Sin(angleRad);
            return new CamVector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        /// <summary>
        /// Solves p1 + t*d1 = p2 + s*d2 with 2D cross products, t = cross(p2 - p1, d2) / cross(d1,
        /// d2). The sign of t is not checked, so hit can lie behind p1. The 1e-9 parallel threshold
        /// applies to the unnormalized cross product, so it scales with the lengths of d1 and d2.
        /// </summary>
        internal static bool TryIntersectRayRay(CamVector2 p1, CamVector2 d1, CamVector2 p2, CamVector2 d2, out CamVector2 hit)
        {
            hit = CamVector2.Zero;
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-9)
            {
                return false;
            }

            CamVector2 delta = p2 - p1;
            double t = (delta.X * d2.Y - delta.Y * d2.X) / cross;
            hit = p1 + d1 * (float)t;
            return true;
        }

        /// <summary>
        /// Turns the radius vector 90 degrees counter-clockwise for a ccw arc and clockwise
        /// otherwise; the result is not normalized and is as long as the radius, and a point at the
        /// centre yields zero.
        /// </summary>
        internal static CamVector2 GetArcTangent(CamVector2 center, CamVector2 ptOnArc, bool ccw)
        {
            CamVector2 radial = ptOnArc - center;
            double len2 = radial.LengthSquared();
            if (len2 < 1e-12)
            {
                return CamVector2.Zero;
            }

            if (!ccw)
            {
                return new CamVector2(radial.Y, -radial.X);
            }
            return new CamVector2(-radial.Y, radial.X);
        }

        /// <summary>
        /// A point at the centre has no direction, so the point at angle zero, centre plus radius
        /// along +X, is returned.
        /// </summary>
        internal static CamVector2 ProjectPointToCircle(CamVector2 center, CamVector2 pt, double radius)
        {
            CamVector2 dir = pt - center;
            double len2 = dir.LengthSquared();
            if (len2 < 1e-12)
            {
                return center + new CamVector2(radius, 0);
            }

            return center + CamVector2.Normalize(dir) * (float)radius;
        }

        /// <summary>
        /// Tangent of source segment segIndex, read from vertices segIndex and segIndex + 1
        /// directly, so the caller must pass a segment whose end index exists; a zero-length chord
        /// yields the zero vector.
        /// </summary>
        private static CamVector2 GetSegmentTangentForJoin(int segIndex, bool atEnd, ref OffsetBuildState resolveContext)
        {
            CamVector2 a = resolveContext.source.GetPointAt(segIndex);
            CamVector2 b = resolveContext.source.GetPointAt(segIndex + 1);
            double bulge = resolveContext.source.GetBulgeAt(segIndex);
            CamVector2 chord = b - a;
            if (chord.LengthSquared() < 1e-12)
            {
                return CamVector2.Zero;
            }

            if (Math.Abs(bulge) < 1e-6)
            {
                return CamVector2.Normalize(chord);
            }

            // With bulge = tan(theta/4), the arc tangent is the chord rotated by -theta/2 at the
            // start and +theta/2 at the end. Example: bulge 1 gives theta = pi, so the start
            // tangent is the chord turned 90 degrees clockwise.
            double theta = 4.0 * Math.Atan(bulge);
            double halfTheta = atEnd ? (theta / 2.0) : (-theta / 2.0);
            return NormalizeDir(RotateDir(chord, halfTheta));
        }

        /// <summary>
        /// Brings an angle into [0, 2*pi) by whole turns; the loops run once per turn, so very
        /// large inputs iterate many times.
        /// </summary>
        internal static double WrapAngle(double angle)
        {
            double twoPi = Math.PI * 2.0;
            while (angle < 0)
            {
                angle += twoPi;
            }

            while (angle >= twoPi)
            {
                angle -= twoPi;
            }

            return angle;
        }

        /// <summary>
        /// Returns the bulge tan(sweep/4) of the arc around center from start to end. ccw picks the
        /// first direction tried, but a sweep over pi is replaced by the shorter arc the other way,
        /// so |sweep| never exceeds pi. Example: ccw, start at angle 0, end at 3*pi/2 gives sweep
        /// 3*pi/2, which becomes -pi/2 and a bulge of about -0.414. Only directions from center are
        /// used; the two radii are not compared.
        /// </summary>
        internal static double BulgeForArc(CamVector2 center, CamVector2 start, CamVector2 end, bool ccw)
        {
            CamVector2 radialStart = start - center;
            CamVector2 radialEnd = end - center;
            if (radialStart.LengthSquared() < 1e-12 || radialEnd.LengthSquared() < 1e-12)
            {
                return 0.0;
            }

            double angStart = Math.Atan2(radialStart.Y, radialStart.X);
            double angEnd = Math.Atan2(radialEnd.Y, radialEnd.X);
            double sweep = ccw ? WrapAngle(angEnd - angStart) : -WrapAngle(angStart - angEnd);
            if (Math.Abs(sweep) > Math.PI)
            {
                sweep -= Math.Sign(sweep) * (2.0 * Math.PI);
            }

            return Math.Tan(sweep / 4.0);
        }

        /// <summary>
        /// Returns true only when the centre distance is within eps of r1 + r2 (external touch) or
        /// |r1 - r2| (internal touch); circles crossing at two clearly separate points, or a radius
        /// below 1e-9, give false.
        /// </summary>
        internal static bool CirclesShareIntersectionOrTangency(CamVector2 c1, double r1, CamVector2 c2, double r2, double eps)
        {
            if (r1 < 1e-9 || r2 < 1e-9)
            {
                return false;
            }

            double d = CamVector2.Distance(c1, c2);
            double external = Math.Abs(d - (r1 + r2));
            double internalTan = Math.Abs(d - Math.Abs(r1 - r2));
            return external < eps || internalTan < eps;
        }

        /// <summary>
        /// Tests only the angle of pt seen from center, not its distance, against the arc that
        /// starts at start and turns by sweep (positive is counter-clockwise). The angle from start
        /// is wrapped into [0, 2*pi), so there is 1e-6 radians of slack past the end but none
        /// before the start beyond the start-point check. Example: start at angle 0, sweep pi/2, pt
        /// at 7*pi/4 gives false.
        /// </summary>
        internal static bool IsPointOnArcPath(CamVector2 center, CamVector2 start, double sweep, CamVector2 pt)
        {
            if (Math.Abs(sweep) < 1e-9)
            {
                return false;
            }

            if (CamVector2.DistanceSquared(pt, start) < 1e-8)
            {
                return true;
            }

            double a0 = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double ap = Math.Atan2(pt.Y - center.Y, pt.X - center.X);
            if (sweep > 0)
            {
                return WrapAngle(ap - a0) <= sweep + 1e-6;
            }
            return WrapAngle(a0 - ap) <= -sweep + 1e-6;
        }

        /// <summary>
        /// True when the cosine between the two directions exceeds cosThreshold; a zero-length
        /// input counts as not straight.
        /// </summary>
        internal static bool IsNearStraight(CamVector2 dirIn, CamVector2 dirOut, double cosThreshold)
        {
            if (dirIn.LengthSquared() < 1e-12 || dirOut.LengthSquared() < 1e-12)
            {
                return false;
            }

            dirIn = CamVector2.Normalize(dirIn);
            dirOut = CamVector2.Normalize(dirOut);
            return CamVector2.Dot(dirIn, dirOut) > cosThreshold;
        }

        /// <summary>
        /// Projects p onto the line through a and b and accepts it when t lies in [-tol, 1 + tol]
        /// and the perpendicular distance is at most tol. Because t is unitless, the overrun
        /// allowed past each end is tol times the segment length: tol 0.01 on a segment of length
        /// 100 allows 1 unit. A degenerate segment falls back to the distance from a.
        /// </summary>
        internal static bool IsPointInsideSegment(CamVector2 a, CamVector2 b, CamVector2 p, double tol)
        {
            CamVector2 ab = b - a;
            double abLen2 = ab.LengthSquared();
            if (abLen2 < 1e-12)
            {
                return (p - a).Length() <= tol;
            }

            double t = CamVector2.Dot(p - a, ab) / abLen2;
            if (t < -tol || t > 1.0 + tol)
            {
                return false;
            }

            CamVector2 closest = a + ab * (float)t;
            return (p - closest).Length() <= tol;
        }

        /// <summary>
        /// Unless backward moves are allowed, the candidate passes if the vector from pCurr has a
        /// dot product of at least -1e-6 with either vInLocal or vOutLocal; a zero direction always
        /// passes its own test.
        /// </summary>
        internal static bool CandidateDirectionAllowed(CamVector2 pCurr, CamVector2 vInLocal, CamVector2 vOutLocal, bool allowBackwardLocal, CamVector2 cand)
        {
            if (allowBackwardLocal)
            {
                return true;
            }

            CamVector2 v = cand - pCurr;
            bool inOk = vInLocal.LengthSquared() <= 1e-12 || CamVector2.Dot(v, vInLocal) >= -1e-6;
            bool outOk = vOutLocal.LengthSquared() <= 1e-12 || CamVector2.Dot(v, vOutLocal) >= -1e-6;
            return inOk || outOk;
        }

        /// <summary>
        /// Keeps best as the closest candidate to pCurr so far: candidates at pCurr itself or
        /// farther than limit are rejected, and ties keep the earlier one. Callers seed bestDist
        /// with infinity, and best is written only when true is returned.
        /// </summary>
        internal static bool TryPromoteCandidate(CamVector2 pCurr, CamVector2 cand, double limit, ref CamVector2 best, ref double bestDist)
        {
            CamVector2 dv = cand - pCurr;
            double d = dv.Length();
            if (d < 1e-9 || d > limit)
            {
                return false;
            }

            if (d < bestDist)
            {
                bestDist = d;
                best = cand;
                return true;
            }

            return false;
        }

        /// <summary>
        /// lineDir is normalized so the quadratic in t has leading coefficient 1; t1 &lt;= t2, so
        /// i1 is the first crossing along lineDir. The line is unbounded, so either point may lie
        /// behind linePt, and a tangent line gives i1 equal to i2.
        /// </summary>
        internal static bool IntersectLineCircle(CamVector2 linePt, CamVector2 lineDir, CamVector2 circleCenter, double radius, out CamVector2 i1, out CamVector2 i2)
        {
            i1 = CamVector2.Zero;
            i2 = CamVector2.Zero;
            if (lineDir.LengthSquared() < 1e-12)
            {
                return false;
            }

            lineDir = CamVector2.Normalize(lineDir);
            CamVector2 delta = linePt - circleCenter;
            double b = 2.0 * CamVector2.Dot(delta, lineDir);
            double c = delta.LengthSquared() - radius * radius;
            double disc = b * b - 4.0 * c;
            if (disc < 0.0)
            {
                return false;
            }

            double sqrtDisc = Math.Sqrt(disc);
            double t1 = (-b - sqrtDisc) / 2.0;
            double t2 = (-b + sqrtDisc) / 2.0;
            i1 = linePt + lineDir * (float)t1;
            i2 = linePt + lineDir * (float)t2;
            return true;
        }

        /// <summary>
        /// Same as IntersectLineCircle, but a negative discriminant down to -eps is clamped to
        /// zero, returning the foot of the perpendicular from the centre as both points.
        /// </summary>
        internal static bool IntersectLineCircleIncludingTangent(CamVector2 linePt, CamVector2 lineDir, CamVector2 circleCenter, double radius, double eps, out CamVector2 i1, out CamVector2 i2)
        {
            i1 = CamVector2.Zero;
            i2 = CamVector2.Zero;
            if (lineDir.LengthSquared() < 1e-12)
            {
                return false;
            }

            lineDir = CamVector2.Normalize(lineDir);
            CamVector2 delta = linePt - circleCenter;
            double b = 2.0 * CamVector2.Dot(delta, lineDir);
            double c = delta.LengthSquared() - radius * radius;
            double disc = b * b - 4.0 * c;
            if (disc < 0.0)
            {
                // Accept numerical near-tangent miss with small negative discriminant.
                if (disc > -eps)
                {
                    // With a unit direction the discriminant is 4*(r^2 - d^2), d being the
                    // centre-to-line distance, so eps is in squared-length units: disc > -eps
                    // means d^2 < r^2 + eps/4.
                    disc = 0.0;
                }
                else
                {
                    return false;
                }
            }

            double sqrtDisc = Math.Sqrt(disc);
            double t1 = (-b - sqrtDisc) / 2.0;
            double t2 = (-b + sqrtDisc) / 2.0;
            i1 = linePt + lineDir * (float)t1;
            i2 = linePt + lineDir * (float)t2;
            return true;
        }

        /// <summary>
        /// True only for a line that misses the circle by a gap strictly between 0 and eps; a line
        /// that cuts or touches the circle, a zero direction or a radius below 1e-9 gives false.
        /// </summary>
        internal static bool IsNearTangent(CamVector2 linePt, CamVector2 lineDir, CamVector2 circleCenter, double radius, double eps)
        {
            if (lineDir.LengthSquared() < 1e-12)
            {
                return false;
            }

            if (radius < 1e-9)
            {
                return false;
            }

            lineDir = CamVector2.Normalize(lineDir);
            CamVector2 n = new CamVector2(-lineDir.Y, lineDir.X);
            double dist = Math.Abs(CamVector2.Dot(circleCenter - linePt, n));
            double gap = dist - radius;
            return gap > 0.0 && gap < eps;
        }

        /// <summary>
        /// Computes, only for the log, the line's perpendicular distance from the centre, its gap
        /// to the radius, and proj, the position of the centre's foot point along the unit
        /// direction from linePt.
        /// </summary>
        internal static void TraceLineArcIntersectMetrics(string tag, int idx, CamVector2 linePt, CamVector2 lineDir, CamVector2 circleCenter, double radius, bool hasInt)
        {
            if (lineDir.LengthSquared() < 1e-12)
            {
                LogTrace($"[OffsetLA-EXT] i={idx} tag={tag} invalidLineDir linePt={FormatPoint(linePt)} center={FormatPoint(circleCenter)} R={radius:F6}");
                return;
            }

            CamVector2 ud = CamVector2.Normalize(lineDir);
            CamVector2 n = new CamVector2(-ud.Y, ud.X);
            double l0 = Math.Abs(CamVector2.Dot(circleCenter - linePt, n));
            double gap = l0 - radius;
            double proj = CamVector2.Dot(circleCenter - linePt, ud);
            LogTrace($"[OffsetLA-EXT] i={idx} tag={tag} hasInt={hasInt} linePt={FormatPoint(linePt)} lineDir={FormatPoint(ud)} " +
                $"center={FormatPoint(circleCenter)} R={radius:F6} dist={l0:F6} gap={gap:F6} proj={proj:F6}");
        }

        /// <summary>
        /// Picks, from the line-circle crossings, the one closest to pCurr that passes the current
        /// step's filters. Step 1 needs the point on the arc span and the line segment within
        /// trimLimitLocal; step 2 handles near-tangent cases with a widened discriminant; step 3
        /// takes the bare infinite-line crossing within the smaller trim limit. nearTangent reports
        /// only the distance-based test.
        /// </summary>
        internal static bool ResolveLineArcIntersectionPoint(
            string branchTag,
            int idx,
            CamVector2 pCurr,
            CamVector2 lineOrigin,
            CamVector2 lineDir,
            CamVector2 lineSegStart,
            CamVector2 lineSegEnd,
            CamVector2 arcCenter,
            double arcRadius,
            CamVector2 arcStart,
            double arcSweep,
            CamVector2 vInLocal,
            CamVector2 vOutLocal,
            bool allowBackwardLocal,
            double nearTangentCosLocal,
            double trimLimitLocal,
            double extensionTrimLimitLocal,
            double segTolLocal,
            out CamVector2 best,
            out bool nearTangent)
        {
            best = CamVector2.Zero;
            nearTangent = false;
            // trimmedOk stays true once any step promotes a candidate; best is written only by a
            // successful promotion, so it remains zero on failure.
            bool trimmedOk = false;

            // Step 1: exact line-arc intersection in normal trim range.
            bool hasExact = IntersectLineCircle(lineOrigin, lineDir, arcCenter, arcRadius, out CamVector2 exact1, out CamVector2 exact2);
            LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=1 hasInt={hasExact} c1={FormatCandidate(pCurr, exact1, trimLimitLocal)} c2={FormatCandidate(pCurr, exact2, trimLimitLocal)}");
            if (hasExact)
            {
                double bestDist = double.PositiveInfinity;
                CamVector2[] c = new[] { exact1, exact2 };
                // These counters only feed the rejection log; inLimitCount ignores direction, so
                // it can be non-zero while nothing is promoted.
                int onArcCount = 0;
                int onSegCount = 0;
                int inLimitCount = 0;
                for (int k = 0; k < 2; k++)
                {
                    CamVector2 cand = c[k];
                    bool onArc = IsPointOnArcPath(arcCenter, arcStart, arcSweep, cand);
                    bool onSeg = IsPointInsideSegment(lineSegStart, lineSegEnd, cand, segTolLocal);
                    CamVector2 dv = cand - pCurr;
                    double dLen = dv.Length();
                    bool inLimit = dLen >= 1e-9 && dLen <= trimLimitLocal;
                    bool dirOk = CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, cand);
                    bool promoted = false;
                    if (onArc)
                    {
                        onArcCount++;
                    }
                    if (onArc && onSeg)
                    {
                        onSegCount++;
                    }
                    if (onArc && onSeg && inLimit)
                    {
                        inLimitCount++;
                    }
                    // The trim limit is enforced inside TryPromoteCandidate, so a candidate on
                    // both arc and segment still fails if it is farther from pCurr than
                    // trimLimitLocal.
                    if (onArc && onSeg && dirOk)
                    {
                        promoted = TryPromoteCandidate(pCurr, cand, trimLimitLocal, ref best, ref bestDist);
                        trimmedOk |= promoted;
                    }
                }
                if (!trimmedOk)
                {
                    LogTrace($"[OffsetLA-RESOLVE] i={idx} branch={branchTag} step=1 reject onArc={onArcCount}/2 onSeg={onSegCount}/2 inLimit={inLimitCount}/2 trimLimit={trimLimitLocal:F4}");
                }
            }
            if (trimmedOk)
            {
                LogTrace($"[OffsetLA-RESOLVE] i={idx} branch={branchTag} result=hit step=1 nearTangent=False best={FormatPoint(best)}");
                return true;
            }

            // Step 2: near-tangent detection and near-miss intersection.
            double nearGapTol = Math.Min(Math.Max(1e-6, segTolLocal), 0.001);
            // nearGapTol starts as segTolLocal clamped to [1e-6, 0.001]. Example for segTolLocal
            // 1e-4 and radius 0.2: 1e-4 is raised to 0.2*1e-3 = 2e-4, then, since 0.2 >= 0.09, to
            // min(0.00032, 0.00054) = 0.00032.
            double absR = Math.Abs(arcRadius);
            if (absR < 0.5)
            {
                // Small radii: raise the minimum near-tangent gap tolerance.
                nearGapTol = Math.Min(0.001, Math.Max(nearGapTol, absR * 1e-3));
                if (absR >= 0.09)
                {
                    nearGapTol = Math.Max(nearGapTol, Math.Min(0.00032, absR * 0.0027));
                }
            }
            // deltaEps/4 = (2r + g)*g = (r + g)^2 - r^2, so the widened intersection accepts a
            // line whose distance from the centre is below r + nearGapTol; for r 0.2 and g 0.00032
            // this gives about 0.000512.
            double deltaEps = 4.0 * (2.0 * Math.Abs(arcRadius) + nearGapTol) * nearGapTol;
            bool nearTangentByDistance = IsNearTangent(lineOrigin, lineDir, arcCenter, arcRadius, nearGapTol);
            bool nearTangentBySoft = IsNearStraight(vInLocal, vOutLocal, nearTangentCosLocal);
            // The step runs when either test fires, but only the distance test is reported through
            // nearTangent and only it stops step 3 from running.
            bool nearTangentLocal = nearTangentByDistance || nearTangentBySoft;
            nearTangent = nearTangentByDistance;
            LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=2 nearTangent={nearTangentLocal} byDistance={nearTangentByDistance} bySoft={nearTangentBySoft} nearGapTol={nearGapTol:F6} deltaEps={deltaEps:F6} trimLimit={trimLimitLocal:F4} pCurr={FormatPoint(pCurr)} lineOrigin={FormatPoint(lineOrigin)} lineDir={FormatPoint(lineDir)} arcCenter={FormatPoint(arcCenter)} arcR={arcRadius:F4}");
            if (nearTangentLocal)
            {
                double ext2 = Math.Min(trimLimitLocal, extensionTrimLimitLocal);
                // Unlike step 1, candidates here need not lie on the line segment, only on the
                // arc's angular span, and the tighter of the two trim limits applies.
                bool hasEpsInt = IntersectLineCircleIncludingTangent(lineOrigin, lineDir, arcCenter, arcRadius, deltaEps, out CamVector2 a, out CamVector2 b);
                if (hasEpsInt)
                {
                    double bestDist = double.PositiveInfinity;
                    CamVector2[] c = new[] { a, b };
                    int onArcCount = 0;
                    int inLimitCount = 0;
                    for (int k = 0; k < 2; k++)
                    {
                        CamVector2 cand = c[k];
                        bool onArc = IsPointOnArcPath(arcCenter, arcStart, arcSweep, cand);
                        CamVector2 dv = cand - pCurr;
                        double dLen = dv.Length();
                        bool inLimit = dLen >= 1e-9 && dLen <= ext2;
                        bool dirOk = CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, cand);
                        bool promoted = false;
                        if (onArc)
                        {
                            onArcCount++;
                        }
                        if (onArc && inLimit)
                        {
                            inLimitCount++;
                        }
                        if (onArc && dirOk)
                        {
                            promoted = TryPromoteCandidate(pCurr, cand, ext2, ref best, ref bestDist);
                            trimmedOk |= promoted;
                        }
                    }
                    if (!trimmedOk)
                    {
                        LogTrace($"[OffsetLA-RESOLVE] i={idx} branch={branchTag} step=2 strictReject onArc={onArcCount}/2 inLimit={inLimitCount}/2");
                        // Fallback when no candidate lies on the arc span: the arc test is
                        // dropped, and a backward candidate is still allowed when the line is a
                        // distance-based near tangent and lies within arcRadius + nearGapTol of
                        // pCurr. nearDist starts fresh, so a and b compete only with each other.
                        double nearTangentPick = double.NaN;
                        double nearDist = double.PositiveInfinity;
                        bool okA = CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, a);
                        CamVector2 dvA = a - pCurr;
                        double dA = dvA.Length();
                        if (!okA && nearTangentByDistance && dA <= arcRadius + nearGapTol)
                        {
                            okA = true;
                        }
                        bool promotedA = false;
                        if (okA)
                        {
                            promotedA = TryPromoteCandidate(pCurr, a, ext2, ref best, ref nearDist);
                            trimmedOk |= promotedA;
                        }
                        bool okB = CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, b);
                        CamVector2 dvB = b - pCurr;
                        double dB = dvB.Length();
                        if (!okB && nearTangentByDistance && dB <= arcRadius + nearGapTol)
                        {
                            okB = true;
                        }
                        bool promotedB = false;
                        if (okB)
                        {
                            promotedB = TryPromoteCandidate(pCurr, b, ext2, ref best, ref nearDist);
                            trimmedOk |= promotedB;
                        }
                        if (trimmedOk)
                        {
                            nearTangentPick = nearDist;
                        }
                        LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=2 nearTangentPick ok={trimmedOk} pickDist={nearTangentPick:F4} c1={FormatCandidate(pCurr, a, ext2)} c2={FormatCandidate(pCurr, b, ext2)}");
                    }
                }
                else
                {
                    LogTrace($"[OffsetLA-EXT] i={idx} branch={branchTag} step=2 eps miss nearGapTol={nearGapTol:F6} deltaEps={deltaEps:F6}");
                    TraceLineArcIntersectMetrics(branchTag + "/step2-eps", idx, lineOrigin, lineDir, arcCenter, arcRadius, false);
                }

                if (!trimmedOk && nearTangentByDistance)
                {
                    LogTrace($"[OffsetLA-EXT] i={idx} branch={branchTag} step=3 skipped reason=nearTangent");
                }
                // A distance-based near tangent ends the search here, hit or not; a soft-only near
                // tangent returns only on a hit and otherwise falls through to step 3.
                if (trimmedOk || nearTangentByDistance)
                {
                    LogTrace($"[OffsetLA-RESOLVE] i={idx} branch={branchTag} result={(trimmedOk ? "hit" : "fail")} step=2 nearTangent={nearTangentByDistance} best={FormatPoint(best)}");
                    return trimmedOk;
                }
                LogTrace($"[OffsetLA-EXT] i={idx} branch={branchTag} step=2 softOnlyNoHit -> continue step=3");
            }

            // Step 3: extended-trim intersection (fallback or non-tangent).
            double ext = Math.Min(trimLimitLocal, extensionTrimLimitLocal);
            // Step 3 checks neither arc span nor segment, only direction and distance up to the
            // smaller trim limit, so it can accept a crossing on the extension of either element.
            bool hasExt = IntersectLineCircle(lineOrigin, lineDir, arcCenter, arcRadius, out CamVector2 e1, out CamVector2 e2);
            LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=3 hasInt={hasExt} extLimit={ext:F4} c1={FormatCandidate(pCurr, e1, ext)} c2={FormatCandidate(pCurr, e2, ext)}");
            TraceLineArcIntersectMetrics(branchTag + "/step3-ext", idx, lineOrigin, lineDir, arcCenter, arcRadius, hasExt);
            if (hasExt)
            {
                double extendPick = double.NaN;
                double bestDist = double.PositiveInfinity;
                CamVector2[] c = new[] { e1, e2 };
                for (int k = 0; k < 2; k++)
                {
                    CamVector2 cand = c[k];
                    bool okDir = CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, cand);
                    CamVector2 dv = cand - pCurr;
                    double d = dv.Length();
                    bool inExt = d >= 1e-9 && d <= ext;
                    bool promoted = false;
                    if (okDir && inExt)
                    {
                        promoted = TryPromoteCandidate(pCurr, cand, ext, ref best, ref bestDist);
                        trimmedOk |= promoted;
                    }
                }
                if (trimmedOk)
                {
                    extendPick = bestDist;
                }
                LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=3 extendPick ok={trimmedOk} pickDist={extendPick:F4} c1={FormatCandidate(pCurr, e1, trimLimitLocal)} c2={FormatCandidate(pCurr, e2, trimLimitLocal)}");
            }

            LogTrace($"[OffsetLA-RESOLVE] i={idx} branch={branchTag} result={(trimmedOk ? "hit" : "fail")} step=3 nearTangent=False best={FormatPoint(best)}");
            return trimmedOk;
        }

        /// <summary>
        /// Resolves one offset corner where a line meets an arc; every path returns true, so
        /// callers rely on the outputs. Order: trimmed line-arc intersection, then a tangent bridge
        /// when bridging is allowed and the line is not a distance-based near tangent, then a round
        /// join. lineIsPrev says whether the line is the incoming element and decides which point
        /// goes to pairInLocal and which to pairOutLocal.
        /// </summary>
        internal static bool ResolveMixedJoin(
            string branchTag,
            int idx,
            CamVector2 pCurr,
            bool lineIsPrev,
            CamVector2 lineOrigin,
            CamVector2 lineDir,
            CamVector2 lineSegStart,
            CamVector2 lineSegEnd,
            CamVector2 lineCornerPt,
            CamVector2 arcCenter,
            double arcRadius,
            CamVector2 arcStart,
            double arcSweep,
            CamVector2 arcCornerPt,
            double arcBulge,
            CamVector2 vInLocal,
            CamVector2 vOutLocal,
            bool allowBackwardLocal,
            double nearTangentCosLocal,
            double trimLimitLocal,
            double extensionTrimLimitLocal,
            double segTolLocal,
            bool allowBridgeJoinLocal,
            bool preferBridgeJoinLocal,
            out CamVector2 resolvedVertex,
            out bool useRoundJoinLocal,
            out CamVector2 roundLinePtLocal,
            out CamVector2 roundArcPtLocal,
            out bool roundLineIsPrevLocal,
            out double roundBulgeLocal,
            out CamVector2 pairInLocal,
            out CamVector2 pairOutLocal)
        {
            resolvedVertex = CamVector2.Zero;
            useRoundJoinLocal = false;
            roundLinePtLocal = CamVector2.Zero;
            roundArcPtLocal = CamVector2.Zero;
            roundLineIsPrevLocal = lineIsPrev;
            roundBulgeLocal = 0.0;
            pairInLocal = CamVector2.Zero;
            pairOutLocal = CamVector2.Zero;
            // tangentPref gates the bridge, while allowTangentFirst, which preferBridgeJoinLocal
            // alone can also set, decides whether the final fallback is emitted as a round join.
            bool tangentPref = allowBridgeJoinLocal;
            bool allowTangentFirst = allowBridgeJoinLocal || preferBridgeJoinLocal;

            // 1) line-arc trim intersection
            bool solved = ResolveLineArcIntersectionPoint(
                branchTag, idx, pCurr,
                lineOrigin, lineDir, lineSegStart, lineSegEnd,
                arcCenter, arcRadius, arcStart, arcSweep,
                vInLocal, vOutLocal, allowBackwardLocal, nearTangentCosLocal,
                trimLimitLocal, extensionTrimLimitLocal, segTolLocal,
                out CamVector2 best, out bool localNearTangent);
            if (solved)
            {
                // An exact hit trims both elements to one point, so the in and out join points
                // coincide.
                resolvedVertex = best;
                pairInLocal = best;
                pairOutLocal = best;
                return true;
            }

            if (!localNearTangent && tangentPref)
            {
                // Tangent bridge.
                CamVector2 cand = CamVector2.Zero;
                double best2 = double.PositiveInfinity;
                // A positive bulge is taken as a counter-clockwise arc when choosing the tangent
                // direction at the arc's corner point.
                CamVector2 tangent = GetArcTangent(arcCenter, arcCornerPt, arcBulge > 0);
                if (tangent.LengthSquared() > 1e-12)
                {
                    // The bridge point is where the line through lineCornerPt meets the arc's
                    // tangent line at arcCornerPt; it must pass the direction test and lie within
                    // extensionTrimLimitLocal of pCurr.
                    if (TryIntersectRayRay(lineCornerPt, lineDir, arcCornerPt, tangent, out CamVector2 tangentCross))
                    {
                        if (CandidateDirectionAllowed(pCurr, vInLocal, vOutLocal, allowBackwardLocal, tangentCross))
                        {
                            solved = TryPromoteCandidate(pCurr, tangentCross, extensionTrimLimitLocal, ref cand, ref best2);
                        }
                        if (solved)
                        {
                            LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=4 tangentBridge used cand={FormatPoint(cand)} arcCorner={FormatPoint(arcCornerPt)}");
                            if (tangentPref)
                            {
                                CamVector2 bFrom = lineIsPrev ? cand : arcCornerPt;
                                CamVector2 bTo = lineIsPrev ? arcCornerPt : cand;
                                // A left turn from vInLocal to vOutLocal (non-negative cross
                                // product, collinear included) makes the round arc
                                // counter-clockwise.
                                bool bCCW = (vInLocal.X * vOutLocal.Y - vInLocal.Y * vOutLocal.X) >= 0;
                                useRoundJoinLocal = true;
                                roundLineIsPrevLocal = lineIsPrev;
                                roundLinePtLocal = cand;
                                roundArcPtLocal = arcCornerPt;
                                // The bulge is measured around pCurr from the incoming end to the
                                // outgoing end, and BulgeForArc keeps the shorter way between the
                                // bridge point and the arc corner.
                                roundBulgeLocal = BulgeForArc(pCurr, bFrom, bTo, bCCW);
                            }
                            resolvedVertex = tangentPref ? (lineIsPrev ? cand : arcCornerPt) : arcCornerPt;
                            // pairIn and pairOut follow travel order: the incoming element's end
                            // first, the outgoing element's start second.
                            pairInLocal = lineIsPrev ? cand : arcCornerPt;
                            pairOutLocal = lineIsPrev ? arcCornerPt : cand;
                            return true;
                        }
                    }
                    else
                    {
                        LogTrace($"[OffsetLA-EXT] i={idx} branch={branchTag} step=4 tangentBridge noLineLineIntersection lineCorner={FormatPoint(lineCornerPt)} lineDir={FormatPoint(lineDir)} arcCorner={FormatPoint(arcCornerPt)} arcTan={FormatPoint(tangent)}");
                    }
                }
            }

            // Round join.
            CamVector2 finalArcPt = arcCornerPt;
            // The round fallback joins the unmodified line corner and arc corner with an arc
            // around pCurr, turning the same way as the corner.
            bool bCCWFinal = (vInLocal.X * vOutLocal.Y - vInLocal.Y * vOutLocal.X) >= 0;
            CamVector2 bFromFinal = lineIsPrev ? lineCornerPt : finalArcPt;
            CamVector2 bToFinal = lineIsPrev ? finalArcPt : lineCornerPt;
            double bFinal = BulgeForArc(pCurr, bFromFinal, bToFinal, bCCWFinal);
            LogTrace($"[OffsetLA] i={idx} branch={branchTag} step=5 roundJoin used lineCorner={FormatPoint(lineCornerPt)} arcPt={FormatPoint(finalArcPt)}");
            // Without either bridge flag no round join is requested and the vertex is placed at
            // the arc corner, leaving the pair to carry the two corner points.
            if (allowTangentFirst)
            {
                useRoundJoinLocal = true;
                roundLinePtLocal = lineCornerPt;
                roundArcPtLocal = finalArcPt;
                roundBulgeLocal = bFinal;
                roundLineIsPrevLocal = lineIsPrev;
            }
            // With the round join on, the vertex is the incoming element's corner point, where the
            // round arc begins.
            resolvedVertex = allowTangentFirst ? bFromFinal : finalArcPt;
            pairInLocal = lineIsPrev ? lineCornerPt : finalArcPt;
            pairOutLocal = lineIsPrev ? finalArcPt : lineCornerPt;
            return true;
        }
    }
}

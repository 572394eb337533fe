/*
 * Geometry for polylines whose segments are straight lines or arcs encoded by a bulge, where the
 * sweep is 4·atan(bulge) and a positive bulge means a counter-clockwise arc in Y-up coordinates.
 * Positions along a polyline use a global parameter, segment index plus fraction, where the
 * fraction is linear on straight segments and a share of the sweep angle on arcs.
 * GetPointAtGlobalParam, GetClosestPointToPolyline, the distance and tangent helpers and
 * ExtractPartialPolyline all read or write that same form. GetArcParams decodes a bulge into
 * center, radius and angles and underlies most of the arc handling. The intersection routines
 * solve line and circle cases and snap near misses to tangency, and GetSegmentLineIntersections
 * picks the line or circle routine from the segment's bulge. A last group works on WPF point lists
 * for polygon area and tapered offsets.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CalneDex;

public static partial class GeometryHelper
{
    #region Core Geometry & Bulge

    /// <summary>
    /// Decides whether pt lies inside the region bounded by pl. A closed two-vertex polyline whose
    /// bulges are both near magnitude 1 is a full circle and is tested directly against its center
    /// and radius. Every other shape is flattened into a point list and run through an even-odd ray
    /// test, so along arc edges the result follows the flattened outline rather than the true
    /// curve.
    /// </summary>
    public static bool IsPointInsidePolyline(CamPolyline pl, CamVector2 pt)
    {
        var count = pl.NumberOfVertices;

        // Exact O(1) Full Circle
        if (count == 2 && pl.IsClosed)
        {
            // Both bulges within 1e-4 of magnitude 1 means two half-circle arcs. The circle is
            // decoded from the first arc alone, and a point exactly on the rim counts as outside.
            double b1 = pl.GetBulgeAt(0), b2 = pl.GetBulgeAt(1);
            if (Math.Abs(Math.Abs(b1) - 1.0) < 1e-4 && Math.Abs(Math.Abs(b2) - 1.0) < 1e-4)
            {
                CamVector2 p1 = pl.GetPointAt(0), p2 = pl.GetPointAt(1);
                ArcParams arc = GetArcParams(p1, p2, b1);

                // Strict interior check for circle holes
                return CamVector2.DistanceSquared(pt, arc.Center) < (arc.Radius * arc.Radius);
            }
        }

        // Tesselate
        var verts = new List<CamVector2>();
        // Each vertex, including the last, is joined to the next by index modulo count, so the
        // flattened outline always closes back to vertex 0, even for an open polyline.
        for (int i = 0; i < count; i++)
        {
            var p1 = pl.GetPointAt(i);
            var p2 = pl.GetPointAt((i + 1) % count);
            var b = pl.GetBulgeAt(i);
            verts.Add(p1);

            // Arcs get extra points between their ends. A straight segment contributes only its
            // start vertex, because the next iteration adds its end.
            if (Math.Abs(b) > 1e-4)
            {
                var arc = GetArcParams(p1, p2, b);
                // This gives roughly ten pieces per radian with a floor of eight. Example: a
                // semicircle (sweep π ≈ 3.14) gives 31 pieces and so 30 interior points. The loop
                // skips s = 0 and s = segments because those two points are the vertices.
                int segments = Math.Max(8, (int)(Math.Abs(arc.SweepAngle) * 10));
                for (int s = 1; s < segments; s++)
                {
                    double t = (double)s / segments;
                    double ang = arc.StartAngle + arc.SweepAngle * t;
                    var ptArc = arc.Center + new CamVector2(arc.Radius * Math.Cos(ang), arc.Radius * Math.Sin(ang));
                    verts.Add(ptArc);
                }
            }
        }

        bool inside = false;
        int n = verts.Count;
        // Even-odd test with a ray cast toward +X. For each edge j→i that straddles pt.Y, the X
        // where the edge crosses that height is computed, and the flag flips if pt lies left of
        // it. The strict > on both ends means horizontal edges never divide by zero and a vertex
        // exactly at pt.Y is counted once.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            if (((verts[i].Y > pt.Y) != (verts[j].Y > pt.Y)) &&
                (pt.X < (verts[j].X - verts[i].X) * (pt.Y - verts[i].Y) / (verts[j].Y - verts[i].Y) + verts[i].X))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Shared tolerance. Bulges below it are treated as straight by the length, point,
    /// closest-point, area and tangent helpers, and GetIntersection uses it as slack on its segment
    /// parameter.
    /// </summary>
    public const double Epsilon = 1e-5;

    /// <summary>
    /// Returns the chord length for a straight segment, otherwise the arc length r·θ with θ =
    /// 4·atan|bulge| and r = (chord/2)/sin(θ/2). Example: chord 2 and bulge 1 give θ = π, r = 1 and
    /// length π. The result is non-negative whatever the bulge sign.
    /// </summary>
    public static double GetSegmentLength(CamVector2 p1, CamVector2 p2, double bulge)
    {
        if (Math.Abs(bulge) < Epsilon) return CamVector2.Distance(p1, p2);
        double chord = CamVector2.Distance(p1, p2);
        double theta = 4.0 * Math.Atan(Math.Abs(bulge));
        double s = Math.Sin(theta / 2.0);
        if (Math.Abs(s) < 1e-9) return chord;
        return Math.Abs((chord / 2.0 / s) * theta);
    }

    /// <summary>
    /// Maps a global parameter to a point. Open polylines clamp to their first and last vertex.
    /// Closed ones wrap the index, so on four vertices 5.25 lands a quarter along segment 1 and
    /// -0.5 lands halfway along segment 3. On arcs the fraction is a share of the sweep angle, not
    /// of the straight-line distance.
    /// </summary>
    public static CamVector2 GetPointAtGlobalParam(CamPolyline pl, double param)
    {
        var count = pl.NumberOfVertices;
        if (count == 0) return CamVector2.Zero;

        if (!pl.IsClosed)
        {
            if (param <= 0) return pl.GetPointAt(0);
            if (param >= count - 1) return pl.GetPointAt(count - 1);
        }

        int segIndex = (int)Math.Floor(param);
        double localT = param - segIndex;
        // C# % keeps the sign of the dividend, so -1 % 4 is -1, and it is moved to 3 here.
        int i = segIndex % count;
        if (i < 0) i += count;
        int nextI = (i + 1) % count;

        var p1 = pl.GetPointAt(i);
        var p2 = pl.GetPointAt(nextI);
        var bulge = pl.GetBulgeAt(i);

        // Lerp takes a float factor, so positions on straight segments carry single precision in
        // t.
        if (Math.Abs(bulge) < Epsilon) return CamVector2.Lerp(p1, p2, (float)localT);

        var arc = GetArcParams(p1, p2, bulge);
        double ang = arc.StartAngle + (arc.SweepAngle * localT);
        return arc.Center + new CamVector2(arc.Radius * Math.Cos(ang), arc.Radius * Math.Sin(ang));
    }

    /// <summary>
    /// Finds the nearest point over all segments, including the closing segment when pl is closed.
    /// It reports the point's global parameter through param, in the same form
    /// GetPointAtGlobalParam reads back. Ties keep the earlier segment because the comparison is
    /// strict. With no segments to test, the result stays CamVector2.Zero with param 0.
    /// </summary>
    public static CamVector2 GetClosestPointToPolyline(CamPolyline pl, CamVector2 pt, out double param)
    {
        double minD = double.MaxValue;
        CamVector2 bestPt = CamVector2.Zero;
        param = 0;
        if (pl.NumberOfVertices == 1) { bestPt = pl.GetPointAt(0); param = 0; return bestPt; }

        int count = pl.IsClosed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
        for (int i = 0; i < count; i++)
        {
            var p1 = pl.GetPointAt(i);
            var p2 = pl.GetPointAt((i + 1) % pl.NumberOfVertices);
            var bulge = pl.GetBulgeAt(i);
            CamVector2 cp;
            double localT;

            if (Math.Abs(bulge) < Epsilon) cp = GetClosestOnSegment(pt, p1, p2, out localT);
            else cp = GetClosestOnArc(pt, p1, p2, bulge, out localT);

            double dSq = CamVector2.DistanceSquared(pt, cp);
            if (dSq < minD) { minD = dSq; bestPt = cp; param = i + localT; }
        }
        return bestPt;
    }

    /// <summary>
    /// Sums the shoelace cross terms over the chords and, for each arc, the circular-segment area
    /// ½r²(θ − sin θ) signed by the bulge, then halves the whole total. Inside this class only its
    /// sign is used, through IsCounterClockwise.
    /// </summary>
    public static double CalculateSignedArea(CamPolyline pl)
    {
        double area = 0.0;
        var count = pl.NumberOfVertices;
        for (int i = 0; i < count; i++)
        {
            CamVector2 p1 = pl.GetPointAt(i);
            CamVector2 p2 = pl.GetPointAt((i + 1) % count);
            area += (p1.X * p2.Y) - (p2.X * p1.Y);

            double bulge = pl.GetBulgeAt(i);
            if (Math.Abs(bulge) > Epsilon)
            {
                double chord = CamVector2.Distance(p1, p2);
                double theta = 4.0 * Math.Atan(Math.Abs(bulge));
                double r = (chord / 2.0) / Math.Sin(theta / 2.0);
                double segmentArea = 0.5 * r * r * (theta - Math.Sin(theta));
                // A positive bulge bows the arc to the right of travel, which is outside a
                // counter-clockwise loop, so it adds to the sum. A negative bulge subtracts.
                if (bulge < 0) segmentArea = -segmentArea;
                area += segmentArea;
            }
        }
        return area * 0.5;
    }

    /// <summary>
    /// Zero area, as for an empty or degenerate polyline, reports false.
    /// </summary>
    public static bool IsCounterClockwise(CamPolyline pl)
    {
        return CalculateSignedArea(pl) > 0;
    }

    /// <summary>
    /// Rebuilds a closed two-vertex full circle as four quarter arcs that start at the first vertex
    /// and turn the same way, so the circle itself is unchanged. Any input that is not such a
    /// circle, including null, is returned as the same instance.
    /// </summary>
    public static CamPolyline NormalizeCircleToQuarterArcs(CamPolyline src)
    {
        if (src == null) return src;
        if (!src.IsClosed || src.NumberOfVertices != 2) return src;

        double b1 = src.GetBulgeAt(0);
        double b2 = src.GetBulgeAt(1);

        // Must be full circle pair (+1,+1) or (-1,-1)
        if (Math.Abs(Math.Abs(b1) - 1.0) > 1e-4) return src;
        if (Math.Abs(Math.Abs(b2) - 1.0) > 1e-4) return src;
        if (Math.Sign(b1) != Math.Sign(b2)) return src;

        CamVector2 a = src.GetPointAt(0);
        CamVector2 b = src.GetPointAt(1);

        // If extremely small / degenerate, skip to prevent infinite tangent multipliers
        if (CamVector2.DistanceSquared(a, b) < 1e-12) return src;

        // Valid full circle. Get exact geometry.
        ArcParams arc = GetArcParams(a, b, b1);

        int sign = b1 > 0 ? 1 : -1;
        // Each of the four steps turns π/2 in the direction of the source bulges, so every vertex
        // gets the bulge tan(±π/8) ≈ ±0.4142.
        double quarterSweep = sign * (Math.PI * 0.5);

        // Standard quarter-arc bulge equation: tan(theta / 4)
        double tan = Math.Tan(quarterSweep / 4.0);

        var normalized = new CamPolyline { IsClosed = true };

        // Create exactly 4 vertices in the CAD coordinate space (Y-UP)
        for (int i = 0; i < 4; i++)
        {
            // Vertices sit at the start angle plus 0, 90, 180 and 270 degrees (mirrored for
            // clockwise circles), and the first one coincides with the source's first point.
            double ang = arc.StartAngle + (quarterSweep * i);
            double x = arc.Center.X + (arc.Radius * Math.Cos(ang));
            double y = arc.Center.Y + (arc.Radius * Math.Sin(ang)); // Y-up, no negation

            normalized.AddVertex(x, y, tan);
        }

        return normalized;
    }

    /// <summary>
    /// Recognises a closed polyline made only of arcs of one circle that all turn the same way and
    /// whose sweeps add to a full turn within 1e-3 radians. On success, center and radius come from
    /// the first arc. Both the two-semicircle form and the four-quarter form from
    /// NormalizeCircleToQuarterArcs pass. A straight segment, mixed bulge signs, a zero-length
    /// segment, a radius at or below 1e-4, or center or radius drift above 1e-4 returns false with
    /// both outputs zeroed.
    /// </summary>
    public static bool TryGetCircleCenterAndRadius(
        CamPolyline src,
        out CamVector2 center,
        out double radius)
    {
        center = CamVector2.Zero;
        radius = 0;

        if (src == null || !src.IsClosed || src.NumberOfVertices < 2)
            return false;

        int count = src.NumberOfVertices;

        ArcParams? first = null;
        int runSign = 0;
        double totalSweep = 0;

        for (int i = 0; i < count; i++)
        {
            // IMPORTANT: read the actual stored bulge.
            // Do NOT change its sign just because src.IsCCW is true or false.
            double b = src.GetBulgeAt(i);

            // Full-circle polyline encoding must contain real non-zero bulges.
            if (Math.Abs(b) <= 1e-4)
                return false;

            int s = Math.Sign(b);
            // The first bulge fixes the turning direction, and every later arc must share it.
            if (runSign == 0)
                runSign = s;
            else if (runSign != s)
                return false;

            CamVector2 p1 = src.GetPointAt(i);
            CamVector2 p2 = src.GetPointAt((i + 1) % count);

            if (CamVector2.DistanceSquared(p1, p2) <= 1e-8)
                return false;

            ArcParams arc = GetArcParams(p1, p2, b);

            if (arc.Radius <= 1e-4)
                return false;

            if (!first.HasValue)
            {
                first = arc;
            }
            else
            {
                if (CamVector2.Distance(first.Value.Center, arc.Center) > 1e-4)
                    return false;

                if (Math.Abs(first.Value.Radius - arc.Radius) > 1e-4)
                    return false;

                totalSweep += arc.SweepAngle;
            }
        }

        if (!first.HasValue)
            return false;

        // Adds the first arc's sweep, which the loop skipped. Example: two semicircles with bulge
        // 1 each sweep π, totalling 2π.
        totalSweep += first.Value.SweepAngle;

        if (Math.Abs(Math.Abs(totalSweep) - (Math.PI * 2.0)) > 1e-3)
            return false;

        center = first.Value.Center;
        radius = first.Value.Radius;
        return true;
    }

    /// <summary>
    /// Decodes a bulge segment into center, radius, start angle and signed sweep, with θ =
    /// 4·atan(bulge) and r = |(chord/2)/sin(θ/2)|. Every caller in this class checks that the bulge
    /// is non-zero first, because the center offset divides by it. Example: p1 (0,0), p2 (2,0) and
    /// bulge 1 give r = 1, center (1,0), start angle π and sweep π.
    /// </summary>
    public static ArcParams GetArcParams(CamVector2 p1, CamVector2 p2, double bulge)
    {
        double theta = 4 * Math.Atan(bulge);
        double chord = CamVector2.Distance(p1, p2);
        double sin = Math.Sin(theta / 2);
        double r = Math.Abs(sin) < 1e-9 ? chord / 2.0 : Math.Abs((chord / 2.0) / sin);
        CamVector2 delta = p2 - p1;
        CamVector2 mid = (p1 + p2) / 2.0;
        // leftPerp is not normalised; its length equals the chord. So the center lies (1 −
        // b²)/(4b) chords from the midpoint, a factor computed in float. That is 0.375 chords to
        // the left for b = 0.5, on the midpoint for |b| = 1, and to the right for b > 1 or −1 < b
        // < 0.
        CamVector2 leftPerp = new CamVector2(-delta.Y, delta.X);
        float b = (float)bulge;
        float apothem = ((1.0f - (b * b)) / (4.0f * b));
        CamVector2 center = mid + (leftPerp * apothem);

        double startAngle = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        double endAngle = Math.Atan2(p2.Y - center.Y, p2.X - center.X);
        double sweep = endAngle - startAngle;

        // Atan2 returns angles in (−π, π]. Adding or removing a full turn leaves positive bulges
        // with a sweep in (0, 2π] and negative ones with a sweep in [−2π, 0).
        if (bulge > 0) { if (sweep <= 0) sweep += Math.PI * 2; }
        else { if (sweep >= 0) sweep -= Math.PI * 2; }

        return new ArcParams { Center = center, Radius = r, StartAngle = startAngle, SweepAngle = sweep };
    }
    #endregion

    #region Topological Intersections

    /// <summary>
    /// Returns the crossing of a line through linePt with a circle that lies nearer to nearPt.
    /// lineDir must have unit length, because the quadratic's leading coefficient is fixed at 1.
    /// When the line misses, the foot of the perpendicular from the center is pushed out radially
    /// onto the circle, giving the circle point closest to the line. The foot is returned unchanged
    /// only when it is the center itself.
    /// </summary>
    public static CamVector2 IntersectLineCircle(CamVector2 linePt, CamVector2 lineDir, CamVector2 circleCenter, double radius, CamVector2 nearPt)
    {
        var m = linePt - circleCenter;

        // A is 1.0 because lineDir must be normalized!
        double a = 1.0;
        double b = 2 * CamVector2.Dot(m, lineDir);
        double c = m.LengthSquared() - (radius * radius);
        double disc = b * b - 4 * a * c;

        if (disc < 0)
        {
            // TANGENT / FLOATING POINT SNAP FIX: 
            // Instead of returning Vector2.Zero, project the closest point on the infinite line.
            double tClosest = -b / (2 * a);
            var closestPt = linePt + (lineDir * (float)tClosest);

            var dir = closestPt - circleCenter;
            if (dir.LengthSquared() > 1e-12)
                return circleCenter + (CamVector2.Normalize(dir) * (float)radius);

            return closestPt;
        }

        // t1 ≤ t2 are the signed distances along lineDir from linePt to the two hits.
        double sqrtD = Math.Sqrt(disc);
        double t1 = (-b - sqrtD) / (2 * a);
        double t2 = (-b + sqrtD) / (2 * a);

        var pt1 = linePt + (lineDir * (float)t1);
        var pt2 = linePt + (lineDir * (float)t2);

        if (CamVector2.DistanceSquared(pt1, nearPt) < CamVector2.DistanceSquared(pt2, nearPt))
            return pt1;

        return pt2;
    }

    /// <summary>
    /// Returns the crossing of two circles that lies nearer to nearPt. When the centers coincide,
    /// nearPt is projected onto the first circle instead.
    /// </summary>
    public static CamVector2 IntersectCircleCircle(CamVector2 c1, double r1, CamVector2 c2, double r2, CamVector2 nearPt)
    {
        double d2 = CamVector2.DistanceSquared(c1, c2);
        double d = Math.Sqrt(d2);

        // IDENTICAL CIRCLES (or degenerate radius-only arcs):
        // A circle can't intersect itself. Project nearPt onto circle 1.
        if (d < 1e-6)
        {
            var dir = nearPt - c1;
            if (dir.LengthSquared() > 1e-12)
                return c1 + (CamVector2.Normalize(dir) * (float)r1);
            return nearPt;
        }

        double ovDist = 5.0000E-4;
        bool isTangent = false;

        // Circles that miss by up to 1e-3 are made to meet by growing radii by 5e-4: both radii
        // when the circles are apart, only the smaller one when one sits inside the other.
        if (d > r1 + r2 && d <= r1 + r2 + 2 * ovDist)
        {
            r1 += ovDist;
            r2 += ovDist;
            isTangent = true;
        }
        else if (d < Math.Abs(r1 - r2) && d >= Math.Abs(r1 - r2) - 2 * ovDist)
        {
            if (r1 < r2) r1 += ovDist;
            else r2 += ovDist;
            isTangent = true;
        }

        // a is the distance from c1 along the center line to the common chord, and h is half the
        // chord's length. Example: c1 (0,0) r 5 and c2 (8,0) r 5 give a = 64/16 = 4, h = 3, and
        // the points (4, ±3).
        double a = (r1 * r1 - r2 * r2 + d2) / (2 * d);
        double h2 = r1 * r1 - a * a;

        // Wider misses leave h² negative. Clamping it to zero returns the single point on the
        // center line at distance a from c1.
        if (h2 < 0)
            h2 = 0;

        double h = Math.Sqrt(h2);

        CamVector2 p2 = c1 + ((c2 - c1) * (float)(a / d));

        // perp is the center-line direction turned clockwise, with length d, so scaling it by h/d
        // makes it exactly h long.
        CamVector2 perp = new CamVector2(c2.Y - c1.Y, c1.X - c2.X);
        CamVector2 normPerp = perp * (float)(h / d);

        CamVector2 it1 = p2 + normPerp;
        CamVector2 it2 = p2 - normPerp;

        return CamVector2.DistanceSquared(it1, nearPt) < CamVector2.DistanceSquared(it2, nearPt) ? it1 : it2;
    }

    /// <summary>
    /// Intersects the infinite line through lineA and lineB with a circle and, on success, always
    /// fills both outputs. ip1 lies further back along A→B and ip2 further forward, and a tangent
    /// within discriminantTol gives the same point twice. A radius below 1e-9 or coincident A and B
    /// returns false. Example: line (−10,0)→(10,0) with a radius-5 circle at the origin gives disc
    /// = 100 and the hits (−5,0) and (5,0).
    /// </summary>
    public static bool TryGetLineCircleIntersections(
        CamVector2 lineA, CamVector2 lineB,
        CamVector2 center, double radius,
        out CamVector2 ip1, out CamVector2 ip2,
        double discriminantTol = 1e-9)
    {
        ip1 = CamVector2.Zero;
        ip2 = CamVector2.Zero;

        if (radius < 1e-9) return false;

        CamVector2 dir = lineB - lineA;
        if (dir.LengthSquared() < 1e-12) return false;
        dir = CamVector2.Normalize(dir);

        // Equation: |lineA + t*dir - center|^2 = r^2
        CamVector2 m = lineA - center;
        double b = 2.0 * CamVector2.Dot(m, dir);
        double c = m.LengthSquared() - (radius * radius);
        double disc = b * b - 4.0 * c;

        if (disc < -Math.Abs(discriminantTol)) return false;
        if (disc < 0) disc = 0;

        double sqrtD = Math.Sqrt(disc);
        double t1 = (-b - sqrtD) / 2.0;
        double t2 = (-b + sqrtD) / 2.0;

        ip1 = lineA + (dir * (float)t1);
        ip2 = lineA + (dir * (float)t2);
        return true;
    }

    /// <summary>
    /// Finds both crossings of two circles: ip1 lies left of the c1→c2 direction and ip2 right of
    /// it (Y-up). Near misses within gapTol are snapped to touching, and a negative gapTol counts
    /// as zero. Concentric circles, or a radius below 1e-9, return false.
    /// </summary>
    public static bool TryGetCircleCircleIntersections(
        CamVector2 c1, double r1,
        CamVector2 c2, double r2,
        double gapTol,
        out CamVector2 ip1, out CamVector2 ip2)
    {
        ip1 = CamVector2.Zero;
        ip2 = CamVector2.Zero;

        if (r1 < 1e-9 || r2 < 1e-9) return false;

        gapTol = Math.Max(0.0, gapTol);
        double d2 = CamVector2.DistanceSquared(c1, c2);
        double d = Math.Sqrt(d2);
        if (d < 1e-9) return false;

        double rSum = r1 + r2;
        double rDiff = Math.Abs(r1 - r2);

        // Circles that miss each other by at most gapTol, apart or one inside the other, are
        // snapped to tangency so arc ends can blend.
        if (d > rSum)
        {
            // Setting d to exactly rSum makes a equal r1 and h zero, so both outputs are the
            // single touching point on the center line.
            if (d - rSum <= gapTol)
            {
                d = rSum;
                d2 = d * d;
            }
            else return false;
        }

        if (d < rDiff)
        {
            if (rDiff - d <= gapTol)
            {
                // For nested circles, d = rDiff gives a = ±r1 and h = 0, which is the internal
                // touching point.
                d = rDiff;
                d2 = d * d;
            }
            else return false;
        }

        double a = (r1 * r1 - r2 * r2 + d2) / (2.0 * d);
        double h2 = r1 * r1 - a * a;
        // After snapping, rounding can leave h² slightly negative. Values down to −1e-9 are
        // treated as tangency.
        if (h2 < -1e-9) return false;
        if (h2 < 0) h2 = 0;

        double h = Math.Sqrt(h2);

        CamVector2 u = (c2 - c1) / (float)d;
        CamVector2 p = c1 + (u * (float)a);
        CamVector2 perp = new CamVector2(-u.Y * h, u.X * h);

        ip1 = p + perp;
        ip2 = p - perp;
        return true;
    }

    /// <summary>
    /// Tests only the angle of pt around center against the arc that starts at start and turns by
    /// sweep; its distance from center is not checked. Points within tol of start pass at once, and
    /// tol is also added to the angular limit in radians. Example: a CCW sweep of π/2 from angle 0
    /// accepts a point at π/4 (0.785 ≤ 1.571) and rejects one at −π/4, which normalises to 5.50.
    /// </summary>
    public static bool IsPointOnArcSweep(
        CamVector2 center, CamVector2 start, double sweep,
        CamVector2 pt, double tol = 1e-6)
    {
        static double NormalizePositive(double a)
        {
            const double twoPi = Math.PI * 2.0;
            while (a < 0) a += twoPi;
            while (a >= twoPi) a -= twoPi;
            return a;
        }

        // A zero sweep has no angular range, so nothing matches, not even start.
        if (Math.Abs(sweep) < 1e-9) return false;

        double tol2 = tol * tol;
        if (CamVector2.DistanceSquared(pt, start) <= tol2) return true;

        double aStart = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double aPt = Math.Atan2(pt.Y - center.Y, pt.X - center.X);

        if (sweep > 0)
            return NormalizePositive(aPt - aStart) <= (sweep + tol);
        return NormalizePositive(aStart - aPt) <= ((-sweep) + tol);
    }

    /// <summary>
    /// Returns up to two distinct points where segment p1→p2 (line or bulge arc) meets the line
    /// through lineA and lineB. With includeExtensions, if nothing falls on the segment itself,
    /// hits on the segment's own extension are returned instead: the line-line crossing for a
    /// straight segment, or both circle crossings for an arc. Points closer than segTol collapse
    /// into one. Coincident lineA and lineB give an empty list.
    /// </summary>
    public static List<CamVector2> GetSegmentLineIntersections(
        CamVector2 p1, CamVector2 p2, double bulge,
        CamVector2 lineA, CamVector2 lineB,
        bool includeExtensions = false,
        double segTol = 1e-6)
    {
        var results = new List<CamVector2>(2);

        void AddUnique(CamVector2 pt)
        {
            double tol2 = segTol * segTol;
            for (int i = 0; i < results.Count; i++)
                if (CamVector2.DistanceSquared(results[i], pt) <= tol2) return;
            results.Add(pt);
        }

        CamVector2 lineDir = lineB - lineA;
        if (lineDir.LengthSquared() < 1e-12) return results;
        lineDir = CamVector2.Normalize(lineDir);

        // The line is stretched 100000 units past both ends, so it acts as an infinite line.
        CamVector2 ext1 = lineA - (lineDir * 100000.0);
        CamVector2 ext2 = lineB + (lineDir * 100000.0);

        if (Math.Abs(bulge) < 1e-6)
        {
            // GetIntersection bounds only the parameter along its first pair. Passing the segment
            // first limits the hit to p1→p2, while the stretched pair serves as the line.
            var ip = GetIntersection(p1, p2, ext1, ext2);
            if (ip.HasValue) AddUnique(ip.Value);

            if (includeExtensions && results.Count == 0)
            {
                CamVector2 d = p2 - p1;
                // Runs only when GetIntersection found nothing; here p1→p2 itself is extended to
                // meet the line.
                if (TryIntersectInfiniteLines(p1, d, lineA, lineDir, out var ipInf))
                    AddUnique(ipInf);
            }
            return results;
        }

        var arc = GetArcParams(p1, p2, bulge);
        if (!TryGetLineCircleIntersections(
                lineA, lineB, arc.Center, arc.Radius,
                out var q1, out var q2, discriminantTol: 1e-9))
            return results;

        // Each circle hit is kept only if its angle lies within the arc's sweep from p1.
        bool q1InArc = IsPointOnArcSweep(arc.Center, p1, arc.SweepAngle, q1, segTol);
        bool q2InArc = IsPointOnArcSweep(arc.Center, p1, arc.SweepAngle, q2, segTol);

        if (q1InArc) AddUnique(q1);
        if (q2InArc) AddUnique(q2);

        // Both circle crossings are kept here, and AddUnique merges them when the line is tangent.
        if (includeExtensions && results.Count == 0)
        {
            AddUnique(q1);
            AddUnique(q2);
        }
        return results;
    }

    /// <summary>
    /// Solves p1 + t·d1 = p2 + s·d2 with 2D cross products and reports the point on the first line.
    /// The directions need not be unit length. Parallel or zero-length directions return false.
    /// </summary>
    private static bool TryIntersectInfiniteLines(
        CamVector2 p1, CamVector2 d1,
        CamVector2 p2, CamVector2 d2,
        out CamVector2 hit)
    {
        hit = CamVector2.Zero;
        if (d1.LengthSquared() < 1e-12 || d2.LengthSquared() < 1e-12) return false;

        double cross = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(cross) < 1e-12) return false;

        CamVector2 diff = p2 - p1;
        double t = (diff.X * d2.Y - diff.Y * d2.X) / cross;
        hit = p1 + (d1 * (float)t);
        return true;
    }

    #endregion

    #region Master Intersection Router

    /// <summary>
    /// Projects p onto segment a→b and clamps t to [0,1], so the result never leaves the segment. A
    /// squared length below Epsilon, meaning a segment shorter than about 0.0032, returns a with t
    /// = 0.
    /// </summary>
    private static CamVector2 GetClosestOnSegment(CamVector2 p, CamVector2 a, CamVector2 b, out double t)
    {
        CamVector2 ab = b - a;
        double l2 = ab.LengthSquared();
        if (l2 < Epsilon) { t = 0; return a; }

        double val = CamVector2.Dot(p - a, ab) / l2;
        t = Math.Clamp(val, 0.0, 1.0);
        return a + (ab * t);
    }

    /// <summary>
    /// Projects p radially onto the arc's circle and turns its angle into a sweep fraction t. If t
    /// falls outside [0,1], the nearer end point is returned instead, with t set to 0 or 1. A p at
    /// the center has no radial direction, so the arc midpoint with t = 0.5 is returned.
    /// </summary>
    private static CamVector2 GetClosestOnArc(CamVector2 p, CamVector2 a, CamVector2 b, double bulge, out double t)
    {
        var arc = GetArcParams(a, b, bulge);
        var vec = p - arc.Center;
        if (vec.LengthSquared() < 1e-12) { t = 0.5; return arc.Center + new CamVector2(arc.Radius * Math.Cos(arc.StartAngle + arc.SweepAngle * 0.5), arc.Radius * Math.Sin(arc.StartAngle + arc.SweepAngle * 0.5)); }

        var norm = CamVector2.Normalize(vec);
        var closest = arc.Center + (norm * (float)arc.Radius);

        // The angle from the start is wrapped into [0, 2π) for CCW arcs and (−2π, 0] for CW ones,
        // so dividing by the sweep gives a non-negative fraction. Values above 1 lie in the gap
        // past the arc's end.
        double ang = Math.Atan2(norm.Y, norm.X) - arc.StartAngle;
        if (arc.SweepAngle > 0)
        {
            while (ang < 0) ang += Math.PI * 2;
            while (ang >= Math.PI * 2) ang -= Math.PI * 2;
        }
        else
        {
            while (ang > 0) ang -= Math.PI * 2;
            while (ang <= -Math.PI * 2) ang += Math.PI * 2;
        }

        t = ang / arc.SweepAngle;
        if (t >= 0 && t <= 1) return closest;

        double dSq1 = CamVector2.DistanceSquared(p, a);
        double dSq2 = CamVector2.DistanceSquared(p, b);
        if (dSq1 <= dSq2) { t = 0; return a; } else { t = 1; return b; }
    }
    #endregion

    #region Kinematics

    /// <summary>
    /// Calculates the global fractional parameter (e.g., 1.5 = middle of the 2nd segment) exactly distance-units away.
    /// </summary>
    public static double GetParamAtDist(this CamPolyline pl, double dist)
    {
        // Walks the segments from parameter 0, summing lengths until dist is reached, then turns
        // the leftover length into a fraction of that segment. Example: an open polyline with
        // segments of 10 and 5 and dist 12 gives 1 + 2/5 = 1.4. A dist past the end returns count
        // − 1 for open polylines and count for closed ones.
        if (dist <= 0) return 0.0;
        var currentDist = 0.0;
        var count = pl.NumberOfVertices;

        for (var i = 0; i < count; i++)
        {
            if (!pl.IsClosed && i == count - 1) return i; // Clamp at the end

            var p1 = pl.GetPointAt(i);
            var p2 = pl.GetPointAt(i + 1);
            var bulge = pl.GetBulgeAt(i);

            var segLen = GetSegmentLength(p1, p2, bulge);

            if (currentDist + segLen >= dist)
            {
                // The target distance exists inside this segment!
                var localDist = dist - currentDist;
                var localT = localDist / segLen; // 0.0 to 1.0
                return i + localT;
            }
            currentDist += segLen;
        }
        return pl.IsClosed ? count : count - 1;
    }

    /// <summary>
    /// Steps exactly 'dist' units forward from a starting fractional parameter. Returns the new fractional parameter.
    /// Perfectly navigates across multi-segment boundaries and semicircle bulges.
    /// </summary>
    public static double GetParamAtDistFromParam(this CamPolyline pl, double startParam, double dist)
    {
        // Moves dist units forward from startParam, carrying unused length into the following
        // segments. Open polylines stop at count − 1. Closed ones continue past the closing
        // segment without wrapping the result: on four vertices with 10-unit segments, a walk of 7
        // from 3.5 returns 4.2. A non-positive dist or fewer than two vertices returns startParam
        // unchanged.
        if (dist <= 0) return startParam;

        var count = pl.NumberOfVertices;
        if (count < 2) return startParam;

        double distRemaining = dist;
        int segIndex = (int)Math.Floor(startParam);
        double localT = startParam - segIndex;

        if (localT < 0)
        {
            segIndex--;
            localT += 1.0;
        }

        // The walk is capped at count + 2 segment steps, and zero-length segments also count as
        // steps, so the loop always ends. If the cap is hit, the parameter reached so far is
        // returned.
        int maxIter = count + 2;
        int iter = 0;

        while (distRemaining > 1e-9 && iter < maxIter)
        {
            int i = segIndex % count;
            if (i < 0) i += count;

            int nextI = i + 1;

            // Open path segment boundaries should still be processed when exactly
            // consuming the final segment. True overflow is detected by segIndex
            // exceeding the last segment index below.
            if (nextI >= count)
            {
                if (!pl.IsClosed)
                    return (double)(count - 1);
                nextI = 0;
            }

            var p1 = pl.GetPointAt(i);
            var p2 = pl.GetPointAt(nextI);
            var bulge = pl.GetBulgeAt(i);

            double segLen = GetSegmentLength(p1, p2, bulge);

            // Defensive: avoid zero-length infinite loops.
            if (segLen < 1e-12)
            {
                segIndex++;
                localT = 0.0;
                iter++;
                continue;
            }

            // Example: a 10-unit segment entered at localT 0.25 leaves 7.5. A step of 5 fits, and
            // the result is index + 0.25 + 0.5.
            double remainingInCurrent = segLen * (1.0 - localT);

            if (distRemaining <= (remainingInCurrent + 1e-9))
            {
                double newLocalT = distRemaining / segLen;
                return segIndex + localT + newLocalT;
            }
            else
            {
                distRemaining -= remainingInCurrent;
                segIndex++;
                localT = 0.0;
                iter++;

                if (!pl.IsClosed && segIndex >= (count - 1))
                    return (double)(count - 1);
            }
        }

        return segIndex + localT;
    }

    /// <summary>
    /// Calculates the exact linear distance traveled from parameter 0.0 to the target parameter.
    /// </summary>
    public static double GetDistAtParam(this CamPolyline pl, double param)
    {
        // Sums the full lengths of the segments before the parameter's index, then adds the
        // current segment's length times the fractional part; the cast truncates toward zero. Open
        // polylines stop at the last vertex, so parameters past the end give the total length.
        // Example: 1.4 on segments of 10 and 5 gives 10 + 5·0.4 = 12, the reverse of
        // GetParamAtDist.
        int segIndex = (int)param;
        double localT = param - segIndex;
        double dist = 0.0;

        for (int i = 0; i < segIndex; i++)
        {
            if (!pl.IsClosed && i >= pl.NumberOfVertices - 1) break;
            dist += GetSegmentLength(pl.GetPointAt(i), pl.GetPointAt(i + 1), pl.GetBulgeAt(i));
        }

        // A fraction at or below Epsilon adds nothing, so a parameter just past a whole number
        // gives the distance to that vertex.
        if (localT > Epsilon)
        {
            if (pl.IsClosed || segIndex < pl.NumberOfVertices - 1)
                dist += GetSegmentLength(pl.GetPointAt(segIndex), pl.GetPointAt(segIndex + 1), pl.GetBulgeAt(segIndex)) * localT;
        }
        return dist;
    }

    /// <summary>
    /// Calculates the exact localized tangent of the spine at 'param'.
    /// Crucial for projecting extruded faces perfectly perpendicular to the path.
    /// </summary>
    public static CamVector2 GetTangentAtParam(this CamPolyline pl, double param)
    {
        // Returns the unit direction of travel at param. Closed polylines wrap param into [0,
        // count). Open ones clamp the segment index, so anything at or past the last vertex uses
        // the end of the final segment. On a straight segment the tangent is the chord direction.
        // On an arc, the radius vector is turned +90° for a positive bulge and −90° for a negative
        // one, matching the sweep. Fewer than two vertices, or a vanishing tangent, gives (1, 0).
        var count = pl.NumberOfVertices;
        if (count < 2) return new CamVector2(1, 0);

        double wrappedParam = param;

        // Wrap into [0, count) for closed paths so callers can pass accumulated start params.
        if (pl.IsClosed)
        {
            while (wrappedParam < 0) wrappedParam += count;
            while (wrappedParam >= count) wrappedParam -= count;
        }

        int segIndex = (int)Math.Floor(wrappedParam);
        double localT = wrappedParam - segIndex;

        // Normalize segment indexing defensively.
        if (pl.IsClosed)
        {
            segIndex %= count;
            if (segIndex < 0) segIndex += count;
        }
        else
        {
            if (segIndex < 0) segIndex = 0;
            if (segIndex >= (count - 1)) { segIndex = count - 2; localT = 1; }
            if (localT < 0) localT = 0;
            if (localT > 1) localT = 1;
        }

        int nextIndex = (segIndex + 1) % count;

        var p1 = pl.GetPointAt(segIndex);
        var p2 = pl.GetPointAt(nextIndex);
        var bulge = pl.GetBulgeAt(segIndex);

        CamVector2 tangent;

        if (Math.Abs(bulge) < Epsilon)
        {
            tangent = p2 - p1;
        }
        else
        {
            var arc = GetArcParams(p1, p2, bulge);
            double currentAng = arc.StartAngle + (arc.SweepAngle * localT);

            // The arc point minus the center, so this vector has length Radius and points outward
            // at currentAng.
            var vecRadial = new CamVector2(
                arc.Center.X + arc.Radius * Math.Cos(currentAng),
                arc.Center.Y + arc.Radius * Math.Sin(currentAng)
            ) - arc.Center;

            // Degenerate radial -> use segment start vector
            if (vecRadial.LengthSquared() < 1e-12)
                vecRadial = p1 - arc.Center;

            tangent = bulge > 0
                ? new CamVector2(-vecRadial.Y, vecRadial.X)
                : new CamVector2(vecRadial.Y, -vecRadial.X);
        }

        if (tangent.LengthSquared() < 1e-10) return new CamVector2(1, 0);
        return CamVector2.Normalize(tangent);
    }
    /// <summary>
    /// Calculates the exact localized normal (90-deg to tangent) of the spine at 'param'.
    /// Used for mathematical profile extrusion.
    /// </summary>
    public static CamVector2 GetNormalAtParam(this CamPolyline pl, double param)
    {
        // Turns the tangent 90° counter-clockwise, so the normal points left of travel: a tangent
        // of (1, 0) gives (0, 1).
        var t = pl.GetTangentAtParam(param);
        return new CamVector2(-t.Y, t.X);
    }
    #endregion

    #region Intersection Utilities

    /// <summary>
    /// Intersects the line through p1 and p2 with the line through p3 and p4 by Cramer's rule. ua
    /// is the position along p1→p2 (0 at p1, 1 at p2), and only it is bounded, with Epsilon slack,
    /// so the second pair acts as an infinite line. Near-parallel lines, with |denom| &lt; 1e-9,
    /// return null.
    /// </summary>
    public static CamVector2? GetIntersection(CamVector2 p1, CamVector2 p2, CamVector2 p3, CamVector2 p4)
    {
        double x1 = p1.X; double y1 = p1.Y;
        double x2 = p2.X; double y2 = p2.Y;
        double x3 = p3.X; double y3 = p3.Y;
        double x4 = p4.X; double y4 = p4.Y;

        var denom = ((y4 - y3) * (x2 - x1)) - ((x4 - x3) * (y2 - y1));
        if (Math.Abs(denom) < 1e-9) return null;

        var ua = (((x4 - x3) * (y1 - y3)) - ((y4 - y3) * (x1 - x3))) / denom;
        if (ua < -GeometryHelper.Epsilon || ua > 1.0 + GeometryHelper.Epsilon) return null;

        return new CamVector2(x1 + ua * (x2 - x1), y1 + ua * (y2 - y1));
    }

    #endregion

    #region Robust Polyline Operations

    /// <summary>
    /// Builds a new polyline running the other way. Vertex i is source vertex count − 1 − i, and
    /// its bulge is the negated bulge of the source segment that ended at that vertex, since that
    /// segment is now travelled backwards. Example: open A, B, C with bulges 0.5, 0, 0 becomes C,
    /// B, A with bulges −0, −0.5, 0. For closed polylines the new last vertex takes the negated
    /// bulge of the closing segment.
    /// </summary>
    public static CamPolyline ReversePolyline(CamPolyline src)
    {
        var dest = new CamPolyline { IsClosed = src.IsClosed };
        var count = src.NumberOfVertices;

        for (int i = 0; i < count; i++)
        {
            int srcIdx = count - 1 - i;
            int srcPrevIdx = srcIdx - 1;
            if (srcPrevIdx < 0) srcPrevIdx = src.IsClosed ? count - 1 : -1;

            double joinBulge = (srcPrevIdx >= 0) ? -src.GetBulgeAt(srcPrevIdx) : 0.0;
            var p = src.GetPointAt(srcIdx);

            dest.AddVertex(p.X, p.Y, joinBulge);

            // The two values of a vertex's join pair are stored in swapped order, because travel
            // through the vertex is reversed.
            if (src.TryGetJoinPairAt(srcIdx, out var srcPrevTrim, out var srcNextTrim))
            {
                dest.SetJoinPairAt(i, srcNextTrim, srcPrevTrim);
            }
        }

        return dest;
    }

    /// <summary>
    /// Appends to target the part of source from startParam to endParam, cut at every whole
    /// parameter so each appended piece lies on one source segment. An endParam below startParam is
    /// moved one lap forward, which crosses the closing segment. The start point itself is never
    /// appended. Each piece's bulge is written onto target's current last vertex before the piece's
    /// end point is added, so target is expected to already end at the point for startParam. An
    /// empty source leaves target unchanged.
    /// </summary>
    public static void ExtractPartialPolyline(CamPolyline target, CamPolyline source, double startParam, double endParam)
    {
        var num = source.NumberOfVertices;
        if (num <= 0)
            return;

        if (target.NumberOfVertices > 0)
        {
            int lastIdx = target.NumberOfVertices - 1;
            if (!target.TryGetJoinPairAt(lastIdx, out _, out _))
            {
                var trimPt = target.GetPointAt(lastIdx);
                AddSamplePoint(lastIdx, startParam, trimPt);
            }
        }

        double actualEnd = endParam < startParam ? endParam + num : endParam;
        double currP = startParam;
        while (currP < actualEnd)
        {
            // The next cut is at the following whole parameter or at the end, whichever comes
            // first. Example: from 0.25 to 2.5 the pieces are 0.25–1, 1–2 and 2–2.5.
            double nextP = Math.Min(Math.Floor(currP + 1.0), actualEnd);
            var lenFrac = nextP - currP;

            // Math.Floor gives the segment where the piece starts, and the modulo maps laps past
            // the closing segment back to real vertices.
            int startIndex = (int)Math.Floor(currP) % num;
            double startBulge = source.GetBulgeAt(startIndex);
            double bulge = 0.0;
            if (Math.Abs(startBulge) > 1e-9)
            {
                // A piece covering lenFrac of the parameter covers that share of the sweep
                // 4·atan(bulge), so its bulge is tan(sweep·lenFrac/4). Example: bulge 1 (a
                // semicircle) over half a segment gives tan(π/8) ≈ 0.414, a quarter arc.
                bulge = Math.Tan((4.0 * Math.Atan(startBulge) * lenFrac) / 4.0);
            }

            double actualNextP = nextP >= num ? (nextP % num) : nextP;
            if (source.IsClosed && Math.Abs(actualNextP - num) < 1E-06)
                actualNextP = 0.0;

            // The end point is sampled from the source at the wrapped parameter, so it lies on the
            // source path.
            var pt = GetPointAtGlobalParam(source, actualNextP);

            if (target.NumberOfVertices > 0)
            {
                int lastIdx = target.NumberOfVertices - 1;
                target.SetBulgeAt(lastIdx, bulge);
            }

            target.AddVertex(pt.X, pt.Y);
            int nextIdx = target.NumberOfVertices - 1;
            AddSamplePoint(nextIdx, actualNextP, pt);

            currP = nextP;
        }

        void AddSamplePoint(int idx, double param, CamVector2 pt)
        {
            _ = idx;
            _ = param;
            _ = pt;
        }
    }
    #endregion

    #region Polygon Offsets

    /// <summary>
    /// Applies the shoelace formula to a closed list of WPF points; the result is positive for
    /// counter-clockwise order in Y-up coordinates. Example: (0,0), (1,0), (1,1), (0,1) sums to 2
    /// and returns 1. An empty list returns 0.
    /// </summary>
    public static double SignedPolygonArea(List<Point> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p1 = points[i];
            var p2 = points[(i + 1) % points.Count];
            area += (p1.X * p2.Y) - (p2.X * p1.Y);
        }
        return area / 2.0;
    }

    /// <summary>
    /// Moves each point by height·tan(taperAngle) along its corner miter. Each edge's normal is its
    /// left normal for counter-clockwise loops and its right normal for clockwise ones, so on a
    /// closed loop a positive offset moves points toward the interior and a negative one outward.
    /// forceIsCCW overrides the area-based orientation. Fewer than two points, or an offset below
    /// 0.0001, returns an unchanged copy.
    /// </summary>
    public static List<Point> GetTopProfile(List<Point> original, double height, double taperAngle, bool isClosed, bool? forceIsCCW = null)
    {
        var result = new List<Point>();
        int count = original.Count;
        if (count < 2) return new List<Point>(original);

        double angleRad = taperAngle * (Math.PI / 180.0);
        // Example: height 10 and a 45° taper give an offset of 10, while a 0° taper gives 0 and
        // the early return below.
        double xOffset = height * Math.Tan(angleRad);

        if (Math.Abs(xOffset) < 0.0001) return new List<Point>(original);

        bool isCCW = forceIsCCW ?? SignedPolygonArea(original) > 0;

        for (int i = 0; i < count; i++)
        {
            Vector normPrev = new Vector(0, 0);
            Vector normNext = new Vector(0, 0);
            bool hasPrev = false, hasNext = false;

            // Every point of a closed loop has a previous edge; the first point of an open profile
            // has none. Likewise, the last point of an open profile has no next edge.
            if (isClosed || i > 0)
            {
                var prev = original[(i - 1 + count) % count];
                var curr = original[i];
                var dirPrev = curr - prev;
                dirPrev.Normalize();
                normPrev = isCCW ? new Vector(-dirPrev.Y, dirPrev.X) : new Vector(dirPrev.Y, -dirPrev.X);
                hasPrev = true;
            }

            if (isClosed || i < count - 1)
            {
                var curr = original[i];
                var next = original[(i + 1) % count];
                var dirNext = next - curr;
                dirNext.Normalize();
                normNext = isCCW ? new Vector(-dirNext.Y, dirNext.X) : new Vector(dirNext.Y, -dirNext.X);
                hasNext = true;
            }

            Vector miter;
            double scale = 1.0;

            // At a corner, the miter is the bisector of the two edge normals, lengthened by
            // 1/cos(half the turn) so both adjoining edges end up exactly the offset away.
            // Example: a 90° corner has cosθ = 0, halfCos ≈ 0.707 and scale ≈ 1.414. Flooring
            // halfCos at 0.1 caps the stretch at ten times the offset for very sharp corners.
            if (hasPrev && hasNext)
            {
                miter = normPrev + normNext;
                // Normals that nearly cancel mean the path doubles back on itself, so the previous
                // edge's normal is used unscaled.
                if (miter.LengthSquared < 1e-6)
                {
                    miter = normPrev;
                }
                else
                {
                    miter.Normalize();
                    // WPF's Vector.Multiply of two vectors is their dot product, here the cosine
                    // of the angle between the unit normals.
                    double cosTheta = Vector.Multiply(normPrev, normNext);
                    if (cosTheta < -1.0) cosTheta = -1.0;
                    if (cosTheta > 1.0) cosTheta = 1.0;

                    double halfCos = Math.Sqrt((1.0 + cosTheta) / 2.0);
                    if (halfCos < 0.1) halfCos = 0.1;
                    scale = 1.0 / halfCos;
                }
            }
            else
            {
                // Ends of an open profile have only one edge, so they are offset straight along
                // its normal.
                miter = hasNext ? normNext : normPrev;
            }

            result.Add(original[i] + (miter * (xOffset * scale)));
        }

        return result;
    }

    #endregion
}

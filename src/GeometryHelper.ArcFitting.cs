/*
 * Reduces CAD polylines to fewer, cleaner pieces. MergePolylines joins chains whose ends meet.
 * SimplifyAndFitArcs replaces runs of straight segments with fitted lines and arcs: each run is
 * cut at corners by SplitAtSharpCorners, and each sub-path goes through ExecuteFittingPipeline
 * (classify, fit, stitch). ConsolidateAdjacentFitSegments then folds neighbouring segments into
 * single lines or arcs while the result stays within tolerance. A bulge is tan of a quarter of the
 * arc's sweep and is stored on the segment's start vertex; when a fitted point lands on the last
 * written vertex, only that vertex's bulge is updated. An ear-clipping triangulator and sampled
 * polyline-to-polyline distances complete the helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex;

public static partial class GeometryHelper
{
    /// <summary>
    /// Chains the inputs end-to-start into as few polylines as possible, working on the results of
    /// ClonePolyline rather than on the inputs themselves. Each output is seeded by the first
    /// unused piece and keeps absorbing any remaining piece whose start lies within tolerance of
    /// its current end, or whose end does after reversing it. Pieces are only attached after the
    /// end, never before the start.
    /// </summary>
    public static List<CamPolyline> MergePolylines(List<CamPolyline> inputs, double tolerance = 1e-2)
    {
        // Null or empty input yields an empty list rather than an exception.
        if (inputs == null || inputs.Count == 0) return new();
        var remaining = new List<CamPolyline>();
        foreach (var input in inputs)
        {
            remaining.Add(ClonePolyline(input));
        }

        var merged = new List<CamPolyline>();

        while (remaining.Count > 0)
        {
            // Taking from the front keeps input order: each chain is seeded by the earliest piece
            // not yet consumed.
            var current = remaining[0];
            remaining.RemoveAt(0);

            bool found;
            do
            {
                found = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var candidate = remaining[i];

                    // Endpoints are re-read on every pass because appending a candidate moves
                    // current's end.
                    var cStart = current.GetPointAt(0);
                    var cEnd = current.GetPointAt(current.NumberOfVertices - 1);
                    var dStart = candidate.GetPointAt(0);
                    var dEnd = candidate.GetPointAt(candidate.NumberOfVertices - 1);

                    // The candidate's first vertex duplicates current's last, so copying starts at
                    // vertex 1; each copied bulge describes the segment leaving that vertex, so it
                    // carries over unchanged.
                    if (CamVector2.Distance(cEnd, dStart) < tolerance)
                    {
                        for (int v = 1; v < candidate.NumberOfVertices; v++)
                        {
                            var p = candidate.GetPointAt(v);
                            double b = candidate.GetBulgeAt(v);
                            current.AddVertex(p.X, p.Y, b);
                        }
                        // After appending n − 1 vertices of an n-vertex candidate, current's old
                        // end sits at index Count − n and now starts the candidate's first
                        // segment, so it takes that bulge. Example: 3 vertices plus a 4-vertex
                        // candidate give 6, and index 6 − 4 = 2 is the joint.
                        current.SetBulgeAt(current.NumberOfVertices - candidate.NumberOfVertices, candidate.GetBulgeAt(0));
                        remaining.RemoveAt(i);
                        found = true;
                        break;
                    }
                    else if (CamVector2.Distance(cEnd, dEnd) < tolerance)
                    {
                        // Reversing only flips the candidate and restarts the scan; on the next
                        // pass its new start matches current's end and the branch above appends
                        // it. A candidate touching at both ends is appended without reversing,
                        // since the start is tested first.
                        candidate.Reverse();
                        found = true;
                        break;
                    }
                }
            } while (found);

            // A two-vertex polyline is never flagged closed, even when its ends coincide; when the
            // flag is set, the coincident last vertex stays in the list.
            if (current.NumberOfVertices > 2)
            {
                var pStart = current.GetPointAt(0);
                var pEnd = current.GetPointAt(current.NumberOfVertices - 1);
                if (CamVector2.Distance(pStart, pEnd) < tolerance)
                {
                    current.IsClosed = true;
                }
            }
            merged.Add(current);
        }

        return merged;
    }

    /// <summary>
    /// Ear-clipping triangulation returning indices into polygon, three per triangle; when every
    /// ear is found there are n − 2 triangles. V holds vertex indices in counterclockwise order,
    /// and each ear (u, v2, w) accepted by Snip is emitted and its middle vertex removed. Fewer
    /// than three points give an empty list.
    /// </summary>
    public static List<int> TriangulatePolygon(List<CamVector2> polygon)
    {
        var indices = new List<int>();
        int n = polygon.Count;
        if (n < 3) return indices;

        var V = new List<int>();
        // Forcing counterclockwise order lets Snip treat a positive cross product as convex; a
        // clockwise or zero-area input such as 0,1,2,3 is walked as 3,2,1,0.
        if (SignedPolygonArea2(polygon) > 0)
        {
            for (int v = 0; v < n; v++) V.Add(v);
        }
        else
        {
            for (int v = 0; v < n; v++) V.Add(v);
            V.Reverse();
        }

        int nv = n;
        // count is a watchdog reset to 2·nv after every ear; if 2·nv consecutive candidates fail,
        // the loop stops and returns the triangles found so far.
        int count = 2 * nv;

        int v2 = nv - 1;

        while (nv > 2)
        {
            if (count-- <= 0) break;

            // u, v2 and w are consecutive positions in V, wrapping to 0 past nv − 1; v2 keeps its
            // value between iterations, so each failed attempt slides the window by one.
            int u = v2;
            if (nv <= u) u = 0;
            v2 = u + 1;
            if (nv <= v2) v2 = 0;
            int w = v2 + 1;
            if (nv <= w) w = 0;

            if (Snip(polygon, u, v2, w, nv, V))
            {
                int a = V[u], b = V[v2], c = V[w];
                indices.Add(a);
                indices.Add(b);
                indices.Add(c);

                // Removing the ear tip shifts later entries of V left by one; only the first nv
                // entries are meaningful afterwards, and V itself is never shrunk.
                int newV = v2;
                for (int v = v2 + 1; v < nv; v++)
                {
                    V[newV] = V[v];
                    newV++;
                }
                nv--;
                count = 2 * nv;
            }
        }

        return indices;
    }

    /// <summary>
    /// Accepts (u, v, w) as an ear when the corner turns left by more than Epsilon and no other
    /// remaining vertex lies inside or on the triangle. Indices are positions in V, and only its
    /// first n entries are checked.
    /// </summary>
    private static bool Snip(List<CamVector2> contour, int u, int v, int w, int n, List<int> V)
    {
        int p;
        var A = contour[V[u]];
        var B = contour[V[v]];
        var C = contour[V[w]];

        // The cross product of AB and AC is twice the signed triangle area; a value below Epsilon
        // marks a reflex or nearly collinear corner, which can't be clipped.
        if (Epsilon > (((B.X - A.X) * (C.Y - A.Y)) - ((B.Y - A.Y) * (C.X - A.X)))) return false;

        for (p = 0; p < n; p++)
        {
            if (p == u || p == v || p == w) continue;
            var P = contour[V[p]];
            if (InsideTriangle(A, B, C, P)) return false;
        }
        return true;
    }

    /// <summary>
    /// For a counterclockwise triangle, P is inside when it lies left of or on every edge; each
    /// cross product compares an edge (C−B, A−C, B−A) with the vector from that edge's start to P.
    /// Points on an edge count as inside, so a vertex touching a candidate ear blocks it.
    /// </summary>
    private static bool InsideTriangle(CamVector2 A, CamVector2 B, CamVector2 C, CamVector2 P)
    {
        double ax, ay, bx, by, cx, cy, apx, apy, bpx, bpy, cpx, cpy;
        double cCROSSap, bCROSScp, aCROSSbp;

        ax = C.X - B.X; ay = C.Y - B.Y;
        bx = A.X - C.X; by = A.Y - C.Y;
        cx = B.X - A.X; cy = B.Y - A.Y;
        apx = P.X - A.X; apy = P.Y - A.Y;
        bpx = P.X - B.X; bpy = P.Y - B.Y;
        cpx = P.X - C.X; cpy = P.Y - C.Y;

        aCROSSbp = ax * bpy - ay * bpx;
        cCROSSap = cx * apy - cy * apx;
        bCROSScp = bx * cpy - by * cpx;

        return (aCROSSbp >= 0.0 && bCROSScp >= 0.0 && cCROSSap >= 0.0);
    }

    /// <summary>
    /// Shoelace formula giving the signed area, positive for counterclockwise order with y up.
    /// Example: (0,0), (1,0), (1,1), (0,1) sum to 0 + 1 + 1 + 0 = 2, giving 1.
    /// </summary>
    private static double SignedPolygonArea2(List<CamVector2> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            int j = (i + 1) % points.Count;
            area += points[i].X * points[j].Y;
            area -= points[j].X * points[i].Y;
        }
        return area / 2.0;
    }

    /// <summary>
    /// One-sided estimate: samples p1 at evenly spaced arc-length positions and returns the
    /// smallest distance from a sample to its closest point on p2. The step count is the larger of
    /// 20 and the truncated length, so length 7.5 gives 21 samples and length 300 gives 301.
    /// Polylines with fewer than two vertices return 0.
    /// </summary>
    public static double GetMinDistanceBetweenPolylines(CamPolyline p1, CamPolyline p2)
    {
        if (p1.NumberOfVertices < 2 || p2.NumberOfVertices < 2) return 0;

        double minDist = double.MaxValue;

        double L1 = p1.Length;
        int steps = System.Math.Max(20, (int)L1);
        for (int i = 0; i <= steps; i++)
        {
            double d1 = L1 * i / steps;
            double u1 = p1.GetParameterAtDistance(d1);
            var pt1 = GetPointAtGlobalParam(p1, u1);

            var pt2 = GetClosestPointToPolyline(p2, pt1, out double _);

            double dist = CamVector2.Distance(pt1, pt2);
            if (dist < minDist) minDist = dist;
        }

        return minDist;
    }

    /// <summary>
    /// Same sampling as the minimum distance but denser, max(50, 2·length) steps, returning the
    /// mean over all steps + 1 samples with both ends included. Example: length 100 gives 200 steps
    /// and averages 201 distances.
    /// </summary>
    public static double GetAverageDistanceBetweenPolylines(CamPolyline p1, CamPolyline p2)
    {
        if (p1.NumberOfVertices < 2 || p2.NumberOfVertices < 2) return 0;

        double sum = 0;

        double L1 = p1.Length;
        int steps = System.Math.Max(50, (int)(L1 * 2));
        for (int i = 0; i <= steps; i++)
        {
            double d1 = L1 * i / steps;
            double u1 = p1.GetParameterAtDistance(d1);
            var pt1 = GetPointAtGlobalParam(p1, u1);

            var pt2 = GetClosestPointToPolyline(p2, pt1, out double _);
            sum += CamVector2.Distance(pt1, pt2);
        }

        return sum / (steps + 1);
    }

    /// <summary>
    /// Distance from pt to its nearest point on the straight segment p1→p2; the parameter output of
    /// the closest-point helper is discarded.
    /// </summary>
    public static double GetDistanceToSegment(CamVector2 pt, CamVector2 p1, CamVector2 p2)
    {
        var clo = GetClosestOnSegment(pt, p1, p2, out double _);
        return CamVector2.Distance(pt, clo);
    }

    /// <summary>
    /// Same as the segment case but for the arc from p1 to p2 described by bulge.
    /// </summary>
    public static double GetDistanceToArc(CamVector2 pt, CamVector2 p1, CamVector2 p2, double bulge)
    {
        var clo = GetClosestOnArc(pt, p1, p2, bulge, out double _);
        return CamVector2.Distance(pt, clo);
    }

    /// <summary>
    /// Rebuilds source with runs of straight segments replaced by fitted lines and arcs, then
    /// passes the result through ConsolidateAdjacentFitSegments. With no arcs in the input, the
    /// whole point list is fitted; otherwise existing arcs are copied and only the line runs
    /// between them are refitted. Fewer than three vertices are just cloned, and both paths carry
    /// over color and linetype.
    /// </summary>
    public static CamPolyline SimplifyAndFitArcs(CamPolyline source, double tolerance = 2e-3, double cornerAngleDeg = 20.0)
    {
        if (source.NumberOfVertices < 3) return ClonePolyline(source);

        bool isClosed = source.IsClosed;
        int vertexCount = source.NumberOfVertices;
        // A closed polyline has one extra segment from the last vertex back to vertex 0, whose
        // bulge sits on the last vertex.
        int segmentCount = isClosed ? vertexCount : vertexCount - 1;

        int arcCount = 0;
        for (int s = 0; s < segmentCount; s++)
        {
            if (System.Math.Abs(source.GetBulgeAt(s)) > Epsilon) arcCount++;
        }

        if (arcCount == 0)
        {
            var pts = new List<CamVector2>();
            for (int i = 0; i < source.NumberOfVertices; i++) pts.Add(source.GetPointAt(i));
            // Repeating the first point makes the closing segment part of the fitted path; a
            // source whose last point already lies within 1e-3 of its first (squared 1e-6) is left
            // as is.
            if (source.IsClosed && CamVector2.DistanceSquared(pts[0], pts[pts.Count - 1]) > 1e-6)
                pts.Add(pts[0]);

            // Consecutive sub-paths share their split vertex, which is why the loop below only
            // updates the bulge when a fitted point lands on the last written vertex.
            var subPaths = SplitAtSharpCorners(pts, cornerAngleDeg, tolerance);

            var outPl = new CamPolyline { IsClosed = source.IsClosed, CadColor = source.CadColor, CadLinetype = source.CadLinetype, CadLinetypePattern = source.CadLinetypePattern };

            for (int i = 0; i < subPaths.Count; i++)
            {
                var subPath = subPaths[i];
                if (subPath.Count < 2) continue;

                var subFit = ExecuteFittingPipeline(subPath, tolerance);

                if (subFit.Count == 0) continue;

                for (int j = 0; j < subFit.Count; j++)
                {
                    var (pt, bulge) = subFit[j];
                    // For a closed source the last fitted point corresponds to the repeated start,
                    // and the closed flag already supplies that segment, so it is not added; the
                    // bulge of the segment leading to it is written on the last vertex instead.
                    if (source.IsClosed && i == subPaths.Count - 1 && j == subFit.Count - 1)
                    {
                        if (outPl.NumberOfVertices > 0 && j > 0)
                        {
                            outPl.SetBulgeAt(outPl.NumberOfVertices - 1, subFit[j-1].Item2);
                        }
                        break;
                    }

                    if (outPl.NumberOfVertices > 0 && CamVector2.DistanceSquared(outPl.GetPointAt(outPl.NumberOfVertices - 1), pt) < 1e-8)
                    {
                        outPl.SetBulgeAt(outPl.NumberOfVertices - 1, bulge);
                    }
                    else
                    {
                        outPl.AddVertex(pt.X, pt.Y, bulge);
                    }
                }
            }

            // The last vertex of an open polyline starts no segment, so any bulge left there by
            // fitting is cleared.
            if (!source.IsClosed && outPl.NumberOfVertices > 0)
            {
                outPl.SetBulgeAt(outPl.NumberOfVertices - 1, 0);
            }

            return ConsolidateAdjacentFitSegments(outPl, tolerance);
        }

        var runs = new List<(bool IsArc, int Start, int End, double Bulge)>();
        int segment = 0;
        while (segment < segmentCount)
        {
            double segmentBulge = source.GetBulgeAt(segment);
            if (System.Math.Abs(segmentBulge) > Epsilon)
            {
                runs.Add((true, segment, segment + 1, segmentBulge));
                segment++;
            }
            else
            {
                int runStart = segment;
                while (segment < segmentCount && System.Math.Abs(source.GetBulgeAt(segment)) <= Epsilon)
                {
                    segment++;
                }
                runs.Add((false, runStart, segment, 0));
            }
        }

        var fitted = new CamPolyline { IsClosed = isClosed, CadColor = source.CadColor, CadLinetype = source.CadLinetype, CadLinetypePattern = source.CadLinetypePattern };

        for (int r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            if (run.IsArc)
            {
                var arcStart = source.GetPointAt(run.Start);
                // An arc is stored as its start vertex with the arc's bulge; if that vertex was
                // already written by the previous run, only its bulge is replaced. The end vertex
                // comes from the next run or the final step.
                if (fitted.NumberOfVertices == 0 || CamVector2.DistanceSquared(fitted.GetPointAt(fitted.NumberOfVertices - 1), arcStart) > 1e-8)
                {
                    fitted.AddVertex(arcStart.X, arcStart.Y, run.Bulge);
                }
                else
                {
                    fitted.SetBulgeAt(fitted.NumberOfVertices - 1, run.Bulge);
                }
                continue;
            }

            // A single line segment has nothing to fit, so only its start vertex is written, with
            // zero bulge, unless it coincides with the last vertex.
            if (run.End - run.Start + 1 < 3)
            {
                for (int v = run.Start; v < run.End; v++)
                {
                    var linePt = source.GetPointAt(v % vertexCount);
                    if (fitted.NumberOfVertices == 0 || CamVector2.DistanceSquared(fitted.GetPointAt(fitted.NumberOfVertices - 1), linePt) > 1e-8)
                    {
                        fitted.AddVertex(linePt.X, linePt.Y, 0);
                    }
                }
                continue;
            }

            // End is inclusive here so the fitted path reaches the next run's first vertex.
            var runPts = new List<CamVector2>();
            for (int v = run.Start; v <= run.End; v++) runPts.Add(source.GetPointAt(v % vertexCount));

            foreach (var subPath in SplitAtSharpCorners(runPts, cornerAngleDeg, tolerance))
            {
                if (subPath.Count < 2) continue;

                var subFit = ExecuteFittingPipeline(subPath, tolerance);
                if (subFit.Count == 0) continue;

                // The last fitted point of each sub-path is skipped; it is the first point of the
                // next sub-path or the start of the next run, and gets its bulge there.
                for (int j = 0; j < subFit.Count - 1; j++)
                {
                    var (pt, bulge) = subFit[j];
                    if (fitted.NumberOfVertices > 0 && CamVector2.DistanceSquared(fitted.GetPointAt(fitted.NumberOfVertices - 1), pt) < 1e-8)
                    {
                        fitted.SetBulgeAt(fitted.NumberOfVertices - 1, bulge);
                    }
                    else
                    {
                        fitted.AddVertex(pt.X, pt.Y, bulge);
                    }
                }
            }
        }

        // For an open source the runs never write the final vertex, so it is appended here with
        // zero bulge; a closed source needs none because its last segment returns to vertex 0.
        if (!isClosed && fitted.NumberOfVertices > 0)
        {
            var lastPt = source.GetPointAt(vertexCount - 1);
            if (CamVector2.DistanceSquared(fitted.GetPointAt(fitted.NumberOfVertices - 1), lastPt) > 1e-8)
            {
                fitted.AddVertex(lastPt.X, lastPt.Y, 0);
            }
            fitted.SetBulgeAt(fitted.NumberOfVertices - 1, 0);
        }

        return ConsolidateAdjacentFitSegments(fitted, tolerance);
    }

    /// <summary>
    /// Greedily grows groups of consecutive segments while TryBuildMergedFitSegment can still
    /// replace the whole group with one line or arc. It then writes one vertex per group, at the
    /// group's first vertex, with the merged bulge. Returns a clone when there are fewer than two
    /// segments, nothing merges, or a group can't be rebuilt.
    /// </summary>
    private static CamPolyline ConsolidateAdjacentFitSegments(CamPolyline source, double tolerance)
    {
        int segmentCount = source.IsClosed ? source.NumberOfVertices : source.NumberOfVertices - 1;
        if (segmentCount < 2) return ClonePolyline(source);

        // A zero or negative tolerance is replaced by its absolute value, floored at 1e-6.
        double absTolerance = System.Math.Max(System.Math.Abs(tolerance), 1e-6);
        int originalVertexCount = source.NumberOfVertices;
        int consolidationStart = 0;

        // For a closed polyline, grouping starts just after the first pair (i, i+1) that can't
        // merge, so a mergeable stretch running across vertex 0 is not cut at the seam; if every
        // pair merges, grouping starts at 0.
        if (source.IsClosed)
        {
            for (int i = 0; i < segmentCount; i++)
            {
                var probe = new List<int> { i, (i + 1) % segmentCount };
                if (!TryBuildMergedFitSegment(source, probe, absTolerance, out _))
                {
                    consolidationStart = (i + 1) % segmentCount;
                    break;
                }
            }
        }

        var groups = new List<FitSegmentGroup>();
        for (int offset = 0; offset < segmentCount; offset++)
        {
            // Each segment is tried on the end of the newest group and opens a new group when the
            // extended group fails; merging only looks backward, so the result depends on the
            // starting segment.
            int segmentIndex = (consolidationStart + offset) % segmentCount;
            if (groups.Count > 0)
            {
                var candidate = new List<int>(groups[groups.Count - 1].SegmentIndices) { segmentIndex };
                if (TryBuildMergedFitSegment(source, candidate, absTolerance, out _))
                {
                    groups[groups.Count - 1].SegmentIndices.Add(segmentIndex);
                    continue;
                }
            }

            groups.Add(new FitSegmentGroup { SegmentIndices = { segmentIndex } });
        }

        // A group count equal to segmentCount means every segment stayed alone, so nothing would
        // change.
        if (groups.Count >= segmentCount) return ClonePolyline(source);

        var outPl = new CamPolyline
        {
            IsClosed = source.IsClosed,
            CadColor = source.CadColor,
            CadLinetype = source.CadLinetype,
            CadLinetypePattern = source.CadLinetypePattern
        };

        foreach (var group in groups)
        {
            if (!TryBuildMergedFitSegment(source, group.SegmentIndices, absTolerance, out double bulge))
            {
                return ClonePolyline(source);
            }

            int startSegment = group.SegmentIndices[0];
            outPl.AddVertex(source.GetPointAt(startSegment).X, source.GetPointAt(startSegment).Y, bulge);
        }

        // Groups only emit start vertices, so an open polyline gets its original last vertex back
        // with zero bulge.
        if (!source.IsClosed)
        {
            int lastVertex = originalVertexCount - 1;
            outPl.AddVertex(source.GetPointAt(lastVertex).X, source.GetPointAt(lastVertex).Y, 0);
        }

        return outPl;
    }

    /// <summary>
    /// Decides whether the listed consecutive segments can become one segment, from the first one's
    /// start vertex to the last one's end vertex, and returns its bulge. A single segment always
    /// succeeds with its own bulge. Only all-line groups, merged into a straight line, or all-arc
    /// groups turning the same way, merged into one arc, can pass.
    /// </summary>
    private static bool TryBuildMergedFitSegment(CamPolyline source, IReadOnlyList<int> segmentIndices, double tolerance, out double bulge)
    {
        bulge = 0;
        if (segmentIndices.Count == 0) return false;

        int vertexCount = source.NumberOfVertices;
        // Wrapping the end index lets the closing segment of a closed polyline end at vertex 0.
        int GetEndVertex(int segmentIndex) => (segmentIndex + 1) % vertexCount;

        int startSegment = segmentIndices[0];
        int endSegment = segmentIndices[segmentIndices.Count - 1];
        var chord = source.GetPointAt(startSegment);
        var end = source.GetPointAt(GetEndVertex(endSegment));

        bool allLines = true;
        bool sawLine = false;
        int arcSign = 0;

        foreach (int segmentIndex in segmentIndices)
        {
            double segmentBulge = source.GetBulgeAt(segmentIndex);
            if (System.Math.Abs(segmentBulge) <= Epsilon)
            {
                sawLine = true;
                continue;
            }

            allLines = false;
            int sign = System.Math.Sign(segmentBulge);
            if (arcSign == 0) arcSign = sign;
            else if (arcSign != sign) return false; // Mixed arc directions
        }

        if (segmentIndices.Count == 1)
        {
            bulge = source.GetBulgeAt(startSegment);
            return true;
        }

        if (allLines)
        {
            // Every original vertex must lie on the merged chord.
            var chordVector = end - chord;
            double chordLength = chordVector.Length();
            if (chordLength <= 1e-9) return false;
            // Dividing by the length gives the unit direction used by the dot test and by
            // DistanceToInfiniteLine.
            var unit = chordVector / (float)chordLength;

            foreach (int segmentIndex in segmentIndices)
            {
                var lineVector = source.GetPointAt(GetEndVertex(segmentIndex)) - source.GetPointAt(segmentIndex);
                double lineLength = lineVector.Length();
                if (lineLength <= 1e-9) return false;

                // A tiny turn can deviate more than the transition tolerance over a long chord,
                // so reject when any source segment direction departs from the merged chord.
                var lineUnit = lineVector / (float)lineLength;
                const double collinearityDotTolerance = 0.9998999834060669; // cos(~0.81 deg)
                if (CamVector2.Dot(unit, lineUnit) < collinearityDotTolerance) return false;

                // Besides the direction check, both ends of every segment must lie within
                // tolerance of the line through the start along unit.
                if (DistanceToInfiniteLine(source.GetPointAt(segmentIndex), chord, unit) > tolerance ||
                    DistanceToInfiniteLine(source.GetPointAt(GetEndVertex(segmentIndex)), chord, unit) > tolerance)
                    return false;
            }

            return true;
        }

        // Reaching here means the group holds at least one arc, so any line in it makes the group
        // mixed.
        if (sawLine || arcSign == 0) return false;

        // Each arc is sampled at its start plus three interior points at quarter steps of its
        // sweep, and the group end is added once at the close; two arcs give 2·4 + 1 = 9 samples.
        var samplePath = new List<CamVector2>();
        double totalSweep = 0;
        foreach (int segmentIndex in segmentIndices)
        {
            var segmentStart = source.GetPointAt(segmentIndex);
            var segmentEnd = source.GetPointAt(GetEndVertex(segmentIndex));
            double segmentBulge = source.GetBulgeAt(segmentIndex);
            var arcParams = GetArcParams(segmentStart, segmentEnd, segmentBulge);
            totalSweep += arcParams.SweepAngle;
            samplePath.Add(segmentStart);

            const int middleSamples = 3;
            for (int sampleIndex = 1; sampleIndex <= middleSamples; sampleIndex++)
            {
                double t = sampleIndex / (double)(middleSamples + 1);
                var angle = arcParams.StartAngle + arcParams.SweepAngle * t;
                samplePath.Add(arcParams.Center + new CamVector2(arcParams.Radius * System.Math.Cos(angle),
                                                                 arcParams.Radius * System.Math.Sin(angle)));
            }
        }
        samplePath.Add(end);

        // A merged sweep within nearEndpointTolerance of a full turn is refused, since its start
        // and end would nearly coincide. Example: tolerance 2e-3 with 9 samples gives max(1e-4,
        // 2.2e-4) = 2.2e-4 rad.
        double nearEndpointTolerance = System.Math.Max(1e-4, tolerance / System.Math.Max(1, samplePath.Count));
        if (System.Math.Abs(totalSweep) >= System.Math.PI * 2.0 - nearEndpointTolerance)
            return false;

        // The samples must fit one circle: FitGroup's circle needs a positive radius, and every
        // sample must lie within 1.5·tolerance of it.
        var fit = FitGroup(samplePath, PrimType.Arc, tolerance);
        if (fit == null || fit.R <= 1e-9) return false;

        double arcTolerance = System.Math.Max(tolerance * 1.5, Epsilon);
        foreach (var pt in samplePath)
        {
            if (System.Math.Abs(CamVector2.Distance(pt, fit.Center) - fit.R) > arcTolerance)
                return false;
        }

        // The bulge comes from the summed sweep, not from the fitted circle: tan(sweep/4), signed
        // like the arcs. Two arcs whose sweeps sum to π give tan(π/4) = 1, a half circle; |bulge|
        // above 10, a sweep beyond about 337°, is refused.
        double targetSweep = System.Math.CopySign(System.Math.Abs(totalSweep), arcSign);
        bulge = System.Math.Tan(targetSweep / 4.0);
        if (!double.IsFinite(bulge) || System.Math.Abs(bulge) > 10.0)
        {
            bulge = 0;
            return false;
        }

        // The merged arc, rebuilt from the endpoints and the new bulge, must pass every sample
        // within arcTolerance and keep the arcs' direction; any failure resets bulge to 0.
        var mergedArc = GetArcParams(chord, end, bulge);
        foreach (var pt in samplePath)
        {
            var projected = GetClosestOnArc(pt, chord, end, bulge, out _);
            if (CamVector2.Distance(pt, projected) > arcTolerance)
            {
                bulge = 0;
                return false;
            }
        }

        if (System.Math.Sign(mergedArc.SweepAngle) != arcSign)
        {
            bulge = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns |toPoint × direction|, which is the perpendicular distance only when direction has
    /// unit length.
    /// </summary>
    private static double DistanceToInfiniteLine(CamVector2 point, CamVector2 origin, CamVector2 direction)
    {
        var toPoint = point - origin;
        return System.Math.Abs(toPoint.X * direction.Y - toPoint.Y * direction.X);
    }

    /// <summary>
    /// Cuts a point list into sub-paths at corners, in order; neighbouring sub-paths share the
    /// corner vertex, and the first and last points are always kept. A list of fewer than three
    /// points is returned as the sole sub-path, the same list instance.
    /// </summary>
    private static List<List<CamVector2>> SplitAtSharpCorners(List<CamVector2> pts, double cornerTolDeg, double fitTolerance)
    {
        var result = new List<List<CamVector2>>();
        if (pts.Count < 3)
        {
            result.Add(pts);
            return result;
        }

        double cornerDegRad = cornerTolDeg * System.Math.PI / 180.0;
        int n = pts.Count;

        double sumLen = 0;
        int countSeg = 0;
        for (int i = 0; i < n - 1; i++)
        {
            double d = CamVector2.Distance(pts[i], pts[i+1]);
            if (d > 1e-9)
            {
                sumLen += d;
                countSeg++;
            }
        }
        // Mean length of the non-degenerate segments; an all-degenerate list falls back to 1e-3.
        double avgLen = countSeg > 0 ? sumLen / countSeg : 1e-3;

        // signedTurn is the cross product of the unit directions into and out of each interior
        // vertex, the sine of the turn: positive for a left turn, negative for a right turn, and 0
        // next to a zero-length segment.
        var signedTurn = new double[n];
        for (int i = 1; i < n - 1; i++)
        {
            var d1 = pts[i] - pts[i-1];
            var d2 = pts[i+1] - pts[i];

            if (d1.LengthSquared() < 1e-12 || d2.LengthSquared() < 1e-12)
            {
                signedTurn[i] = 0;
                continue;
            }

            var u1 = CamVector2.Normalize(d1);
            var u2 = CamVector2.Normalize(d2);

            signedTurn[i] = u1.X * u2.Y - u1.Y * u2.X;
        }

        // A turn counts as significant when |signedTurn| exceeds avgLen / 100, floored at 1e-7; an
        // average segment length of 0.5 gives 0.005.
        double turnThreshold = avgLen / 100.0;
        if (turnThreshold < 1e-7) turnThreshold = 1e-7;

        var current = new List<CamVector2> { pts[0] };

        int lastSigDir = 0;
        bool firstSig = false;
        bool hasMadeTurn = false;

        for (int i = 1; i < n - 1; i++)
        {
            current.Add(pts[i]);

            var d1 = pts[i] - pts[i-1];
            var d2 = pts[i+1] - pts[i];

            if (d1.LengthSquared() < 1e-12 || d2.LengthSquared() < 1e-12)
                continue;

            var u1 = CamVector2.Normalize(d1);
            var u2 = CamVector2.Normalize(d2);

            double angle = System.Math.Acos(System.Math.Clamp(CamVector2.Dot(u1, u2), -1.0, 1.0));
            double cross = signedTurn[i];
            bool isSig = System.Math.Abs(cross) > turnThreshold;
            int sigDir = cross > turnThreshold ? 1 : (cross < -turnThreshold ? -1 : 0);

            double distToChord = GetDistanceToSegment(pts[i], pts[i-1], pts[i+1]);
            // With fewer than 50 points every vertex can be a corner; with denser input, only
            // vertices farther than fitTolerance from the chord of their neighbours can, so finely
            // sampled smooth curves are not split.
            bool coarseChord = n < 50 || distToChord > fitTolerance;
            bool flipSpike = false;
            // A turn sharper than cornerTolDeg splits; the default 20° is about 0.349 rad.
            if (coarseChord && angle > cornerDegRad)
            {
                flipSpike = true;
            }

            // For dense input, after the first turn, a split also happens where the turn direction
            // flips, or where turns switch between significant and insignificant; the second rule
            // needs current to hold at least three points.
            if (coarseChord && hasMadeTurn && n >= 50)
            {
                if (lastSigDir != 0 && sigDir != 0 && lastSigDir != sigDir)
                {
                    flipSpike = true;
                }

                if (isSig != firstSig && current.Count >= 3)
                {
                    flipSpike = true;
                }
            }

            if (flipSpike)
            {
                result.Add(current);
                // The new sub-path starts at the split vertex, which also ends the previous one.
                current = new List<CamVector2> { pts[i] };
                firstSig = isSig;
                lastSigDir = sigDir;
                hasMadeTurn = true;
            }
            else
            {
                // Without a split, a coarse vertex still updates the direction and significance
                // used at the next vertex; a zero direction keeps the last non-zero one.
                if (coarseChord)
                {
                    if (sigDir != 0) lastSigDir = sigDir;
                    firstSig = isSig;
                    if (!hasMadeTurn)
                    {
                        hasMadeTurn = true;
                    }
                }
            }
        }

        current.Add(pts[n - 1]);
        result.Add(current);
        return result;
    }

    /// <summary>
    /// Greedy line-then-arc fitter. From index it first takes the longest straight stretch of at
    /// least two segments whose inner points lie within tol of the chord. Failing that, it takes
    /// the longest arc through index, the middle point and next, with every inner point within tol
    /// of its radius, and failing both a single segment. A start coinciding with the last written
    /// point only overwrites that point's bulge.
    /// </summary>
    private static List<(CamVector2 Pt, double Bulge)> FitSequence(List<CamVector2> pts, double tol)
    {
        var fittedVerts = new List<(CamVector2 Pt, double Bulge)>();
        if (pts.Count < 2) return fittedVerts;
        if (pts.Count == 2)
        {
            fittedVerts.Add((pts[0], 0));
            fittedVerts.Add((pts[1], 0));
            return fittedVerts;
        }

        int p = pts.Count;
        int index = 0;
        while (index < p - 1)
        {
            int maxLineNext = index + 1;
            // Extension stops at the first failing end point; zero-length chords are skipped
            // instead of ending the search.
            for (int next = index + 2; next < p; next++)
            {
                var p1 = pts[index];
                var p2 = pts[next];
                if ((p2 - p1).LengthSquared() < 1e-12) continue;

                bool validLine = true;
                for (int k = index + 1; k < next; k++)
                {
                    if (GetDistanceToSegment(pts[k], p1, p2) > tol)
                    {
                        validLine = false;
                        break;
                    }
                }

                if (!validLine) break;
                maxLineNext = next;
            }

            if (maxLineNext > index + 1)
            {
                if (fittedVerts.Count == 0 || CamVector2.DistanceSquared(fittedVerts.Last().Pt, pts[index]) > 1e-12)
                {
                    fittedVerts.Add((pts[index], 0));
                }
                else if (fittedVerts.Count > 0)
                {
                    fittedVerts[fittedVerts.Count - 1] = (fittedVerts.Last().Pt, 0);
                }
                fittedVerts.Add((pts[maxLineNext], 0));
                index = maxLineNext;
                continue;
            }

            int maxArcNext = index + 1;
            double bestArcBulge = 0;

            for (int next = index + 2; next < p; next++)
            {
                // midpointDiv is the middle index by integer division; index 4 and next 9 give 6.
                int midpointDiv = index + ((next - index) / 2);
                if (next - index + 1 < 3) continue;

                // A collinear or over-swept triplet stops the arc search, keeping the last arc
                // that passed.
                if (!TryFitArc3(pts[index], pts[midpointDiv], pts[next], out var cc, out double rr, out double arcBulge))
                    break;

                bool validArc = true;
                for (int k = index + 1; k < next; k++)
                {
                    if (System.Math.Abs(CamVector2.Distance(pts[k], cc) - rr) > tol)
                    {
                        validArc = false;
                        break;
                    }
                }

                if (!validArc) break;

                maxArcNext = next;
                bestArcBulge = arcBulge;
            }

            // An arc is taken only if it spans at least two segments and has a non-negligible
            // bulge.
            if (maxArcNext > index + 1 && System.Math.Abs(bestArcBulge) > 1e-9)
            {
                if (fittedVerts.Count == 0 || CamVector2.DistanceSquared(fittedVerts.Last().Pt, pts[index]) > 1e-12)
                {
                    fittedVerts.Add((pts[index], bestArcBulge));
                }
                else if (fittedVerts.Count > 0)
                {
                    fittedVerts[fittedVerts.Count - 1] = (fittedVerts.Last().Pt, bestArcBulge);
                }
                fittedVerts.Add((pts[maxArcNext], 0));
                index = maxArcNext;
            }
            else
            {
                if (fittedVerts.Count == 0 || CamVector2.DistanceSquared(fittedVerts.Last().Pt, pts[index]) > 1e-12)
                {
                    fittedVerts.Add((pts[index], 0));
                }
                else if (fittedVerts.Count > 0)
                {
                    fittedVerts[fittedVerts.Count - 1] = (fittedVerts.Last().Pt, 0);
                }
                fittedVerts.Add((pts[index + 1], 0));
                index += 1;
            }
        }

        return fittedVerts;
    }

    /// <summary>
    /// Circle through three points: the center is where the perpendicular bisectors of p1p2 and
    /// p2p3 meet, and the bulge describes the arc from p1 through p2 to p3. Example: (1,0), (0,1),
    /// (−1,0) turn left about center (0,0), sweeping π/2 + π/2 = π for bulge tan(π/4) = 1. Fails on
    /// collinear points, parallel bisectors, a sweep beyond the fixed limit, or |bulge| &gt; 10.
    /// </summary>
    private static bool TryFitArc3(CamVector2 p1, CamVector2 p2, CamVector2 p3, out CamVector2 center, out double radius, out double bulge)
    {
        center = CamVector2.Zero;
        radius = 0;
        bulge = 0;

        var d12 = p2 - p1;
        var d23 = p3 - p2;
        if (System.Math.Abs(d12.X * d23.Y - d12.Y * d23.X) < 1e-9)
            return false;

        var mid12 = (p1 + p2) / 2.0;
        var mid23 = (p2 + p3) / 2.0;

        var norm12 = new CamVector2(-d12.Y, d12.X);
        var norm23 = new CamVector2(-d23.Y, d23.X);

        if (!TryIntersectInfiniteLines(mid12, norm12, mid23, norm23, out center))
            return false;

        radius = CamVector2.Distance(center, p1);
        double startAngle = System.Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        double midAngle = System.Math.Atan2(p2.Y - center.Y, p2.X - center.X);
        double endAngle = System.Math.Atan2(p3.Y - center.Y, p3.X - center.X);

        // The cross product's sign gives the travel direction; each partial sweep is wrapped into
        // (0, 2π] for a left turn or [−2π, 0) for a right turn, so the sum follows the path
        // through p2.
        bool isCCW = d12.X * d23.Y - d12.Y * d23.X > 0;
        double sweep1 = midAngle - startAngle;
        if (isCCW) { while (sweep1 <= 0) sweep1 += System.Math.PI * 2.0; while (sweep1 > System.Math.PI * 2.0) sweep1 -= System.Math.PI * 2.0; }
        else { while (sweep1 >= 0) sweep1 -= System.Math.PI * 2.0; while (sweep1 < -System.Math.PI * 2.0) sweep1 += System.Math.PI * 2.0; }

        double sweep2 = endAngle - midAngle;
        if (isCCW) { while (sweep2 <= 0) sweep2 += System.Math.PI * 2.0; while (sweep2 > System.Math.PI * 2.0) sweep2 -= System.Math.PI * 2.0; }
        else { while (sweep2 >= 0) sweep2 -= System.Math.PI * 2.0; while (sweep2 < -System.Math.PI * 2.0) sweep2 += System.Math.PI * 2.0; }

        double totalSweep = sweep1 + sweep2;

        bulge = System.Math.Tan(totalSweep / 4.0);
        if (System.Math.Abs(totalSweep) > 6.126105674500097)
            return false;

        if (System.Math.Abs(bulge) > 10.0)
            return false;

        return true;
    }

    /// <summary>
    /// Fits a point list as a chain of primitives. ClassifyCurvature groups the points by primitive
    /// type, FitGroup fits each group and null fits are dropped, and StitchIntersections runs on
    /// the list before the actual start, bulge and end values are read. Output is one (start,
    /// bulge) per primitive plus a final end point with zero bulge; two points give one line, and
    /// fewer give an empty list.
    /// </summary>
    private static List<(CamVector2 Pt, double Bulge)> ExecuteFittingPipeline(List<CamVector2> pts, double tol)
    {
        if (pts.Count < 2) return new();
        if (pts.Count == 2) return new List<(CamVector2 Pt, double Bulge)> { (pts[0], 0), (pts[1], 0) };

        var rawGroups = ClassifyCurvature(pts, tol);
        var fittedPrims = new List<FittedPrim>();

        foreach (var group in rawGroups)
        {
            var fit = FitGroup(group.Item2, group.Item1, tol);
            if (fit != null) fittedPrims.Add(fit);
        }

        StitchIntersections(fittedPrims);

        var result = new List<(CamVector2 Pt, double Bulge)>();
        if (fittedPrims.Count == 0) return result;

        for (int i = 0; i < fittedPrims.Count; i++)
        {
            result.Add((fittedPrims[i].ActualStart, fittedPrims[i].ActualBulge));
        }
        result.Add((fittedPrims[fittedPrims.Count - 1].ActualEnd, 0)); // End cap

        return result;

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Clipper2Lib;
using Point = System.Windows.Point;

namespace CalneDex
{
    public partial class MainWindow
    {
        // 2D 无芯：最近一次生成所用的步距与精修余量（0 / -1 表示尚未生成，界面文本框为准）。
        private double _lastNoCoreStepOver;
        private double _lastNoCoreFinish = -1.0;

        /// <summary>
        /// Grid used to route the wire between interior points: cells whose centres lie inside the
        /// boundary are free; routes between cells and between points are cached.
        /// </summary>
        private sealed class NoCoreGridRouteContext
        {
            public CamPolyline Boundary = null!;
            public double Step;
            public double OriginX;
            public double OriginY;
            public int Columns;
            public int Rows;
            public bool[,] Free = null!;
            public readonly Dictionary<NoCorePointRouteCacheKey, CamVector2[]> PointRouteCache = new();
            public readonly Dictionary<((int, int), (int, int)), CamVector2[]> RawRouteCache = new();

            public CamVector2 CellCenter(int x, int y) =>
                new CamVector2(OriginX + (x + 0.5) * Step, OriginY + (y + 0.5) * Step);
        }

        /// <summary>
        /// Armed by BuildNoCorePass while more threading holes are allowed: a failed single-hole
        /// route marks it, and the split above the failure stops there (TryRestartWithSplitPass)
        /// so that the builder rebuilds the pocket with the split children as independent pockets.
        /// </summary>
        private sealed class NoCoreSplitRestartState
        {
            public bool SingleHoleRouteFailed;
        }

        // Keyed by the polyline object; the caches live for one generation run (see
        // ClearNoCoreRouteCaches), since contours may be edited in place between runs.
        private readonly Dictionary<(CamPolyline Boundary, long StepKey), NoCoreGridRouteContext> _noCoreGridRouteContexts = new();
        private readonly Dictionary<(CamPolyline Contour, long X, long Y), (CamVector2 Point, double Param)> _noCoreClosestPointCache = new();
        private NoCoreSplitRestartState? _noCoreSplitRestart;

        private const double NoCoreClosestPointCacheQuantum = 1e-4;
        // A grid is never finer than this many cells per side; larger boundaries get larger cells.
        private const int NoCoreGridMaxCellsPerSide = 400;

        private void ClearNoCoreRouteCaches()
        {
            _noCoreGridRouteContexts.Clear();
            _noCoreClosestPointCache.Clear();
        }

        private static long QuantizeNoCoreCacheCoord(double value, double quantum)
        {
            return (long)Math.Round(value / Math.Max(1e-9, quantum));
        }

        /// <summary>
        /// The straight move from a to b stays inside the boundary: every sample inside and no
        /// boundary chord crossed.
        /// </summary>
        private static bool IsSegmentInsidePolygon(CamPolyline boundary, CamVector2 a, CamVector2 b, double sampleCount)
        {
            int samples = Math.Max(1, (int)Math.Round(sampleCount));
            for (int i = 0; i <= samples; i++)
            {
                var p = a + (b - a) * (float)((double)i / samples);
                if (!GeometryHelper.IsPointInsidePolyline(boundary, p))
                {
                    return false;
                }
            }

            var chords = SampleBoundaryPoints(boundary);
            for (int i = 0; i < chords.Count; i++)
            {
                var c0 = chords[i];
                var c1 = chords[(i + 1) % chords.Count];
                if (TrySegmentIntersection(a, b, c0, c1, out var hit, out _, out _) &&
                    CamVector2.DistanceSquared(hit, a) > 1e-10 &&
                    CamVector2.DistanceSquared(hit, b) > 1e-10)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Vertices of a closed boundary with each arc split into 8 chords.
        /// </summary>
        private static List<CamVector2> SampleBoundaryPoints(CamPolyline boundary)
        {
            var points = new List<CamVector2>();
            int n = boundary.NumberOfVertices;
            int segCount = boundary.IsClosed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                points.Add(boundary.GetPointAt(i));
                if (i < segCount && Math.Abs(boundary.GetBulgeAt(i)) > 1e-9)
                {
                    for (int k = 1; k < 8; k++)
                    {
                        points.Add(GeometryHelper.GetPointAtGlobalParam(boundary, i + k / 8.0));
                    }
                }
            }
            return points;
        }

        private static void GetBounds(CamPolyline contour, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            foreach (var p in SampleBoundaryPoints(contour))
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            if (minX > maxX)
            {
                minX = minY = maxX = maxY = 0.0;
            }
        }

        private static CamVector2 EstimateCentroid(CamPolyline contour) => GeometryHelper.GetCentroid(contour);

        private CamVector2 GetCachedNoCoreClosestPoint(CamPolyline contour, CamVector2 pt, out double param)
        {
            var key = (contour,
                QuantizeNoCoreCacheCoord(pt.X, NoCoreClosestPointCacheQuantum),
                QuantizeNoCoreCacheCoord(pt.Y, NoCoreClosestPointCacheQuantum));
            if (_noCoreClosestPointCache.TryGetValue(key, out var cached))
            {
                param = cached.Param;
                return cached.Point;
            }

            var closest = GeometryHelper.GetClosestPointToPolyline(contour, pt, out param);
            _noCoreClosestPointCache[key] = (closest, param);
            return closest;
        }

        private NoCoreGridRouteContext GetOrCreateNoCoreGridRouteContext(CamPolyline boundary, double step)
        {
            double cell = Math.Max(1e-4, step);
            var key = (boundary, QuantizeNoCoreCacheCoord(cell, 1e-6));
            if (_noCoreGridRouteContexts.TryGetValue(key, out var existing))
            {
                return existing;
            }

            GetBounds(boundary, out var minX, out var minY, out var maxX, out var maxY);
            cell = Math.Max(cell, Math.Max(maxX - minX, maxY - minY) / NoCoreGridMaxCellsPerSide);
            int columns = (int)Math.Ceiling((maxX - minX) / cell) + 1;
            int rows = (int)Math.Ceiling((maxY - minY) / cell) + 1;

            var context = new NoCoreGridRouteContext
            {
                Boundary = boundary,
                Step = cell,
                OriginX = minX - cell * 0.5,
                OriginY = minY - cell * 0.5,
                Columns = columns,
                Rows = rows,
                Free = new bool[columns, rows]
            };
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    // A free centre keeps half a cell of clearance, so moves between neighbouring
                    // centres stay inside the boundary.
                    var center = context.CellCenter(x, y);
                    context.Free[x, y] = GeometryHelper.IsPointInsidePolyline(boundary, center) &&
                                         CamVector2.Distance(center, GeometryHelper.GetClosestPointToPolyline(boundary, center, out _)) >= cell * 0.5;
                }
            }

            _noCoreGridRouteContexts[key] = context;
            return context;
        }

        /// <summary>
        /// The free cell nearest the point whose centre is reachable from it in a straight line
        /// inside the boundary, searched ring by ring around the point's own cell.
        /// </summary>
        private static bool TryFindAttachCellOnNoCoreGrid(NoCoreGridRouteContext context, CamVector2 point, out int cellX, out int cellY)
        {
            cellX = -1;
            cellY = -1;
            int px = (int)Math.Floor((point.X - context.OriginX) / context.Step);
            int py = (int)Math.Floor((point.Y - context.OriginY) / context.Step);
            int maxRing = Math.Max(context.Columns, context.Rows);
            for (int ring = 0; ring <= maxRing; ring++)
            {
                double bestDistSq = double.MaxValue;
                for (int x = px - ring; x <= px + ring; x++)
                {
                    for (int y = py - ring; y <= py + ring; y++)
                    {
                        if (Math.Max(Math.Abs(x - px), Math.Abs(y - py)) != ring ||
                            x < 0 || y < 0 || x >= context.Columns || y >= context.Rows ||
                            !context.Free[x, y])
                        {
                            continue;
                        }

                        var center = context.CellCenter(x, y);
                        double distSq = CamVector2.DistanceSquared(center, point);
                        if (distSq >= bestDistSq || !IsSegmentInsidePolygon(context.Boundary, point, center, 12))
                        {
                            continue;
                        }

                        bestDistSq = distSq;
                        cellX = x;
                        cellY = y;
                    }
                }

                if (cellX >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A* over the free cells with 8 neighbours (a diagonal step needs both side cells free);
        /// the route holds the cell centres from the start cell to the target cell.
        /// </summary>
        private static bool TryBuildOrGetNoCoreRawGridRoute(
            NoCoreGridRouteContext context,
            (int X, int Y) from,
            (int X, int Y) to,
            out CamVector2[] route)
        {
            if (context.RawRouteCache.TryGetValue((from, to), out route!))
            {
                return true;
            }

            var cameFrom = new Dictionary<(int, int), (int, int)>();
            var cost = new Dictionary<(int, int), double> { [from] = 0.0 };
            var open = new PriorityQueue<(int X, int Y), double>();
            open.Enqueue(from, Heuristic(from));
            var closed = new HashSet<(int, int)>();
            bool found = false;
            while (open.Count > 0)
            {
                var current = open.Dequeue();
                if (!closed.Add(current))
                {
                    continue;
                }
                if (current == to)
                {
                    found = true;
                    break;
                }

                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var next = (X: current.X + dx, Y: current.Y + dy);
                        if (!IsFree(next.X, next.Y) || closed.Contains(next)) continue;
                        if (dx != 0 && dy != 0 && (!IsFree(current.X + dx, current.Y) || !IsFree(current.X, current.Y + dy))) continue;

                        double nextCost = cost[current] + (dx != 0 && dy != 0 ? Math.Sqrt(2.0) : 1.0);
                        if (cost.TryGetValue(next, out var known) && known <= nextCost) continue;
                        cost[next] = nextCost;
                        cameFrom[next] = current;
                        open.Enqueue(next, nextCost + Heuristic(next));
                    }
                }
            }

            if (!found)
            {
                route = Array.Empty<CamVector2>();
                return false;
            }

            var cells = new List<(int X, int Y)> { to };
            while (cells[^1] != from)
            {
                cells.Add(cameFrom[cells[^1]]);
            }
            cells.Reverse();
            route = cells.Select(c => context.CellCenter(c.X, c.Y)).ToArray();
            context.RawRouteCache[(from, to)] = route;
            return true;

            bool IsFree(int x, int y) => x >= 0 && y >= 0 && x < context.Columns && y < context.Rows && context.Free[x, y];
            double Heuristic((int X, int Y) c) => Math.Sqrt((c.X - to.X) * (c.X - to.X) + (c.Y - to.Y) * (c.Y - to.Y));
        }

        /// <summary>
        /// Clipper input of the contour: its vertices with each arc split into chords of at most
        /// 5 degrees, in integer-free double coordinates.
        /// </summary>
        private static PathD BuildClipperOffsetInput(CamPolyline contour)
        {
            var path = new PathD();
            int n = contour.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                var p = contour.GetPointAt(i);
                path.Add(new PointD(p.X, p.Y));
                double bulge = contour.GetBulgeAt(i);
                if ((contour.IsClosed || i < n - 1) && Math.Abs(bulge) > 1e-9)
                {
                    double sweepDeg = Math.Abs(4.0 * Math.Atan(bulge)) * 180.0 / Math.PI;
                    int parts = Math.Max(2, (int)Math.Ceiling(sweepDeg / 5.0));
                    for (int k = 1; k < parts; k++)
                    {
                        var q = GeometryHelper.GetPointAtGlobalParam(contour, i + (double)k / parts);
                        path.Add(new PointD(q.X, q.Y));
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Offsets the input by the signed distance; a distance with the sign of the input's
        /// winding shrinks it. Each resulting loop keeps the input's winding.
        /// </summary>
        private static List<CamPolyline> ComputeClipperOffsetLoopsFromInput(PathD input, double signedOffset)
        {
            var result = new List<CamPolyline>();
            double inputArea = Clipper.Area(input);
            if (Math.Abs(inputArea) < 1e-12)
            {
                return result;
            }

            bool inputCcw = inputArea > 0;
            // Clipper grows the outer path for a positive delta whatever its winding, so the
            // inward amount is negated.
            double inward = signedOffset * (inputCcw ? 1.0 : -1.0);
            var solution = Clipper.InflatePaths(new PathsD { input }, -inward, JoinType.Round, EndType.Polygon, 2.0, 4);
            foreach (var loop in solution)
            {
                if (loop.Count < 3)
                {
                    continue;
                }

                // Clipper returns outer loops with positive area and holes with negative area; only
                // outer loops are cutting rings.
                if (Clipper.Area(loop) <= 0)
                {
                    continue;
                }

                var polyline = new CamPolyline { IsClosed = true };
                foreach (var p in loop)
                {
                    polyline.AddVertex(p.x, p.y, 0.0);
                }
                if ((polyline.Area > 0) != inputCcw)
                {
                    polyline.Reverse();
                }
                result.Add(polyline);
            }

            return result;
        }

        /// <summary>
        /// A full circle as four quarter arcs starting at the point of the circle in the
        /// direction of startPt from the centre.
        /// </summary>
        private static CamPolyline BuildCircleFromQuarterArcs(CamVector2 center, double radius, bool ccw, CamVector2 startPt)
        {
            var dir = startPt - center;
            double angle = dir.LengthSquared() > 1e-18 ? Math.Atan2(dir.Y, dir.X) : 0.0;
            double sign = ccw ? 1.0 : -1.0;
            double bulge = sign * Math.Tan(Math.PI / 8.0);
            var circle = new CamPolyline { IsClosed = true };
            for (int i = 0; i < 4; i++)
            {
                double a = angle + sign * i * Math.PI / 2.0;
                circle.AddVertex(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), bulge);
            }
            return circle;
        }

        /// <summary>
        /// One full lap of the ring as an open path, starting and ending at the ring point
        /// closest to pt.
        /// </summary>
        private CamPolyline BuildRingLoopFromClosest(CamPolyline ring, CamVector2 pt, out CamVector2 entry)
        {
            entry = GetCachedNoCoreClosestPoint(ring, pt, out double param);
            var loop = new CamPolyline { IsClosed = false };
            if (ring.NumberOfVertices < 2)
            {
                return loop;
            }

            loop.AddVertex(entry.X, entry.Y, 0.0);
            GeometryHelper.ExtractPartialPolyline(loop, ring, param, param + ring.NumberOfVertices);
            loop.SetPointAt(loop.NumberOfVertices - 1, entry);
            return loop;
        }

        /// <summary>
        /// Moves from one boundary point to another along the boundary, the shorter way round.
        /// </summary>
        private void AppendBoundaryShortest(CamPolyline pass, CamPolyline boundary, CamVector2 from, CamVector2 to)
        {
            var fromPt = GetCachedNoCoreClosestPoint(boundary, from, out double fromParam);
            var toPt = GetCachedNoCoreClosestPoint(boundary, to, out double toParam);
            int n = boundary.NumberOfVertices;

            var forward = new CamPolyline { IsClosed = false };
            forward.AddVertex(fromPt.X, fromPt.Y, 0.0);
            GeometryHelper.ExtractPartialPolyline(forward, boundary, fromParam, toParam >= fromParam ? toParam : toParam + n);

            var backward = new CamPolyline { IsClosed = false };
            backward.AddVertex(toPt.X, toPt.Y, 0.0);
            GeometryHelper.ExtractPartialPolyline(backward, boundary, toParam, fromParam >= toParam ? fromParam : fromParam + n);
            backward.Reverse();

            var chosen = forward.Length <= backward.Length ? forward : backward;
            if (pass.NumberOfVertices == 0)
            {
                pass.AddVertex(from.X, from.Y, 0.0);
            }

            for (int i = 0; i < chosen.NumberOfVertices; i++)
            {
                var p = chosen.GetPointAt(i);
                var last = pass.GetPointAt(pass.NumberOfVertices - 1);
                if (CamVector2.DistanceSquared(last, p) <= 1e-8)
                {
                    continue;
                }

                // The segment into p follows the boundary: straight from the cursor to the first
                // boundary point, then the boundary's own bulges.
                pass.SetBulgeAt(pass.NumberOfVertices - 1, i > 0 ? chosen.GetBulgeAt(i - 1) : 0.0);
                pass.AddVertex(p.X, p.Y, 0.0);
            }

            if (CamVector2.DistanceSquared(pass.GetPointAt(pass.NumberOfVertices - 1), to) > 1e-8)
            {
                pass.SetBulgeAt(pass.NumberOfVertices - 1, 0.0);
                pass.AddVertex(to.X, to.Y, 0.0);
            }
        }

        /// <summary>
        /// Children of a split node in visiting order: each next child is the one whose ring lies
        /// nearest the cursor left by the previous one.
        /// </summary>
        private List<OffsetNode> OrderNoCoreSplitChildren(List<OffsetNode> children, CamVector2 currentPt)
        {
            var remaining = children.Where(c => c.Contour != null && c.Contour.NumberOfVertices > 0).ToList();
            var ordered = new List<OffsetNode>();
            var cursor = currentPt;
            while (remaining.Count > 0)
            {
                var next = remaining
                    .OrderBy(c => CamVector2.DistanceSquared(cursor, GetCachedNoCoreClosestPoint(c.Contour!, cursor, out _)))
                    .First();
                ordered.Add(next);
                remaining.Remove(next);
                cursor = GetCachedNoCoreClosestPoint(next.Contour!, cursor, out _);
            }
            return ordered;
        }

        /// <summary>
        /// The point where the subtree's cutting starts: the innermost ring reached through
        /// single-child links (and the nearest child at each split), at its point nearest the
        /// cursor. A ring narrower than the kerf is entered at its centre.
        /// </summary>
        private CamVector2 ResolvePreferredNoCoreSubtreeEntry(OffsetNode node, CamVector2 currentPt, double kerf)
        {
            var current = node;
            while (current.Children.Count > 0)
            {
                current = current.Children.Count == 1
                    ? current.Children[0]
                    : OrderNoCoreSplitChildren(current.Children, currentPt).FirstOrDefault() ?? current.Children[0];
            }

            if (current.Contour == null || current.Contour.NumberOfVertices == 0)
            {
                return currentPt;
            }

            GetBounds(current.Contour, out var minX, out var minY, out var maxX, out var maxY);
            if (Math.Min(maxX - minX, maxY - minY) < Math.Abs(kerf))
            {
                return GetCachedNoCoreClosestPoint(current.Contour, EstimateCentroid(current.Contour), out _);
            }

            return GetCachedNoCoreClosestPoint(current.Contour, currentPt, out _);
        }

        /// <summary>
        /// Routes the cursor inside the parent ring to the entry of the child subtree. The route
        /// is tried at the step-over grid and, for a ring narrower than the kerf, at half of it.
        /// </summary>
        private bool TryAppendSingleHoleRouteToSubtreeEntry(
            CamPolyline pass,
            CamPolyline boundary,
            OffsetNode child,
            ref CamVector2 currentPt,
            double kerf,
            double stepOver,
            CamVector2 entry)
        {
            if (child.Contour == null || child.Contour.NumberOfVertices == 0)
            {
                return false;
            }

            if (pass.NumberOfVertices == 0)
            {
                pass.AddVertex(currentPt.X, currentPt.Y, 0.0);
            }

            double step = Math.Max(DefaultGapMarkerTolerance, Math.Min(Math.Abs(stepOver), Math.Abs(kerf) > 1e-9 ? Math.Abs(kerf) : Math.Abs(stepOver)));
            if (TryAppendInteriorGridRoute(pass, boundary, ref currentPt, entry, step))
            {
                return true;
            }

            if (_noCoreSplitRestart != null)
            {
                _noCoreSplitRestart.SingleHoleRouteFailed = true;
            }
            return false;
        }

        /// <summary>
        /// The bridge between a parent ring and a split child: the child point nearest the
        /// parent cursor, and the parent point nearest that child point.
        /// </summary>
        private void ResolveSplitChildAnchors(CamPolyline parent, CamPolyline child, CamVector2 parentCursor, out CamVector2 parentAnchor, out CamVector2 childAnchor)
        {
            childAnchor = GetCachedNoCoreClosestPoint(child, parentCursor, out _);
            parentAnchor = GetCachedNoCoreClosestPoint(parent, childAnchor, out _);
        }

        /// <summary>
        /// Once a single-hole route has failed under the armed restart, every split stops at its
        /// entry: the pass is then thrown away and rebuilt by BuildNoCorePass from the same split
        /// state with independent pockets, so no partial child output is kept.
        /// </summary>
        private bool TryRestartWithSplitPass(CamPolyline passPrefix, CamVector2 splitEntryPoint, out CamVector2 restartPoint)
        {
            restartPoint = splitEntryPoint;
            return _noCoreSplitRestart?.SingleHoleRouteFailed == true;
        }

        /// <summary>
        /// The multi-hole pocket: the tree is stitched with each split child as an independent
        /// range; every range is cut as a pass of its own from its entry (a threading hole of its
        /// own), and the rest stays in the returned route. Null when the pocket cannot be routed.
        /// </summary>
        private CamPolyline? BuildNoCoreMultiHolePocketRoute(CamPolyline boundary, CamVector2 start, JobConfig config, List<CamPolyline> threadingPaths, out CamVector2 end)
        {
            end = start;
            bool isCircle = GeometryHelper.TryGetCircleCenterAndRadius(boundary, out CamVector2 center, out _);
            bool ccw = GeometryHelper.IsCounterClockwise(boundary);
            var route = new CamPolyline();
            route.AddVertex(start.X, start.Y);
            CamVector2 current = start;
            CamVector2 centroid = GeometryHelper.GetCentroid(boundary);
            var ranges = new List<(int Start, int End)>();
            foreach (OffsetNode root in ComputeNoCoreTree(boundary, config.NoCoreFinishAllowance, config.NoCoreStepOver, isCircle, center, ccw))
            {
                if (!StitchOffsetTree_InsideOut(root, ref current, route, config, centroid, isCircle, null, ranges))
                {
                    return null;
                }
            }
            end = current;
            if (ranges.Count == 0)
            {
                return route;
            }

            var rest = new CamPolyline();
            int next = 0;
            foreach (var (from, to) in ranges.OrderBy(r => r.Start))
            {
                if (to - from < 1)
                {
                    continue;
                }

                // Marked like the zone routes of partial coreless cutting: an open route that is
                // all pocket body.
                var pocket = new CamPolyline { IsClosed = false, HasLocalNoCoreBody = true };
                AppendRouteVertices(pocket, route, from, to);
                pocket.ContourStartIndex = 0;
                pocket.ContourEndIndex = pocket.NumberOfVertices - 1;
                threadingPaths.Add(pocket);
                AppendRouteVertices(rest, route, next, from - 1);
                next = to + 1;
            }
            AppendRouteVertices(rest, route, next, route.NumberOfVertices - 1);
            return rest;
        }

        // Copies route[from..to]; the move into a removed range becomes straight.
        private static void AppendRouteVertices(CamPolyline target, CamPolyline route, int from, int to)
        {
            for (int i = from; i <= to; i++)
            {
                CamVector2 p = route.GetPointAt(i);
                target.AddVertex(p.X, p.Y, i < to ? route.GetBulgeAt(i) : 0.0);
            }
        }
    }
}

namespace CalneDex
{
    public partial class MainWindow
    {
        // 2D 无芯点选模式：选中轮廓后再按 Shift+N（或按钮）生成。
        private bool _isNoCorePickMode;

        // 局部精修模式与其刀次表（五行修切参数）的保存/运行时副本。
        private bool _isLocalSkimMode;
        private bool _isLocalSkimPassTableActive;
        private string? _localSkimActiveRowsKey;
        private List<PassUiModel>? _localSkimSavedPunchRows;
        private List<PassUiModel>? _localSkimSavedDieRows;
        private string? _localSkimRuntimeRowsKey;
        private List<PassUiModel>? _localSkimRuntimePunchRows;
        private List<PassUiModel>? _localSkimRuntimeDieRows;

        // Scales the click capture radius for segment picks; the radius is never below 0.2.
        private double _arcLeadDefaultRadius = 0.5;

        // 局部无芯点选模式：候选危险区及其目标、所属图元与虚拟边，下标一一对应。
        private CamPolyline? _partialNoCoreTarget;
        private List<CamPolyline> _partialNoCoreTargetOwners = new List<CamPolyline>();
        private List<DestructionZone> _partialNoCoreZones = new List<DestructionZone>();
        private List<CamPolyline> _partialNoCoreZoneTargets = new List<CamPolyline>();
        private List<List<CamPolyline>> _partialNoCoreZoneOwnerGroups = new List<List<CamPolyline>>();
        private List<CamPolyline?> _partialNoCoreZoneVirtualEdges = new List<CamPolyline?>();
        private HashSet<int> _partialNoCoreSelected = new HashSet<int>();
        private List<int> _partialNoCoreSelectionOrder = new List<int>();
        private List<CamPolyline> _partialNoCoreVirtualEdges = new List<CamPolyline>();

        private const int DisplayArcMinSteps = 16;
        private const int SimulationSweepBatchQuadCount = 64;

        private void BtnNoCoreTop_Click(object sender, RoutedEventArgs e)
        {
            StartNoCoreShortcut();
        }

        /// <summary>
        /// With contours selected the coreless paths are generated at once; otherwise the pick
        /// mode starts and the next Shift+N (or the button) generates the picked contours.
        /// </summary>
        private void StartNoCoreShortcut()
        {
            if (_selectedEntities != null && _selectedEntities.Count > 0)
            {
                ExecuteNoCorePickGeneration(_selectedEntities.ToList(), "\n[2D无芯] 选中的图元中没有可生成的闭合轮廓。");
                return;
            }

            if (_isNoCorePickMode)
            {
                WriteLog("\n[2D无芯] 尚未选中轮廓。请先选中闭合轮廓，再按 Shift+N 生成；按 Esc 退出。");
                return;
            }

            if (_isPartialNoCoreMode) ExitPartialNoCoreMode(false);
            if (_isLocalSkimMode) ExitLocalSkimMode(false);
            _isNoCorePickMode = true;
            Cursor = Cursors.Hand;
            WriteLog("\n[2D无芯] ✓ 已进入无芯点选模式：选中闭合轮廓（或穿丝孔）后按 Shift+N 生成，按 Esc 退出。");
        }

        /// <summary>
        /// Generates each closed target as a coreless (full pocket) part. A picked threading
        /// hole inside a target is its start; otherwise the start is the pole of inaccessibility.
        /// </summary>
        private void ExecuteNoCoreShortcutGenerationForTargets(List<CamPolyline> targets, List<CamVector2> manualStarts)
        {
            var baseConfig = GetJobConfigFromUI();
            ClearNoCoreRouteCaches();
            PushUndoState();
            Cursor = Cursors.Wait;
            int okCount = 0;
            try
            {
                foreach (var target in targets)
                {
                    var config = baseConfig.Clone();
                    config.EnableNoCore = true;
                    config.Type = PartType.Die;
                    ApplyPassRowsForType(config);

                    CamVector2 start;
                    var manual = manualStarts.Where(p => GeometryHelper.IsPointInsidePolyline(target, p)).ToList();
                    if (manual.Count > 0)
                    {
                        start = manual[0];
                        config.NoCoreStartPoint = NoCoreStartPoint.UserPoint;
                    }
                    else
                    {
                        start = ComputePoleOfInaccessibility(target, Math.Max(0.01, config.NoCoreStepOver * 0.25));
                    }

                    CamPart part = GenerateSinglePart(target, start, config, true, null);
                    if (part == null || part.Paths.Count == 0)
                    {
                        WriteLog("\n[2D无芯] ⚠ 有一个轮廓未能生成无芯轨迹。");
                        continue;
                    }

                    // The target's previous part (if any) is replaced, as for any regeneration.
                    if (_entityPartMap.TryGetValue(target, out var oldPart) && oldPart != null)
                    {
                        _generatedParts.Remove(oldPart);
                    }
                    part.ThreadingHolePoint ??= start;
                    _generatedParts.Add(part);
                    _entityPartMap[target] = part;
                    Guid entityId = ActiveDocument.EnsureEntityId(target);
                    ActiveDocument.GetOrCreateOperation(entityId, () => new CamOperation { TargetEntityId = entityId })
                        .SetResult(part, config, start, true, false, false);
                    UpdateLastNoCoreParams(config.NoCoreStepOver, config.NoCoreFinishAllowance);
                    okCount++;
                }
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }

            if (okCount > 0)
            {
                _allParts = new List<CamPart>(_generatedParts);
                RebuildSimulationData();
                DrawResults();
                SaveLastSession();
                WriteLog($"\n[2D无芯] ✓ 已生成 {okCount} 个无芯轨迹。");
            }
        }

        /// <summary>
        /// The loaded source contour behind a pick: the entity itself, or for a generated path
        /// the contour it was generated from; null for anything else.
        /// </summary>
        private CamPolyline? ResolveGenerationSelectionSource(CamPolyline entity)
        {
            if (_loadedEntities.Contains(entity))
            {
                return entity.IsAuxiliaryGraphic ? null : entity;
            }

            var ownerPart = _generatedParts.FirstOrDefault(p => p != null && (p.Paths.Contains(entity) || (p.TopPaths?.Contains(entity) ?? false)));
            if (ownerPart == null)
            {
                return null;
            }

            return _entityPartMap.FirstOrDefault(kv => ReferenceEquals(kv.Value, ownerPart)).Key ?? ownerPart.SourceBottom;
        }

        /// <summary>
        /// A threading hole is a point primitive or a circle no larger than the hole threshold.
        /// </summary>
        private static bool IsThreadingHoleEntity(CamPolyline entity, double maxHoleDiameter)
        {
            if (entity == null)
            {
                return false;
            }
            if (entity.NumberOfVertices == 1)
            {
                return true;
            }
            return GeometryHelper.TryGetCircleCenterAndRadius(entity, out _, out double radius) &&
                   radius * 2.0 <= maxHoleDiameter + 0.000001;
        }

        private static bool TryGetHoleCenterFromEntity(CamPolyline entity, out CamVector2 center)
        {
            center = CamVector2.Zero;
            if (entity == null || entity.NumberOfVertices == 0)
            {
                return false;
            }
            if (entity.NumberOfVertices == 1)
            {
                center = entity.GetPointAt(0);
                return true;
            }
            return GeometryHelper.TryGetCircleCenterAndRadius(entity, out center, out _);
        }

        private bool HasGeneratedPaths(CamPolyline source)
        {
            return _entityPartMap.TryGetValue(source, out var part) && part != null && part.Paths.Count > 0;
        }

        private bool IsGeneratedPathEntity(CamPolyline entity)
        {
            return _generatedParts.Any(p => p != null && (p.Paths.Contains(entity) || (p.TopPaths?.Contains(entity) ?? false)));
        }

        private List<CamPolyline> GetConnectedOpenPolylines(CamPolyline seed)
        {
            return CadSelectionHelper.GetConnectedOpenPolylines(seed, _loadedEntities, DefaultGapMarkerTolerance);
        }

        /// <summary>
        /// Joins each connected chain of the open contours into one closed contour. A chain that
        /// does not merge into a single path whose ends meet is counted as failed.
        /// </summary>
        private List<CamPolyline> BuildNoCoreShortcutOpenContourTargets(List<CamPolyline> openContours, out int assembledCount, out int failedCount)
        {
            assembledCount = 0;
            failedCount = 0;
            var result = new List<CamPolyline>();
            var remaining = new HashSet<CamPolyline>(openContours);
            foreach (var seed in openContours)
            {
                if (!remaining.Contains(seed))
                {
                    continue;
                }

                var chain = CadSelectionHelper.GetConnectedOpenPolylines(seed, openContours, DefaultGapMarkerTolerance);
                remaining.ExceptWith(chain);
                // MergePolylines only grows a chain at its end, so a piece joining at the start
                // is merged on a further round.
                var merged = GeometryHelper.MergePolylines(chain, DefaultGapMarkerTolerance);
                while (merged.Count > 1)
                {
                    var again = GeometryHelper.MergePolylines(merged, DefaultGapMarkerTolerance);
                    if (again.Count >= merged.Count)
                    {
                        break;
                    }
                    merged = again;
                }

                if (merged.Count != 1 || merged[0].NumberOfVertices < 3)
                {
                    failedCount++;
                    continue;
                }

                var contour = merged[0];
                var first = contour.GetPointAt(0);
                var last = contour.GetPointAt(contour.NumberOfVertices - 1);
                if (CamVector2.Distance(first, last) > DefaultGapMarkerTolerance)
                {
                    failedCount++;
                    continue;
                }

                // The last vertex repeats the first; the closed contour drops it, and the bulge of
                // the segment into it becomes the closing segment's bulge.
                var closedContour = new CamPolyline { IsClosed = true };
                for (int i = 0; i < contour.NumberOfVertices - 1; i++)
                {
                    var p = contour.GetPointAt(i);
                    closedContour.AddVertex(p.X, p.Y, contour.GetBulgeAt(i));
                }
                contour = closedContour;

                result.Add(contour);
                assembledCount++;
            }

            return result;
        }

        private void BtnPartialNoCore_Click(object sender, RoutedEventArgs e)
        {
            StartPartialNoCoreMode();
        }

        /// <summary>
        /// The selected closed contour is the target (open selections are virtual edges and are
        /// ignored). Fails without an error when nothing is selected.
        /// </summary>
        private bool TryResolvePartialNoCoreTarget(out CamPolyline? target, out List<CamPolyline>? owners, out string? error)
        {
            target = null;
            owners = null;
            error = null;
            if (_selectedEntities == null || _selectedEntities.Count == 0)
            {
                return false;
            }

            var closed = _selectedEntities
                .Select(e => ResolveGenerationSelectionSource(e))
                .Where(e => e != null && e.IsClosed && e.NumberOfVertices >= 2 && !IsThreadingHoleEntity(e, GetCurrentMaxHoleDiameter()))
                .Cast<CamPolyline>()
                .Distinct()
                .ToList();
            if (closed.Count == 0)
            {
                error = "选中的图元中没有闭合轮廓，请先选中一个闭合轮廓作为目标。";
                return false;
            }
            if (closed.Count > 1)
            {
                error = "请只选中一个闭合轮廓作为局部无芯目标。";
                return false;
            }

            target = closed[0];
            owners = new List<CamPolyline> { target };
            return true;
        }

        /// <summary>
        /// One candidate zone per white line (open loaded entity) whose two ends snap onto the
        /// target: the smaller piece the line cuts off.
        /// </summary>
        private List<(CamPolyline Target, List<CamPolyline> Owners, DestructionZone Zone, CamPolyline VirtualEdge)> BuildPartialNoCoreZoneEntriesForTarget(
            CamPolyline target,
            List<CamPolyline> owners)
        {
            var entries = new List<(CamPolyline Target, List<CamPolyline> Owners, DestructionZone Zone, CamPolyline VirtualEdge)>();
            List<CamPolyline> edges = _loadedEntities
                .Where(e => e != null && !e.IsClosed && e.NumberOfVertices >= 2 && !owners.Contains(e) && !IsGeneratedPathEntity(e))
                .ToList();
            foreach (var edge in edges)
            {
                GeometryHelper.BuildCandidateDestructionZones(target, new[] { edge }, DefaultGapMarkerTolerance, out var zones, out _);
                foreach (var zone in zones.Where(z => z.Boundary != null && z.Boundary.NumberOfVertices >= 3))
                {
                    entries.Add((target, owners, zone, edge));
                }
            }
            return entries;
        }

        private List<(CamPolyline Target, List<CamPolyline> Owners, DestructionZone Zone, CamPolyline VirtualEdge)> BuildPartialNoCoreZoneEntriesForAllTargets()
        {
            double holeThreshold = GetCurrentMaxHoleDiameter();
            var entries = new List<(CamPolyline Target, List<CamPolyline> Owners, DestructionZone Zone, CamPolyline VirtualEdge)>();
            foreach (var target in _loadedEntities.Where(e => e != null && e.IsClosed && e.NumberOfVertices >= 2 &&
                                                              !e.IsAuxiliaryGraphic && !IsThreadingHoleEntity(e, holeThreshold) &&
                                                              !IsGeneratedPathEntity(e)).ToList())
            {
                entries.AddRange(BuildPartialNoCoreZoneEntriesForTarget(target, new List<CamPolyline> { target }));
            }
            return entries;
        }

        /// <summary>
        /// Zones already stored for their target (matched by virtual edge) start selected.
        /// </summary>
        private HashSet<int> BuildInitialPartialNoCoreSelection()
        {
            var selected = new HashSet<int>();
            for (int i = 0; i < _partialNoCoreZones.Count; i++)
            {
                var edge = _partialNoCoreZoneVirtualEdges[i];
                var cfg = ResolveStoredPartialNoCoreConfigForGeneration(_partialNoCoreZoneTargets[i]);
                if (edge != null && IsEnabledPartialNoCoreConfig(cfg) && cfg.VirtualEdgeIds.Contains(ActiveDocument.EnsureEntityId(edge)))
                {
                    selected.Add(i);
                }
            }
            return selected;
        }

        /// <summary>
        /// A click toggles the smallest candidate zone under the mouse and stores the target's
        /// partial no-core setting at once.
        /// </summary>
        private void HandlePartialNoCoreClick(Point mousePos)
        {
            if (!_isPartialNoCoreMode)
            {
                return;
            }

            var world = GetMouseWorldPosition(mousePos);
            if (!world.HasValue)
            {
                return;
            }

            var pt = new CamVector2(world.Value.X, world.Value.Y);
            int hitIndex = -1;
            for (int i = 0; i < _partialNoCoreZones.Count; i++)
            {
                var boundary = _partialNoCoreZones[i].Boundary;
                if (boundary == null || !GeometryHelper.IsPointInsidePolyline(boundary, pt))
                {
                    continue;
                }
                if (hitIndex < 0 || _partialNoCoreZones[i].Area < _partialNoCoreZones[hitIndex].Area)
                {
                    hitIndex = i;
                }
            }

            if (hitIndex < 0)
            {
                WriteLog("\n[局部无芯] 未点中候选区域。");
                return;
            }

            PushUndoState();
            bool selected;
            if (_partialNoCoreSelected.Remove(hitIndex))
            {
                _partialNoCoreSelectionOrder.Remove(hitIndex);
                selected = false;
            }
            else
            {
                _partialNoCoreSelected.Add(hitIndex);
                _partialNoCoreSelectionOrder.Add(hitIndex);
                selected = true;
            }

            SavePartialNoCoreConfigForTarget(_partialNoCoreZoneTargets[hitIndex], _partialNoCoreZoneOwnerGroups[hitIndex]);
            DrawResults();
            WriteLog(selected
                ? $"\n[局部无芯] 已标识区域 #{hitIndex + 1}。"
                : $"\n[局部无芯] 已取消区域 #{hitIndex + 1}。");
        }

        /// <summary>
        /// Writes the selected zones of one target, in selection order, into the operations of the
        /// target and its owners; generation reads them there.
        /// </summary>
        private void SavePartialNoCoreConfigForTarget(CamPolyline target, List<CamPolyline> owners)
        {
            var config = new PartialNoCoreConfig();
            foreach (int index in _partialNoCoreSelectionOrder.Where(i => ReferenceEquals(_partialNoCoreZoneTargets[i], target)))
            {
                config.Zones.Add(_partialNoCoreZones[index]);
                var edge = _partialNoCoreZoneVirtualEdges[index];
                if (edge != null)
                {
                    Guid edgeId = ActiveDocument.EnsureEntityId(edge);
                    if (!config.VirtualEdgeIds.Contains(edgeId)) config.VirtualEdgeIds.Add(edgeId);
                }
            }
            config.IsEnabled = config.Zones.Count > 0;

            foreach (var owner in owners.Prepend(target).Distinct())
            {
                Guid entityId = ActiveDocument.EnsureEntityId(owner);
                var operation = ActiveDocument.GetOrCreateOperation(entityId, () => new CamOperation { TargetEntityId = entityId });
                operation.PartialNoCoreConfig = config.Clone();
                operation.MarkDirty();
            }
        }

        private void ExitPartialNoCoreMode(bool log)
        {
            if (!_isPartialNoCoreMode)
            {
                return;
            }

            _isPartialNoCoreMode = false;
            _partialNoCoreTarget = null;
            _partialNoCoreTargetOwners = new List<CamPolyline>();
            _partialNoCoreZones = new List<DestructionZone>();
            _partialNoCoreZoneTargets = new List<CamPolyline>();
            _partialNoCoreZoneOwnerGroups = new List<List<CamPolyline>>();
            _partialNoCoreZoneVirtualEdges = new List<CamPolyline?>();
            _partialNoCoreSelected = new HashSet<int>();
            _partialNoCoreSelectionOrder = new List<int>();
            _partialNoCoreVirtualEdges = new List<CamPolyline>();
            Cursor = Cursors.Arrow;
            DrawResults();
            if (log)
            {
                WriteLog("\n[局部无芯] 已退出局部无芯点选模式，已标识的区域在生成时生效。");
            }
        }

        private static PassUiModel CloneLocalSkimPassRow(PassUiModel row)
        {
            return new PassUiModel
            {
                PassIndex = row.PassIndex,
                PassName = row.PassName,
                CodeName = row.CodeName,
                IsCodeEditable = row.IsCodeEditable,
                Offset = row.Offset,
                Params = row.Params?.Clone() ?? new ConditionParams()
            };
        }

        /// <summary>
        /// The editable segments of a polyline: every segment of a closed one (the closing one
        /// included), n - 1 of an open one.
        /// </summary>
        private static int GetEditableSegmentCount(CamPolyline polyline)
        {
            if (polyline == null || polyline.NumberOfVertices < 2)
            {
                return 0;
            }
            return polyline.IsClosed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        }
    }
}

/*
 * Builds one continuous, open cutting path that runs along every segment of a set of polylines,
 * repeating some segments where one unbroken pass is not possible. TryBuild can first open the
 * chosen polyline at the point nearest the preferred start. It then splits polylines wherever
 * another polyline's vertex lies inside one of their segments, and builds an undirected graph
 * whose nodes merge endpoints on a quantized grid. It checks that the graph is connected, pairs
 * odd-degree nodes so the added shortest paths are as short as the matching finds, and walks the
 * result with Hierholzer's algorithm. The steps become a polyline, with the bulge negated on
 * reversed segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// Result of a successful plan: the route polyline and the summed length of every segment that
    /// the route traverses a second time.
    /// </summary>
    public sealed class LineCutRoutePlan
    {
        /// <summary>
        /// Both values are stored as given; TryBuild passes the built path and the length total
        /// from BuildDuplicateEdges.
        /// </summary>
        public LineCutRoutePlan(CamPolyline path, double duplicatedLength)
        {
            Path = path;
            DuplicatedLength = duplicatedLength;
        }

        public CamPolyline Path { get; }
        public double DuplicatedLength { get; }
    }

    public static class LineCutRoutePlanner
    {
        private const double DefaultTolerance = 1e-4;

        /// <summary>
        /// Overload with no preferred entity, so no polyline is opened and the route starts at the
        /// graph node closest to preferredStart.
        /// </summary>
        public static bool TryBuild(
            IReadOnlyList<CamPolyline> sources,
            CamVector2 preferredStart,
            out LineCutRoutePlan plan,
            out string error,
            double tolerance = DefaultTolerance)
        {
            return TryBuild(sources, preferredStart, null, false, out plan, out error, tolerance);
        }

        /// <summary>
        /// Runs the pipeline in a fixed order, and each stage consumes the previous one's output.
        /// On failure it returns false with plan null and error set; on success error stays empty.
        /// </summary>
        public static bool TryBuild(
            IReadOnlyList<CamPolyline> sources,
            CamVector2 preferredStart,
            CamPolyline preferredStartEntity,
            bool splitPreferredEntityAtStart,
            out LineCutRoutePlan plan,
            out string error,
            double tolerance = DefaultTolerance)
        {
            plan = null;
            error = string.Empty;
            // When splitting is requested, graphStart moves to the point on the entity closest to
            // preferredStart, so that point becomes a real vertex and a graph node to start from.
            var graphSources = PrepareSources(sources, preferredStart, preferredStartEntity, splitPreferredEntityAtStart, tolerance, out var graphStart);
            // Runs after opening, so the new start vertex also splits any other polyline passing
            // through it. Without this, a vertex lying inside another polyline's segment would
            // become a separate node and leave the graph disconnected.
            graphSources = SplitSourcesAtTouchPoints(graphSources, tolerance);

            var graph = BuildGraph(graphSources, tolerance);
            // Reached when every source is null, auxiliary, has fewer than two vertices or has
            // only degenerate segments.
            if (graph.Edges.Count == 0)
            {
                error = "未找到可沿线切割的线段。";
                return false;
            }

            // FindNearestNode needs at least one node, which the edge check above guarantees.
            var startNode = graph.FindNearestNode(graphStart);
            // Every node must be reachable from the start, because the route cannot jump between
            // separate pieces.
            if (!graph.IsConnectedFrom(startNode))
            {
                error = "当前沿线切割只支持单个连通图，请分开点选不连通图形。";
                return false;
            }

            // The duplicated paths leave at most two odd-degree nodes, the start and the chosen
            // end, which is what an Euler trail from startNode needs.
            var duplicateEdges = BuildDuplicateEdges(graph, startNode, out var duplicatedLength);
            var route = BuildEulerRoute(graph, duplicateEdges, startNode);
            if (route.Count == 0)
            {
                error = "沿线切割路线生成失败。";
                return false;
            }

            var path = BuildPath(graph, route);
            if (path.NumberOfVertices < 2)
            {
                error = "沿线切割路线为空。";
                return false;
            }

            plan = new LineCutRoutePlan(path, duplicatedLength);
            return true;
        }

        /// <summary>
        /// Returns the sources unchanged, or an empty array for null, unless splitting was
        /// requested and an entity was given. Only the first list entry that is reference-equal to
        /// the entity is replaced, and only if the split succeeds; otherwise graphStart stays
        /// preferredStart.
        /// </summary>
        private static IReadOnlyList<CamPolyline> PrepareSources(
            IReadOnlyList<CamPolyline> sources,
            CamVector2 preferredStart,
            CamPolyline preferredStartEntity,
            bool splitPreferredEntityAtStart,
            double tolerance,
            out CamVector2 graphStart)
        {
            graphStart = preferredStart;
            if (sources == null || !splitPreferredEntityAtStart || preferredStartEntity == null)
            {
                return sources ?? Array.Empty<CamPolyline>();
            }

            var preparedSources = new List<CamPolyline>(sources.Count);
            var splitDone = false;
            foreach (var source in sources)
            {
                if (!splitDone &&
                    ReferenceEquals(source, preferredStartEntity) &&
                    TrySplitPolylineAtStart(source, preferredStart, tolerance, out var splitSources, out var openedStart))
                {
                    preparedSources.AddRange(splitSources);
                    graphStart = openedStart;
                    splitDone = true;
                }
                else
                {
                    preparedSources.Add(source);
                }
            }

            return preparedSources;
        }

        /// <summary>
        /// Parameters here count segments: 0 is the first vertex, segmentCount is the last, and a
        /// fraction lies inside a segment. Every piece produced begins at the opened start point.
        /// On false the caller keeps the source whole.
        /// </summary>
        private static bool TrySplitPolylineAtStart(
            CamPolyline source,
            CamVector2 preferredStart,
            double tolerance,
            out List<CamPolyline> splitSources,
            out CamVector2 openedStart)
        {
            splitSources = new List<CamPolyline>();
            openedStart = preferredStart;
            if (source == null || source.NumberOfVertices < 2)
            {
                return false;
            }

            var closestPoint = GeometryHelper.GetClosestPointToPolyline(source, preferredStart, out var startParam);
            openedStart = closestPoint;
            var segmentCount = source.NumberOfVertices - 1;

            if (source.IsClosed)
            {
                // A closed polyline becomes a single open ring that starts at the opened point and
                // runs once around, from startParam to startParam + NumberOfVertices. A closed
                // polyline has as many segments as vertices.
                var openedRing = CreateLineCutSourceClone(source);
                openedRing.AddVertex(openedStart.X, openedStart.Y, 0);
                GeometryHelper.ExtractPartialPolyline(openedRing, source, startParam, startParam + source.NumberOfVertices);
                openedRing.ContourStartIndex = 0;
                openedRing.ContourEndIndex = Math.Max(0, openedRing.NumberOfVertices - 1);
                // The minimum length is max(1e-9, tolerance·0.01), which is 1e-6 with the default
                // tolerance.
                if (openedRing.NumberOfVertices < 2 || openedRing.Length <= Math.Max(1e-9, tolerance * 0.01))
                {
                    return false;
                }

                splitSources.Add(openedRing);
                return true;
            }

            // A start within 1e-6 of either end of an open polyline needs no split, since the
            // route can already begin at that end vertex.
            if (startParam <= 1e-6 || segmentCount - startParam <= 1e-6)
            {
                return false;
            }

            // The forward piece runs from the opened point to the last vertex.
            var forward = CreateLineCutSourceClone(source);
            forward.AddVertex(openedStart.X, openedStart.Y, 0);
            GeometryHelper.ExtractPartialPolyline(forward, source, startParam, segmentCount);

            // The reverse piece covers vertex 0 to the opened point. It is seeded with segment 0's
            // bulge, then reversed so it too begins at the opened point.
            var reverse = CreateLineCutSourceClone(source);
            var startVertex = source.GetPointAt(0);
            reverse.AddVertex(startVertex.X, startVertex.Y, source.GetBulgeAt(0));
            GeometryHelper.ExtractPartialPolyline(reverse, source, 0, startParam);
            reverse.Reverse();

            AddNonEmptySplitSource(splitSources, forward, tolerance);
            AddNonEmptySplitSource(splitSources, reverse, tolerance);
            // Succeeds if at least one of the two pieces passed the length check.
            return splitSources.Count > 0;
        }

        /// <summary>
        /// Makes an empty, always-open polyline that keeps the source's flags. Keeping
        /// IsAuxiliaryGraphic means BuildGraph still skips pieces of auxiliary shapes.
        /// </summary>
        private static CamPolyline CreateLineCutSourceClone(CamPolyline source)
        {
            return new CamPolyline
            {
                IsClosed = false,
                IsAuxiliaryGraphic = source.IsAuxiliaryGraphic,
                HasPreDrawnLead = source.HasPreDrawnLead,
                ExplicitCutInPoint = source.ExplicitCutInPoint,
                ExplicitThreadingHole = source.ExplicitThreadingHole
            };
        }

        /// <summary>
        /// Drops pieces with fewer than two vertices or with length at or below max(1e-9,
        /// tolerance·0.01). Kept pieces get a contour range that covers all their vertices.
        /// </summary>
        private static void AddNonEmptySplitSource(List<CamPolyline> splitSources, CamPolyline candidate, double tolerance)
        {
            if (candidate.NumberOfVertices < 2 || candidate.Length <= Math.Max(1e-9, tolerance * 0.01))
            {
                return;
            }

            candidate.ContourStartIndex = 0;
            candidate.ContourEndIndex = Math.Max(0, candidate.NumberOfVertices - 1);
            splitSources.Add(candidate);
        }

        /// <summary>
        /// With fewer than two sources there is no other polyline whose vertices could touch, so
        /// the list is returned as is. When sources are processed, null and sub-two-vertex entries
        /// are dropped.
        /// </summary>
        private static IReadOnlyList<CamPolyline> SplitSourcesAtTouchPoints(IReadOnlyList<CamPolyline> sources, double tolerance)
        {
            if (sources == null || sources.Count <= 1)
            {
                return sources ?? Array.Empty<CamPolyline>();
            }

            // The epsilon serves both as the point distance limit and as the parameter spacing
            // limit in AddSplitParam.
            var epsilon = Math.Max(1e-9, tolerance);
            var vertexCandidates = sources
                .SelectMany((source, sourceIndex) => EnumerateSourceVertices(source, sourceIndex))
                .ToList();
            var preparedSources = new List<CamPolyline>();

            for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                var source = sources[sourceIndex];
                if (source == null || source.NumberOfVertices < 2)
                {
                    continue;
                }

                // Example: an open polyline with three vertices has endParam 2. If another
                // polyline's vertex lies halfway along segment 1, param 1.5 is added, and the
                // pieces become [0,1.5] and [1.5,2].
                var endParam = source.IsClosed ? source.NumberOfVertices : source.NumberOfVertices - 1;
                var splitParams = new List<double> { 0, endParam };
                foreach (var candidate in vertexCandidates)
                {
                    if (candidate.SourceIndex == sourceIndex)
                    {
                        continue;
                    }

                    var closest = GeometryHelper.GetClosestPointToPolyline(source, candidate.Point, out var param);
                    if (CamVector2.DistanceSquared(closest, candidate.Point) > epsilon * epsilon)
                    {
                        continue;
                    }

                    AddSplitParam(splitParams, param, endParam, epsilon);
                }

                splitParams.Sort();
                // Only the two ends remain, so the source is kept whole, still closed if it was
                // closed.
                if (splitParams.Count <= 2)
                {
                    preparedSources.Add(source);
                    continue;
                }

                for (var index = 0; index < splitParams.Count - 1; index++)
                {
                    var start = splitParams[index];
                    var end = splitParams[index + 1];
                    // Near-zero spans would only produce empty pieces.
                    if (end - start <= 1e-8)
                    {
                        continue;
                    }

                    // Each piece is an open clone seeded with its start point and filled by the
                    // extraction; a split closed source therefore becomes open pieces.
                    var split = CreateLineCutSourceClone(source);
                    var startPoint = GeometryHelper.GetPointAtGlobalParam(source, start);
                    split.AddVertex(startPoint.X, startPoint.Y, 0);
                    GeometryHelper.ExtractPartialPolyline(split, source, start, end);
                    AddNonEmptySplitSource(preparedSources, split, epsilon);
                }
            }

            return preparedSources;
        }

        /// <summary>
        /// Tags each vertex with its source index so a polyline is never split by its own vertices;
        /// a null source yields nothing.
        /// </summary>
        private static IEnumerable<(int SourceIndex, CamVector2 Point)> EnumerateSourceVertices(CamPolyline source, int sourceIndex)
        {
            if (source == null)
            {
                yield break;
            }

            for (var i = 0; i < source.NumberOfVertices; i++)
            {
                yield return (sourceIndex, source.GetPointAt(i));
            }
        }

        /// <summary>
        /// Rejects params within tolerance of either end, of a whole number (an existing vertex,
        /// which the graph already joins by position), or of a param already listed. This stops
        /// duplicate or zero-length cuts.
        /// </summary>
        private static void AddSplitParam(List<double> splitParams, double param, double endParam, double tolerance)
        {
            if (param <= tolerance || endParam - param <= tolerance)
            {
                return;
            }

            var rounded = Math.Round(param);
            if (Math.Abs(param - rounded) <= tolerance)
            {
                return;
            }

            if (splitParams.Any(p => Math.Abs(p - param) <= tolerance))
            {
                return;
            }

            splitParams.Add(param);
        }

        /// <summary>
        /// Each non-auxiliary segment with distinct ends becomes one edge carrying its bulge, and
        /// equal endpoints share a node through quantization. A closed polyline also yields index
        /// NumberOfVertices − 1, whose end is read with GetPointAt(NumberOfVertices).
        /// </summary>
        private static RouteGraph BuildGraph(IReadOnlyList<CamPolyline> sources, double tolerance)
        {
            var epsilon = Math.Max(1e-9, tolerance);
            var graph = new RouteGraph(epsilon);
            if (sources == null)
            {
                return graph;
            }

            foreach (var source in sources)
            {
                if (source == null || source.NumberOfVertices < 2 || source.IsAuxiliaryGraphic)
                {
                    continue;
                }

                var segmentCount = source.IsClosed ? source.NumberOfVertices : source.NumberOfVertices - 1;
                for (var i = 0; i < segmentCount; i++)
                {
                    var start = source.GetPointAt(i);
                    var end = source.GetPointAt(i + 1);
                    if (CamVector2.DistanceSquared(start, end) <= epsilon * epsilon)
                    {
                        continue;
                    }
                    graph.AddEdge(start, end, source.GetBulgeAt(i));
                }
            }

            return graph;
        }

        /// <summary>
        /// Each matched pair adds the edge ids of its shortest path, so an edge can appear several
        /// times. Each occurrence is one extra traversal, and its length counts once per
        /// occurrence.
        /// </summary>
        private static List<int> BuildDuplicateEdges(RouteGraph graph, int startNode, out double duplicatedLength)
        {
            duplicatedLength = 0;
            var oddNodes = graph.Nodes.Where(n => graph.Adjacent[n].Count % 2 == 1).ToList();
            var best = ComputeBestOpenMatching(graph, oddNodes, startNode);

            var duplicate = new List<int>();
            foreach (var pair in best.Pairs)
            {
                if (pair.A == pair.B)
                {
                    continue;
                }

                var path = graph.GetShortestPathEdges(pair.A, pair.B);
                duplicate.AddRange(path);
                duplicatedLength += path.Sum(edgeId => graph.Edges[edgeId].Length);
            }
            return duplicate;
        }

        /// <summary>
        /// Tries every node as the route's end. Toggling start and end flips their parity demand:
        /// with odd nodes {1,4}, start 1 and end 4, the set becomes empty and costs 0. With start 0
        /// and end 4 it becomes {1,0}, and pair 1–0 is duplicated. When the end equals the start,
        /// the double toggle leaves the set unchanged, which describes a closed route.
        /// </summary>
        private static MatchingPlan ComputeBestOpenMatching(RouteGraph graph, List<int> oddNodes, int startNode)
        {
            var possibleEnds = new HashSet<int>(graph.Nodes);
            possibleEnds.Add(startNode);
            var best = MatchingPlan.Empty(double.PositiveInfinity);
            foreach (var endNode in possibleEnds)
            {
                var oddSet = new HashSet<int>(oddNodes);
                if (endNode == startNode)
                {
                    Toggle(oddSet, startNode);
                    Toggle(oddSet, startNode);
                }
                else
                {
                    Toggle(oddSet, startNode);
                    Toggle(oddSet, endNode);
                }

                var nodes = oddSet.ToList();
                // Up to 18 nodes the exact bitmask search is used (at most 2^18 masks); above that
                // a greedy pairing keeps the time bounded.
                var plan = nodes.Count <= 18
                    ? ComputeExactMatching(graph, nodes)
                    : ComputeGreedyMatching(graph, nodes);
                if (plan.Cost < best.Cost)
                {
                    best = plan;
                }
            }

            // An infinite best cost falls back to an empty plan, so no edges are duplicated.
            return double.IsFinite(best.Cost) ? best : MatchingPlan.Empty(0);
        }

        /// <summary>
        /// Adds the node if absent, removes it if present: a parity flip.
        /// </summary>
        private static void Toggle(HashSet<int> set, int node)
        {
            if (!set.Add(node))
            {
                set.Remove(node);
            }
        }

        /// <summary>
        /// Memoized bitmask recursion over which nodes are still unpaired. The lowest unpaired node
        /// is always paired with some higher one, so each matching is counted once. Example with
        /// four nodes: mask 1111 tries pairing 0 with 1, 2 or 3, and each choice solves the
        /// remaining two-node mask. Unreachable pairs are skipped; a mask with no valid option
        /// keeps infinite cost.
        /// </summary>
        private static MatchingPlan ComputeExactMatching(RouteGraph graph, List<int> nodes)
        {
            if (nodes.Count == 0)
            {
                return MatchingPlan.Empty(0);
            }

            var memo = new Dictionary<int, MatchingPlan>();

            MatchingPlan Solve(int mask)
            {
                if (mask == 0)
                {
                    return MatchingPlan.Empty(0);
                }
                if (memo.TryGetValue(mask, out var cached))
                {
                    return cached;
                }

                var first = 0;
                while ((mask & (1 << first)) == 0)
                {
                    first++;
                }

                var rest = mask & ~(1 << first);
                var best = MatchingPlan.Empty(double.PositiveInfinity);
                for (var second = first + 1; second < nodes.Count; second++)
                {
                    var secondBit = 1 << second;
                    if ((rest & secondBit) == 0)
                    {
                        continue;
                    }

                    var distance = graph.GetShortestDistance(nodes[first], nodes[second]);
                    if (!double.IsFinite(distance))
                    {
                        continue;
                    }

                    var child = Solve(rest & ~secondBit);
                    var cost = distance + child.Cost;
                    if (cost < best.Cost)
                    {
                        // A new list per improvement keeps memoized child plans unchanged.
                        var pairs = new List<NodePair>(child.Pairs) { new NodePair(nodes[first], nodes[second]) };
                        best = new MatchingPlan(cost, pairs);
                    }
                }

                memo[mask] = best;
                return best;
            }

            return Solve((1 << nodes.Count) - 1);
        }

        /// <summary>
        /// Takes an arbitrary remaining node and pairs it with its nearest remaining node by
        /// shortest-path distance. The result is not guaranteed minimal; repeated distance lookups
        /// come from the cache.
        /// </summary>
        private static MatchingPlan ComputeGreedyMatching(RouteGraph graph, List<int> nodes)
        {
            var remaining = new HashSet<int>(nodes);
            var pairs = new List<NodePair>();
            var cost = 0.0;
            while (remaining.Count >= 2)
            {
                var first = remaining.First();
                remaining.Remove(first);
                var second = remaining.OrderBy(n => graph.GetShortestDistance(first, n)).First();
                remaining.Remove(second);
                pairs.Add(new NodePair(first, second));
                cost += graph.GetShortestDistance(first, second);
            }
            return new MatchingPlan(cost, pairs);
        }

        /// <summary>
        /// Each traversal, whether an original edge or a duplicate occurrence, gets its own usage
        /// number. An edge duplicated twice can therefore be walked three times, while both ends
        /// share one usage so it is consumed once.
        /// </summary>
        private static List<RouteStep> BuildEulerRoute(RouteGraph graph, List<int> duplicateEdges, int startNode)
        {
            var adjacentUsage = graph.Nodes.ToDictionary(n => n, _ => new List<(int Node, int Edge, int Usage)>());
            var edgeUsage = 0;
            foreach (var edge in graph.Edges)
            {
                adjacentUsage[edge.A].Add((edge.B, edge.Id, edgeUsage));
                adjacentUsage[edge.B].Add((edge.A, edge.Id, edgeUsage));
                edgeUsage++;
            }
            foreach (var edgeId in duplicateEdges)
            {
                var edge = graph.Edges[edgeId];
                adjacentUsage[edge.A].Add((edge.B, edge.Id, edgeUsage));
                adjacentUsage[edge.B].Add((edge.A, edge.Id, edgeUsage));
                edgeUsage++;
            }

            // Iterative Hierholzer: the walk follows unused traversals until stuck, then pops.
            // Each popped frame records the edge that reached it, in travel direction from
            // FromNode to Node.
            var used = new HashSet<int>();
            var stack = new Stack<(int Node, int Edge, int FromNode)>();
            var circuit = new List<RouteStep>();
            stack.Push((startNode, -1, -1));

            while (stack.Count > 0)
            {
                var current = stack.Peek();
                var options = adjacentUsage[current.Node];
                var usableIndex = options.FindIndex(entry => !used.Contains(entry.Usage));
                if (usableIndex >= 0)
                {
                    var next = options[usableIndex];
                    used.Add(next.Usage);
                    stack.Push((next.Node, next.Edge, current.Node));
                    continue;
                }

                var done = stack.Pop();
                if (done.Edge >= 0)
                {
                    circuit.Add(new RouteStep(done.FromNode, done.Node, done.Edge));
                }
            }

            // Steps are recorded from the walk's end backwards, so reversing restores order from
            // startNode.
            circuit.Reverse();
            return circuit;
        }

        /// <summary>
        /// Each step's direction is found by comparing the edge's ends with the step. Reversing a
        /// bulged segment negates its bulge. Bulge belongs to a segment's start vertex, so every
        /// step after the first sets it on the previous end vertex, reusing that point as the
        /// shared vertex, and then appends its end.
        /// </summary>
        private static CamPolyline BuildPath(RouteGraph graph, List<RouteStep> route)
        {
            var path = new CamPolyline
            {
                IsClosed = false,
                ContourStartIndex = 0
            };

            foreach (var step in route)
            {
                var edge = graph.Edges[step.EdgeId];
                var forward = edge.A == step.From && edge.B == step.To;
                var start = forward ? edge.Start : edge.End;
                var end = forward ? edge.End : edge.Start;
                var bulge = forward ? edge.Bulge : -edge.Bulge;

                if (path.NumberOfVertices == 0)
                {
                    path.AddVertex(start.X, start.Y, bulge);
                }
                else
                {
                    path.SetBulgeAt(path.NumberOfVertices - 1, bulge);
                }
                path.AddVertex(end.X, end.Y, 0);
            }

            path.ContourEndIndex = Math.Max(0, path.NumberOfVertices - 1);
            return path;
        }

        /// <summary>
        /// An unordered pair of graph node ids joined by one duplicated shortest path.
        /// </summary>
        private readonly struct NodePair
        {
            public NodePair(int a, int b)
            {
                A = a;
                B = b;
            }

            public int A { get; }
            public int B { get; }
        }

        /// <summary>
        /// A matching's total shortest-path cost and its pairs. Empty with infinite cost acts as
        /// the "nothing found yet" starting value.
        /// </summary>
        private readonly struct MatchingPlan
        {
            public MatchingPlan(double cost, List<NodePair> pairs)
            {
                Cost = cost;
                Pairs = pairs;
            }

            public double Cost { get; }
            public List<NodePair> Pairs { get; }

            public static MatchingPlan Empty(double cost)
            {
                return new MatchingPlan(cost, new List<NodePair>());
            }
        }

        /// <summary>
        /// One traversal of an edge from node From to node To, used by BuildPath to choose the
        /// direction.
        /// </summary>
        private readonly struct RouteStep
        {
            public RouteStep(int from, int to, int edgeId)
            {
                From = from;
                To = to;
                EdgeId = edgeId;
            }

            public int From { get; }
            public int To { get; }
            public int EdgeId { get; }
        }

        /// <summary>
        /// An undirected multigraph whose nodes are quantized points, numbered from 0 in first-seen
        /// order. Each edge's Id equals its index in Edges. Its caches are never cleared, so
        /// TryBuild adds every edge before any query.
        /// </summary>
        private sealed class RouteGraph
        {
            private readonly double _tolerance;
            private readonly Dictionary<(long X, long Y), int> _nodeByKey = new Dictionary<(long X, long Y), int>();
            /// <summary>
            /// Keyed by ordered pair, because the edge list depends on direction.
            /// </summary>
            private readonly Dictionary<(int A, int B), List<int>> _pathCache = new Dictionary<(int A, int B), List<int>>();
            /// <summary>
            /// Keyed by unordered pair, because distances are symmetric.
            /// </summary>
            private readonly Dictionary<(int A, int B), double> _distanceCache = new Dictionary<(int A, int B), double>();

            public List<RouteEdge> Edges { get; } = new List<RouteEdge>();
            /// <summary>
            /// Maps each node to its incident edge ids; its keys define the node set.
            /// </summary>
            public Dictionary<int, List<int>> Adjacent { get; } = new Dictionary<int, List<int>>();
            public IEnumerable<int> Nodes => Adjacent.Keys;

            public RouteGraph(double tolerance)
            {
                _tolerance = tolerance;
            }

            /// <summary>
            /// Edge length comes from GetSegmentLength with the bulge, so arcs count by their
            /// curved length.
            /// </summary>
            public void AddEdge(CamVector2 start, CamVector2 end, double bulge)
            {
                var a = GetOrAddNode(start);
                var b = GetOrAddNode(end);
                var id = Edges.Count;
                var length = GeometryHelper.GetSegmentLength(start, end, bulge);
                Edges.Add(new RouteEdge(id, a, b, start, end, bulge, length));
                Adjacent[a].Add(id);
                Adjacent[b].Add(id);
            }

            /// <summary>
            /// Linear scan of all nodes. It throws on an empty graph because of First().
            /// </summary>
            public int FindNearestNode(CamVector2 point)
            {
                var bestDistance = double.MaxValue;
                var best = Adjacent.Keys.First();
                foreach (var node in Adjacent.Keys)
                {
                    var dist = CamVector2.DistanceSquared(GetNodePoint(node), point);
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        best = node;
                    }
                }
                return best;
            }

            /// <summary>
            /// Depth-first search from the start; connected means every node was visited.
            /// </summary>
            public bool IsConnectedFrom(int startNode)
            {
                var visited = new HashSet<int>();
                var stack = new Stack<int>();
                stack.Push(startNode);
                visited.Add(startNode);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    foreach (var edgeId in Adjacent[node])
                    {
                        var edge = Edges[edgeId];
                        var other = edge.A == node ? edge.B : edge.A;
                        if (visited.Add(other))
                        {
                            stack.Push(other);
                        }
                    }
                }
                return visited.Count == Adjacent.Count;
            }

            /// <summary>
            /// Runs a full Dijkstra on a miss but caches only this pair. Unreachable nodes give
            /// positive infinity.
            /// </summary>
            public double GetShortestDistance(int a, int b)
            {
                var key = a <= b ? (a, b) : (b, a);
                if (_distanceCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                var (distTo, _) = RunDijkstra(a);
                var result = distTo.TryGetValue(b, out var d) ? d : double.PositiveInfinity;
                _distanceCache[key] = result;
                return result;
            }

            /// <summary>
            /// Walks predecessor links back from b, then reverses them. When b is unreachable or
            /// equals a, the list is empty.
            /// </summary>
            public List<int> GetShortestPathEdges(int a, int b)
            {
                var key = (a, b);
                if (_pathCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                var (_, prev) = RunDijkstra(a);
                var edges = new List<int>();
                var current = b;
                while (current != a && prev.TryGetValue(current, out var step))
                {
                    edges.Add(step.Edge);
                    current = step.Node;
                }
                edges.Reverse();
                _pathCache[key] = edges;
                return edges;
            }

            /// <summary>
            /// Uses lazy deletion: stale queue entries are processed again with the current best
            /// distance, and their relaxations fail. Strict comparison keeps the first path found
            /// among equal-length ties.
            /// </summary>
            private (Dictionary<int, double> DistTo, Dictionary<int, (int Node, int Edge)> Prev) RunDijkstra(int start)
            {
                var dist = Adjacent.Keys.ToDictionary(n => n, _ => double.PositiveInfinity);
                var prev = new Dictionary<int, (int Node, int Edge)>();
                var queue = new PriorityQueue<int, double>();
                dist[start] = 0;
                queue.Enqueue(start, 0);

                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    var d = dist[node];
                    foreach (var edgeId in Adjacent[node])
                    {
                        var edge = Edges[edgeId];
                        var other = edge.A == node ? edge.B : edge.A;
                        var nd = d + edge.Length;
                        if (nd >= dist[other])
                        {
                            continue;
                        }
                        dist[other] = nd;
                        prev[other] = (node, edgeId);
                        queue.Enqueue(other, nd);
                    }
                }
                return (dist, prev);
            }

            /// <summary>
            /// A new node's id is the current node count, so ids stay dense.
            /// </summary>
            private int GetOrAddNode(CamVector2 point)
            {
                var key = Quantize(point);
                if (_nodeByKey.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                var id = _nodeByKey.Count;
                _nodeByKey[key] = id;
                Adjacent[id] = new List<int>();
                return id;
            }

            /// <summary>
            /// Returns the stored endpoint of the first edge touching the node, which is the first
            /// point merged into it.
            /// </summary>
            private CamVector2 GetNodePoint(int node)
            {
                foreach (var edge in Edges)
                {
                    if (edge.A == node)
                    {
                        return edge.Start;
                    }
                    if (edge.B == node)
                    {
                        return edge.End;
                    }
                }
                return CamVector2.Zero;
            }

            /// <summary>
            /// Rounds each coordinate to a grid cell of size tolerance. With 1e-4, x = 1.23456
            /// gives 12345.6, which rounds to 12346. Points merge only when they fall in the same
            /// cell, so 0.00004 and 0.00006 land in cells 0 and 1.
            /// </summary>
            private (long X, long Y) Quantize(CamVector2 point)
            {
                return (
                    (long)Math.Round(point.X / _tolerance, MidpointRounding.AwayFromZero),
                    (long)Math.Round(point.Y / _tolerance, MidpointRounding.AwayFromZero));
            }
        }

        /// <summary>
        /// Start and End are the segment's own coordinates, not the node's. Bulge is relative to
        /// the Start-to-End direction, and Length is the arc-aware length.
        /// </summary>
        private readonly struct RouteEdge
        {
            public RouteEdge(int id, int a, int b, CamVector2 start, CamVector2 end, double bulge, double length)
            {
                Id = id;
                A = a;
                B = b;
                Start = start;
                End = end;
                Bulge = bulge;
                Length = length;
            }

            public int Id { get; }
            public int A { get; }
            public int B { get; }
            public CamVector2 Start { get; }
            public CamVector2 End { get; }
            public double Bulge { get; }
            public double Length { get; }
        }
    }
}

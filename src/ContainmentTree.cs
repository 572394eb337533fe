using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// Represents an entity in the containment hierarchy tree. Tracks its depth, parent, and children.
    /// </summary>
    public sealed class ContainmentNode
    {
        public CamPolyline Entity { get; }
        public List<ContainmentNode> Children { get; } = new List<ContainmentNode>();
        public int Depth { get; internal set; }
        public ContainmentNode Parent { get; internal set; }

        /// <summary>Area of the entity (absolute value).</summary>
        public double Area { get; }
        /// <summary>Centroid of the entity.</summary>
        public CamVector2 Centroid { get; }

        public ContainmentNode(CamPolyline entity)
        {
            // A null entity throws here, so Build filters out null entries before creating nodes.
            Entity = entity ?? throw new ArgumentNullException(nameof(entity));
            // Area is stored as an absolute value so clockwise and counter-clockwise loops compare
            // the same way in the area tests.
            Area = Math.Abs(entity.Area);
            Centroid = GeometryHelper.GetCentroid(entity);
        }
    }

    /// <summary>
    /// Builds a containment tree from a list of closed polylines using 2D point-in-polygon tests.
    /// Algorithm:
    /// 1. Sort entities by area descending.
    /// 2. For each entity, find the smallest entity (already placed) that contains its centroid.
    /// 3. From that containing entity, the deepest descendant that still contains it becomes its parent.
    /// </summary>
    public sealed class ContainmentTree
    {
        private readonly Dictionary<CamPolyline, ContainmentNode> _nodeMap;

        /// <summary>Root nodes (entities with no parent — the outermost profiles).</summary>
        public IReadOnlyList<ContainmentNode> Roots { get; }

        private ContainmentTree(List<ContainmentNode> roots, Dictionary<CamPolyline, ContainmentNode> nodeMap)
        {
            Roots = roots.AsReadOnly();
            _nodeMap = nodeMap;
        }

        /// <summary>
        /// Builds a containment tree from a list of entities.
        /// Only closed polylines with at least 2 vertices participate in the tree.
        /// Small circular holes are filtered out by diameter.
        /// </summary>
        /// <param name="entities">List of entities (non-closed entities are ignored for tree building).</param>
        /// <param name="smallHoleDiameter">Maximum diameter for a hole to be considered a threading hole (0 = include all).</param>
        public static ContainmentTree Build(IEnumerable<CamPolyline> entities, double smallHoleDiameter = 0)
        {
            var nodeMap = new Dictionary<CamPolyline, ContainmentNode>();
            var roots = new List<ContainmentNode>();

            // A null input gives an empty tree with no roots, not an exception.
            if (entities == null) return new ContainmentTree(roots, nodeMap);

            // Filter to closed polylines only
            var closed = new List<ContainmentNode>();
            foreach (var ent in entities)
            {
                if (ent == null) continue;
                // Open polylines and shapes with fewer than 2 vertices, which includes
                // single-point primitives, never enter the tree. BuildPartGroups picks up single
                // points separately as threading holes.
                if (!ent.IsClosed || ent.NumberOfVertices < 2) continue;

                // Skip small circular holes based on diameter threshold
                if (IsSmallHoleEntity(ent, smallHoleDiameter)) continue;

                closed.Add(new ContainmentNode(ent));
            }

            // Sort by area descending (largest first)
            closed.Sort((a, b) => b.Area.CompareTo(a.Area));

            // Track placed nodes (already assigned to tree) for fast lookups
            var placed = new List<ContainmentNode>();

            foreach (var node in closed)
            {
                ContainmentNode bestParent = null;

                // Search placed (larger) nodes for one containing this entity's centroid
                for (int i = placed.Count - 1; i >= 0; i--)
                {
                    var candidate = placed[i];
                    // The small tolerance stops equal-area duplicates, such as a contour drawn
                    // twice, from containing each other. Without it, two identical loops could
                    // become parent and child.
                    if (candidate.Area <= node.Area + 0.000001) continue; // Must be larger
                    if (!GeometryHelper.IsPointInsidePolyline(candidate.Entity, node.Centroid)) continue;

                    // Also verify at least one vertex of the node is inside the candidate
                    // (helps with CW/CCW normalization edge cases)
                    bool anyVertexInside = false;
                    // At most about 4 vertices are sampled. For example, 10 vertices gives step
                    // 10/4 = 2, which tests vertices 0, 2, 4, 6 and 8. The loop exits at the first
                    // vertex found inside.
                    int sampleCount = Math.Min(node.Entity.NumberOfVertices, 4);
                    int step = Math.Max(1, node.Entity.NumberOfVertices / sampleCount);
                    for (int v = 0; v < node.Entity.NumberOfVertices; v += step)
                    {
                        if (GeometryHelper.IsPointInsidePolyline(candidate.Entity, node.Entity.GetPointAt(v)))
                        {
                            anyVertexInside = true;
                            break;
                        }
                    }

                    if (!anyVertexInside) continue;

                    bestParent = candidate;
                    break; // Found the smallest (deepest) containing parent
                }

                // Because the scan breaks at the first hit, bestParent may be an ancestor rather
                // than the direct parent. FindDirectParent descends from it to correct that.
                if (bestParent != null)
                {
                    // Walk down to find the direct parent (the deepest node that contains this node's centroid)
                    var directParent = FindDirectParent(bestParent, node);
                    node.Parent = directParent;
                    // A parent always has a larger area, so it is always placed earlier and its
                    // Depth is already final when the child reads it.
                    node.Depth = directParent.Depth + 1;
                    directParent.Children.Add(node);
                }
                else
                {
                    node.Parent = null;
                    node.Depth = 0;
                    roots.Add(node);
                }

                placed.Add(node);
                nodeMap[node.Entity] = node;
            }

            return new ContainmentTree(roots, nodeMap);
        }

        /// <summary>
        /// Walks from the best containing ancestor to find the direct geometric parent.
        /// Handles cavities inside outer loops and deeper holes inside cavities.
        /// </summary>
        private static ContainmentNode FindDirectParent(ContainmentNode parent, ContainmentNode node)
        {
            foreach (var child in parent.Children)
            {
                // FindDirectParent descends only by the centroid test and uses the same area
                // tolerance as Build, but it does not repeat Build's vertex sampling.
                if (child.Area <= node.Area + 0.000001) continue;
                if (GeometryHelper.IsPointInsidePolyline(child.Entity, node.Centroid))
                {
                    // This child also contains us; check its children recursively
                    return FindDirectParent(child, node);
                }
            }
            return parent; // No deeper child contains us, so this IS our direct parent
        }

        /// <summary>Gets the containment depth of an entity (0 = outermost, higher = nested deeper).</summary>
        public int GetDepth(CamPolyline entity)
        {
            // -1 marks an entity that is not in the tree, either because it is null, open, a small
            // hole, or from another set. Real depths start at 0.
            if (entity == null) return -1;
            return _nodeMap.TryGetValue(entity, out var node) ? node.Depth : -1;
        }

        /// <summary>Gets the containment node for a specific entity, or null if not found.</summary>
        public ContainmentNode GetNode(CamPolyline entity)
        {
            if (entity == null) return null;
            _nodeMap.TryGetValue(entity, out var node);
            return node;
        }

        /// <summary>Gets the direct parent entity of the given entity, or null if it is a root.</summary>
        public CamPolyline GetParent(CamPolyline entity)
        {
            if (entity == null) return null;
            if (!_nodeMap.TryGetValue(entity, out var node)) return null;
            return node.Parent?.Entity;
        }

        /// <summary>Gets all direct child entities of the given entity.</summary>
        public IReadOnlyList<CamPolyline> GetChildren(CamPolyline entity)
        {
            if (entity == null) return Array.Empty<CamPolyline>();
            if (!_nodeMap.TryGetValue(entity, out var node)) return Array.Empty<CamPolyline>();
            return node.Children.Select(c => c.Entity).ToList().AsReadOnly();
        }

        /// <summary>Gets the outermost ancestor (root node's entity) containing the given entity, or null if not found.</summary>
        public CamPolyline GetGroupRoot(CamPolyline entity)
        {
            if (entity == null) return null;
            if (!_nodeMap.TryGetValue(entity, out var node)) return null;

            var current = node;
            while (current.Parent != null)
                current = current.Parent;
            return current.Entity;
        }

        /// <summary>Gets the maximum nesting depth in the tree.</summary>
        public int GetMaxDepth()
        {
            // An empty tree reports 0, the same value as a tree that holds only roots.
            int max = 0;
            foreach (var kvp in _nodeMap)
            {
                if (kvp.Value.Depth > max) max = kvp.Value.Depth;
            }
            return max;
        }

        /// <summary>Gets all nodes in the tree.</summary>
        public IReadOnlyCollection<ContainmentNode> AllNodes => _nodeMap.Values;

        /// <summary>Gets the number of entities tracked by the tree.</summary>
        public int Count => _nodeMap.Count;

        /// <summary>Returns true if the entity is tracked in the tree (closed, >= 2 vertices, not a small hole).</summary>
        public bool Contains(CamPolyline entity) => entity != null && _nodeMap.ContainsKey(entity);

        /// <summary>
        /// Sorts entities in this tree level by containment (deepest first) then nearest-neighbor.
        /// Entities not in the tree are appended at the end in nearest-neighbor order.
        /// </summary>
        public List<CamPolyline> SortByContainmentThenNearest(IReadOnlyList<CamPolyline> entities)
        {
            if (entities == null || entities.Count == 0) return new List<CamPolyline>();

            // Separate tree members from non-tree members
            var treeMembers = new SortedDictionary<int, List<(CamPolyline ent, CamVector2 pos)>>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
            var nonTreeMembers = new List<(CamPolyline ent, CamVector2 pos)>();

            foreach (var ent in entities)
            {
                if (ent == null) continue;
                var node = GetNode(ent);
                if (node != null)
                {
                    if (!treeMembers.TryGetValue(node.Depth, out var level))
                    {
                        level = new List<(CamPolyline, CamVector2)>();
                        treeMembers[node.Depth] = level;
                    }
                    level.Add((ent, node.Centroid));
                }
                else
                {
                    // Entities with no vertices are placed at the origin, so they tend to be
                    // picked early among the non-tree members.
                    var c = ent.NumberOfVertices > 0 ? GeometryHelper.GetCentroid(ent) : CamVector2.Zero;
                    nonTreeMembers.Add((ent, c));
                }
            }

            var result = new List<CamPolyline>(entities.Count);
            // The nearest-neighbour walk always starts from the origin, and its position carries
            // over from one depth level to the next and then into the non-tree members.
            var prevPos = CamVector2.Zero;

            // Process tree members by depth level, deepest first
            foreach (var kvp in treeMembers)
            {
                var levelNodes = kvp.Value.ToList();
                while (levelNodes.Count > 0)
                {
                    int bestIdx = 0;
                    double bestDist = double.MaxValue;
                    for (int i = 0; i < levelNodes.Count; i++)
                    {
                        // Squared distance is used because the nearest-neighbour choice only needs
                        // to compare distances. Ties keep the earlier index because the test is a
                        // strict less-than.
                        double d = CamVector2.DistanceSquared(prevPos, levelNodes[i].pos);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestIdx = i;
                        }
                    }
                    var picked = levelNodes[bestIdx];
                    result.Add(picked.ent);
                    prevPos = picked.pos;
                    levelNodes.RemoveAt(bestIdx);
                }
            }

            // Append non-tree members in nearest-neighbor order
            var remaining = nonTreeMembers.ToList();
            while (remaining.Count > 0)
            {
                int bestIdx = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double d = CamVector2.DistanceSquared(prevPos, remaining[i].pos);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestIdx = i;
                    }
                }
                var picked = remaining[bestIdx];
                result.Add(picked.ent);
                prevPos = picked.pos;
                remaining.RemoveAt(bestIdx);
            }

            return result;
        }

        /// <summary>
        /// Calculates the axis-aligned bounding box diagonal of a polyline's actual path (arcs included).
        /// </summary>
        private static double GetDiagonal(CamPolyline ent)
        {
            if (ent == null || ent.NumberOfVertices < 2) return 0;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < ent.NumberOfVertices; i++)
            {
                var p = ent.GetPointAt(i);
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            // A closed polyline has a closing segment from the last vertex back to vertex 0, which
            // the modulo below wraps to.
            int maxSegIdx = ent.IsClosed ? ent.NumberOfVertices : ent.NumberOfVertices - 1;
            for (int i = 0; i < maxSegIdx; i++)
            {
                var bulge = ent.GetBulgeAt(i);
                if (Math.Abs(bulge) < 0.000001) continue;
                var p1 = ent.GetPointAt(i);
                var p2 = ent.GetPointAt((i + 1) % ent.NumberOfVertices);
                var ap = GeometryHelper.GetArcParams(p1, p2, bulge);
                double start = ap.StartAngle;
                double sweep = ap.SweepAngle;
                // An arc can reach past its endpoints only at the axis extreme angles. Both PI and
                // -PI are listed so either sign convention of the start angle is covered, and
                // testing the same point twice does not change the bounds.
                foreach (var target in new[] { 0.0, Math.PI/2.0, Math.PI, -Math.PI, -Math.PI/2.0 })
                {
                    double rel = target - start;
                    // Each target angle is normalised into the arc's sweep direction, to [0, 2π)
                    // for positive sweep and (-2π, 0] for negative. For example, start = 0.1 and
                    // sweep = 2.0 puts target π/2 at rel ≈ 1.47, which lies inside the sweep, so
                    // the top of the circle widens the box.
                    if (sweep > 0)
                    {
                        while (rel < 0) rel += 2 * Math.PI;
                        while (rel >= 2 * Math.PI) rel -= 2 * Math.PI;
                        if (rel <= sweep + 1e-9)
                        {
                            double px = ap.Center.X + ap.Radius * Math.Cos(target);
                            double py = ap.Center.Y + ap.Radius * Math.Sin(target);
                            if (px < minX) minX = px;
                            if (py < minY) minY = py;
                            if (px > maxX) maxX = px;
                            if (py > maxY) maxY = py;
                        }
                    }
                    else
                    {
                        while (rel > 0) rel -= 2 * Math.PI;
                        while (rel <= -2 * Math.PI) rel += 2 * Math.PI;
                        if (rel >= sweep - 1e-9)
                        {
                            double px = ap.Center.X + ap.Radius * Math.Cos(target);
                            double py = ap.Center.Y + ap.Radius * Math.Sin(target);
                            if (px < minX) minX = px;
                            if (py < minY) minY = py;
                            if (px > maxX) maxX = px;
                            if (py > maxY) maxY = py;
                        }
                    }
                }
            }

            double dx = maxX - minX, dy = maxY - minY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns true if the entity is a circle whose diameter is within the threshold.
        /// </summary>
        private static bool IsSmallHoleEntity(CamPolyline ent, double maxHoleDiameter)
        {
            if (ent == null || maxHoleDiameter <= 0) return false;
            if (!GeometryHelper.TryGetCircleCenterAndRadius(ent, out _, out double r)) return false;
            // The small tolerance keeps a circle whose diameter exactly equals the threshold
            // counted as a hole despite rounding in the computed radius.
            return (r * 2.0) <= maxHoleDiameter + 0.000001;
        }

        /// <summary>
        /// High-level helper that builds <see cref="PartGroup"/>s from an entity list.
        /// Identifies closed outer profiles as roots, collects all descendants (interior cavities/grids)
        /// as inner cavities, and finds threading holes (point primitives or tiny circles) contained within.
        /// </summary>
        /// <param name="allEntities">All entities from the DXF (closed profiles + threading holes).</param>
        /// <param name="maxHoleDiameter">Threshold to classify circles as threading holes.</param>
        public List<PartGroup> BuildPartGroups(IEnumerable<CamPolyline> allEntities, double maxHoleDiameter)
        {
            var groups = new List<PartGroup>();

            // Without roots, no groups are built, even if threading-hole candidates exist.
            if (Roots.Count == 0) return groups;

            // Identify threading holes explicitly: single-point primitives and small-diameter circles from the original list
            var holeCandidates = new List<CamPolyline>();
            if (allEntities != null)
            {
                foreach (var ent in allEntities)
                {
                    if (ent == null) continue;
                    // A single-vertex entity is always treated as a hole candidate, whatever the
                    // diameter threshold is.
                    if (ent.NumberOfVertices == 1)
                    {
                        holeCandidates.Add(ent);
                    }
                    else if (IsSmallHoleEntity(ent, maxHoleDiameter))
                    {
                        holeCandidates.Add(ent);
                    }
                }
            }

            foreach (var root in Roots)
            {
                var pg = new PartGroup
                {
                    OuterProfile = root.Entity
                };

                CollectDescendants(root, pg.InnerCavities);

                // Check which hole candidates fall within this root's area
                foreach (var holeEnt in holeCandidates)
                {
                    CamVector2 holeCenter;
                    if (holeEnt.NumberOfVertices == 1)
                    {
                        holeCenter = holeEnt.GetPointAt(0);
                    }
                    else
                    {
                        holeCenter = GeometryHelper.GetCentroid(holeEnt);
                    }

                    // Holes are matched only against the root outline. A hole that lies in more
                    // than one overlapping root is added to each of those groups, and a hole
                    // outside every root belongs to none.
                    if (GeometryHelper.IsPointInsidePolyline(root.Entity, holeCenter))
                    {
                        pg.ThreadingHoles.Add(holeEnt);
                    }
                }

                pg.GroupBounds = ComputeGroupBounds(pg);
                groups.Add(pg);
            }

            return groups;
        }

        private static void CollectDescendants(ContainmentNode node, List<CamPolyline> result)
        {
            foreach (var child in node.Children)
            {
                result.Add(child.Entity);
                CollectDescendants(child, result);
            }
        }

        private static Rect2D ComputeGroupBounds(PartGroup pg)
        {
            var bounds = GetEntityBounds(pg.OuterProfile);

            // Group bounds use vertices only, so arc bulges extending past the vertices are not
            // included, unlike in GetDiagonal.
            foreach (var cavity in pg.InnerCavities)
                bounds = Rect2D.Union(bounds, GetEntityBounds(cavity));

            foreach (var hole in pg.ThreadingHoles)
                bounds = Rect2D.Union(bounds, GetEntityBounds(hole));

            return bounds;
        }

        private static Rect2D GetEntityBounds(CamPolyline ent)
        {
            // An empty or null entity returns a zero rectangle at the origin, which a union then
            // stretches to include the origin.
            if (ent == null || ent.NumberOfVertices == 0)
                return new Rect2D(0, 0, 0, 0);

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < ent.NumberOfVertices; i++)
            {
                var p = ent.GetPointAt(i);
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            return new Rect2D(minX, minY, maxX, maxY);
        }
    }
}

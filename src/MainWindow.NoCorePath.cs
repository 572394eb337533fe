/*
 * Builds the pocket-clearing paths that leave no core: it picks a pattern and a start point, and
 * it produces either an outward spiral for round pockets or a tree of inward offset rings. The
 * offset tree is built first, with concentric circles optionally added at its leaves, and is then
 * stitched into one open CamPolyline. Each ring's subtree is cut before the ring itself, so
 * cutting runs from the inside out. Links between rings are straight moves, small arcs or walks
 * along a boundary, and interior jumps follow routes on a grid that are cached per context.
 * Several helpers return the cursor position by ref, and the next step starts from that position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Collections.Concurrent;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fills route with the points to visit after from, ending at to, so that every leg stays
        /// inside boundary. The start point itself is never included. When from and to coincide, it
        /// returns true with an empty route. It returns false only when the boundary is degenerate,
        /// no grid context exists, an endpoint cannot attach to the grid, or no grid path is found.
        /// </summary>
        private bool TryBuildInteriorGridRoute(CamPolyline boundary, CamVector2 from, CamVector2 to, double step, out List<CamVector2> route)
        {
            route = new List<CamVector2>();
            if (boundary == null || boundary.NumberOfVertices < 3)
            {
                return false;
            }

            if (CamVector2.DistanceSquared(from, to) <= 1e-8)
            {
                return true;
            }

            // A straight segment that stays inside the boundary needs no grid. The third argument
            // sets how finely the segment is sampled for this test.
            if (IsSegmentInsidePolygon(boundary, from, to, ContinuousSimulationYieldSampleInterval))
            {
                route.Add(to);
                return true;
            }

            // A null context means no usable grid exists for this boundary and step. Callers such
            // as TryAppendInteriorGridRoute then retry with a finer step.
            var context = GetOrCreateNoCoreGridRouteContext(boundary, step);
            if (context == null)
            {
                return false;
            }

            // The cache key snaps both endpoints to a coarse lattice, at a quarter of the grid
            // step but never below 0.02. For example, step 0.1 gives 0.025 and step 0.04 gives
            // 0.02. A cache hit therefore reuses the route stored for any endpoints that land in
            // the same cells.
            var coarseStep = Math.Max(0.02, context.Step * 0.25);
            var routeKey = new NoCorePointRouteCacheKey(
                QuantizeNoCoreCacheCoord(from.X, coarseStep),
                QuantizeNoCoreCacheCoord(from.Y, coarseStep),
                QuantizeNoCoreCacheCoord(to.X, coarseStep),
                QuantizeNoCoreCacheCoord(to.Y, coarseStep));
            if (context.PointRouteCache.TryGetValue(routeKey, out var cachedRoute))
            {
                route.AddRange(cachedRoute);
                return true;
            }

            // Each endpoint must attach to a grid cell before a path between the cells can be
            // searched.
            if (!TryFindAttachCellOnNoCoreGrid(context, from, out var fromCellX, out var fromCellY) ||
                !TryFindAttachCellOnNoCoreGrid(context, to, out var toCellX, out var toCellY))
            {
                return false;
            }

            if (!TryBuildOrGetNoCoreRawGridRoute(context, (fromCellX, fromCellY), (toCellX, toCellY), out var rawRoute))
            {
                return false;
            }

            // Greedy shortcutting: from the cursor, probe the raw points from the far end
            // backwards and jump to the farthest one reachable by a straight segment inside the
            // boundary. For example, with raw points A, B, C, D, where from→C stays inside but
            // from→D does not, C is added and the next probe starts from C. If no probe passes,
            // selectedIndex stays at rawIndex, so the loop still moves forward by one point and
            // always ends.
            var routeCursor = from;
            var rawIndex = 0;
            while (rawIndex < rawRoute.Length)
            {
                var selectedIndex = rawIndex;
                for (int probeIndex = rawRoute.Length - 1; probeIndex >= rawIndex; probeIndex--)
                {
                    if (IsSegmentInsidePolygon(boundary, routeCursor, rawRoute[probeIndex], 12))
                    {
                        selectedIndex = probeIndex;
                        break;
                    }
                }

                var selectedPoint = rawRoute[selectedIndex];
                if (CamVector2.DistanceSquared(routeCursor, selectedPoint) > 1e-8)
                {
                    route.Add(selectedPoint);
                }

                routeCursor = selectedPoint;
                rawIndex = selectedIndex + 1;
            }

            // The raw grid ends at a cell centre, not at the exact target, so to is appended
            // unless the last kept point already coincides with it.
            if (route.Count == 0 || CamVector2.DistanceSquared(route[route.Count - 1], to) > 1e-8)
            {
                route.Add(to);
            }

            // The reverse route is stored under the swapped key. Forward holds [p1 … pn, to], so
            // reverse holds [pn … p1, from]: the same path walked backwards, again without its
            // starting point and ending on the opposite endpoint.
            var forwardRoute = route.ToArray();
            var reversedRoute = new CamVector2[forwardRoute.Length];
            for (int i = 0; i < forwardRoute.Length - 1; i++)
            {
                reversedRoute[i] = forwardRoute[forwardRoute.Length - 2 - i];
            }
            if (reversedRoute.Length > 0)
            {
                reversedRoute[reversedRoute.Length - 1] = from;
            }

            context.PointRouteCache[routeKey] = forwardRoute;
            context.PointRouteCache[routeKey.Reverse()] = reversedRoute;
            return true;
        }
        /// <summary>
        /// Extends pass with an interior route from currentPt to targetPt and moves currentPt to
        /// the target on success. On failure it returns false and leaves both pass and currentPt
        /// untouched.
        /// </summary>
        private bool TryAppendInteriorGridRoute(CamPolyline pass, CamPolyline boundary, ref CamVector2 currentPt, CamVector2 targetPt, double step)
        {
            if (CamVector2.DistanceSquared(currentPt, targetPt) <= 1e-8)
            {
                return true;
            }

            List<CamVector2> interiorRoute = null;
            // Tries the step, then 0.75 of it, then half of it. Each value is clamped to the range
            // from DefaultGapMarkerTolerance up to 0.2 and de-duplicated by its scaled integer
            // key. For example, step 0.4 gives 0.4, 0.3 and 0.2, which all clamp to 0.2, so only
            // one attempt is made.
            var resolutions = new double[] { step, step * 0.75, step * 0.5 };
            var attemptedResolutions = new HashSet<int>();
            foreach (var resolution in resolutions)
            {
                var clampedResolution = Math.Max(DefaultGapMarkerTolerance, Math.Min(0.2, resolution));
                var resolutionKey = (int)Math.Round(clampedResolution * _safetyClipperScale);
                if (!attemptedResolutions.Add(resolutionKey))
                {
                    continue;
                }

                if (TryBuildInteriorGridRoute(boundary, currentPt, targetPt, clampedResolution, out var candidateRoute))
                {
                    interiorRoute = candidateRoute;
                    break;
                }
            }

            if (interiorRoute == null)
            {
                return false;
            }

            foreach (var point in interiorRoute)
            {
                // The first point of an empty pass becomes its start vertex. Later points skip
                // near-duplicates of the current end vertex.
                if (pass.NumberOfVertices == 0)
                {
                    pass.AddVertex(point.X, point.Y, 0);
                    continue;
                }

                var lastPoint = pass.GetPointAt(pass.NumberOfVertices - 1);
                if (CamVector2.DistanceSquared(lastPoint, point) <= 1e-8)
                {
                    continue;
                }

                // A bulge stored on a vertex shapes the segment to the next vertex, so it is
                // zeroed first to make the connecting move a straight line.
                pass.SetBulgeAt(pass.NumberOfVertices - 1, 0);
                pass.AddVertex(point.X, point.Y, 0);
            }

            currentPt = targetPt;
            return true;
        }

        /// <summary>
        /// Builds an Archimedean spiral around center, r = startRadius + stepOver·θ/(2π), so the
        /// radius grows by one stepOver per turn. The outer radius is the distance from center to
        /// the contour's first vertex, minus the finish allowance. It returns null when stepOver,
        /// the contour or that radius is too small, and endPt stays at startPt in those cases.
        /// </summary>
        private CamPolyline BuildNoCoreSpiralCircle(CamPolyline contour, CamVector2 startPt, double finishAllowance, double stepOver, CamVector2 center, out CamVector2 endPt)
        {
            endPt = startPt;
            if (stepOver <= 1e-6)
            {
                return null;
            }

            if (contour.NumberOfVertices < 2)
            {
                return null;
            }

            var maxRadius = CamVector2.Distance(center, contour.GetPointAt(0)) - Math.Max(0.0, finishAllowance);
            if (maxRadius <= 1e-6)
            {
                return null;
            }

            // The start radius is clamped between max(stepOver/4, 0.0001) and just under the outer
            // radius. The spiral begins on the ray from center through startPt, so the first move
            // is a radial line.
            var startRadius = CamVector2.Distance(center, startPt);
            var minStart = Math.Max(stepOver * 0.25, 0.0001);
            startRadius = Math.Max(startRadius, minStart);
            startRadius = Math.Min(startRadius, maxRadius - 0.0001);
            if (startRadius <= 1e-6)
            {
                startRadius = Math.Max(0.0001, maxRadius * 0.2);
            }

            var startAngle = Math.Atan2(startPt.Y - center.Y, startPt.X - center.X);
            var startArcPt = center + new CamVector2(
                startRadius * Math.Cos(startAngle),
                startRadius * Math.Sin(startAngle));

            var pass = new CamPolyline
            {
                IsClosed = false,
                SuppressPause = true
            };
            pass.AddVertex(startPt.X, startPt.Y, 0);
            if (CamVector2.DistanceSquared(startPt, startArcPt) > 1e-8)
            {
                pass.SetBulgeAt(pass.NumberOfVertices - 1, 0);
                pass.AddVertex(startArcPt.X, startArcPt.Y, 0);
            }

            var bGrow = stepOver / (2 * Math.PI);
            if (bGrow <= 1e-9)
            {
                return pass;
            }

            var currentTheta = 0.0;
            // The angle increment is 0.35·stepOver/r, bounded to between 0.05 and 0.5 rad. Points
            // therefore stay roughly evenly spaced along the arc. For example, stepOver 1 at r = 2
            // gives 0.175 rad, while at r = 0.5 it clamps to 0.5. θ grows positively, so the
            // spiral turns counter-clockwise in standard axes.
            for (double r = startRadius; r < maxRadius - 1e-6;)
            {
                var dTheta = (stepOver * 0.35) / Math.Max(r, 0.0001);
                if (dTheta < 0.05) dTheta = 0.05;
                if (dTheta > 0.5) dTheta = 0.5;

                var nextTheta = currentTheta + dTheta;
                var nextRadius = startRadius + bGrow * nextTheta;
                // The final step is shortened so the spiral ends exactly on the outer radius. That
                // also ends the loop, because r then equals maxRadius.
                if (nextRadius >= maxRadius)
                {
                    nextTheta = (maxRadius - startRadius) / bGrow;
                    nextRadius = maxRadius;
                }

                var nextAngle = startAngle + nextTheta;
                var nextPoint = center + new CamVector2(
                    nextRadius * Math.Cos(nextAngle),
                    nextRadius * Math.Sin(nextAngle));

                pass.SetBulgeAt(pass.NumberOfVertices - 1, 0);
                pass.AddVertex(nextPoint.X, nextPoint.Y, 0);

                currentTheta = nextTheta;
                r = nextRadius;
            }

            if (pass.NumberOfVertices > 0)
            {
                endPt = pass.GetPointAt(pass.NumberOfVertices - 1);
            }

            return pass;
        }
        /// <summary>
        /// An explicit pattern in the config wins. Auto chooses from the contour's bounding box,
        /// with each dimension floored at 1e-6 to avoid dividing by zero.
        /// </summary>
        private NoCorePattern ResolveNoCorePattern(CamPolyline contour, JobConfig config)
        {
            if (config.NoCorePattern != NoCorePattern.Auto)
            {
                return config.NoCorePattern;
            }

            GetBounds(contour, out var minX, out var minY, out var maxX, out var maxY);
            var width = Math.Max(1e-6, maxX - minX);
            var height = Math.Max(1e-6, maxY - minY);
            var lw = Math.Max(width, height) / Math.Max(1e-6, Math.Min(width, height));
            // A long, thin box goes to ZigZag. The threshold is floored at 1.0, and because the
            // long/short ratio is never below 1, a threshold at or below 1 sends every shape to
            // ZigZag. For example, 100×20 gives a ratio of 5.
            if (lw >= Math.Max(1.0, config.NoCoreAutoLwThreshold))
            {
                return NoCorePattern.ZigZag;
            }

            // A box whose sides differ by at most 15% of the longer side goes to Spiral, for
            // example 100×90 gives 0.1. Anything in between goes to ContourParallel, for example
            // 100×70 gives 0.3.
            var aspectDelta = Math.Abs(width - height) / Math.Max(width, height);
            if (aspectDelta <= 0.15)
            {
                return NoCorePattern.Spiral;
            }

            return NoCorePattern.ContourParallel;
        }
        /// <summary>
        /// Computes a bulge for a short arc from start to end whose midpoint is pushed sideways
        /// toward centroid. It returns false when the chord is too short, the push is under 1e-4,
        /// or the resulting bulge is not finite, nearly zero, or larger than 1 in magnitude.
        /// </summary>
        private bool TryComputeStitchBulge(
            CamVector2 start,
            CamVector2 end,
            CamVector2 centroid,
            double stepOver,
            out double bulge)
        {
            bulge = 0.0;
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-6)
            {
                return false;
            }

            var mid = (start + end) * 0.5;
            var dir = end - start;
            var normal = new CamVector2(-dir.Y, dir.X);
            if (normal.LengthSquared() < 1e-9)
            {
                return false;
            }
            normal = CamVector2.Normalize(normal);

            // The perpendicular is flipped so that it points toward the centroid side of the
            // chord. When the centroid sits on the chord's midpoint, the unflipped normal is kept.
            var towardCore = centroid - mid;
            if (towardCore.LengthSquared() > 1e-9 && CamVector2.Dot(normal, towardCore) < 0)
            {
                normal = -normal;
            }

            // The sideways push is the smaller of half the step-over and a quarter of the chord.
            // For example, a chord of 2 with stepOver 1 gives 0.5, and since bulge equals
            // 2·sagitta/chord, that is a bulge of 0.5.
            var offset = Math.Min(stepOver * 0.5, d * 0.25);
            if (offset < 1e-4)
            {
                return false;
            }

            var mid2 = mid + normal * (float)offset;
            if (!TryBulgeThroughPoint(start, mid2, end, out bulge))
            {
                return false;
            }

            if (double.IsNaN(bulge) || double.IsInfinity(bulge))
            {
                return false;
            }
            if (Math.Abs(bulge) < 1e-6)
            {
                return false;
            }
            if (Math.Abs(bulge) > 1.0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fits the circle through three points and returns the bulge of the arc from start to end
        /// that passes through mid. A positive bulge means a counter-clockwise sweep.
        /// </summary>
        private bool TryBulgeThroughPoint(CamVector2 start, CamVector2 mid, CamVector2 end, out double bulge)
        {
            bulge = 0.0;
            var ax = start.X;
            var ay = start.Y;
            var bx = mid.X;
            var by = mid.Y;
            var cx = end.X;
            var cy = end.Y;

            // D is twice the signed area of the triangle formed by the three points. Near zero
            // means the points are collinear and have no circumcircle.
            var D = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(D) < 1e-9)
            {
                return false;
            }

            var a2 = ax * ax + ay * ay;
            var b2 = bx * bx + by * by;
            var c2 = cx * cx + cy * cy;

            var ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / D;
            var uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / D;

            var a1 = Math.Atan2(ay - uy, ax - ux);
            var a2b = Math.Atan2(by - uy, bx - ux);
            var a3 = Math.Atan2(cy - uy, cx - ux);

            var posDiff2 = PositiveAngle(a2b - a1);
            var posDiff3 = PositiveAngle(a3 - a1);

            // If mid lies inside the counter-clockwise sweep from start to end, that sweep is
            // used. Otherwise the arc runs clockwise, and theta is the negative clockwise sweep.
            double theta;
            if (posDiff2 <= posDiff3)
            {
                theta = posDiff3;
            }
            else
            {
                theta = -PositiveAngle(a1 - a3);
            }

            // Sweeps within 1% of a half circle or larger are rejected. Only minor arcs pass, so
            // the bulge tan(θ/4) stays below 1 in magnitude.
            if (Math.Abs(theta) > Math.PI * 0.99)
            {
                return false;
            }

            bulge = Math.Tan(theta / 4.0);
            return true;
        }

        /// <summary>
        /// Wraps any angle into the range [0, 2π).
        /// </summary>
        private static double PositiveAngle(double ang)
        {
            while (ang < 0.0) ang += 2.0 * Math.PI;
            while (ang >= 2.0 * Math.PI) ang -= 2.0 * Math.PI;
            return ang;
        }

        /// <summary>
        /// Picks the cutting start point. The automatic point is always computed as a fallback. A
        /// user point or centroid is accepted only if it lies inside the contour with more than
        /// |kerf| clearance. usedAuto reports the fallback, and userInvalid is set only when the
        /// user-point mode was rejected. Any mode other than UserPoint or Centroid goes straight to
        /// the automatic point.
        /// </summary>
        private CamVector2 ResolveNoCoreStartPoint(
            CamPolyline sourceContour,
            CamVector2 userStart,
            JobConfig config,
            out bool usedAuto,
            out bool userInvalid)
        {
            usedAuto = false;
            userInvalid = false;

            var autoStart = ComputeNoCoreAutoStartPoint(sourceContour, config.NoCoreKerf);
            var userOk = IsPointSafeInside(sourceContour, userStart, config.NoCoreKerf, out _);

            if (config.NoCoreStartPoint == NoCoreStartPoint.UserPoint)
            {
                if (userOk)
                {
                    return userStart;
                }

                userInvalid = true;
                usedAuto = true;
                return autoStart;
            }

            if (config.NoCoreStartPoint == NoCoreStartPoint.Centroid)
            {
                var centroid = EstimateCentroid(sourceContour);
                if (IsPointSafeInside(sourceContour, centroid, config.NoCoreKerf, out _))
                {
                    return centroid;
                }

                usedAuto = true;
                return autoStart;
            }

            usedAuto = true;
            return autoStart;
        }

        /// <summary>
        /// Builds the offset-ring tree by offsetting the whole contour by growing distances, rather
        /// than offsetting each ring again. It returns only the root rings of the first pass;
        /// deeper rings hang under them as Children.
        /// </summary>
        private List<OffsetNode> ComputeNoCoreTree(CamPolyline contour, double finishAllowance, double stepOver,
            bool originalIsCircle, CamVector2 originalCircleCenter, bool originalCircleCcw)
        {
            var rootNodes = new List<OffsetNode>();
            var finalStepOver = Math.Max(0.0001, stepOver);
            var finalFinishAllowance = Math.Max(0.0, finishAllowance);

            // The sign of the offset follows the sign of the contour's area, so the offset always
            // moves the same way relative to the contour's winding, whichever way it is wound.
            var signedArea = contour.Area;
            var orientationSign = signedArea >= 0 ? 1.0 : -1.0;

            GetBounds(contour, out var b_minX, out var b_minY, out var b_maxX, out var b_maxY);
            var b_maxDim = Math.Max(b_maxX - b_minX, b_maxY - b_minY);
            // The pass cap is ceil(largest box side / stepOver) + 4. For example, a 50-wide box
            // with stepOver 2 allows 29 passes. The loop normally stops earlier, when an offset
            // produces nothing.
            var estimatedRings = (int)Math.Ceiling(b_maxDim / finalStepOver) + 4;
            if (estimatedRings < 1)
            {
                estimatedRings = 1;
            }

            var clipperInput = BuildClipperOffsetInput(contour);
            if (clipperInput.Count < 2)
            {
                return rootNodes;
            }

            // The first ring sits at the finish allowance, or one step-over in when the allowance
            // is about zero. Each later pass adds one step-over: an allowance of 0.5 with stepOver
            // 2 gives offsets 0.5, 2.5, 4.5 and so on.
            var initialOffset = finalFinishAllowance <= 1e-9
                ? finalStepOver
                : finalFinishAllowance;

            var parent = new List<OffsetNode>();
            for (int pass = 0; pass < estimatedRings; pass++)
            {
                var offset = initialOffset + pass * finalStepOver;
                var loops = ComputeClipperOffsetLoopsFromInput(clipperInput, orientationSign * offset);
                if (loops.Count == 0)
                {
                    break;
                }

                var children = new List<OffsetNode>();
                foreach (var loop in loops)
                {
                    var normalized = loop;
                    // For an original circle, each offset loop is rebuilt as an exact circle about
                    // the original centre. Its radius is taken from the loop's first vertex, and
                    // it starts at that vertex.
                    if (originalIsCircle && normalized.NumberOfVertices >= 2)
                    {
                        var radius = CamVector2.Distance(originalCircleCenter, normalized.GetPointAt(0));
                        if (radius > 1e-6)
                        {
                            normalized = BuildCircleFromQuarterArcs(
                                originalCircleCenter,
                                radius,
                                originalCircleCcw,
                                normalized.GetPointAt(0));
                        }
                    }

                    // Slivers are dropped. A loop with less than 0.05·stepOver² of area, for
                    // example 0.2 for stepOver 2, does not enter the tree.
                    if (normalized.NumberOfVertices < 2 || Math.Abs(normalized.Area) < finalStepOver * finalStepOver * 0.05)
                    {
                        continue;
                    }

                    var node = new OffsetNode
                    {
                        Contour = normalized
                    };
                    children.Add(node);

                    if (pass == 0)
                    {
                        rootNodes.Add(node);
                    }
                    else
                    {
                        OffsetNode parentNode = null;
                        // A ring's parent comes from the previous pass. With one candidate it is
                        // that one. With several, it is the first whose contour contains this
                        // ring's first vertex, or else the largest by area.
                        if (parent.Count == 1)
                        {
                            parentNode = parent[0];
                        }
                        else if (parent.Count > 1)
                        {
                            var entry = normalized.GetPointAt(0);
                            foreach (var candidate in parent)
                            {
                                if (GeometryHelper.IsPointInsidePolyline(candidate.Contour, entry))
                                {
                                    parentNode = candidate;
                                    break;
                                }
                            }

                            if (parentNode == null)
                            {
                                parentNode = parent.OrderByDescending(p => Math.Abs(p.Contour.Area)).First();
                            }
                        }

                        parentNode?.Children.Add(node);
                    }
                }

                // If every loop of a pass was discarded, deeper passes are not attempted.
                // Otherwise the kept rings become the parents for the next pass.
                if (children.Count == 0)
                {
                    break;
                }

                parent = children;
            }

            return rootNodes;
        }

        /// <summary>
        /// At each leaf that has a contour of at least two vertices, adds a chain of concentric
        /// circles stepping inward by stepOver and then one final circle at radius targetMin. Each
        /// new circle is the only child of the one before. For example, a leaf at distance 5 with
        /// stepOver 2 and targetMin 0.5 gains circles of radius 3, 1 and 0.5. Each circle starts on
        /// the ray from center through the leaf's first vertex.
        /// </summary>
        private void InjectCircleCenters(OffsetNode node, CamVector2 center, double targetMin, double stepOver, bool ccw)
        {
            if (node.Children.Count == 0 && node.Contour != null && node.Contour.NumberOfVertices >= 2)
            {
                var currentPt = node.Contour.GetPointAt(0);
                var currentDist = CamVector2.Distance(center, currentPt);

                if (currentDist > targetMin + 1e-6)
                {
                    var dir = currentPt - center;
                    if (dir.LengthSquared() < 1e-12)
                    {
                        dir = new CamVector2(1, 0);
                    }
                    else
                    {
                        dir = CamVector2.Normalize(dir);
                    }

                    var nextDist = currentDist - stepOver;
                    var lastNode = node;

                    while (nextDist > targetMin + 1e-6)
                    {
                        var nextPt = center + dir * (float)nextDist;
                        var nextCircle = BuildCircleFromQuarterArcs(center, nextDist, ccw, nextPt);

                        var centerNode = new OffsetNode { Contour = nextCircle };
                        lastNode.Children.Add(centerNode);
                        lastNode = centerNode;

                        nextDist -= stepOver;
                    }
                    
                    if (currentDist > targetMin + 1e-6)
                    {
                        var centerPt = center + dir * (float)targetMin;
                        var centerCircle = BuildCircleFromQuarterArcs(center, targetMin, ccw, centerPt);
                        var centerNode = new OffsetNode { Contour = centerCircle };
                        lastNode.Children.Add(centerNode);
                    }
                }
            }
            else
            {
                foreach (var child in node.Children)
                {
                    InjectCircleCenters(child, center, targetMin, stepOver, ccw);
                }
            }
        }

        /// <summary>
        /// Appends the cut for node's subtree to pass, with every child subtree cut before the
        /// node's own ring. currentPt is updated to where the cut ends. When unwindAnchor is given,
        /// the path then walks back along the ring to that point. When independentPocketRanges is
        /// given and the node splits, each child's vertex index range is recorded in it.
        /// </summary>
        private bool StitchOffsetTree_InsideOut(
            OffsetNode node, 
            ref CamVector2 currentPt, 
            CamPolyline pass,
            JobConfig config, 
            CamVector2 centroid, 
            bool originalIsCircle,
            CamVector2? unwindAnchor = null,
            List<(int Start, int End)> independentPocketRanges = null)
        {
            if (node.Children.Count > 0)
            {
                // With one child, the path routes inside this ring to the child's preferred entry
                // and cuts the child's subtree. Control then falls through to the code below,
                // which cuts this node's own ring.
                if (node.Children.Count == 1)
                {
                    var child = node.Children[0];
                    var childEntry = ResolvePreferredNoCoreSubtreeEntry(child, currentPt, config.NoCoreKerf);
                    if (node.Contour == null || node.Contour.NumberOfVertices < 2 ||
                        !TryAppendSingleHoleRouteToSubtreeEntry(pass, node.Contour, child, ref currentPt, config.NoCoreKerf, config.NoCoreStepOver, childEntry))
                    {
                        return false;
                    }

                    if (!StitchOffsetTree_InsideOut(child, ref currentPt, pass, config, centroid, originalIsCircle, null, independentPocketRanges))
                    {
                        return false;
                    }
                }
                else
                {
                    // Split mode with ranges: each child is cut as an independent pocket. The path
                    // moves straight to the child's entry, cuts the subtree with the child anchor
                    // cIn as its unwind target, records the vertex range, and then moves straight
                    // to the parent anchor pIn. The parent's own ring is not cut in this mode. The
                    // recursive call passes no ranges, so nested splits use the other branch.
                    if (independentPocketRanges != null)
                    {
                        var orderedChildren = OrderNoCoreSplitChildren(node.Children, currentPt);
                        var parentCursorPt = currentPt;

                        foreach (var child in orderedChildren)
                        {
                            if (node.Contour == null || node.Contour.NumberOfVertices < 2 || child.Contour == null || child.Contour.NumberOfVertices == 0)
                            {
                                continue;
                            }

                            ResolveSplitChildAnchors(node.Contour, child.Contour, parentCursorPt, out var pIn, out var cIn);
                            var childEntry = ResolvePreferredNoCoreSubtreeEntry(child, parentCursorPt, config.NoCoreKerf);

                            if (pass.NumberOfVertices > 0)
                            {
                                var last = pass.GetPointAt(pass.NumberOfVertices - 1);
                                if (CamVector2.DistanceSquared(last, childEntry) > 1e-8)
                                {
                                    pass.SetBulgeAt(pass.NumberOfVertices - 1, 0.0);
                                    pass.AddVertex(childEntry.X, childEntry.Y, 0.0);
                                }
                            }
                            else
                            {
                                pass.AddVertex(childEntry.X, childEntry.Y, 0.0);
                            }

                            // The range begins at the vertex just placed at the child entry, and
                            // at 0 if the pass was still empty.
                            var childStartIdx = Math.Max(0, pass.NumberOfVertices - 1);
                            var childCursorPt = childEntry;
                            if (!StitchOffsetTree_InsideOut(child, ref childCursorPt, pass, config, centroid, originalIsCircle, 
                                cIn, null))
                            {
                                return false;
                            }
                            var childEndIdx = pass.NumberOfVertices - 1;
                            if (childEndIdx >= childStartIdx)
                            {
                                independentPocketRanges.Add((childStartIdx, childEndIdx));
                            }

                            parentCursorPt = pIn;
                            currentPt = pIn;
                            if (pass.NumberOfVertices > 0)
                            {
                                var last = pass.GetPointAt(pass.NumberOfVertices - 1);
                                if (CamVector2.DistanceSquared(last, parentCursorPt) > 1e-8)
                                {
                                    pass.SetBulgeAt(pass.NumberOfVertices - 1, 0.0);
                                    pass.AddVertex(parentCursorPt.X, parentCursorPt.Y, 0.0);
                                }
                            }
                        }
                        return true;
                    }

                    if (node.Contour == null || node.Contour.NumberOfVertices < 2)
                    {
                        return false;
                    }

                    // A snapshot of the pass before any child is cut, together with the entry
                    // point, lets TryRestartWithSplitPass start over from the same state. That
                    // restart is tried first, and again whenever a child fails to route or stitch.
                    // If it succeeds, the method returns at once.
                    var parentPassPrefix = GeometryHelper.ClonePolyline(pass);
                    var splitEntryPoint = currentPt;

                    bool RestartWithSplitPass(out CamVector2 restartPoint)
                    {
                        return TryRestartWithSplitPass(
                            parentPassPrefix,
                            splitEntryPoint,
                            out restartPoint);
                    }

                    if (RestartWithSplitPass(out var initialRestartPt))
                    {
                        currentPt = initialRestartPt;
                        return true;
                    }

                    foreach (var child in OrderNoCoreSplitChildren(node.Children, currentPt))
                    {
                        if (child.Contour == null || child.Contour.NumberOfVertices == 0)
                        {
                            continue;
                        }

                        var childEntry = ResolvePreferredNoCoreSubtreeEntry(child, currentPt, config.NoCoreKerf);
                        if (!TryAppendSingleHoleRouteToSubtreeEntry(
                                pass,
                                node.Contour,
                                child,
                                ref currentPt,
                                config.NoCoreKerf,
                                config.NoCoreStepOver,
                                childEntry))
                        {
                            if (RestartWithSplitPass(out var restartPt))
                            {
                                currentPt = restartPt;
                                return true;
                            }

                            return false;
                        }

                        if (!StitchOffsetTree_InsideOut(child, ref currentPt, pass, config, centroid, originalIsCircle, null))
                        {
                            if (RestartWithSplitPass(out var restartPt))
                            {
                                currentPt = restartPt;
                                return true;
                            }

                            return false;
                        }
                    }

                    // After all children, the parent ring is cut starting from the point closest
                    // to the cursor. The link to it is a small arc only in SmallArc mode, within
                    // two step-overs and when a valid bulge exists; otherwise it is a straight
                    // move.
                    if (node.Contour != null && node.Contour.NumberOfVertices >= 2)
                    {
                        var closedParentLoop = BuildRingLoopFromClosest(node.Contour, currentPt, out var parentRingEntry);
                        if (closedParentLoop.NumberOfVertices >= 2)
                        {
                            if (pass.NumberOfVertices > 0)
                            {
                                var stitchBulge = 0.0;
                                var stitchDist = CamVector2.Distance(currentPt, parentRingEntry);
                                var maxSmallArcStitch = Math.Max(0.0001, config.NoCoreStepOver * 2.0);
                                if (config.NoCoreStitchMode == NoCoreStitchMode.SmallArc &&
                                    stitchDist <= maxSmallArcStitch &&
                                    TryComputeStitchBulge(
                                    currentPt,
                                    parentRingEntry,
                                    centroid,
                                    config.NoCoreStepOver,
                                    out var smallArcBulge))
                                {
                                    stitchBulge = smallArcBulge;
                                }
                                pass.SetBulgeAt(pass.NumberOfVertices - 1, stitchBulge);
                            }

                            for (int i = 0; i < closedParentLoop.NumberOfVertices; i++)
                            {
                                var pt = closedParentLoop.GetPointAt(i);
                                var b = closedParentLoop.GetBulgeAt(i);
                                pass.AddVertex(pt.X, pt.Y, b);
                            }
                            currentPt = parentRingEntry;
                        }
                    }

                    // An unwind anchor sends the cursor back along the shorter way around this
                    // ring, so the caller resumes from a known point.
                    if (unwindAnchor.HasValue && node.Contour != null && node.Contour.NumberOfVertices >= 2)
                    {
                        if (CamVector2.DistanceSquared(currentPt, unwindAnchor.Value) > 1e-8)
                        {
                            AppendBoundaryShortest(pass, node.Contour, currentPt, unwindAnchor.Value);
                            currentPt = unwindAnchor.Value;
                        }
                    }
                    return true;
                }
            }

            // This point is reached by leaves and after a single child: the node's own ring is cut
            // here.
            if (node.Contour == null || node.Contour.NumberOfVertices < 2)
            {
                return false;
            }

            var boundary = node.Contour;
            var closedLoop = BuildRingLoopFromClosest(boundary, currentPt, out var ringEntry);
            if (closedLoop.NumberOfVertices < 2)
            {
                return false;
            }

            // A gap of up to two step-overs, for example 1.0 when stepOver is 0.5, is bridged by a
            // straight move or a small arc. A longer gap follows the ring's boundary by the
            // shortest way to the ring entry.
            if (pass.NumberOfVertices > 0)
            {
                var dToBoundary = CamVector2.Distance(currentPt, ringEntry);
                var maxSmallArcStitch = Math.Max(0.0001, config.NoCoreStepOver * 2.0);
                if (dToBoundary <= maxSmallArcStitch)
                {
                    var stitchBulge = 0.0;
                    if (config.NoCoreStitchMode == NoCoreStitchMode.SmallArc &&
                        TryComputeStitchBulge(
                        currentPt,
                        ringEntry,
                        centroid,
                        config.NoCoreStepOver,
                        out var smallArcBulge))
                    {
                        stitchBulge = smallArcBulge;
                    }

                    pass.SetBulgeAt(pass.NumberOfVertices - 1, stitchBulge);
                }
                else if (boundary.NumberOfVertices >= 2)
                {
                    AppendBoundaryShortest(pass, boundary, currentPt, ringEntry);
                }
            }

            for (int i = 0; i < closedLoop.NumberOfVertices; i++)
            {
                var pt = closedLoop.GetPointAt(i);
                var b = closedLoop.GetBulgeAt(i);
                pass.AddVertex(pt.X, pt.Y, b);
            }

            // The loop returns to its entry point, so the cursor is set there.
            currentPt = ringEntry;
            if (unwindAnchor.HasValue)
            {
                if (CamVector2.DistanceSquared(currentPt, unwindAnchor.Value) > 1e-8)
                {
                    AppendBoundaryShortest(pass, boundary, currentPt, unwindAnchor.Value);
                    currentPt = unwindAnchor.Value;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the origin for a null or empty contour. Otherwise it returns the cached
        /// automatic start point for this contour and kerf.
        /// </summary>
        private CamVector2 ComputeNoCoreAutoStartPoint(CamPolyline contour, double kerf)
        {
            if (contour == null || contour.NumberOfVertices == 0)
            {
                return CamVector2.Zero;
            }

            return GetCachedNoCoreAutoStartPoint(contour, kerf);
        }

        private bool IsPointSafeInside(CamPolyline contour, CamVector2 pt, double kerf, out double clearance)
        {
            // The clearance is computed before the inside test, so it is reported even for points
            // outside the contour. The sign of the kerf is ignored.
            clearance = GetDistanceToBoundary(contour, pt);
            if (!GeometryHelper.IsPointInsidePolyline(contour, pt))
            {
                return false;
            }

            var safeDistance = Math.Abs(kerf);
            return clearance > safeDistance + 1e-6;
        }

        /// <summary>
        /// Returns the unsigned distance from the point to the nearest point on the contour, using
        /// the cached closest-point lookup.
        /// </summary>
        private double GetDistanceToBoundary(CamPolyline contour, CamVector2 pt)
        {
            var boundary = GetCachedNoCoreClosestPoint(contour, pt, out _);
            return CamVector2.Distance(pt, boundary);
        }

        /// <summary>
        /// Searches for the interior point farthest from the boundary. Square cells covering the
        /// bounding box are refined best-first until no cell can beat the best point found by more
        /// than precision. Degenerate boxes, or boxes whose short side does not exceed precision,
        /// fall back to the centroid.
        /// </summary>
        private CamVector2 ComputePoleOfInaccessibility(CamPolyline contour, double precision)
        {
            GetBounds(contour, out var minX, out var minY, out var maxX, out var maxY);
            var width = maxX - minX;
            var height = maxY - minY;

            if (width <= 1e-6 || height <= 1e-6)
            {
                return EstimateCentroid(contour);
            }

            // The starting cells are squares sized by the shorter side. For example, a 10×4 box
            // gets 4-wide cells centred at x = 2, 6 and 10 with y = 2. The last cell overhangs the
            // box, which is harmless because outside points score negative distances.
            var cellSize = Math.Min(width, height);
            if (cellSize <= precision)
            {
                return EstimateCentroid(contour);
            }

            var h = cellSize / 2.0;
            var queue = new PriorityQueue<PolyCell, double>();

            for (double x = minX; x < maxX; x += cellSize)
            {
                for (double y = minY; y < maxY; y += cellSize)
                {
                    var cell = MakePolyCell(x + h, y + h, h, contour);
                    // PriorityQueue dequeues the smallest priority first, so the cell's upper
                    // bound is negated to take the most promising cell first.
                    queue.Enqueue(cell, -cell.Max);
                }
            }

            // The first best guess is the better of the box centre and the centroid.
            var best = MakePolyCell((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0, contour);

            var centroidCell = MakePolyCell(EstimateCentroid(contour).X, EstimateCentroid(contour).Y, 0, contour);
            if (centroidCell.Dist > best.Dist)
            {
                best = centroidCell;
            }

            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                if (cell.Dist > best.Dist)
                {
                    best = cell;
                }

                // A cell whose upper bound cannot exceed the current best by more than precision
                // is not split further.
                if (cell.Max - best.Dist <= precision)
                {
                    continue;
                }

                var hh = cell.Half / 2.0;
                if (hh <= 1e-6)
                {
                    continue;
                }

                var cx = cell.Center.X;
                var cy = cell.Center.Y;

                var a = MakePolyCell(cx - hh, cy - hh, hh, contour);
                var b = MakePolyCell(cx + hh, cy - hh, hh, contour);
                var c = MakePolyCell(cx - hh, cy + hh, hh, contour);
                var d = MakePolyCell(cx + hh, cy + hh, hh, contour);

                queue.Enqueue(a, -a.Max);
                queue.Enqueue(b, -b.Max);
                queue.Enqueue(c, -c.Max);
                queue.Enqueue(d, -d.Max);
            }

            return best.Center;
        }

        /// <summary>
        /// A cell's upper bound adds its half-diagonal, half·√2, to the distance from its centre.
        /// No point inside the cell can be farther from the boundary than that.
        /// </summary>
        private PolyCell MakePolyCell(double x, double y, double half, CamPolyline contour)
        {
            var center = new CamVector2(x, y);
            var dist = PointToPolylineSignedDistance(contour, center);
            return new PolyCell
            {
                Center = center,
                Half = half,
                Dist = dist,
                Max = dist + half * 1.41421356237
            };
        }
        /// <summary>
        /// Returns a positive distance inside the contour and a negative one outside, which drives
        /// the cell ranking above.
        /// </summary>
        private double PointToPolylineSignedDistance(CamPolyline contour, CamVector2 pt)
        {
            var closest = GeometryHelper.GetClosestPointToPolyline(contour, pt, out var _);
            var d = CamVector2.Distance(pt, closest);
            if (!GeometryHelper.IsPointInsidePolyline(contour, pt))
            {
                return -d;
            }
            return d;
        }

        /// <summary>
        /// Remembers the last step-over and finish allowance. Only a step-over above 1e-9 and a
        /// non-negative finish are stored. The text boxes, when present, are refreshed with the
        /// stored values to two decimals, so rejected input is replaced by the previous value.
        /// </summary>
        private void UpdateLastNoCoreParams(double stepOver, double finish)
        {
            if (stepOver > 1e-9)
            {
                _lastNoCoreStepOver = stepOver;
            }
            if (finish >= 0)
            {
                _lastNoCoreFinish = finish;
            }

            if (TxtNoCoreStepOver != null && _lastNoCoreStepOver > 0)
            {
                TxtNoCoreStepOver.Text = _lastNoCoreStepOver.ToString("F2");
            }
            if (TxtNoCoreFinish != null && _lastNoCoreFinish >= 0)
            {
                TxtNoCoreFinish.Text = _lastNoCoreFinish.ToString("F2");
            }
        }
    }
}

/*
 * Places the bounding boxes of parts on a single sheet with a maximal-rectangles free list. Nest
 * expands items into one instance per copy and sorts them largest area first. For each instance,
 * TryPlaceInstance tries every free rectangle in both allowed orientations and keeps the best
 * candidate by IsBetterCandidate. It converts the chosen spot to sheet coordinates with
 * BuildOffset and builds a moved copy of the part with TransformPart. The free list is then split
 * around the spacing-expanded footprint. The free and occupied lists are shared across the loop
 * and use coordinates relative to the margin corner, so the order of instances decides the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    public sealed class SimpleRowNestingEngine : INestingEngine
    {
        /// <summary>
        /// One entry per requested copy; every copy of an item shares the same Part reference and
        /// its precomputed bounds and area.
        /// </summary>
        private sealed class PartInstance
        {
            public CamPart Part;
            public Rect2D Bounds;
            public double Area;
            public string Name;
        }

        /// <summary>
        /// Top and Right are the far edges the part would reach; the two fit values are the
        /// leftover width and height of the free rectangle.
        /// </summary>
        private sealed class PlacementCandidate
        {
            public double LocalX;
            public double LocalY;
            public double Width;
            public double Height;
            public double FreeWidth;
            public double FreeHeight;
            public bool Rotate90;
            public double Top;
            public double Right;
            public double ShortSideFit;
            public double LongSideFit;
        }

        public NestingResult Nest(IList<NestingItem> items, NestingConfig config)
        {
            var result = new NestingResult();
            // An early return leaves SheetBounds at its default and no placements.
            if (items == null || items.Count == 0)
            {
                result.Message = "没有可排样的零件。";
                return result;
            }

            if (!config.IsValid(out string validationMessage))
            {
                result.Message = validationMessage;
                return result;
            }

            var instances = ExpandItems(items);
            // Largest bounding-box area goes first; List.Sort is not stable, so copies with equal
            // areas have no guaranteed order.
            instances.Sort((a, b) => b.Area.CompareTo(a.Area));

            // Free space is tracked in a frame whose origin is the inner margin corner;
            // BuildOffset adds the margin back.
            double usableWidth = config.SheetWidth - config.Margin * 2;
            double usableHeight = config.SheetHeight - config.Margin * 2;
            result.SheetBounds = new Rect2D(0, 0, config.SheetWidth, config.SheetHeight);

            // Maximal-rectangle style free-space list; placement stays deterministic.
            var freeRects = new List<Rect2D>
            {
                new Rect2D(0, 0, usableWidth, usableHeight)
            };
            // These are exact footprints without spacing, used to reject overlapping candidates;
            // spacing is applied only when the free list is split.
            var occupiedRects = new List<Rect2D>();

            foreach (var inst in instances)
            {
                NestingPlacement placement;
                if (TryPlaceInstance(inst, config, freeRects, occupiedRects, out placement))
                {
                    result.Placements.Add(placement);
                }
                else
                {
                    // Each copy that fails is listed separately, so one part can appear several
                    // times.
                    result.UnplacedParts.Add(inst.Part);
                }
            }

            double usedArea = 0d;
            foreach (var placement in result.Placements)
            {
                // Usage counts bounding boxes, not true part area. For example, a 100 x 50 and a
                // 50 x 50 box on a 1000 x 500 sheet with margin 5 give 7500 / (990 x 490) ≈
                // 0.0155.
                usedArea += placement.Bounds.Width * placement.Bounds.Height;
            }

            double usableArea = usableWidth * usableHeight;
            if (usableArea > 1e-9)
            {
                result.UtilizationRatio = usedArea / usableArea;
            }

            result.Message = result.UnplacedParts.Count == 0 ? "OK" : $"未放置零件：{result.UnplacedParts.Count} 个";
            return result;
        }

        private static bool TryPlaceInstance(
            PartInstance inst,
            NestingConfig config,
            List<Rect2D> freeRects,
            List<Rect2D> occupiedRects,
            out NestingPlacement placement)
        {
            placement = new NestingPlacement();
            // Unrotated is always tried first, and 90 degrees only when allowed.
            bool[] rotations = config.AllowRotate90 ? new[] { false, true } : new[] { false };
            PlacementCandidate best = null;

            foreach (var freeRect in freeRects)
            {
                foreach (bool rotate in rotations)
                {
                    var b = inst.Bounds;
                    double width = rotate ? b.Height : b.Width;
                    double height = rotate ? b.Width : b.Height;
                    // The 1e-6 slack lets a part exactly as large as the free rectangle fit
                    // despite rounding.
                    if (width > freeRect.Width + 1e-6 || height > freeRect.Height + 1e-6)
                    {
                        continue;
                    }

                    // A candidate is always anchored at the free rectangle's minimum corner.
                    var candidateRect = new Rect2D(freeRect.MinX, freeRect.MinY, freeRect.MinX + width, freeRect.MinY + height);
                    // Intersects ignores shared edges, so a part may sit flush against an occupied
                    // footprint.
                    if (OverlapsAny(candidateRect, occupiedRects))
                    {
                        continue;
                    }

                    // For a 300 x 200 free rectangle and a 100 x 150 part the leftovers are 200
                    // and 50, so the short fit is 50 and the long fit 200.
                    double shortSideFit = Math.Min(freeRect.Width - width, freeRect.Height - height);
                    double longSideFit = Math.Max(freeRect.Width - width, freeRect.Height - height);
                    var candidate = new PlacementCandidate
                    {
                        LocalX = freeRect.MinX,
                        LocalY = freeRect.MinY,
                        Width = width,
                        Height = height,
                        FreeWidth = freeRect.Width,
                        FreeHeight = freeRect.Height,
                        Rotate90 = rotate,
                        Top = freeRect.MinY + height,
                        Right = freeRect.MinX + width,
                        ShortSideFit = shortSideFit,
                        LongSideFit = longSideFit
                    };

                    if (IsBetterCandidate(candidate, best))
                    {
                        best = candidate;
                    }
                }
            }

            if (best == null)
            {
                return false;
            }

            // The offset is the sheet position of the placed box's minimum corner, mirrored for
            // the chosen origin corner.
            CamVector2 offset = BuildOffset(best.LocalX, best.LocalY, best.Width, best.Height, config);
            // TransformPart maps the part's bounds so that the minimum corner lands on the offset,
            // and with 90 degrees the box's width and height swap to match best.Width and
            // best.Height.
            CamPart transformed = TransformPart(inst.Part, inst.Bounds, offset, best.Rotate90 ? 90d : 0d);

            placement = new NestingPlacement
            {
                SourcePart = inst.Part,
                PlacedPart = transformed,
                Offset = offset,
                RotationDeg = best.Rotate90 ? 90d : 0d,
                Bounds = new Rect2D(offset.X, offset.Y, offset.X + best.Width, offset.Y + best.Height),
                Name = inst.Name
            };

            double spacing = config.Spacing;
            // Growing the footprint by Spacing on every side removes that band from the free
            // space, so later parts anchor at least Spacing away: a 100 x 50 part at (0,0) with
            // spacing 2 splits free space around (-2,-2)-(102,52).
            var expandedOccupied = new Rect2D(
                best.LocalX - spacing,
                best.LocalY - spacing,
                best.LocalX + best.Width + spacing,
                best.LocalY + best.Height + spacing);

            SplitFreeRects(freeRects, expandedOccupied);
            // The recorded footprint is not expanded; see the note on occupiedRects.
            occupiedRects.Add(new Rect2D(best.LocalX, best.LocalY, best.LocalX + best.Width, best.LocalY + best.Height));
            return true;
        }

        private static bool IsBetterCandidate(PlacementCandidate candidate, PlacementCandidate currentBest)
        {
            if (currentBest == null)
            {
                return true;
            }

            // Prefer lower placements first, then leftmost, then the tighter fit.
            int cmpTop = CompareWithTolerance(candidate.Top, currentBest.Top);
            if (cmpTop != 0)
            {
                return cmpTop < 0;
            }

            int cmpLeft = CompareWithTolerance(candidate.LocalX, currentBest.LocalX);
            if (cmpLeft != 0)
            {
                return cmpLeft < 0;
            }

            int cmpShort = CompareWithTolerance(candidate.ShortSideFit, currentBest.ShortSideFit);
            if (cmpShort != 0)
            {
                return cmpShort < 0;
            }

            int cmpLong = CompareWithTolerance(candidate.LongSideFit, currentBest.LongSideFit);
            if (cmpLong != 0)
            {
                return cmpLong < 0;
            }

            // On a full tie the unrotated orientation is kept.
            if (candidate.Rotate90 != currentBest.Rotate90)
            {
                return !candidate.Rotate90;
            }

            // This last test is strict and has no tolerance, so on an exact tie the candidate
            // found first stays best.
            return candidate.Right < currentBest.Right;
        }

        private static int CompareWithTolerance(double a, double b)
        {
            // Values within 1e-6 of each other count as equal, so the next key in
            // IsBetterCandidate decides.
            const double eps = 1e-6;
            if (a < b - eps) return -1;
            if (a > b + eps) return 1;
            return 0;
        }

        /// <summary>
        /// Every free rectangle that overlaps the occupied box is removed and replaced by up to
        /// four overlapping strips: left, right, below and above it. With spacing 0, placing
        /// (0,0)-(100,50) in free (0,0)-(990,490) leaves (100,0)-(990,490) and (0,50)-(990,490);
        /// the zero-width pieces are dropped. The loop runs backwards so RemoveAt does not skip
        /// entries. New pieces are collected apart and added after the loop so they are not split
        /// again.
        /// </summary>
        private static void SplitFreeRects(List<Rect2D> freeRects, Rect2D occupied)
        {
            var generated = new List<Rect2D>();

            for (int i = freeRects.Count - 1; i >= 0; i--)
            {
                var free = freeRects[i];
                if (!Intersects(free, occupied))
                {
                    continue;
                }

                freeRects.RemoveAt(i);

                AddFreeRect(generated, new Rect2D(free.MinX, free.MinY, occupied.MinX, free.MaxY));
                AddFreeRect(generated, new Rect2D(occupied.MaxX, free.MinY, free.MaxX, free.MaxY));
                AddFreeRect(generated, new Rect2D(free.MinX, free.MinY, free.MaxX, occupied.MinY));
                AddFreeRect(generated, new Rect2D(free.MinX, occupied.MaxY, free.MaxX, free.MaxY));
            }

            freeRects.AddRange(generated);
            // Pieces lying inside another are removed, then the list is ordered by MinY and then
            // MinX so the scan order, and with it the result on exact ties, is fixed.
            PruneContainedFreeRects(freeRects);
            freeRects.Sort((a, b) =>
            {
                int cmp = a.MinY.CompareTo(b.MinY);
                return cmp != 0 ? cmp : a.MinX.CompareTo(b.MinX);
            });
        }

        private static bool Intersects(Rect2D a, Rect2D b)
        {
            const double eps = 1e-6;
            // Overlap is strict with a 1e-6 margin, so boxes that only share an edge do not
            // intersect.
            return a.MinX < b.MaxX - eps && a.MaxX > b.MinX + eps && a.MinY < b.MaxY - eps && a.MaxY > b.MinY + eps;
        }

        private static void AddFreeRect(List<Rect2D> rects, Rect2D rect)
        {
            const double eps = 1e-6;
            if (rect.Width <= eps || rect.Height <= eps)
            {
                return;
            }

            rects.Add(rect);
        }

        /// <summary>
        /// Removes every rectangle contained in another, comparing all pairs. Iterating i backwards
        /// keeps lower indices valid after RemoveAt. For identical duplicates the later copy is
        /// removed first, and the earlier one then survives because its twin is gone.
        /// </summary>
        private static void PruneContainedFreeRects(List<Rect2D> freeRects)
        {
            for (int i = freeRects.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < freeRects.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    if (Contains(freeRects[j], freeRects[i]))
                    {
                        freeRects.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        private static bool Contains(Rect2D outer, Rect2D inner)
        {
            const double eps = 1e-6;
            // Containment allows 1e-6 slack so rounding does not keep near-identical pieces.
            return inner.MinX >= outer.MinX - eps && inner.MinY >= outer.MinY - eps && inner.MaxX <= outer.MaxX + eps && inner.MaxY <= outer.MaxY + eps;
        }

        private static bool OverlapsAny(Rect2D candidate, List<Rect2D> occupiedRects)
        {

            foreach (var occ in occupiedRects)
            {
                if (Intersects(candidate, occ))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Local coordinates grow from the margin corner; right or top origins mirror them across
        /// the usable area. On a 1000-wide sheet with margin 5, a 100-wide part at localX 0 gets x
        /// = 1000 - 5 - 100 - 0 = 895 for BottomRight. Any other origin value only adds the margin.
        /// </summary>
        private static CamVector2 BuildOffset(double localX, double localY, double width, double height, NestingConfig config)
        {
            double x = localX + config.Margin;
            double y = localY + config.Margin;

            if (config.Origin == NestingOrigin.BottomRight)
            {
                x = config.SheetWidth - config.Margin - width - localX;
            }
            else if (config.Origin == NestingOrigin.TopLeft)
            {
                y = config.SheetHeight - config.Margin - height - localY;
            }
            else if (config.Origin == NestingOrigin.TopRight)
            {
                x = config.SheetWidth - config.Margin - width - localX;
                y = config.SheetHeight - config.Margin - height - localY;
            }

            return new CamVector2(x, y);
        }

        /// <summary>
        /// Items with a null part are skipped, and bounds are computed once per item. A Quantity
        /// set to zero or below after construction produces no copies.
        /// </summary>
        private static List<PartInstance> ExpandItems(IList<NestingItem> items)
        {
            var instances = new List<PartInstance>();
            foreach (var item in items)
            {
                if (item.Part == null)
                {
                    continue;
                }

                var bounds = GetPartBounds(item.Part);
                double area = bounds.Width * bounds.Height;
                for (int i = 0; i < item.Quantity; i++)
                {
                    instances.Add(new PartInstance
                    {
                        Part = item.Part,
                        Bounds = bounds,
                        Area = area,
                        Name = item.Name
                    });
                }
            }
            return instances;
        }

        /// <summary>
        /// Unions the boxes of both source outlines and every bottom and top path, skipping null or
        /// vertex-less polylines. A part with no geometry gets a zero-size box at the origin, which
        /// has area 0, sorts last and fits in any free rectangle.
        /// </summary>
        internal static Rect2D GetPartBounds(CamPart part)
        {
            Rect2D bounds = Rect2D.Empty;
            bool has = false;

            void AccumulatePolyline(CamPolyline pl)
            {
                if (pl == null || pl.NumberOfVertices <= 0)
                {
                    return;
                }

                var b = GetPolylineBounds(pl);
                // The first box is taken directly rather than merged with Empty.
                bounds = has ? Rect2D.Union(bounds, b) : b;
                has = true;
            }

            AccumulatePolyline(part.SourceBottom);
            AccumulatePolyline(part.SourceTop);

            if (part.Paths != null)
            {
                foreach (var pl in part.Paths)
                {
                    AccumulatePolyline(pl);
                }
            }

            if (part.TopPaths != null)
            {
                foreach (var pl in part.TopPaths)
                {
                    AccumulatePolyline(pl);
                }
            }

            if (!has)
            {
                bounds = new Rect2D(0, 0, 0, 0);
            }

            return bounds;
        }

        private static Rect2D GetPolylineBounds(CamPolyline pl)
        {
            var bounds = Rect2D.Empty;
            bool hasBounds = false;

            // A closed polyline includes the segment from the last vertex back to the start. An
            // open one has one segment fewer, so a single-vertex open polyline has none and falls
            // back to its point.
            int segmentCount = pl.IsClosed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                var p1 = pl.GetPointAt(i);
                var p2 = pl.GetPointAt(i + 1);
                double bulge = pl.GetBulgeAt(i);

                // Bulges below 1e-8 are treated as straight, and the segment's box is just its two
                // endpoints.
                if (Math.Abs(bulge) < 1e-8)
                {
                    var seg = new Rect2D(p1.X, p1.Y, p2.X, p2.Y);
                    bounds = hasBounds ? Rect2D.Union(bounds, seg) : seg;
                    hasBounds = true;
                }
                else
                {
                    // The helper's center, radius, start angle and sweep angle feed BoundsFromArc.
                    var arc = GeometryHelper.GetArcParams(p1, p2, bulge);
                    var arcBounds = BoundsFromArc(arc.Center, arc.Radius, arc.StartAngle, arc.SweepAngle);
                    bounds = hasBounds ? Rect2D.Union(bounds, arcBounds) : arcBounds;
                    hasBounds = true;
                }
            }

            if (!hasBounds)
            {
                var p = pl.GetPointAt(0);
                bounds = new Rect2D(p.X, p.Y, p.X, p.Y);
            }

            return bounds;
        }

        /// <summary>
        /// Takes the box of the two arc endpoints and adds each axis-extreme point (0, 90, 180, 270
        /// degrees) that the sweep passes. For center (0,0), radius 10, start π/4 and sweep π/2,
        /// the endpoints (±7.07, 7.07) plus the top point (0,10) give (-7.07,7.07)-(7.07,10).
        /// </summary>
        private static Rect2D BoundsFromArc(CamVector2 center, double radius, double startAngle, double sweepAngle)
        {
            var bounds = Rect2D.Empty;
            bool has = false;

            var p1 = new CamVector2(center.X + radius * Math.Cos(startAngle), center.Y + radius * Math.Sin(startAngle));
            var p2 = new CamVector2(center.X + radius * Math.Cos(startAngle + sweepAngle), center.Y + radius * Math.Sin(startAngle + sweepAngle));
            bounds = Rect2D.Union(bounds, new Rect2D(p1.X, p1.Y, p2.X, p2.Y));
            has = true;

            double[] axisAngles = new[] { 0, Math.PI / 2, Math.PI, Math.PI * 1.5 };
            foreach (var angle in axisAngles)
            {
                if (!IsAngleOnSweep(angle, startAngle, sweepAngle))
                {
                    continue;
                }

                var p = new CamVector2(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                bounds = Rect2D.Union(bounds, new Rect2D(p.X, p.Y, p.X, p.Y));
            }

            return has ? bounds : Rect2D.Empty;
        }

        private static bool IsAngleOnSweep(double angle, double start, double sweep)
        {
            // All angles are brought into [0, 2π) so one comparison scheme works whatever the
            // input range.
            double normalized = NormalizeAngle(angle);
            double s = NormalizeAngle(start);
            double e = NormalizeAngle(start + sweep);

            // A positive sweep runs counterclockwise from s to e. When e has wrapped below s, the
            // arc covers both ends of the range: start 350° with sweep +20° gives s = 350°, e =
            // 10°, and angle 0 is on the sweep.
            if (sweep >= 0)
            {
                if (s <= e)
                {
                    return normalized >= s && normalized <= e;
                }

                return normalized >= s || normalized <= e;
            }

            // A negative sweep is the mirror case, running clockwise from s down to e.
            if (s >= e)
            {
                return normalized <= s && normalized >= e;
            }

            return normalized <= s || normalized >= e;
        }

        private static double NormalizeAngle(double a)
        {
            const double twoPi = Math.PI * 2;
            while (a < 0) a += twoPi;
            while (a >= twoPi) a -= twoPi;
            return a;
        }

        /// <summary>
        /// Builds a placed copy without touching the source. Every path and source outline is
        /// cloned, the config is cloned, and the listed scalar and point properties are copied. All
        /// geometry and reference points are then moved with the same mapping: subtract the bounds'
        /// minimum corner, rotate within the box, add the offset. Properties left out of the
        /// initializer keep the values the constructor or the property defaults give them.
        /// </summary>
        internal static CamPart TransformPart(CamPart part, Rect2D partBounds, CamVector2 offset, double rotationDeg)
        {
            var paths = new List<CamPolyline>();
            foreach (var p in part.Paths)
            {
                paths.Add(GeometryHelper.ClonePolyline(p));
            }

            List<CamPolyline> topPaths = null;
            if (part.TopPaths != null)
            {
                topPaths = new List<CamPolyline>();
                foreach (var p in part.TopPaths)
                {
                    topPaths.Add(GeometryHelper.ClonePolyline(p));
                }
            }

            // The constructor first reads taper, compensation and height from the cloned config;
            // the initializer runs afterwards, so the source part's own values win.
            var cloned = new CamPart(paths, part.Config.Clone(), topPaths)
            {
                TaperAngle = part.TaperAngle,
                UseTaperComp = part.UseTaperComp,
                TaperCompValue = part.TaperCompValue,
                Height = part.Height,
                IsExplicit4Axis = part.IsExplicit4Axis,
                SourceBottom = part.SourceBottom != null ? GeometryHelper.ClonePolyline(part.SourceBottom) : null,
                SourceTop = part.SourceTop != null ? GeometryHelper.ClonePolyline(part.SourceTop) : null,
                UKeySlantThreading = part.UKeySlantThreading,
                UKeyBottomThreadPointB = part.UKeyBottomThreadPointB,
                UKeyTopThreadPointT = part.UKeyTopThreadPointT,
                UKeyDieCenterReference = part.UKeyDieCenterReference,
                UKeyBottomCenterReference = part.UKeyBottomCenterReference,
                UKeyTopCenterReference = part.UKeyTopCenterReference,
                ThreadingHolePoint = part.ThreadingHolePoint,
                IsFourAxisNoCore = part.IsFourAxisNoCore,
                FourAxisNoCoreBottomCenter = part.FourAxisNoCoreBottomCenter,
                FourAxisNoCoreTopCenter = part.FourAxisNoCoreTopCenter,
                FourAxisNoCoreCenterSource = part.FourAxisNoCoreCenterSource,
                FourAxisNoCoreCenterFromSlantThreading = part.FourAxisNoCoreCenterFromSlantThreading,
                FourAxisNoCoreStage3ExportSegments = part.FourAxisNoCoreStage3ExportSegments.Select(meta => meta.Clone()).ToList(),
                SourceTemplate = part.SourceTemplate ?? part.SourceBottom
            };

            // Ratios are copied and points moved; with no links the clone keeps its own new empty
            // list.
            if (part.UserSyncLines != null && part.UserSyncLines.Count > 0)
            {
                cloned.UserSyncLines = new List<SyncLink>(part.UserSyncLines.Count);
                foreach (var link in part.UserSyncLines)
                {
                    cloned.UserSyncLines.Add(new SyncLink
                    {
                        BottomRatio = link.BottomRatio,
                        TopRatio = link.TopRatio,
                        BottomPoint = Transform(link.BottomPoint),
                        TopPoint = Transform(link.TopPoint),
                        IsSelected = link.IsSelected
                    });
                }
            }

            TransformPolylineList(cloned.Paths, partBounds, offset, rotationDeg);
            if (cloned.TopPaths != null)
            {
                TransformPolylineList(cloned.TopPaths, partBounds, offset, rotationDeg);
            }

            // Single outlines are wrapped in an array to reuse the list transform in place.
            if (cloned.SourceBottom != null) TransformPolylineList(new[] { cloned.SourceBottom }, partBounds, offset, rotationDeg);
            if (cloned.SourceTop != null) TransformPolylineList(new[] { cloned.SourceTop }, partBounds, offset, rotationDeg);

            // Each optional point is moved only when set, so unset ones stay null.
            if (cloned.ThreadingHolePoint.HasValue)
            {
                cloned.ThreadingHolePoint = Transform(cloned.ThreadingHolePoint.Value);
            }
            if (cloned.UKeyBottomThreadPointB.HasValue)
            {
                cloned.UKeyBottomThreadPointB = Transform(cloned.UKeyBottomThreadPointB.Value);
            }
            if (cloned.UKeyTopThreadPointT.HasValue)
            {
                cloned.UKeyTopThreadPointT = Transform(cloned.UKeyTopThreadPointT.Value);
            }
            if (cloned.UKeyBottomCenterReference.HasValue)
            {
                cloned.UKeyBottomCenterReference = Transform(cloned.UKeyBottomCenterReference.Value);
            }
            if (cloned.UKeyTopCenterReference.HasValue)
            {
                cloned.UKeyTopCenterReference = Transform(cloned.UKeyTopCenterReference.Value);
            }
            if (cloned.FourAxisNoCoreBottomCenter.HasValue)
            {
                cloned.FourAxisNoCoreBottomCenter = Transform(cloned.FourAxisNoCoreBottomCenter.Value);
            }
            if (cloned.FourAxisNoCoreTopCenter.HasValue)
            {
                cloned.FourAxisNoCoreTopCenter = Transform(cloned.FourAxisNoCoreTopCenter.Value);
            }

            return cloned;

            // Uses the same mapping as TransformPolylineList so reference points stay aligned with
            // the moved geometry.
            CamVector2 Transform(CamVector2 p)
            {
                return ApplyRotation(p - new CamVector2(partBounds.MinX, partBounds.MinY), partBounds.Width, partBounds.Height, rotationDeg) + offset;
            }
        }

        /// <summary>
        /// Vertices and event positions are rewritten in place, so callers must pass clones. Bulges
        /// are left as they are: each quarter-turn mapping has determinant +1, so arc direction is
        /// preserved.
        /// </summary>
        private static void TransformPolylineList(IEnumerable<CamPolyline> polylines, Rect2D bounds, CamVector2 offset, double rotationDeg)
        {
            foreach (var pl in polylines)
            {
                if (pl == null)
                {
                    continue;
                }

                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPointAt(i);
                    var local = p - new CamVector2(bounds.MinX, bounds.MinY);
                    var rotated = ApplyRotation(local, bounds.Width, bounds.Height, rotationDeg);
                    pl.SetPointAt(i, rotated + offset);
                }

                foreach (var ev in pl.Events)
                {
                    ev.Position = ApplyRotation(ev.Position - new CamVector2(bounds.MinX, bounds.MinY), bounds.Width, bounds.Height, rotationDeg) + offset;
                }
            }
        }

        private static CamVector2 ApplyRotation(CamVector2 local, double width, double height, double rotationDeg)
        {
            // The quarter-turn cases re-anchor the box in the positive quadrant. At 90° with width
            // 100 and height 50, corner (100,0) maps to (0,0) and (0,50) to (50,100), so the box
            // becomes 50 x 100 with its minimum at the origin. The % operator keeps the sign, so
            // -90 skips these cases and uses the general formula.
            double norm = rotationDeg % 360.0;
            if (Math.Abs(norm) < 1e-6)
            {
                return local;
            }

            if (Math.Abs(norm - 90.0) < 1e-6)
            {
                return new CamVector2(local.Y, width - local.X);
            }

            if (Math.Abs(norm - 180.0) < 1e-6)
            {
                return new CamVector2(width - local.X, height - local.Y);
            }

            if (Math.Abs(norm - 270.0) < 1e-6)
            {
                return new CamVector2(height - local.Y, local.X);
            }

            // Other angles rotate about the local origin without re-anchoring, so results can have
            // negative coordinates.
            double rad = norm * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double x = local.X * cos - local.Y * sin;
            double y = local.X * sin + local.Y * cos;
            return new CamVector2(x, y);
        }
    }
}

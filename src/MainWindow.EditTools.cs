/*
 * Holds the CAD edit tools of the main window: trim, extend, fillet and chamfer, join, break,
 * duplicate removal, bounding box, and the helpers that pick and check arc-fit targets. Each
 * tool's button handler clears the other draw modes, sets a pick-mode flag and the cross cursor.
 * The click handlers turn the mouse point into world coordinates and find the nearest entity with
 * FindEntityNear. They then build new geometry and change _loadedEntities. Every edit follows the
 * same order: PushUndoState before the change, then marking the changed entities dirty, logging,
 * DrawResults and SaveLastSession, so undo always captures the drawing as it was before the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Set by StartTrimExtend. Each click reads it to choose between ExtendEntity and
        /// TrimEntity, and the exit message reads it to name the tool.
        /// </summary>
        private bool _trimExtendIsExtend;
        /// <summary>
        /// Set by StartFilletChamfer. It decides whether the typed value is a chamfer distance or a
        /// fillet radius, whether an arc bulge is written, and which tool name appears in the log.
        /// </summary>
        private bool _filletChamferIsChamfer;
        /// <summary>
        /// Holds the first endpoint picked in endpoint-join mode until the second click. Null means
        /// the next valid click is the first pick.
        /// </summary>
        private JoinEndpointPick? _joinFirstEndpoint;
        /// <summary>
        /// The entity found under the cursor at the last hover. A break click acts on this entity,
        /// not on a fresh hit test, unless no candidates exist yet.
        /// </summary>
        private CamPolyline? _breakSplitHoverEntity;
        /// <summary>
        /// Candidates for a break point on the hovered entity: a global parameter, the world point
        /// for that parameter, and a label shown in the log. Hovering refills the list and Tab
        /// cycles through it.
        /// </summary>
        private readonly List<(double Param, CamVector2 Point, string Kind)> _breakSplitCandidates = new List<(double, CamVector2, string)>();
        /// <summary>
        /// Kept across hovers, so a Tab choice such as the segment midpoint stays selected while
        /// the mouse moves. It goes back to 0 only when it would run past a shorter candidate list.
        /// </summary>
        private int _breakSplitCandidateIndex;

        /// <summary>
        /// Puts one entity's replacement pieces into the drawing under undo, re-syncs ids, marks
        /// the operations dirty, redraws and saves; the shared end of every CAD edit tool here.
        /// </summary>
        private void CommitEntityReplacement(CamPolyline oldEntity, IList<CamPolyline> pieces, string message)
        {
            // The undo snapshot has to come before ReplaceLoadedEntity, so that undo restores the
            // original entity rather than its pieces.
            PushUndoState();
            ReplaceLoadedEntity(oldEntity, pieces);
            // The pieces are new objects in the list, so entity ids are re-synced before anything
            // marks them dirty or saves them.
            ActiveDocument.SyncEntityIds(_loadedEntities);
            // Only the replacement pieces are marked. The old entity has left the list by now.
            foreach (var piece in pieces) MarkEntityOperationDirty(piece);
            WriteLog(message);
            DrawResults();
            SaveLastSession();
        }

        /// <summary>The loaded, non-auxiliary entity whose outline passes nearest the point within the click radius.</summary>
        private CamPolyline? FindEntityNear(CamVector2 point, out double param)
        {
            // If no entity qualifies, the out parameter stays 0 and the method returns null.
            param = 0;
            CamPolyline? best = null;
            // Because the best distance starts at the click radius, only an entity strictly closer
            // than that radius can be returned.
            double bestDist = GetClickCaptureRadius();
            foreach (var pl in _loadedEntities)
            {
                // An entity with fewer than two vertices has no segment to measure against, and
                // auxiliary graphics are never edit targets.
                if (pl == null || pl.IsAuxiliaryGraphic || pl.NumberOfVertices < 2) continue;
                // t is the global parameter used throughout this file: its integer part is a
                // vertex index, and 0 to SegmentCount spans the whole entity.
                var c = GeometryHelper.GetClosestPointToPolyline(pl, point, out double t);
                double d = CamVector2.Distance(c, point);
                // The comparison is strict, so when two entities are equally close, the one
                // earlier in _loadedEntities wins.
                if (d < bestDist)
                {
                    bestDist = d;
                    best = pl;
                    param = t;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns null when GetMouseWorldPosition gives no position. Every click handler here then
        /// returns without doing anything.
        /// </summary>
        private CamVector2? MouseWorld(Point mousePos)
        {
            var wp = GetMouseWorldPosition(mousePos);
            return wp.HasValue ? new CamVector2(wp.Value.X, wp.Value.Y) : null;
        }

        /// <summary>
        /// A closed polyline has an extra segment from its last vertex back to the first. With 4
        /// vertices that gives 4 segments closed and 3 open. Open entities with no vertices give
        /// -1, so the segment loops simply don't run.
        /// </summary>
        private static int SegmentCount(CamPolyline pl) => pl.IsClosed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;

        // ====================== trim / extend ======================

        private void BtnTrimTop_Click(object sender, RoutedEventArgs e) => StartTrimExtend(extend: false);

        private void BtnExtendTop_Click(object sender, RoutedEventArgs e) => StartTrimExtend(extend: true);

        /// <summary>
        /// LeaveDrawModes runs first so that no other pick mode stays active alongside trim or
        /// extend.
        /// </summary>
        private void StartTrimExtend(bool extend)
        {
            LeaveDrawModes();
            _isTrimExtendPickMode = true;
            _trimExtendIsExtend = extend;
            Cursor = Cursors.Cross;
            WriteLog(extend
                ? "\n[延长] 点击直线靠近要延长的一端，延长到最近的图元（Esc 退出）。"
                : "\n[修剪] 点击要剪掉的部分，剪到两侧最近的交点（Esc 退出）。");
        }

        /// <summary>
        /// Callers pass writeLog false to leave the mode silently. The flag _trimExtendIsExtend is
        /// left as it is.
        /// </summary>
        private void ExitTrimExtendMode(bool writeLog)
        {
            _isTrimExtendPickMode = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog(_trimExtendIsExtend ? "\n[延长] 已退出。" : "\n[修剪] 已退出。");
        }

        /// <summary>
        /// Extend uses the click point itself to choose which end to lengthen. Trim uses the
        /// click's parameter on the entity to decide which stretch to remove.
        /// </summary>
        private void HandleTrimExtendClick(Point mousePos)
        {
            var click = MouseWorld(mousePos);
            if (!click.HasValue) return;
            var target = FindEntityNear(click.Value, out double clickParam);
            if (target == null)
            {
                WriteLog("\n[修剪/延长] 未点中图元。");
                return;
            }
            if (_trimExtendIsExtend) ExtendEntity(target, click.Value);
            else TrimEntity(target, clickParam);
        }

        /// <summary>Global parameters on the target where any other loaded entity crosses it.</summary>
        private List<double> GetCuttingParams(CamPolyline target)
        {
            // Every segment of the target is tested against every segment of every other usable
            // entity. Each crossing point is projected back onto the target to get its global
            // parameter. A crossing at a target vertex can be reported once by each of the two
            // segments meeting there.
            var result = new List<double>();
            foreach (var other in _loadedEntities)
            {
                if (other == null || ReferenceEquals(other, target) || other.IsAuxiliaryGraphic || other.NumberOfVertices < 2) continue;
                // SegmentCount(target) includes the closing segment of a closed target, so
                // crossings on that segment are found too.
                for (int i = 0; i < SegmentCount(target); i++)
                {
                    for (int j = 0; j < SegmentCount(other); j++)
                    {
                        foreach (var q in IntersectSegments(target.GetPointAt(i), target.GetPointAt(i + 1), target.GetBulgeAt(i),
                                     other.GetPointAt(j), other.GetPointAt(j + 1), other.GetBulgeAt(j)))
                        {
                            // Projecting the point onto the whole polyline gives a global
                            // parameter directly, without converting from a position local to
                            // segment i.
                            GeometryHelper.GetClosestPointToPolyline(target, q, out double t);
                            result.Add(t);
                        }
                    }
                }
            }
            // The list is sorted ascending so that TrimEntity can take the nearest crossing below
            // and above the click.
            result.Sort();
            return result;
        }

        /// <summary>Crossing points of two segments (line or bulge arc), through the GeometryHelper line/circle routines.</summary>
        private static List<CamVector2> IntersectSegments(CamVector2 a1, CamVector2 a2, double ba, CamVector2 b1, CamVector2 b2, double bb)
        {
            // This tolerance is used in three places: the on-segment distance test, the arc-sweep
            // membership test, and merging coincident arc-arc hits.
            const double tol = 1e-6;
            var result = new List<CamVector2>();
            // A bulge within 1e-9 of zero is treated as a straight line segment.
            bool aLine = Math.Abs(ba) < 1e-9, bLine = Math.Abs(bb) < 1e-9;
            if (aLine && bLine)
            {
                // GetIntersection bounds only its first segment, so it is asked both ways.
                var p = GeometryHelper.GetIntersection(a1, a2, b1, b2);
                if (p.HasValue && GeometryHelper.GetIntersection(b1, b2, a1, a2).HasValue) result.Add(p.Value);
                return result;
            }
            if (aLine || bLine)
            {
                // Whichever segment is the arc goes into arc1, arc2 and bulge, and the straight
                // one into l1 and l2, so a single call covers both orders.
                var (arc1, arc2, bulge, l1, l2) = aLine ? (b1, b2, bb, a1, a2) : (a1, a2, ba, b1, b2);
                // Each returned point is kept only if it lies within tol of the finite segment l1
                // to l2. Hits on the line's extension beyond its endpoints are dropped.
                foreach (var q in GeometryHelper.GetSegmentLineIntersections(arc1, arc2, bulge, l1, l2))
                {
                    if (GeometryHelper.GetDistanceToSegment(q, l1, l2) <= tol) result.Add(q);
                }
                return result;
            }
            // For two arcs, the full circles are intersected first. A point is then kept only if
            // it lies within both sweeps.
            var arcA = GeometryHelper.GetArcParams(a1, a2, ba);
            var arcB = GeometryHelper.GetArcParams(b1, b2, bb);
            // Circles that don't meet within tol give no crossings.
            if (!GeometryHelper.TryGetCircleCircleIntersections(arcA.Center, arcA.Radius, arcB.Center, arcB.Radius, tol, out var ip1, out var ip2))
                return result;
            // When the circles touch, ip1 and ip2 can be the same point. The distance check keeps
            // only one copy.
            foreach (var q in new[] { ip1, ip2 })
            {
                if (GeometryHelper.IsPointOnArcSweep(arcA.Center, a1, arcA.SweepAngle, q, tol)
                    && GeometryHelper.IsPointOnArcSweep(arcB.Center, b1, arcB.SweepAngle, q, tol)
                    && !result.Any(r => CamVector2.DistanceSquared(r, q) < tol * tol))
                    result.Add(q);
            }
            return result;
        }

        /// <summary>Cuts away the part of the entity between the crossings on both sides of the click.</summary>
        private void TrimEntity(CamPolyline target, double clickParam)
        {
            // Crossings within eps of the click parameter are discarded. Otherwise a click right
            // on a crossing would select a zero-length stretch.
            const double eps = 1e-7;
            var cuts = GetCuttingParams(target).Where(t => Math.Abs(t - clickParam) > eps).ToList();
            // end is the global parameter of the last point, the upper bound for pieces of an open
            // entity.
            double end = SegmentCount(target);
            var pieces = new List<CamPolyline>();
            if (target.IsClosed)
            {
                // Cutting a closed loop at one crossing still leaves one piece, so at least two
                // crossings are needed.
                if (cuts.Count < 2)
                {
                    WriteLog("\n[修剪] 闭合图元至少需要两个交点才能修剪。");
                    return;
                }
                // Takes the nearest crossing on each side of the click, wrapping around the loop
                // when one side has none. Example: a 4-segment loop with cuts {1.2, 3.5} and a
                // click at 0.4. No cut is below the click, so lower becomes 3.5, and upper is 1.2.
                // The kept piece runs from 1.2 to 3.5, and the stretch through parameter 0 that
                // contains the click is removed.
                double lower = cuts.Where(t => t < clickParam).DefaultIfEmpty(cuts[cuts.Count - 1]).Max();
                double upper = cuts.Where(t => t > clickParam).DefaultIfEmpty(cuts[0]).Min();
                // What stays runs from the crossing after the click round to the one before it.
                pieces.Add(ExtractOpenPiece(target, upper, lower));
            }
            else
            {
                // A crossing at the very start (t ≤ eps) is ignored, since trimming there would
                // leave nothing on that side. LastOrDefault over nullable values gives null when
                // no crossing is below the click.
                double? lower = cuts.Where(t => t < clickParam && t > eps).Select(t => (double?)t).LastOrDefault();
                // Likewise, a crossing at the very end of an open entity is ignored, and
                // FirstOrDefault gives null when none is above the click.
                double? upper = cuts.Where(t => t > clickParam && t < end - eps).Select(t => (double?)t).FirstOrDefault();
                if (!lower.HasValue && !upper.HasValue)
                {
                    WriteLog("\n[修剪] 点击处两侧没有与其它图元的交点。");
                    return;
                }
                // If only one side has a crossing, everything from the click to that open end is
                // removed. Example: 3 segments, cuts {1.5}, click at 2.2. Only 0 to 1.5 is kept.
                if (lower.HasValue) pieces.Add(ExtractOpenPiece(target, 0, lower.Value));
                if (upper.HasValue) pieces.Add(ExtractOpenPiece(target, upper.Value, end));
            }
            // Pieces with fewer than two vertices, or shorter than 1e-6, are dropped before the
            // commit.
            pieces.RemoveAll(p => p.NumberOfVertices < 2 || p.Length < 1e-6);
            CommitEntityReplacement(target, pieces, "\n[修剪] 已修剪所点部分。");
        }

        /// <summary>Extends the straight end of an open entity nearest the click up to the first entity ahead of it.</summary>
        private void ExtendEntity(CamPolyline target, CamVector2 click)
        {
            if (target.IsClosed)
            {
                WriteLog("\n[延长] 闭合图元没有可延长的端点。");
                return;
            }
            int n = target.NumberOfVertices;
            // The end whose endpoint is nearer the click is extended. On an exact tie, the start
            // is chosen.
            bool atEnd = CamVector2.DistanceSquared(click, target.GetPointAt(n - 1)) < CamVector2.DistanceSquared(click, target.GetPointAt(0));
            int endIndex = atEnd ? n - 1 : 0;
            // innerIndex is the end vertex's neighbour, and segIndex is the segment joining the
            // two: the last segment (n-2) for the end, segment 0 for the start.
            int innerIndex = atEnd ? n - 2 : 1;
            int segIndex = atEnd ? n - 2 : 0;
            // Only a straight end segment gives a defined direction to continue in, so an arc end
            // is refused.
            if (Math.Abs(target.GetBulgeAt(segIndex)) > 1e-9)
            {
                WriteLog("\n[延长] 该端为圆弧，只能延长直线端。");
                return;
            }

            CamVector2 endPt = target.GetPointAt(endIndex);
            CamVector2 dir = endPt - target.GetPointAt(innerIndex);
            // A zero-length end segment has no direction, and the method returns without a log
            // message.
            if (dir.LengthSquared() < 1e-18) return;
            dir = CamVector2.Normalize(dir);
            // far is just a second point one unit ahead of the end. For straight targets,
            // GetIntersection bounds only its first segment, so the other entity's segment stays
            // bounded while endPt to far acts as an open line.
            CamVector2 far = endPt + dir;

            double best = double.MaxValue;
            CamVector2? hit = null;
            foreach (var other in _loadedEntities)
            {
                if (other == null || ReferenceEquals(other, target) || other.IsAuxiliaryGraphic || other.NumberOfVertices < 2) continue;
                for (int j = 0; j < SegmentCount(other); j++)
                {
                    CamVector2 q1 = other.GetPointAt(j), q2 = other.GetPointAt(j + 1);
                    double bulge = other.GetBulgeAt(j);
                    // Straight segments go through GetIntersection, which yields zero or one
                    // point. Arc segments go through GetSegmentLineIntersections, which can yield
                    // two.
                    IEnumerable<CamVector2> found = Math.Abs(bulge) < 1e-9
                        ? (GeometryHelper.GetIntersection(q1, q2, endPt, far) is CamVector2 p ? new[] { p } : Array.Empty<CamVector2>())
                        : GeometryHelper.GetSegmentLineIntersections(q1, q2, bulge, endPt, far);
                    foreach (var q in found)
                    {
                        // ahead is the distance of the hit along the extension direction. Hits
                        // behind or at the end are rejected, and the nearest remaining one wins.
                        // Example: end (10,0), direction (1,0), hits at (4,0), (15,0) and (12,0).
                        // These give -6 (rejected), 5 and 2, so the end moves to (12,0).
                        double ahead = CamVector2.Dot(q - endPt, dir);
                        if (ahead > 1e-6 && ahead < best)
                        {
                            best = ahead;
                            hit = q;
                        }
                    }
                }
            }
            if (!hit.HasValue)
            {
                WriteLog("\n[延长] 延长方向上没有可到达的图元。");
                return;
            }

            PushUndoState();
            // The entity is edited in place rather than replaced, so unlike
            // CommitEntityReplacement no id re-sync happens here.
            target.SetPointAt(endIndex, hit.Value);
            MarkEntityOperationDirty(target);
            // best now holds the length added, the distance from the old end to the hit.
            WriteLog($"\n[延长] 已延长 {best:F3} mm。");
            DrawResults();
            SaveLastSession();
        }

        // ====================== fillet / chamfer ======================

        private void BtnFilletTop_Click(object sender, RoutedEventArgs e) => StartFilletChamfer(chamfer: false);

        private void BtnChamferTop_Click(object sender, RoutedEventArgs e) => StartFilletChamfer(chamfer: true);

        /// <summary>
        /// The input popup opens with "1" as the value. The text is read at every click, so
        /// changing it between clicks applies to the next corner.
        /// </summary>
        private void StartFilletChamfer(bool chamfer)
        {
            LeaveDrawModes();
            _isFilletChamferPickMode = true;
            _filletChamferIsChamfer = chamfer;
            ShowDrawInput(chamfer ? "倒斜角" : "倒圆角", chamfer ? "距离" : "半径", null, "1");
            Cursor = Cursors.Cross;
            WriteLog(chamfer
                ? "\n[倒斜角] 输入距离后点击两直线的夹角顶点（Esc 退出）。"
                : "\n[倒圆角] 输入半径后点击两直线的夹角顶点（Esc 退出）。");
        }

        /// <summary>
        /// EditPopup is closed only when no other edit action is using it.
        /// </summary>
        private void ExitFilletChamferMode(bool writeLog)
        {
            _isFilletChamferPickMode = false;
            // Another edit action may still need the popup open, which is why this check comes
            // before closing it.
            if (_currentEditAction == EditAction.None) EditPopup.IsOpen = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog(_filletChamferIsChamfer ? "\n[倒斜角] 已退出。" : "\n[倒圆角] 已退出。");
        }

        /// <summary>
        /// Rounds (or bevels) the corner vertex nearest the click, where two straight segments of
        /// one entity meet, with the radius (or distance) typed in the popup.
        /// </summary>
        private void HandleFilletChamferClick(Point mousePos)
        {
            var click = MouseWorld(mousePos);
            if (!click.HasValue) return;
            // Text that cannot be parsed becomes NaN, which is rejected together with zero and
            // negative values.
            double value = TryParseDoubleFlexible(TxtParam1.Text, out double typed) ? typed : double.NaN;
            string tool = _filletChamferIsChamfer ? "倒斜角" : "倒圆角";
            if (double.IsNaN(value) || value <= 0)
            {
                WriteLog($"\n[{tool}] 请先输入大于 0 的{(_filletChamferIsChamfer ? "距离" : "半径")}。");
                return;
            }

            // Only the entity is taken from the hit test. The corner is then chosen as that
            // entity's vertex nearest the click.
            var target = FindEntityNear(click.Value, out _);
            if (target == null)
            {
                WriteLog($"\n[{tool}] 未点中图元。");
                return;
            }
            int n = target.NumberOfVertices;
            int corner = -1;
            double bestSq = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                // The two ends of an open entity are not corners. A single open line (two
                // vertices) therefore has no candidates, and corner stays -1.
                if (!target.IsClosed && (k == 0 || k == n - 1)) continue;
                double dSq = CamVector2.DistanceSquared(click.Value, target.GetPointAt(k));
                if (dSq < bestSq) { bestSq = dSq; corner = k; }
            }
            if (corner < 0)
            {
                WriteLog($"\n[{tool}] 该图元没有夹角顶点；两段分开的直线请先用“链接”合并。");
                return;
            }
            // On a closed entity, corner 0 wraps to n-1, so the incoming leg is the closing
            // segment. On an open entity, corner is at least 1, so no wrap happens.
            int prevIdx = (corner - 1 + n) % n;
            // The bulge at prevIdx belongs to the incoming segment and the bulge at corner to the
            // outgoing one. Both must be straight.
            if (Math.Abs(target.GetBulgeAt(prevIdx)) > 1e-9 || Math.Abs(target.GetBulgeAt(corner)) > 1e-9)
            {
                WriteLog($"\n[{tool}] 只能处理两条直线的夹角。");
                return;
            }

            CamVector2 v = target.GetPointAt(corner);
            CamVector2 pPrev = target.GetPointAt(prevIdx), pNext = target.GetPointAt(corner + 1);
            // u1 and u2 are unit vectors pointing from the corner along each leg, so their dot
            // product is the cosine of the corner angle θ.
            CamVector2 u1 = CamVector2.Normalize(pPrev - v), u2 = CamVector2.Normalize(pNext - v);
            // Clamping keeps Acos within its domain when rounding pushes the dot product just past
            // ±1.
            double cos = Math.Clamp(CamVector2.Dot(u1, u2), -1.0, 1.0);
            double theta = Math.Acos(cos);
            // θ near 0 means the legs fold back on each other, and θ near π means they continue
            // straight on. Neither has a corner to round.
            if (theta < 1e-6 || Math.PI - theta < 1e-6)
            {
                WriteLog($"\n[{tool}] 两直线共线，没有夹角。");
                return;
            }
            // d is the distance from the corner to each tangent point. A chamfer uses the value
            // directly, while a fillet of radius r touches both legs at r / tan(θ/2). Example: a
            // right angle with r = 2 gives tan(π/4) = 1, so d = 2. At 60° with r = 1, d ≈ 1.732.
            double d = _filletChamferIsChamfer ? value : value / Math.Tan(theta / 2.0);
            // The tangent points must stay strictly inside both legs. Otherwise they would land on
            // or beyond the neighbouring vertices.
            if (d >= CamVector2.Distance(v, pPrev) - 1e-9 || d >= CamVector2.Distance(v, pNext) - 1e-9)
            {
                WriteLog($"\n[{tool}] 数值过大，超出相邻线段长度。");
                return;
            }
            // t1 lies on the incoming leg and t2 on the outgoing leg, both at distance d from the
            // corner.
            CamVector2 t1 = v + u1 * d, t2 = v + u2 * d;
            double bulge = 0.0;
            if (!_filletChamferIsChamfer)
            {
                // The arc turns the way the corner turns; it sweeps π - θ.
                CamVector2 inDir = v - pPrev, outDir = pNext - v;
                // The coordinates are widened to double before the cross product is taken.
                double cross = (double)inDir.X * outDir.Y - (double)inDir.Y * outDir.X;
                // Bulge is tan(sweep/4), and the arc sweeps π − θ. A right angle gives tan(π/8) ≈
                // 0.414. The sign of the cross product of the incoming and outgoing directions
                // gives the arc the same turning sense as the corner.
                bulge = Math.Sign(cross) * Math.Tan((Math.PI - theta) / 4.0);
            }

            // The vertex list is rebuilt with the corner replaced by two vertices, so the entity
            // gains one vertex.
            var pts = new List<(CamVector2 P, double B)>();
            for (int k = 0; k < n; k++)
            {
                if (k == corner)
                {
                    // t1 carries the new bulge. That is the fillet arc, or 0 for a chamfer, which
                    // makes the bevel a straight segment from t1 to t2.
                    pts.Add((t1, bulge));
                    // t2 takes over the corner's original outgoing bulge, which was checked to be
                    // straight.
                    pts.Add((t2, target.GetBulgeAt(k)));
                }
                else pts.Add((target.GetPointAt(k), target.GetBulgeAt(k)));
            }

            PushUndoState();
            target.Clear();
            foreach (var (p, b) in pts) target.AddVertex(p.X, p.Y, b);
            MarkEntityOperationDirty(target);
            WriteLog($"\n[{tool}] 已处理夹角 ({v.X:F3}, {v.Y:F3})。");
            DrawResults();
            SaveLastSession();
        }

        // ====================== join ======================

        /// <summary>
        /// With open curves selected: joins each connected chain of them into one entity. With
        /// none: enters endpoint pick mode (click an end, then the end it should meet; or box
        /// the curves to join).
        /// </summary>
        private void BtnJoinChain_Click(object sender, RoutedEventArgs e)
        {
            // Pressing the button again while endpoint-pick mode is active turns the mode off.
            if (_isJoinEndpointPickMode)
            {
                ExitJoinEndpointMode(true, true);
                return;
            }
            // If any usable open curve is selected, the selection is joined directly and pick mode
            // is not entered.
            if (_selectedEntities.Any(pl => pl != null && !pl.IsClosed && pl.NumberOfVertices >= 2))
            {
                JoinSelectedOpenPolylines();
                return;
            }
            LeaveDrawModes();
            _isJoinEndpointPickMode = true;
            _joinFirstEndpoint = null;
            Cursor = Cursors.Cross;
            WriteLog("\n[链接] 点击一个开口端点，再点击要对齐到的端点；或框选开口图元进行合并（Esc 退出）。");
        }

        /// <summary>
        /// Clears the pending first pick and the snap marker. Callers pass restoreCursor false when
        /// the cursor should be left for another mode.
        /// </summary>
        private void ExitJoinEndpointMode(bool writeLog, bool restoreCursor)
        {
            _isJoinEndpointPickMode = false;
            _joinFirstEndpoint = null;
            // Clearing the snap result stops a stale endpoint snap from carrying into other tools.
            _lastSnapResult = SnapResult.None;
            ShowSnapMarker(null);
            if (restoreCursor) Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[链接] 已退出端点对齐模式。");
        }

        /// <summary>
        /// Snaps the hover to an open endpoint through TryFindMeasurementEndpoint and shows the
        /// marker. Otherwise it clears both.
        /// </summary>
        private void UpdateJoinEndpointHover(CamVector2 point)
        {
            if (TryFindMeasurementEndpoint(point, out var hit))
            {
                _lastSnapResult = new SnapResult(hit.Point, SnapType.End);
                ShowSnapMarker(hit.Point);
            }
            else
            {
                _lastSnapResult = SnapResult.None;
                ShowSnapMarker(null);
            }
        }

        /// <summary>First click takes an open end, the second moves it onto the other end and joins the two curves.</summary>
        private void HandleJoinEndpointClick(Point mousePos)
        {
            var click = MouseWorld(mousePos);
            if (!click.HasValue) return;
            if (!TryFindMeasurementEndpoint(click.Value, out var hit))
            {
                WriteLog("\n[链接] 请点击开口图元的端点。");
                return;
            }
            if (!_joinFirstEndpoint.HasValue)
            {
                _joinFirstEndpoint = hit;
                WriteLog($"\n[链接] 已选端点 ({hit.Point.X:F3}, {hit.Point.Y:F3})，请点击要对齐到的端点。");
                return;
            }

            var first = _joinFirstEndpoint.Value;
            _joinFirstEndpoint = null;
            // Clicking the same endpoint twice does nothing. The first pick is already cleared, so
            // the next click starts over.
            if (ReferenceEquals(first.Entity, hit.Entity) && CamVector2.DistanceSquared(first.Point, hit.Point) < 1e-12)
                return;
            // Only entities in _loadedEntities can be edited and joined.
            if (!_loadedEntities.Contains(first.Entity) || !_loadedEntities.Contains(hit.Entity))
            {
                WriteLog("\n[链接] 只能对齐图纸中的开口图元端点。");
                return;
            }

            CamPolyline moved = first.Entity;
            bool sameCurve = ReferenceEquals(moved, hit.Entity);
            // Closing a single two-vertex segment onto itself would leave one vertex, so it is
            // refused.
            if (sameCurve && moved.NumberOfVertices < 3)
            {
                WriteLog("\n[链接] 单段直线的两端不能对齐闭合。");
                return;
            }

            PushUndoState();
            // Works out which end of the moved curve was picked: the end nearer the first pick, or
            // the start on a tie.
            int index = CamVector2.DistanceSquared(moved.GetPointAt(0), first.Point) <= CamVector2.DistanceSquared(moved.GetPointAt(moved.NumberOfVertices - 1), first.Point)
                ? 0 : moved.NumberOfVertices - 1;
            // The picked end is moved exactly onto the second endpoint. For the same curve, this
            // makes its two ends coincide.
            moved.SetPointAt(index, hit.Point);
            if (sameCurve)
            {
                // Both ends of one curve now meet: the doubled end vertex goes and the curve closes.
                var kept = new List<(CamVector2 P, double B)>();
                // The last vertex is dropped, and each kept vertex keeps its bulge. Example: 4
                // vertices whose v3 now equals v0. v0, v1 and v2 are kept, and the new closing
                // segment v2 to v0 uses v2's bulge, the same bulge the old segment v2 to v3 had.
                for (int k = 0; k < moved.NumberOfVertices - 1; k++)
                    kept.Add((moved.GetPointAt(k), moved.GetBulgeAt(k)));
                moved.Clear();
                foreach (var (p, b) in kept) moved.AddVertex(p.X, p.Y, b);
                moved.IsClosed = true;
                MarkEntityOperationDirty(moved);
            }
            else
            {
                // The ends now coincide exactly, so a tight tolerance of 1e-6 is enough to join
                // them.
                MergeIntoChain(new List<CamPolyline> { moved, hit.Entity }, 1e-6);
            }
            ActiveDocument.SyncEntityIds(_loadedEntities);
            WriteLog("\n[链接] 端点已对齐并合并。");
            DrawResults();
            SaveLastSession();
        }

        /// <summary>Joins every connected chain among the selected open curves into one entity each.</summary>
        private void JoinSelectedOpenPolylines()
        {
            // Selection joins use the configurable link tolerance. The endpoint-pick path uses a
            // fixed 1e-6 instead.
            double tol = GetOpenLinkTolerance();
            // Distinct guards against an entity being selected twice. Curves no longer in the
            // drawing are left out.
            var open = _selectedEntities.Where(pl => pl != null && !pl.IsClosed && pl.NumberOfVertices >= 2 && _loadedEntities.Contains(pl)).Distinct().ToList();
            var used = new HashSet<CamPolyline>();
            var chains = new List<List<CamPolyline>>();
            // Every curve in a found chain is marked used, so each chain is collected once. A
            // curve with no connected neighbour is skipped.
            foreach (var seed in open)
            {
                if (used.Contains(seed)) continue;
                var chain = CadSelectionHelper.GetConnectedOpenPolylines(seed, open, tol);
                foreach (var pl in chain) used.Add(pl);
                if (chain.Count > 1) chains.Add(chain);
            }
            if (chains.Count == 0)
            {
                WriteLog("\n[链接] 所选开口图元之间没有相连的端点。");
                return;
            }

            PushUndoState();
            int joined = 0;
            // The selection is replaced by the merged results, so the new chains stay selected.
            _selectedEntities.Clear();
            foreach (var chain in chains)
            {
                var result = MergeIntoChain(chain, tol);
                // joined counts the input curves, and chains.Count counts the chains they formed.
                joined += chain.Count;
                _selectedEntities.AddRange(result);
            }
            ActiveDocument.SyncEntityIds(_loadedEntities);
            WriteLog($"\n[链接] 已将 {joined} 段开口图元合并为 {chains.Count} 条链。");
            DrawResults();
            SaveLastSession();
        }

        /// <summary>
        /// Merges the chain through GeometryHelper.MergePolylines, started from a free end (it
        /// grows chains at their end only), and puts the result where the earliest member was.
        /// </summary>
        private List<CamPolyline> MergeIntoChain(List<CamPolyline> chain, double tol)
        {
            var merged = GeometryHelper.MergePolylines(OrderChainFromFreeEnd(chain, tol), tol);
            // The anchor is the chain member earliest in _loadedEntities. A member missing from
            // the list sorts last because it gets int.MaxValue.
            CamPolyline anchor = chain.OrderBy(pl => { int i = _loadedEntities.IndexOf(pl); return i < 0 ? int.MaxValue : i; }).First();
            foreach (var pl in chain)
            {
                if (ReferenceEquals(pl, anchor)) continue;
                // Every member except the anchor has its generated part dropped and leaves both
                // the drawing and the selection.
                DropGeneratedPartOf(pl);
                _loadedEntities.Remove(pl);
                _selectedEntities.Remove(pl);
            }
            // The merged result takes the anchor's place, so the chain keeps the earliest drawing
            // position of its members.
            ReplaceLoadedEntity(anchor, merged);
            foreach (var pl in merged) MarkEntityOperationDirty(pl);
            return merged;
        }

        /// <summary>
        /// Merges, in place, every chain of open entities whose ends touch within tol into one
        /// entity each, from a free end (MergePolylines only grows a chain at its end); the merged
        /// chain takes its first member's place. Returns the members joined and the chains made.
        /// </summary>
        private static (int Members, int Chains) MergeTouchingOpenChains(List<CamPolyline> entities, double tol)
        {
            // Works only on the list passed in. Auxiliary and degenerate entities are never
            // merged.
            var open = entities.Where(pl => pl != null && !pl.IsClosed && !pl.IsAuxiliaryGraphic && pl.NumberOfVertices >= 2).ToList();
            var used = new HashSet<CamPolyline>();
            int members = 0, chains = 0;
            foreach (var seed in open)
            {
                if (used.Contains(seed)) continue;
                var chain = CadSelectionHelper.GetConnectedOpenPolylines(seed, open, tol);
                foreach (var pl in chain) used.Add(pl);
                if (chain.Count < 2) continue;
                var merged = GeometryHelper.MergePolylines(OrderChainFromFreeEnd(chain, tol), tol);
                // If merging did not reduce the count, no member actually joined, and the list is
                // left untouched for this chain.
                if (merged.Count >= chain.Count) continue;
                // The seed comes first in the list of all its chain, so its index stays valid.
                int at = entities.IndexOf(seed);
                entities.RemoveAll(pl => chain.Contains(pl));
                entities.InsertRange(Math.Min(at, entities.Count), merged);
                // members counts the original entities consumed, and chains counts the entities
                // produced in their place.
                members += chain.Count;
                chains += merged.Count;
            }
            return (members, chains);
        }

        /// <summary>Puts a member with a free end first, that end at its start (a closed ring keeps its order).</summary>
        private static List<CamPolyline> OrderChainFromFreeEnd(List<CamPolyline> chain, double tol)
        {
            // True when the given end point lies within tol of either end of some other member of
            // the chain.
            bool EndTouchesOther(CamPolyline pl, CamVector2 end) => chain.Any(o => !ReferenceEquals(o, pl)
                && (CamVector2.Distance(o.GetPointAt(0), end) < tol || CamVector2.Distance(o.GetPointAt(o.NumberOfVertices - 1), end) < tol));

            var ordered = new List<CamPolyline>(chain);
            // Finds the first member with at least one free end. In a closed ring every end
            // touches another, so the index is -1 and the order is kept.
            int startIdx = ordered.FindIndex(pl => !EndTouchesOther(pl, pl.GetPointAt(0)) || !EndTouchesOther(pl, pl.GetPointAt(pl.NumberOfVertices - 1)));
            // Example: A runs q to p and B runs q to r. A's start q touches B, so A is reversed to
            // p to q, putting its free end first.
            if (startIdx > 0)
            {
                var head = ordered[startIdx];
                ordered.RemoveAt(startIdx);
                // The free end has to be the start of the first member.
                ordered.Insert(0, EndTouchesOther(head, head.GetPointAt(0)) ? GeometryHelper.ReversePolyline(head) : head);
            }
            else if (startIdx == 0 && EndTouchesOther(ordered[0], ordered[0].GetPointAt(0)))
            {
                // The first member already comes first, but its start touches another member. Its
                // free end is therefore its last point, so it is reversed.
                ordered[0] = GeometryHelper.ReversePolyline(ordered[0]);
            }

            return ordered;
        }

        // ====================== break / split ======================

        private void BtnBreakSplit_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles the mode: pressing it while break mode is active exits.
            if (_isBreakSplitPickMode)
            {
                ExitBreakSplitMode(true);
                return;
            }
            LeaveDrawModes();
            _isBreakSplitPickMode = true;
            // Stale hover state is cleared so that the first click does not use an entity from an
            // earlier session.
            _breakSplitHoverEntity = null;
            _breakSplitCandidates.Clear();
            Cursor = Cursors.Cross;
            WriteLog("\n[打断] 移到图元上选择打断点，Tab 切换候选点（最近点/顶点/段中点/等分点），单击打断（Esc 退出）。");
        }

        private void ExitBreakSplitMode(bool writeLog)
        {
            _isBreakSplitPickMode = false;
            _breakSplitHoverEntity = null;
            _breakSplitCandidates.Clear();
            ShowSnapMarker(null);
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[打断] 已退出打断模式。");
        }

        /// <summary>
        /// Hover: collects the break candidates of the entity under the cursor (nearest point,
        /// nearest vertex, middle of the hovered segment, middle of the whole entity) and marks
        /// the current one.
        /// </summary>
        private void UpdateBreakSplitHover(CamVector2 point)
        {
            var entity = FindEntityNear(point, out double param);
            _breakSplitCandidates.Clear();
            _breakSplitHoverEntity = entity;
            if (entity == null)
            {
                ShowSnapMarker(null);
                return;
            }

            // Converts a global parameter to a point. Any candidate within 1e-5 of an existing one
            // is skipped, so the list holds one to four distinct points.
            void Add(double t, string kind)
            {
                var p = GeometryHelper.GetPointAtGlobalParam(entity, t);
                if (_breakSplitCandidates.Any(c => CamVector2.DistanceSquared(c.Point, p) < 1e-10)) return;
                _breakSplitCandidates.Add((t, p, kind));
            }

            // The nearest point is always added first, so the list is never empty once an entity
            // has been found.
            Add(param, "最近点");
            // Rounding the parameter gives the nearest vertex, and Floor + 0.5 gives the parameter
            // middle of the hovered segment. Example: param 2.3 gives vertex 2 and segment middle
            // 2.5.
            Add(Math.Round(param), "顶点");
            Add(Math.Floor(param) + 0.5, "段中点");
            // total is the entity's full length. Halving it and converting back to a parameter
            // gives the middle of the entity by length.
            double total = entity.GetDistAtParam(SegmentCount(entity));
            Add(entity.GetParamAtDist(total / 2.0), "等分点");
            // The previous Tab choice is kept when the new list is long enough. Otherwise the
            // choice falls back to the nearest point.
            if (_breakSplitCandidateIndex >= _breakSplitCandidates.Count) _breakSplitCandidateIndex = 0;
            // The list is guaranteed non-empty here, so this index is valid.
            ShowSnapMarker(_breakSplitCandidates[_breakSplitCandidateIndex].Point);
        }

        private void CycleBreakSplitHoverCandidate()
        {
            if (_breakSplitCandidates.Count == 0) return;
            // The index wraps back to the first candidate after the last.
            _breakSplitCandidateIndex = (_breakSplitCandidateIndex + 1) % _breakSplitCandidates.Count;
            var c = _breakSplitCandidates[_breakSplitCandidateIndex];
            ShowSnapMarker(c.Point);
            WriteLog($"\n[打断] 候选：{c.Kind} ({c.Point.X:F3}, {c.Point.Y:F3})");
        }

        /// <summary>Breaks the hovered entity at the current candidate: an open one into two, a closed one opened there.</summary>
        private void HandleBreakSplitClick(Point mousePos)
        {
            var click = MouseWorld(mousePos);
            // A click that arrives before any hover (an empty candidate list) runs the hover step
            // first, so the click still works.
            if (click.HasValue && _breakSplitCandidates.Count == 0) UpdateBreakSplitHover(click.Value);
            var entity = _breakSplitHoverEntity;
            if (entity == null || _breakSplitCandidates.Count == 0)
            {
                WriteLog("\n[打断] 未点中图元。");
                return;
            }
            // Taking the modulo keeps the index in range even if the list changed after the last
            // Tab.
            var (t, p, kind) = _breakSplitCandidates[_breakSplitCandidateIndex % _breakSplitCandidates.Count];
            double end = SegmentCount(entity);
            var pieces = new List<CamPolyline>();
            // A closed loop is opened by taking one full turn starting at t. Example: t = 1.5 on a
            // 4-segment loop takes 1.5 to 5.5.
            if (entity.IsClosed)
            {
                // The loop is opened at the point: it starts and ends there.
                pieces.Add(ExtractOpenPiece(entity, t, t + end));
            }
            else
            {
                // Breaking exactly at an open end would produce an empty piece, so that case is
                // refused.
                if (t <= 1e-9 || t >= end - 1e-9)
                {
                    WriteLog("\n[打断] 打断点位于端点，无需打断。");
                    return;
                }
                pieces.Add(ExtractOpenPiece(entity, 0, t));
                pieces.Add(ExtractOpenPiece(entity, t, end));
            }
            // Only pieces with at least two vertices are kept for the commit.
            pieces.RemoveAll(pc => pc.NumberOfVertices < 2);
            // The hover state is cleared before committing, so that no candidate from the replaced
            // entity can be reused.
            _breakSplitCandidates.Clear();
            _breakSplitHoverEntity = null;
            CommitEntityReplacement(entity, pieces, $"\n[打断] 已在{kind} ({p.X:F3}, {p.Y:F3}) 打断。");
        }

        // ====================== remove duplicates / bounding box ======================

        /// <summary>
        /// Removes duplicate and overlapping geometry (of the selection, or of the whole drawing)
        /// through CadCleanHelper.ExecuteOverkill, then joins the remaining pieces back into chains.
        /// </summary>
        private void BtnRemoveDuplicates_Click(object sender, RoutedEventArgs e)
        {
            // The selection is used if there is one, otherwise the whole drawing. Auxiliary
            // graphics, degenerate entities and duplicate references are left out.
            var scope = (_selectedEntities.Count > 0 ? _selectedEntities : _loadedEntities)
                .Where(pl => pl != null && !pl.IsAuxiliaryGraphic && pl.NumberOfVertices >= 2).Distinct().ToList();
            if (scope.Count == 0)
            {
                WriteLog("\n[去重] 没有可处理的图元。");
                return;
            }
            // The 0.001 tolerance used here is also used for rejoining the pieces afterwards.
            var cleaned = CadCleanHelper.ExecuteOverkill(scope, 0.001);
            // This code treats getting the same list instance back as meaning nothing was found.
            if (ReferenceEquals(cleaned, scope))
            {
                WriteLog("\n[去重] 未发现重复或重叠的图元。");
                return;
            }
            // Overkill leaves single segments; they are chained again where their ends meet.
            var rejoined = new List<CamPolyline>(cleaned);
            // Only the list change is used here. The member and chain counts returned are
            // discarded.
            MergeTouchingOpenChains(rejoined, 0.001);

            PushUndoState();
            // The results go where the earliest scope member was. If no member is in the drawing,
            // they go at the end.
            int index = scope.Select(pl => _loadedEntities.IndexOf(pl)).Where(i => i >= 0).DefaultIfEmpty(_loadedEntities.Count).Min();
            foreach (var pl in scope)
            {
                DropGeneratedPartOf(pl);
                _loadedEntities.Remove(pl);
            }
            // Min clamps the index, because the removals may have shortened the list below it.
            _loadedEntities.InsertRange(Math.Min(index, _loadedEntities.Count), rejoined);
            _selectedEntities.Clear();
            ActiveDocument.SyncEntityIds(_loadedEntities);
            // Many entities were replaced at once, so all operations are marked dirty rather than
            // entity by entity.
            ActiveDocument.MarkAllOperationsDirty();
            WriteLog($"\n[去重] 已处理 {scope.Count} 个图元，结果 {rejoined.Count} 个。");
            DrawResults();
            SaveLastSession();
        }

        private void BtnBoundingBox_Click(object sender, RoutedEventArgs e)
        {
            // Starting from Rect.Empty, unioning each selected entity's bounds gives the smallest
            // rectangle around them all.
            Rect bounds = Rect.Empty;
            foreach (var pl in _selectedEntities)
            {
                if (pl != null && pl.NumberOfVertices > 0) bounds.Union(GetPolylineBounds(pl));
            }
            // A box with zero width or height would be a line or a point, so it is refused.
            if (bounds.IsEmpty || bounds.Width < 1e-9 || bounds.Height < 1e-9)
            {
                WriteLog("\n[包围盒] 请先选择图元（单点或单直线不能生成包围盒）。");
                return;
            }
            // The four corners are added in turn around the rectangle, and the entity is closed so
            // the fourth side is drawn.
            var box = new CamPolyline { IsClosed = true };
            box.AddVertex(bounds.Left, bounds.Top);
            box.AddVertex(bounds.Right, bounds.Top);
            box.AddVertex(bounds.Right, bounds.Bottom);
            box.AddVertex(bounds.Left, bounds.Bottom);
            AddDrawnEntity(box, $"包围盒 {bounds.Width:F3} × {bounds.Height:F3}");
        }

        /// <summary>
        /// The same warning text goes both to the log and to a modal message box.
        /// </summary>
        private void WriteMutualExclusionWarning(string action, string conflict, string hint)
        {
            WriteLog($"\n[互斥] 无法{action}：与{conflict}互斥。{hint}");
            MessageBox.Show($"无法{action}：与{conflict}互斥。\n{hint}", "互斥提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    
        // ====================== arc fit (BtnTestArcFitTop_Click) ======================

        private int GetEntityIndex(CamPolyline entity) => _loadedEntities.IndexOf(entity);

        /// <summary>
        /// False when the checkbox doesn't exist (null) as well as when it is unchecked.
        /// </summary>
        private bool Is4AxisUiSelected() => UseTaperCompCheckBox?.IsChecked == true;

        /// <summary>
        /// Fit targets of the selection: every closed entity alone; selected open curves whose
        /// ends meet are merged into one target (Grouped) that replaces all its Members.
        /// </summary>
        private List<(CamPolyline Grouped, List<CamPolyline> Members)> BuildConnectedFitTargets(List<CamPolyline> selected, double linkTolerance)
        {
            // Every target pairs the geometry to fit (Grouped) with the selected entities it
            // replaces (Members).
            var targets = new List<(CamPolyline Grouped, List<CamPolyline> Members)>();
            // Only open curves with at least two vertices can take part in chain search.
            var open = selected.Where(pl => !pl.IsClosed && pl.NumberOfVertices >= 2).ToList();
            var used = new HashSet<CamPolyline>();
            foreach (var pl in selected)
            {
                // Degenerate entities are skipped, and so are curves already consumed by an
                // earlier chain.
                if (pl.NumberOfVertices < 2 || used.Contains(pl)) continue;
                if (pl.IsClosed)
                {
                    used.Add(pl);
                    targets.Add((pl, new List<CamPolyline> { pl }));
                    continue;
                }
                var chain = CadSelectionHelper.GetConnectedOpenPolylines(pl, open, linkTolerance);
                foreach (var member in chain) used.Add(member);
                // A lone curve gets an empty merge result, so it falls through to the per-member
                // branch below.
                var merged = chain.Count > 1
                    ? GeometryHelper.MergePolylines(OrderChainFromFreeEnd(chain, linkTolerance), linkTolerance)
                    : new List<CamPolyline>();
                // A chain becomes a single grouped target only when it merges into exactly one
                // polyline. Otherwise each member is fitted on its own.
                if (merged.Count == 1)
                {
                    targets.Add((merged[0], chain));
                }
                else
                {
                    foreach (var member in chain)
                        targets.Add((member, new List<CamPolyline> { member }));
                }
            }
            return targets;
        }

        /// <summary>
        /// In 4-axis work a dense contour (many short straight pieces) is fitted at the fixed
        /// 0.001 mm chord height, since a looser fit moves its top/bottom pairing.
        /// </summary>
        private static bool ShouldUseFourAxisSafeFit(CamPolyline source, double tolerance, bool is4Axis)
        {
            // Never used outside 4-axis mode, and never when the tolerance is already at or below
            // 0.001.
            if (!is4Axis || tolerance <= 0.001 || source == null) return false;
            int segs = SegmentCount(source);
            // A contour with fewer than 20 segments is never treated as dense.
            if (segs < 20) return false;
            // Dense means an average segment length of 0.5 or less. Example: 100 segments over a
            // length of 40 averages 0.4, which counts.
            return source.Length / segs <= 0.5;
        }

        /// <summary>Cleans the degenerate geometry out of the contour before fitting; the contour itself when cleaning does not give one piece.</summary>
        private static CamPolyline PrepareManualFitSource(CamPolyline source, double tolerance, out CadCleanHelper.ImportCleanupStats cleanup)
        {
            // If cleanup yields anything other than exactly one polyline, the untouched source is
            // fitted instead.
            var cleaned = CadCleanHelper.CleanDegenerateImportGeometryForImport(new[] { source }, out cleanup, tolerance);
            return cleaned.Count == 1 ? cleaned[0] : source;
        }

        // Wire radius order of magnitude: the offset used to probe whether a fit harms the main-cut offset.
        private const double FitOffsetProbe = 0.1;

        /// <summary>
        /// Arc-fits the contour (GeometryHelper.SimplifyAndFitArcs) and keeps the fit only when it
        /// offsets as cleanly as the source by the probe distance; repairCount counts the
        /// fragments shorter than the probe (narrow-neck risks of the offset) the fit removed.
        /// </summary>
        private static CamPolyline BuildFitAndOffsetRepairCandidate(
            CamPolyline source,
            double tolerance,
            bool mergedTarget,
            out bool fitRejected,
            out int repairCount,
            out string skipReason)
        {
            // The out values default to "fit accepted, nothing repaired, no skip reason".
            fitRejected = false;
            repairCount = 0;
            skipReason = "";
            if (source.NumberOfVertices < 3)
            {
                skipReason = "TooFewVertices";
                return source;
            }

            CamPolyline fitted = GeometryHelper.SimplifyAndFitArcs(source, tolerance);
            if (fitted == null || fitted.NumberOfVertices < 2)
            {
                skipReason = "FitFailed";
                return source;
            }

            // The fit is rejected only when the source offsets cleanly and the fit doesn't. A
            // source that already fails the check keeps its fit.
            if (OffsetsCleanly(source) && !OffsetsCleanly(fitted))
            {
                fitRejected = true;
                skipReason = mergedTarget ? "MergedOffsetTopologyRisk" : "OffsetTopologyRisk";
                return source;
            }

            // Max(0, …) records no repairs when the fit adds short segments. Example: 12 short
            // segments before and 3 after gives 9.
            repairCount = Math.Max(0, CountShortSegments(source) - CountShortSegments(fitted));
            return fitted;
        }

        /// <summary>Both probe offsets exist, stay finite and (for a closed contour) keep its winding.</summary>
        private static bool OffsetsCleanly(CamPolyline pl)
        {
            // Both sides of the contour are probed, at +0.1 and −0.1.
            foreach (double d in new[] { FitOffsetProbe, -FitOffsetProbe })
            {
                var offset = GeometryHelper.OffsetPolylineRaw(pl, d);
                if (offset == null || offset.NumberOfVertices < 2) return false;
                for (int i = 0; i < offset.NumberOfVertices; i++)
                {
                    var p = offset.GetPointAt(i);
                    // Any coordinate that is infinite or NaN fails the check.
                    if (!float.IsFinite(p.X) || !float.IsFinite(p.Y)) return false;
                }
                // A change in the sign of the signed area means the offset of a closed contour
                // reversed its winding, which counts as unclean.
                if (pl.IsClosed && Math.Sign(offset.Area) != Math.Sign(pl.Area)) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts segments shorter than the probe distance.
        /// </summary>
        private static int CountShortSegments(CamPolyline pl)
        {
            int count = 0;
            for (int i = 0; i < SegmentCount(pl); i++)
            {
                // Arc segments are measured along the arc by their bulge, not by their chord.
                if (GeometryHelper.GetSegmentLength(pl.GetPointAt(i), pl.GetPointAt(i + 1), pl.GetBulgeAt(i)) < FitOffsetProbe)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts segments with a bulge greater than 1e-9, which are the arcs.
        /// </summary>
        private static int CountArcSegments(CamPolyline pl)
        {
            int count = 0;
            for (int i = 0; i < SegmentCount(pl); i++)
            {
                if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) count++;
            }
            return count;
        }

        /// <summary>A fit counts when it changed the vertex count or the number of arcs.</summary>
        private static bool HasEffectiveArcFitChange(CamPolyline before, CamPolyline after)
        {
            // Example: 40 vertices with 0 arcs becoming 40 vertices with 6 arcs still counts as a
            // change.
            return before.NumberOfVertices != after.NumberOfVertices || CountArcSegments(before) != CountArcSegments(after);
        }

        private static void WriteFitTargetDiagnostic(
            string mode, string documentName, int targetIndex, int targetCount, int rawEntityMin, int memberCount,
            CamPolyline before, CamPolyline after, double tolerance, double effectiveTolerance, bool safeFit,
            string result, string reason)
        {
            // The target index is written 1-based, and the reason field is left out when it is
            // empty.
            RuntimeDebugLog.WriteLine(
                $"[Fit:{mode}] doc={documentName} target={targetIndex + 1}/{targetCount} entity={rawEntityMin} members={memberCount} "
                + $"verts={before.NumberOfVertices}->{after.NumberOfVertices} arcs={CountArcSegments(before)}->{CountArcSegments(after)} "
                + $"closed={after.IsClosed} tol={tolerance:F4} effTol={effectiveTolerance:F4} safe={safeFit} result={result}"
                + (string.IsNullOrEmpty(reason) ? "" : $" reason={reason}"));
        }
    }
}

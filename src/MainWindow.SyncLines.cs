using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace CalneDex
{
    public partial class MainWindow
    {
        // 同步线编辑的撤销栈：每步保存编辑前该零件同步线的副本。
        private readonly Stack<(CamPart Part, List<SyncLink> Links)> _syncLineEditUndoStack = new();

        /// <summary>
        /// Ctrl+L / the toolbar button: leaves the mode when it is on; otherwise edits the sync
        /// lines of the pending U-key part or of the selected explicit 4-axis part.
        /// </summary>
        private void ToggleSyncLineEditMode()
        {
            if (_isSyncLineEditMode)
            {
                ExitSyncLineEditMode(true);
                return;
            }

            CamPart? part = _pendingUKeyDefinitionPart;
            if (part == null && _selectedEntities != null)
            {
                part = _selectedEntities
                    .Select(e => ResolveGenerationSelectionSource(e))
                    .Where(e => e != null)
                    .Select(e => _entityPartMap.TryGetValue(e!, out var p) ? p : null)
                    .FirstOrDefault(p => p != null && p.IsExplicit4Axis && p.SourceBottom != null && p.SourceTop != null);
            }

            if (part == null)
            {
                WriteLog("\n[同步线] 请先选中一个 4轴异形零件（已配对的底面/顶面轮廓）。");
                return;
            }

            _syncLineEditPart = part;
            _pendingSyncBottomAnchor = null;
            _syncLineDragLink = null;
            _syncLineEditUndoStack.Clear();
            _isSyncLineEditMode = true;
            Cursor = Cursors.Cross;
            DrawResults();
            WriteLog($"\n[同步线] ✓ 已进入同步线编辑（现有 {part.UserSyncLines.Count} 条）。");
            WriteLog("  • 先点底面轮廓，再点顶面轮廓上的对应点，即添加一条同步线");
            WriteLog("  • 点中同步线可选中，按 Del 删除；拖动端点可沿轮廓移动");
            WriteLog("  • Ctrl+Z 撤销一步，Esc 退出");
        }

        /// <summary>
        /// A press on an endpoint starts dragging it, a press on a line selects it; otherwise the
        /// first press anchors a bottom point and the second, on the top contour, adds the link.
        /// </summary>
        private void HandleSyncLineEditMouseDown(Point mousePos)
        {
            CamPart? part = _syncLineEditPart;
            if (part?.SourceBottom == null || part.SourceTop == null)
            {
                return;
            }

            var world = GetMouseWorldPosition(mousePos);
            if (!world.HasValue)
            {
                return;
            }

            var pt = new CamVector2(world.Value.X, world.Value.Y);
            double tol = GetClickCaptureRadius();
            double tolSq = tol * tol;

            if (!_pendingSyncBottomAnchor.HasValue)
            {
                SyncLink? endpointLink = null;
                bool endpointIsTop = false;
                double bestSq = tolSq;
                foreach (var link in part.UserSyncLines)
                {
                    var bottomPt = ResolveSyncLinkPoint(part.SourceBottom, link.BottomPoint, link.BottomRatio);
                    var topPt = ResolveSyncLinkPoint(part.SourceTop, link.TopPoint, link.TopRatio);
                    double dBottom = CamVector2.DistanceSquared(pt, bottomPt);
                    double dTop = CamVector2.DistanceSquared(pt, topPt);
                    if (dBottom <= bestSq) { bestSq = dBottom; endpointLink = link; endpointIsTop = false; }
                    if (dTop <= bestSq) { bestSq = dTop; endpointLink = link; endpointIsTop = true; }
                }

                if (endpointLink != null)
                {
                    PushSyncLineUndoStep(part);
                    SelectSyncLink(part, endpointLink);
                    // The drag state is the one the mouse move, release and Escape handlers use;
                    // the start values let a cancelled drag put the end back.
                    _syncLineDragLink = endpointLink;
                    _syncLineDragIsTop = endpointIsTop;
                    _syncLineDragStartPoint = endpointIsTop ? endpointLink.TopPoint : endpointLink.BottomPoint;
                    _syncLineDragStartRatio = endpointIsTop ? endpointLink.TopRatio : endpointLink.BottomRatio;
                    DrawResults();
                    return;
                }

                SyncLink? hitLine = null;
                double bestLineDist = tol;
                foreach (var link in part.UserSyncLines)
                {
                    var bottomPt = ResolveSyncLinkPoint(part.SourceBottom, link.BottomPoint, link.BottomRatio);
                    var topPt = ResolveSyncLinkPoint(part.SourceTop, link.TopPoint, link.TopRatio);
                    double d = GeometryHelper.GetDistanceToSegment(pt, bottomPt, topPt);
                    if (d <= bestLineDist)
                    {
                        bestLineDist = d;
                        hitLine = link;
                    }
                }

                if (hitLine != null)
                {
                    SelectSyncLink(part, hitLine);
                    DrawResults();
                    WriteLog($"\n[同步线] 已选中第 {part.UserSyncLines.IndexOf(hitLine) + 1} 条同步线，按 Del 删除。");
                    return;
                }

                var bottomHit = GeometryHelper.GetClosestPointToPolyline(part.SourceBottom, pt, out _);
                if (CamVector2.DistanceSquared(bottomHit, pt) > tolSq)
                {
                    WriteLog("\n[同步线] 请先点击底面轮廓上的点。");
                    return;
                }

                _pendingSyncBottomAnchor = bottomHit;
                DrawResults();
                WriteLog("\n[同步线] 已选底面点，请点击顶面轮廓上的对应点。");
                return;
            }

            var topHit = GeometryHelper.GetClosestPointToPolyline(part.SourceTop, pt, out _);
            if (CamVector2.DistanceSquared(topHit, pt) > tolSq)
            {
                WriteLog("\n[同步线] 请点击顶面轮廓上的对应点（Esc 取消底面点）。");
                return;
            }

            PushSyncLineUndoStep(part);
            var newLink = CreateSyncLink(part, _pendingSyncBottomAnchor.Value, topHit);
            part.UserSyncLines.Add(newLink);
            _pendingSyncBottomAnchor = null;
            SelectSyncLink(part, newLink);
            MarkSyncLinePartDirty(part);
            DrawResults();
            SaveLastSession();
            WriteLog($"\n[同步线] ✓ 已添加第 {part.UserSyncLines.Count} 条同步线。");
        }

        /// <summary>
        /// Ctrl+Z / Ctrl+C in the mode: drops a pending bottom anchor first, otherwise restores
        /// the links as they were before the last add, drag or delete.
        /// </summary>
        private bool TryUndoSyncLineEditStep()
        {
            if (_pendingSyncBottomAnchor.HasValue)
            {
                _pendingSyncBottomAnchor = null;
                DrawResults();
                WriteLog("\n[同步线] 已取消待定的底面点。");
                return true;
            }

            CamPart? part = _syncLineEditPart;
            if (part == null || _syncLineEditUndoStack.Count == 0 || !ReferenceEquals(_syncLineEditUndoStack.Peek().Part, part))
            {
                WriteLog("\n[同步线] 没有可撤销的同步线操作。");
                return false;
            }

            var snapshot = _syncLineEditUndoStack.Pop();
            part.UserSyncLines.Clear();
            part.UserSyncLines.AddRange(snapshot.Links);
            _syncLineDragLink = null;
            MarkSyncLinePartDirty(part);
            DrawResults();
            SaveLastSession();
            WriteLog($"\n[同步线] 已撤销一步（现有 {part.UserSyncLines.Count} 条）。");
            return true;
        }

        private void PushSyncLineUndoStep(CamPart part)
        {
            _syncLineEditUndoStack.Push((part, CloneSyncLinks(part.UserSyncLines)));
        }

        /// <summary>
        /// A link pinned at two contour points; each ratio is the arc-length fraction of its point
        /// along its contour.
        /// </summary>
        private static SyncLink CreateSyncLink(CamPart part, CamVector2 bottomPoint, CamVector2 topPoint)
        {
            var bottom = GeometryHelper.GetClosestPointToPolyline(part.SourceBottom, bottomPoint, out double bottomParam);
            var top = GeometryHelper.GetClosestPointToPolyline(part.SourceTop, topPoint, out double topParam);
            return new SyncLink
            {
                BottomPoint = bottom,
                TopPoint = top,
                BottomRatio = NormalizeSyncRatio(GetRatioAtParam(part.SourceBottom, bottomParam), part.SourceBottom.IsClosed),
                TopRatio = NormalizeSyncRatio(GetRatioAtParam(part.SourceTop, topParam), part.SourceTop.IsClosed)
            };
        }

        /// <summary>
        /// The stored point, or the point at the ratio when the stored point is NaN.
        /// </summary>
        private static CamVector2 ResolveSyncLinkPoint(CamPolyline contour, CamVector2 point, double ratio)
        {
            if (!float.IsNaN(point.X) && !float.IsNaN(point.Y))
            {
                return point;
            }
            double param = contour.GetParamAtDist(contour.Length * NormalizeSyncRatio(ratio, contour.IsClosed));
            return GeometryHelper.GetPointAtGlobalParam(contour, param);
        }

        private static void SelectSyncLink(CamPart part, SyncLink selected)
        {
            foreach (var link in part.UserSyncLines)
            {
                link.IsSelected = ReferenceEquals(link, selected);
            }
        }

        private void MarkSyncLinePartDirty(CamPart part)
        {
            Guid bottomId = ActiveDocument.EnsureEntityId(part.SourceBottom);
            ActiveDocument.GetOrCreateOperation(bottomId, () => new CamOperation { TargetEntityId = bottomId }).MarkDirty();
            // Generation reads the stored pair record first, so the edited links replace it.
            EnsureSyncConstraintSeedForPart(part, true);
        }

        /// <summary>
        /// Arc-length fraction of a parameter along the path; 0 for a path without length.
        /// </summary>
        private static double GetRatioAtParam(CamPolyline path, double param)
        {
            double length = path.Length;
            return length <= 1e-12 ? 0.0 : path.GetDistAtParam(param) / length;
        }

        /// <summary>
        /// A closed contour's ratio wraps into [0, 1); an open one's is clamped to [0, 1].
        /// </summary>
        private static double NormalizeSyncRatio(double ratio, bool isClosed)
        {
            if (double.IsNaN(ratio) || double.IsInfinity(ratio))
            {
                return 0.0;
            }
            if (!isClosed)
            {
                return Math.Clamp(ratio, 0.0, 1.0);
            }

            double wrapped = ratio - Math.Floor(ratio);
            return wrapped >= 1.0 - 1e-12 ? 0.0 : wrapped;
        }
    }
}

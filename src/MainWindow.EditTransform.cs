/*
 * Runs the edit tools on the main window's selected polylines. Move, rotate, scale and mirror take
 * typed or dragged values and change the entities in place; copy and paste work with detached
 * clones; delete removes either an entity's toolpath or the entity itself. SwitchEditMode sets
 * _currentEditAction and fills the shared edit popup. ApplyEditAction reads the popup text, pushes
 * an undo state just before the first change, then closes the mode and saves the session.
 * CloseEditMode resets the preview visuals and redraws. The popup's buttons and keys send Enter
 * and Esc to the edit action when one is active, and to the typed draw input otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Holds clones taken at copy time, so later edits to the originals never reach it. Only
        /// the next copy replaces its contents.
        /// </summary>
        private readonly List<CamPolyline> _clipboardEntities = new List<CamPolyline>();

        /// <summary>
        /// Y/R/S/I: starts move, rotate, scale or mirror on the selection and opens the edit popup
        /// for typed values; the same key again leaves the mode.
        /// </summary>
        private void SwitchEditMode(EditAction action)
        {
            // Pressing the active mode's key again toggles the mode off instead of restarting it.
            if (_currentEditAction == action)
            {
                CloseEditMode();
                return;
            }
            // With an empty selection the mode is not entered and the popup stays closed.
            if (_selectedEntities.Count == 0)
            {
                WriteLog("\n[编辑] 请先选择图元。");
                return;
            }
            // A draw or pick tool would take the drag's clicks and share the edit popup.
            LeaveDrawModes();

            _currentEditAction = action;
            // The scale-mode combo is shown only for scale, and the second value box only for move
            // (ΔX, ΔY). Rotate, scale and mirror each read TxtParam1 alone.
            bool isScale = action == EditAction.Scale;
            LblScaleMode.Visibility = isScale ? Visibility.Visible : Visibility.Collapsed;
            CmbScaleMode.Visibility = isScale ? Visibility.Visible : Visibility.Collapsed;
            bool twoParams = action == EditAction.Move;
            LblParam2.Visibility = twoParams ? Visibility.Visible : Visibility.Collapsed;
            TxtParam2.Visibility = twoParams ? Visibility.Visible : Visibility.Collapsed;

            switch (action)
            {
                case EditAction.Move:
                    LblEditModeTitle.Text = "移动 (Y)";
                    LblParam1.Text = "ΔX";
                    LblParam2.Text = "ΔY";
                    TxtParam1.Text = "0";
                    TxtParam2.Text = "0";
                    break;
                case EditAction.Rotate:
                    LblEditModeTitle.Text = "旋转 (R)";
                    LblParam1.Text = "角度(°)";
                    TxtParam1.Text = "0";
                    break;
                case EditAction.Scale:
                    LblEditModeTitle.Text = "缩放 (S)";
                    // The label and default value follow the combo's current choice, so a scale
                    // mode chosen earlier is kept.
                    SetScaleParamDefaults();
                    break;
                case EditAction.Mirror:
                    LblEditModeTitle.Text = "镜像 (I)";
                    LblParam1.Text = "镜像轴 (X/Y)";
                    TxtParam1.Text = "X";
                    break;
            }

            EditPopup.IsOpen = true;
            // Focusing and selecting the default value lets typing replace it directly.
            TxtParam1.Focus();
            TxtParam1.SelectAll();
            Cursor = Cursors.SizeAll;
            WriteLog($"\n[编辑] {LblEditModeTitle.Text}：在视图中拖动或输入数值，Enter 应用，Esc 取消。");
        }

        private void SetScaleParamDefaults()
        {
            bool offset = CurrentScaleEditMode() == ScaleEditMode.Offset;
            LblParam1.Text = offset ? "偏移量(mm)" : "比例";
            TxtParam1.Text = offset ? "0" : "1";
        }

        private ScaleEditMode CurrentScaleEditMode()
        {
            // Index 1 means offset; every other index, including -1 when nothing is chosen, falls
            // back to factor.
            return CmbScaleMode.SelectedIndex == 1 ? ScaleEditMode.Offset : ScaleEditMode.Factor;
        }

        private void CmbScaleMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo changes outside scale mode are ignored.
            if (_currentEditAction != EditAction.Scale) return;
            SetScaleParamDefaults();
            // Drag-preview transforms are reset because factor and offset previews are drawn
            // differently, and the old one would otherwise remain on screen.
            foreach (var viz in _previewVisuals)
                viz.Transform = Transform3D.Identity;
            DrawResults();
        }

        /// <summary>Leaves move/rotate/scale/mirror or gear placement without changing the drawing.</summary>
        private void CloseEditMode()
        {
            // Read before _currentEditAction is cleared; afterwards the gear case could no longer
            // be detected.
            bool wasGear = _currentEditAction == EditAction.AddGear;
            _currentEditAction = EditAction.None;
            _isInteractiveTransforming = false;
            EditPopup.IsOpen = false;
            // Each preview is reset to identity before the list is cleared, so no visual keeps a
            // leftover drag transform.
            foreach (var viz in _previewVisuals)
                viz.Transform = Transform3D.Identity;
            _previewVisuals.Clear();
            if (wasGear)
            {
                GearPopup.IsOpen = false;
                ClearGearPreview();
            }
            // Releases any viewport capture taken by a drag; the cursor returns to the arrow.
            viewPort.ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            DrawResults();
        }

        /// <summary>
        /// Applies the popup values (typed, or written there by a viewport drag) to the selected
        /// entities in place, so their ids and parts stay attached.
        /// </summary>
        private void ApplyEditAction()
        {
            EditAction action = _currentEditAction;
            if (action == EditAction.AddGear)
            {
                // The window's Enter comes here before the gear popup sees it: the parameters are
                // confirmed and the next viewport click places the gear (GearPopup_KeyDown).
                GearPopup.IsOpen = false;
                return;
            }
            if (action == EditAction.None) return;
            // Null and empty entities are dropped. Distinct stops an entity selected twice from
            // being transformed twice, for example moved by 2Δ.
            List<CamPolyline> targets = _selectedEntities.Where(pl => pl != null && pl.NumberOfVertices > 0).Distinct().ToList();
            if (targets.Count == 0)
            {
                CloseEditMode();
                return;
            }

            // The pivot is computed once, before any geometry changes. Rotate, factor scale and
            // mirror use it; move does not.
            CamVector2 center = GetSelectionCenter();
            var transformed = new List<(CamPolyline Target, CamPolyline Result)>();
            string summary;
            switch (action)
            {
                case EditAction.Move:
                    {
                        // Text that cannot be parsed counts as 0, so bad input in both boxes ends
                        // as a no-op.
                        double dx = TryParseDoubleFlexible(TxtParam1.Text, out double x) ? x : 0, dy = TryParseDoubleFlexible(TxtParam2.Text, out double y) ? y : 0;
                        // A zero edit closes the mode without adding an undo entry.
                        if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) { CloseEditMode(); return; }
                        PushUndoState();
                        var delta = new CamVector2(dx, dy);
                        foreach (var pl in targets)
                        {
                            GeometryHelper.TranslatePolyline(pl, delta);
                            // Sync vertices are excluded because TranslatePolyline already moves
                            // them; mapping them here would shift them twice.
                            MapEntityPoints(pl, p => p + delta, includeSyncVertices: false);
                        }
                        summary = $"移动 ({dx:F3}, {dy:F3})";
                        break;
                    }
                case EditAction.Rotate:
                    {
                        double deg = TryParseDoubleFlexible(TxtParam1.Text, out double d) ? d : 0;
                        if (Math.Abs(deg) < 1e-12) { CloseEditMode(); return; }
                        PushUndoState();
                        // Converts degrees to radians for RotateDir, e.g. 90° becomes π/2 ≈
                        // 1.5708.
                        double rad = deg * Math.PI / 180.0;
                        foreach (var pl in targets)
                        {
                            // Rotation keeps arc angles, so the bulges stay as they are.
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                                pl.SetPointAt(i, center + GeometryHelper.RotateDir(pl.GetPointAt(i) - center, rad));
                            // The cut-in point, threading point and sync vertices turn about the
                            // same pivot, so they stay in place relative to the contour.
                            MapEntityPoints(pl, p => center + GeometryHelper.RotateDir(p - center, rad), includeSyncVertices: true);
                        }
                        summary = $"旋转 {deg:F3}°";
                        break;
                    }
                case EditAction.Scale:
                    {
                        // Offset results are all computed before anything is written. If one
                        // fails, the method returns before PushUndoState and before
                        // CopyVerticesInto, so no entity changes and the mode stays open for a new
                        // value.
                        if (CurrentScaleEditMode() == ScaleEditMode.Offset)
                        {
                            double offset = TryParseDoubleFlexible(TxtParam1.Text, out double o) ? o : 0;
                            if (Math.Abs(offset) < 1e-12) { CloseEditMode(); return; }
                            foreach (var pl in targets)
                            {
                                if (!GeometryHelper.TryScalePolylineByOffset(pl, offset, out var result, out string error))
                                {
                                    WriteLog($"\n[缩放] 偏移失败：{error}");
                                    return;
                                }
                                transformed.Add((pl, result));
                            }
                            PushUndoState();
                            summary = $"偏移 {offset:F3} mm";
                        }
                        else
                        {
                            // Unparsable text defaults to 1, which the next check treats as a
                            // no-op.
                            double factor = TryParseDoubleFlexible(TxtParam1.Text, out double f) ? f : 1;
                            // A factor of 0 or below is rejected with a message; a factor of
                            // exactly 1 closes silently.
                            if (factor <= 0 || Math.Abs(factor - 1.0) < 1e-12)
                            {
                                if (factor <= 0) WriteLog("\n[缩放] 比例必须大于 0。");
                                CloseEditMode();
                                return;
                            }
                            PushUndoState();
                            foreach (var pl in targets)
                            {
                                // Example: with pivot (0,0) and factor 2, vertex (3,1) becomes
                                // (6,2); the same map is applied to the entity's extra points.
                                transformed.Add((pl, GeometryHelper.ScalePolylineByFactor(pl, center, factor)));
                                MapEntityPoints(pl, p => center + (p - center) * factor, includeSyncVertices: true);
                            }
                            summary = $"缩放 ×{factor:F4}";
                        }
                        // Results are written back into the existing objects rather than swapped
                        // in, so references held elsewhere, such as the part map, still point to
                        // them.
                        foreach (var (target, result) in transformed)
                            CopyVerticesInto(target, result);
                        break;
                    }
                case EditAction.Mirror:
                    {
                        // The axis is trimmed and case-insensitive, so " x" is accepted. Any other
                        // value returns with the mode open and no undo entry.
                        string axis = (TxtParam1.Text ?? "").Trim().ToUpperInvariant();
                        if (axis != "X" && axis != "Y")
                        {
                            WriteLog("\n[镜像] 请输入镜像轴 X 或 Y。");
                            return;
                        }
                        PushUndoState();
                        foreach (var pl in targets)
                            MirrorPolylineInPlace(pl, center, axis == "X");
                        summary = $"镜像 ({axis})";
                        break;
                    }
                // AddGear and None have already returned above, so this only catches other values.
                default:
                    return;
            }

            // This is the same call PerformDelete uses to drop an entity's toolpath, so no path
            // built from the old geometry remains.
            foreach (var pl in targets)
                MarkEntityOperationDirty(pl);
            WriteLog($"\n[编辑] 已对 {targets.Count} 个图元{summary}。");
            CloseEditMode();
            SaveLastSession();
        }

        /// <summary>Copies a same-size result's vertices and bulges back into the entity.</summary>
        private static void CopyVerticesInto(CamPolyline target, CamPolyline source)
        {
            // Math.Min keeps a result with a different vertex count from indexing out of range.
            // Vertices past the shorter count are left unchanged.
            int n = Math.Min(target.NumberOfVertices, source.NumberOfVertices);
            for (int i = 0; i < n; i++)
            {
                target.SetPointAt(i, source.GetPointAt(i));
                target.SetBulgeAt(i, source.GetBulgeAt(i));
            }
        }

        /// <summary>
        /// Mirrors through the vertical (flipX) or horizontal line through the centre. A mirror
        /// reverses the turn of every arc, so the bulges change sign.
        /// </summary>
        private static void MirrorPolylineInPlace(CamPolyline pl, CamVector2 center, bool flipX)
        {
            // Example: with center.X = 10, a point at X = 13 maps to X = 7 and keeps its Y.
            CamVector2 Mirror(CamVector2 p) => flipX ? new CamVector2(2 * center.X - p.X, p.Y) : new CamVector2(p.X, 2 * center.Y - p.Y);
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                pl.SetPointAt(i, Mirror(pl.GetPointAt(i)));
                // Negating the bulge reverses each arc's direction to match the reflected points.
                pl.SetBulgeAt(i, -pl.GetBulgeAt(i));
            }
            MapEntityPoints(pl, Mirror, includeSyncVertices: true);
        }

        /// <summary>
        /// The points the entity keeps beside its vertices (a custom lead's cut-in and threading
        /// point, and the sync vertices, which TranslatePolyline already moves) follow the edit.
        /// </summary>
        private static void MapEntityPoints(CamPolyline pl, Func<CamVector2, CamVector2> map, bool includeSyncVertices)
        {
            // Optional points are mapped only when set; unset ones stay null.
            if (pl.ExplicitCutInPoint is CamVector2 cutIn) pl.ExplicitCutInPoint = map(cutIn);
            if (pl.ExplicitThreadingHole is CamVector2 hole) pl.ExplicitThreadingHole = map(hole);
            // Callers pass false after TranslatePolyline, which already moves the sync vertices,
            // and true for rotate, scale and mirror, which change only vertices and bulges.
            if (includeSyncVertices && pl.SyncOriginalVertexPoints != null)
            {
                for (int i = 0; i < pl.SyncOriginalVertexPoints.Count; i++)
                    pl.SyncOriginalVertexPoints[i] = map(pl.SyncOriginalVertexPoints[i]);
            }
        }

        /// <summary>Offset-scale drag preview: the preview visuals show each entity offset by the distance.</summary>
        private void ApplyScaleOffsetPreview(double offset)
        {
            // Only visuals mapped to an entity are updated. When an offset fails, that visual
            // keeps its previous points.
            foreach (var viz in _previewVisuals)
            {
                if (!_visualMap.TryGetValue(viz, out var entity) || entity == null) continue;
                // The transform is cleared because the offset is baked into the new points; a
                // leftover drag transform would otherwise move them a second time.
                viz.Transform = Transform3D.Identity;
                if (GeometryHelper.TryScalePolylineByOffset(entity, offset, out var result, out _))
                {
                    var pts = new Point3DCollection();
                    AppendSceneSegments(pts, result, 0.0);
                    viz.Points = pts;
                }
            }
        }

        private void BtnApplyEdit_Click(object sender, RoutedEventArgs e)
        {
            // The Apply button is shared: with no edit action active, the popup holds the draw
            // tools' typed input.
            if (_currentEditAction != EditAction.None) ApplyEditAction();
            else TryHandleDrawExactInput();
        }

        private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            // "取消 (Esc)": the button leaves the tool whose input the popup shows, as Esc does.
            if (_currentEditAction != EditAction.None) CloseEditMode();
            else if (_isDrawPointMode) ExitDrawPointMode(true);
            else if (_isDrawLineMode) ExitDrawLineMode(true);
            else if (_isDrawCircleMode) ExitDrawCircleMode(true);
            else if (_isFilletChamferPickMode) ExitFilletChamferMode(true);
            else EditPopup.IsOpen = false;
        }

        /// <summary>Enter and Esc in the popup's value boxes: apply or cancel the edit, or the typed draw input.</summary>
        private void EditPopup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (_currentEditAction != EditAction.None) ApplyEditAction();
                else TryHandleDrawExactInput();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Esc follows the same order of checks as the Cancel button, so the tool whose
                // input the popup shows is the one that exits.
                BtnCancelEdit_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles Enter and Esc that reach the popup container rather than a value box.
        /// </summary>
        private void EditPopup_Container_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                BtnCancelEdit_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                BtnApplyEdit_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>Drags the edit popup by its header.</summary>
        private void EditPopup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The new offset is the starting offset plus the mouse delta in window coordinates.
            // Example: start (100,50), now (130,40) gives h0 + 30 and v0 − 10.
            Point start = e.GetPosition(this);
            double h0 = EditPopup.HorizontalOffset, v0 = EditPopup.VerticalOffset;
            // The handlers are kept in locals so the up handler can unsubscribe both itself and
            // move, leaving nothing attached after the drag.
            MouseEventHandler? move = null;
            MouseButtonEventHandler? up = null;
            move = (s, a) =>
            {
                Point p = a.GetPosition(this);
                EditPopup.HorizontalOffset = h0 + p.X - start.X;
                EditPopup.VerticalOffset = v0 + p.Y - start.Y;
            };
            up = (s, a) =>
            {
                EditPopupHeader.ReleaseMouseCapture();
                EditPopupHeader.MouseMove -= move;
                EditPopupHeader.MouseLeftButtonUp -= up;
            };
            EditPopupHeader.MouseMove += move;
            EditPopupHeader.MouseLeftButtonUp += up;
            // Capture keeps move events coming to the header even when the pointer leaves it
            // during the drag.
            EditPopupHeader.CaptureMouse();
            e.Handled = true;
        }

        // ====================== copy / paste ======================

        private void PerformCopy()
        {
            // Uses the same filtering as ApplyEditAction: non-null, non-empty and distinct.
            var source = _selectedEntities.Where(pl => pl != null && pl.NumberOfVertices > 0).Distinct().ToList();
            if (source.Count == 0)
            {
                WriteLog("\n[复制] 请先选择图元。");
                return;
            }
            // A copy replaces the clipboard rather than adding to it; an empty selection returns
            // earlier and keeps the old contents.
            _clipboardEntities.Clear();
            _clipboardEntities.AddRange(source.Select(GeometryHelper.ClonePolyline));
            WriteLog($"\n[复制] 已复制 {source.Count} 个图元（Ctrl+V 粘贴，Shift+V 镜像粘贴）。");
        }

        /// <summary>Pastes the copied entities centred on the cursor; mirrored left-right for Shift+V.</summary>
        private void PerformPaste(bool mirror)
        {
            if (_clipboardEntities.Count == 0)
            {
                WriteLog("\n[粘贴] 剪贴板为空，请先 Ctrl+C 复制。");
                return;
            }

            // Cloning again on each paste keeps the clipboard unchanged, so the same content can
            // be pasted many times.
            var pasted = _clipboardEntities.Select(GeometryHelper.ClonePolyline).ToList();
            Rect bounds = Rect.Empty;
            // Rect.Empty grows to the union of all pasted bounds, and the group's centre is taken
            // from that box. Example: X=0, Y=0, W=20, H=10 gives centre (10,5); a cursor at
            // (50,50) then gives an offset of (40,45).
            foreach (var pl in pasted) bounds.Union(GetPolylineBounds(pl));
            var center = new CamVector2(bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0);
            if (mirror)
            {
                // Mirroring about the group's own centre before translating keeps the mirrored
                // group centred on the cursor.
                foreach (var pl in pasted) MirrorPolylineInPlace(pl, center, flipX: true);
            }
            CamVector2 offset = _lastMouseWorld - center;
            foreach (var pl in pasted)
            {
                GeometryHelper.TranslatePolyline(pl, offset);
                MapEntityPoints(pl, p => p + offset, includeSyncVertices: false);
            }

            // The undo state is pushed after the clones are prepared but before the document
            // changes, so undo removes the whole paste at once.
            PushUndoState();
            _loadedEntities.AddRange(pasted);
            // Ids are synced over the full entity list after the pasted entities are added to it.
            ActiveDocument.SyncEntityIds(_loadedEntities);
            _selectedEntities.Clear();
            // The pasted entities become the new selection, replacing the previous one.
            _selectedEntities.AddRange(pasted);
            WriteLog($"\n[粘贴] 已{(mirror ? "镜像" : "")}粘贴 {pasted.Count} 个图元。");
            OnSelectionChanged();
            SaveLastSession();
        }

        // ====================== delete ======================

        /// <summary>
        /// Del: removes the toolpaths of the selected entities and keeps the entities (the guide:
        /// Del deletes paths, Shift+Del the entities).
        /// </summary>
        private void PerformDelete()
        {
            // Only entities with an entry in _entityPartMap have a toolpath, so the rest are
            // skipped.
            var withParts = _selectedEntities.Where(pl => pl != null && _entityPartMap.ContainsKey(pl)).Distinct().ToList();
            if (withParts.Count == 0)
            {
                // The message tells apart an empty selection and a selection whose entities have
                // no toolpath.
                WriteLog(_selectedEntities.Count == 0
                    ? "\n[删除] 请先选择要删除轨迹的图元。"
                    : "\n[删除] 所选图元没有轨迹；Shift+Del 删除图元本身。");
                return;
            }

            PushUndoState();
            foreach (var pl in withParts)
                MarkEntityOperationDirty(pl);
            WriteLog($"\n[删除] 已删除 {withParts.Count} 个图元的轨迹（Shift+Del 删除图元本身）。");
            DrawResults();
            SaveLastSession();
        }

        /// <summary>Shift+Del and delete mode: removes the selected entities and whatever was generated from them.</summary>
        private void PerformDeleteEntities()
        {
            var targets = _selectedEntities.Where(pl => pl != null).Distinct().ToList();
            if (targets.Count == 0)
            {
                WriteLog("\n[删除] 请先选择要删除的图元。");
                return;
            }

            PushUndoState();
            foreach (var pl in targets)
            {
                // Generated parts are dropped while the entity is still known, before it is
                // removed from _loadedEntities.
                DropGeneratedPartOf(pl);
                _loadedEntities.Remove(pl);
            }
            _selectedEntities.Clear();
            // Auto-selected threading holes are cleared along with the selection, so none can
            // refer to a deleted entity.
            _autoSelectedThreadingHoles.Clear();
            // Ids are synced again after removal, as after paste.
            ActiveDocument.SyncEntityIds(_loadedEntities);
            WriteLog($"\n[删除] 已删除 {targets.Count} 个图元。");
            // The panels that follow the selection (custom stops...) must not keep a deleted entity.
            OnSelectionChanged();
            SaveLastSession();
        }

        private void BtnDeleteModeTop_Click(object sender, RoutedEventArgs e)
        {
            if (_isDeletePickMode)
            {
                ExitDeletePickMode(true);
                return;
            }
            LeaveDrawModes();
            _isDeletePickMode = true;
            BtnDeleteModeTop.IsChecked = true;
            // Entering delete mode with entities already selected deletes them at once; later
            // picks delete as they are made.
            if (_selectedEntities.Count > 0) PerformDeleteEntities();
            Cursor = GetDeleteModeCursor();
            WriteLog("\n[删除] 删除模式：点击或框选图元即删除（Esc 退出）。");
        }

        private void ExitDeletePickMode(bool writeLog)
        {
            // Resets the flag, the toolbar button and the cursor together so none of them is left
            // showing delete mode.
            _isDeletePickMode = false;
            BtnDeleteModeTop.IsChecked = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[删除] 已退出删除模式。");
        }

        private Cursor GetDeleteModeCursor() => Cursors.Cross;
    }
}

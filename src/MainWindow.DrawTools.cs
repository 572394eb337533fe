using System;
using System.Windows;
using System.Windows.Input;

namespace CalneDex
{
    public partial class MainWindow
    {
        private CamVector2? _drawLineStartPoint;
        private CamVector2? _drawLinePreviewPoint;
        private CamVector2? _drawCircleCenter;

        private void BtnDrawPointTop_Click(object sender, RoutedEventArgs e)
        {
            // Pressing the same tool again leaves it.
            if (_isDrawPointMode) { ExitDrawPointMode(true); return; }
            // Other tools are closed before the flag is set, so the mode being entered is not
            // exited by this call.
            LeaveDrawModes();
            _isDrawPointMode = true;
            ShowDrawInput("参考点", "X", "Y");
            Cursor = Cursors.Cross;
            WriteLog("\n[绘图] 点击放置参考点，或输入 X/Y 后按 Enter（Esc 退出）。");
        }

        private void BtnDrawLineTop_Click(object sender, RoutedEventArgs e)
        {
            if (_isDrawLineMode) { ExitDrawLineMode(true); return; }
            LeaveDrawModes();
            _isDrawLineMode = true;
            ShowDrawInput("直线 起点", "X", "Y");
            Cursor = Cursors.Cross;
            WriteLog("\n[绘图] 点击直线起点，或输入 X/Y 后按 Enter（Esc 退出）。");
        }

        private void BtnDrawCircleTop_Click(object sender, RoutedEventArgs e)
        {
            if (_isDrawCircleMode) { ExitDrawCircleMode(true); return; }
            LeaveDrawModes();
            _isDrawCircleMode = true;
            ShowDrawInput("圆 圆心", "X", "Y");
            Cursor = Cursors.Cross;
            WriteLog("\n[绘图] 点击圆心，或输入 X/Y 后按 Enter（Esc 退出）。");
        }

        private void LeaveDrawModes()
        {
            // Each exit passes false, so only the new tool's prompt is logged.
            if (_currentEditAction != EditAction.None) CloseEditMode();
            if (_isDrawPointMode) ExitDrawPointMode(false);
            if (_isDrawLineMode) ExitDrawLineMode(false);
            if (_isDrawCircleMode) ExitDrawCircleMode(false);
            if (_isTrimExtendPickMode) ExitTrimExtendMode(false);
            if (_isFilletChamferPickMode) ExitFilletChamferMode(false);
            if (_isBreakSplitPickMode) ExitBreakSplitMode(false);
            if (_isJoinEndpointPickMode) ExitJoinEndpointMode(false, false);
            if (_isDeletePickMode) ExitDeletePickMode(false);
            // Measuring is toggled off through its own button handler.
            if (_currentState == CamInteractionState.Measuring) BtnMeasure_Click(this, new RoutedEventArgs());
            // Modes whose viewport clicks are taken before the draw and edit tools' own.
            if (_isLineCutMode) ExitLineCutMode(false);
            if (IsSerialPunchWorkModeEnabled()) ExitSerialPunchWorkMode(false);
            if (_isPartialNoCoreMode) ExitPartialNoCoreMode(false);
            if (_isLocalSkimMode) ExitLocalSkimMode(false);
            // Only one of the two interaction exits runs; custom lead mode takes precedence.
            if (_currentState == CamInteractionState.WaitingForCustomLeadCutIn || _currentState == CamInteractionState.WaitingForCustomLeadThread)
                ExitCustomLeadMode(false);
            else if (_currentState == CamInteractionState.WaitingForStartPoint || _currentState == CamInteractionState.WaitingForDirection
                || _isWaitingForStartPoint || _isSelectingDirection)
                ExitGenerationInteractionState(false);
        }

        /// <summary>Opens the edit popup as the typed-input panel of a draw or pick tool.</summary>
        private void ShowDrawInput(string title, string label1, string? label2, string value1 = "0", string value2 = "0")
        {
            LblEditModeTitle.Text = title;
            LblScaleMode.Visibility = Visibility.Collapsed;
            CmbScaleMode.Visibility = Visibility.Collapsed;
            LblParam1.Text = label1;
            TxtParam1.Text = value1;
            // A null second label gives a one-field panel, as used for the circle radius.
            bool two = label2 != null;
            LblParam2.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
            TxtParam2.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
            LblParam2.Text = label2 ?? "";
            TxtParam2.Text = value2;
            EditPopup.IsOpen = true;
        }

        private CamVector2? PickDrawPoint(Point mousePos)
        {
            var wp = GetMouseWorldPosition(mousePos);
            // Null when the mouse gives no drawing position; callers then do nothing.
            if (!wp.HasValue) return null;
            var raw = new CamVector2(wp.Value.X, wp.Value.Y);
            // The hover keeps the snap current in line and circle mode only; the point tool has
            // no hover, so its snap is found here rather than taken stale from another mode.
            if (_isDrawPointMode) UpdateSnapHoverOnly(raw, allowVertex: true);
            return _lastSnapResult.IsValid ? _lastSnapResult.Position : raw;
        }

        private void AddDrawnEntity(CamPolyline entity, string what)
        {
            // The undo state is taken before the entity is added, so undo removes it.
            PushUndoState();
            _loadedEntities.Add(entity);
            // Entity ids are synced after the add so the new entity has one.
            ActiveDocument.SyncEntityIds(_loadedEntities);
            WriteLog($"\n[绘图] 已添加{what}。");
            DrawResults();
            SaveLastSession();
        }

        private void AddReferencePoint(CamVector2 p)
        {
            // A reference point is an open polyline with a single vertex.
            var pl = new CamPolyline { IsClosed = false };
            pl.AddVertex(p.X, p.Y);
            AddDrawnEntity(pl, $"参考点 ({p.X:F3}, {p.Y:F3})");
        }

        /// <summary>Adds the line and keeps drawing from its end, as a polyline tool does.</summary>
        private void AddDrawnLine(CamVector2 start, CamVector2 end)
        {
            // Shorter than 1e-6 is rejected. The start point is kept, so the next click can still
            // finish the segment.
            if (CamVector2.Distance(start, end) < 1e-6)
            {
                WriteLog("\n[绘图] 终点与起点重合，未添加直线。");
                return;
            }
            var pl = new CamPolyline { IsClosed = false };
            pl.AddVertex(start.X, start.Y);
            pl.AddVertex(end.X, end.Y);
            AddDrawnEntity(pl, $"直线 长度 {CamVector2.Distance(start, end):F3}");
            // The end becomes the next start, so segments chain until Esc.
            _drawLineStartPoint = end;
            _drawLinePreviewPoint = null;
            ShowDrawInput("直线 下一段", "长度", "角度(°)");
        }

        private void AddDrawnCircle(CamVector2 center, double radius)
        {
            // Zero, near-zero and negative radii are all rejected here.
            if (radius < 1e-6)
            {
                WriteLog("\n[绘图] 半径必须大于 0。");
                return;
            }
            // Two half circles: the form every circle test of the program accepts.
            var pl = new CamPolyline { IsClosed = true };
            // A bulge of 1.0 is a half circle. At centre (0, 0) with radius 5, the vertices are
            // (5, 0) and (-5, 0).
            pl.AddVertex(center.X + radius, center.Y, 1.0);
            pl.AddVertex(center.X - radius, center.Y, 1.0);
            AddDrawnEntity(pl, $"圆 半径 {radius:F3}");
            // The centre is cleared so the next click starts a new circle; circle mode stays on.
            _drawCircleCenter = null;
            SetPreviewLine(null);
            ShowDrawInput("圆 圆心", "X", "Y");
        }

        private void HandleDrawPointClick(Point mousePos)
        {
            var p = PickDrawPoint(mousePos);
            if (p.HasValue) AddReferencePoint(p.Value);
        }

        private void HandleDrawLineClick(Point mousePos)
        {
            var p = PickDrawPoint(mousePos);
            if (!p.HasValue) return;
            if (!_drawLineStartPoint.HasValue)
            {
                _drawLineStartPoint = p.Value;
                ShowDrawInput("直线 终点", "长度", "角度(°)");
                WriteLog($"\n[绘图] 起点 ({p.Value.X:F3}, {p.Value.Y:F3})，请点击终点或输入长度/角度。");
                return;
            }
            AddDrawnLine(_drawLineStartPoint.Value, p.Value);
        }

        private void HandleDrawCircleClick(Point mousePos)
        {
            var p = PickDrawPoint(mousePos);
            if (!p.HasValue) return;
            if (!_drawCircleCenter.HasValue)
            {
                _drawCircleCenter = p.Value;
                ShowDrawInput("圆 半径", "半径", null);
                WriteLog($"\n[绘图] 圆心 ({p.Value.X:F3}, {p.Value.Y:F3})，请点击圆上一点或输入半径。");
                return;
            }
            AddDrawnCircle(_drawCircleCenter.Value, CamVector2.Distance(_drawCircleCenter.Value, p.Value));
        }

        // The window follows the mouse over the popup too; a value being typed is not overwritten
        // by the hover on the way to the apply button.
        private bool IsTypingDrawInput() => TxtParam1.IsKeyboardFocusWithin || TxtParam2.IsKeyboardFocusWithin;

        private void UpdateDrawLinePreview(CamVector2 point)
        {
            if (!_drawLineStartPoint.HasValue) return;
            UpdateSnapHoverOnly(point, allowVertex: true);
            CamVector2 end = _lastSnapResult.IsValid ? _lastSnapResult.Position : point;
            _drawLinePreviewPoint = end;
            SetPreviewLine(new[] { _drawLineStartPoint.Value, end });
            // The preview still follows the mouse while the user types; only the text fields are
            // left alone.
            if (IsTypingDrawInput()) return;
            CamVector2 d = end - _drawLineStartPoint.Value;
            TxtParam1.Text = d.Length().ToString("F3");
            // Angle in degrees, -180..180, as the typed input reads it: d = (0, -3) shows 3.000
            // and -90.00.
            TxtParam2.Text = (Math.Atan2(d.Y, d.X) * 180.0 / Math.PI).ToString("F2");
        }

        private void UpdateDrawCirclePreview(CamVector2 point)
        {
            if (!_drawCircleCenter.HasValue) return;
            UpdateSnapHoverOnly(point, allowVertex: true);
            CamVector2 rim = _lastSnapResult.IsValid ? _lastSnapResult.Position : point;
            CamVector2 c = _drawCircleCenter.Value;
            double r = CamVector2.Distance(c, rim);
            if (!IsTypingDrawInput()) TxtParam1.Text = r.ToString("F3");
            // The preview ring as a 48-sided polygon.
            var ring = new CamVector2[49];
            for (int k = 0; k <= 48; k++)
            {
                double a = 2 * Math.PI * k / 48;
                ring[k] = new CamVector2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
            }
            SetPreviewLine(ring);
        }

        /// <summary>
        /// Enter with typed values in a draw mode: point X/Y; line start X/Y then length/angle;
        /// circle centre X/Y then radius. False outside the draw modes.
        /// </summary>
        private bool TryHandleDrawExactInput()
        {
            // NaN marks a field that did not parse.
            double v1 = TryParseDoubleFlexible(TxtParam1.Text, out double p1) ? p1 : double.NaN;
            double v2 = TryParseDoubleFlexible(TxtParam2.Text, out double p2) ? p2 : double.NaN;
            if (_isDrawPointMode)
            {
                // Returns true even when the input is rejected, since a draw mode took the Enter.
                if (double.IsNaN(v1) || double.IsNaN(v2)) { WriteLog("\n[绘图] 请输入有效的 X/Y。"); return true; }
                AddReferencePoint(new CamVector2(v1, v2));
                return true;
            }
            if (_isDrawLineMode)
            {
                if (double.IsNaN(v1) || double.IsNaN(v2)) { WriteLog("\n[绘图] 请输入有效的数值。"); return true; }
                if (!_drawLineStartPoint.HasValue)
                {
                    _drawLineStartPoint = new CamVector2(v1, v2);
                    ShowDrawInput("直线 终点", "长度", "角度(°)");
                    WriteLog($"\n[绘图] 起点 ({v1:F3}, {v2:F3})，请输入长度/角度。");
                    return true;
                }
                double rad = v2 * Math.PI / 180.0;
                // Polar input: from (0, 0), length 10 at 90° gives about (0, 10).
                AddDrawnLine(_drawLineStartPoint.Value, _drawLineStartPoint.Value + new CamVector2(v1 * Math.Cos(rad), v1 * Math.Sin(rad)));
                return true;
            }
            if (_isDrawCircleMode)
            {
                if (!_drawCircleCenter.HasValue)
                {
                    if (double.IsNaN(v1) || double.IsNaN(v2)) { WriteLog("\n[绘图] 请输入有效的圆心 X/Y。"); return true; }
                    _drawCircleCenter = new CamVector2(v1, v2);
                    ShowDrawInput("圆 半径", "半径", null);
                    WriteLog($"\n[绘图] 圆心 ({v1:F3}, {v2:F3})，请输入半径。");
                    return true;
                }
                // Only the radius field is read here; the hidden second field is ignored.
                if (double.IsNaN(v1)) { WriteLog("\n[绘图] 请输入有效的半径。"); return true; }
                AddDrawnCircle(_drawCircleCenter.Value, v1);
                return true;
            }
            return false;
        }

        /// <summary>Esc with a line started: drops the started segment but stays in line mode.</summary>
        private void CancelPendingDrawLineSegment(bool writeLog)
        {
            // The line mode flag stays set; only the pending segment is dropped.
            _drawLineStartPoint = null;
            _drawLinePreviewPoint = null;
            SetPreviewLine(null);
            ShowDrawInput("直线 起点", "X", "Y");
            if (writeLog) WriteLog("\n[绘图] 已取消当前线段，请点击新的起点（再按 Esc 退出）。");
        }

        private void ExitDrawPointMode(bool writeLog)
        {
            _isDrawPointMode = false;
            EndDrawTool(writeLog ? "\n[绘图] 已退出参考点绘制。" : null);
        }

        private void ExitDrawLineMode(bool writeLog)
        {
            _isDrawLineMode = false;
            _drawLineStartPoint = null;
            _drawLinePreviewPoint = null;
            EndDrawTool(writeLog ? "\n[绘图] 已退出直线绘制。" : null);
        }

        private void ExitDrawCircleMode(bool writeLog)
        {
            _isDrawCircleMode = false;
            _drawCircleCenter = null;
            EndDrawTool(writeLog ? "\n[绘图] 已退出圆绘制。" : null);
        }

        private void EndDrawTool(string? message)
        {
            SetPreviewLine(null);
            // The snap is cleared so that a later pick cannot reuse a stale position.
            _lastSnapResult = SnapResult.None;
            ShowSnapMarker(null);
            // The popup stays open when an edit action is still using it.
            if (_currentEditAction == EditAction.None) EditPopup.IsOpen = false;
            Cursor = Cursors.Arrow;
            if (message != null) WriteLog(message);
        }
    }
}

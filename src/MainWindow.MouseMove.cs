/*
 * Routes each mouse move over the 3D viewport through a fixed chain of mode checks. The first
 * active mode handles the move and usually returns, so the order of the checks decides which mode
 * wins. Pick and draw modes pass the cursor's world position to snap-hover and preview helpers. An
 * interactive transform drag builds a translate, rotate, scale or mirror transform about
 * _interactiveCenter and applies it to _previewVisuals. A left drag in Normal state draws a
 * screen-space selection rectangle, and Measuring state highlights the nearest segment, shows its
 * length or arc data, and draws a guide line along the normal at the first measured point.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Text.Json;
using Clipper2Lib;
using Microsoft.Win32;
using HelixToolkit.Wpf;
using netDxf;
using WireEdmAlgo;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The mode blocks are tested in order and most end with return, so a mode checked later is
    /// never reached while an earlier mode is active. Moving a block changes which mode takes
    /// priority.
    /// </summary>
    private void ViewPort_MouseMove(object sender, MouseEventArgs e)
{
    var mousePos = e.GetPosition(viewPort);
    
    // GetMouseWorldPosition returns a nullable point. Every branch below checks it before use, so
    // a move with no world position leaves the hover previews as they were.
    var worldPos = GetMouseWorldPosition(mousePos);
    if (worldPos != null)
    {
        // _lastMouseWorld changes only on a valid position, so it keeps the previous value when
        // the cursor has no world point.
        _lastMouseWorld = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
        UpdateMouseCoordReadout(_lastMouseWorld);
    }

    // --- 坐标拾取预览 (Hover Highlight) ---
    if (_coordPickMode != CoordinatePickMode.None)
    {
        // Coordinate pick mode shows snap candidates without vertices. It returns even when
        // worldPos is null, so no later mode sees this move.
        if (worldPos != null)
        {
            var hoverPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            UpdateSnapHoverOnly(hoverPoint, allowVertex: false);
        }
        return;
    }

    if (_isJoinEndpointPickMode)
    {
        // In join endpoint pick mode, a left drag of more than 2 pixels on either axis from
        // _startSelectPos becomes a box selection. For example, a start of (100,100) and a current
        // position of (97,110) gives a box at (97,100) that is 3 wide and 10 high.
        if (_isLeftMouseDownOnViewport && e.LeftButton == MouseButtonState.Pressed)
        {
            var currentPos = e.GetPosition(viewPort);
            var delta = currentPos - _startSelectPos;
            if (Math.Abs(delta.X) > 2 || Math.Abs(delta.Y) > 2)
            {
                _isDraggingSelection = true;
                // The stored snap result is cleared as soon as a box drag begins, so no hovered
                // endpoint is kept during the drag.
                _lastSnapResult = SnapResult.None;
                // Taking the minimum corner and the absolute sizes lets the rectangle be dragged
                // in any direction while keeping a positive width and height.
                double x = Math.Min(_startSelectPos.X, currentPos.X);
                double y = Math.Min(_startSelectPos.Y, currentPos.Y);
                selectionBox.Width = Math.Abs(delta.X);
                selectionBox.Height = Math.Abs(delta.Y);
                Canvas.SetLeft(selectionBox, x);
                Canvas.SetTop(selectionBox, y);
                selectionBox.Visibility = Visibility.Visible;
            }
        }
        else if (worldPos != null)
        {
            // With no drag in progress, only the endpoint hover under the cursor is updated.
            UpdateJoinEndpointHover(
                new CamVector2(worldPos.Value.X, worldPos.Value.Y));
        }
        return;
    }

    // 同步行预览模式：先处理悬停，避免落入下方通用“未选中实体则 UpdateClosestVisual”逻辑。
    if (_isSyncLineEditMode)
    {
        if (worldPos != null)
        {
            UpdateSyncLineEditMouseMove(
                new CamVector2(worldPos.Value.X, worldPos.Value.Y));
        }
        return;
    }

    // Gear placement first updates the snap hover, then moves the gear preview to follow the
    // cursor.
    if (_currentEditAction == EditAction.AddGear)
    {
        if (worldPos != null)
        {
            var hoverPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            UpdateSnapHoverOnly(hoverPoint, allowVertex: false);
            // The preview gets the raw cursor point, not the snapped position.
            UpdateGearPreviewTransform(hoverPoint);
        }
        return;
    }

    if (_isBreakSplitPickMode)
    {
        if (worldPos != null)
        {
            // Break split pick mode only updates its hover and then returns.
            UpdateBreakSplitHover(
                new CamVector2(worldPos.Value.X, worldPos.Value.Y));
        }
        return;
    }

    if (_isManualSerialPunchMode)
    {
        // True only in Normal state, when mouse-up is not suppressed, and when the left button is
        // still held after a press on the viewport. In that case the punch preview is frozen so
        // the drag can turn into a box selection further down.
        bool leftDraggingInManualMode =
            _currentState == CamInteractionState.Normal &&
            !_suppressMouseUp &&
            _isLeftMouseDownOnViewport &&
            e.LeftButton == MouseButtonState.Pressed;

        // The punch preview follows the cursor only while no left drag is in progress.
        if (worldPos != null && !leftDraggingInManualMode)
        {
            var hoverPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            UpdateManualSerialPunchPreview(hoverPoint);
        }

        // 在手动连续打点态下仍保留“悬停→最近实体”更新，便于用户点选目标进入编辑预览。
        if (_currentState != CamInteractionState.Normal || _isSelectingDirection || _isWaitingForStartPoint || leftDraggingInManualMode)
        {
            // 继续走下方原有状态机逻辑，满足后续选中/编辑预览。
        }
        else
        {
            // Returns only when no other interaction is pending. Otherwise control falls through
            // to the later blocks, so selection, direction picking and dragging keep working in
            // this mode.
            return;
        }
    }

    if (_isDrawLineMode)
    {
        if (worldPos != null)
        {
            var currentPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            // Before a start point exists, only the snap hover is shown. Once it is set, the
            // rubber-band line preview from the start point to the cursor is updated.
            if (_drawLineStartPoint.HasValue)
            {
                UpdateDrawLinePreview(currentPoint);
            }
            else
            {
                UpdateSnapHoverOnly(currentPoint, allowVertex: false);
            }
        }
        return;
    }

    if (_isDrawCircleMode)
    {
        if (worldPos != null)
        {
            var currentPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            // Works like line drawing: snap hover until a center is picked, then the circle
            // preview sized by the cursor.
            if (_drawCircleCenter.HasValue)
            {
                UpdateDrawCirclePreview(currentPoint);
            }
            else
            {
                UpdateSnapHoverOnly(currentPoint, allowVertex: false);
            }
        }
        return;
    }

    // 自定义引线模式
    if (_currentState == CamInteractionState.WaitingForCustomLeadCutIn ||
        _currentState == CamInteractionState.WaitingForCustomLeadThread)
    {
        if (worldPos != null)
        {
            var currentPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            // Vertices are allowed as snap targets here. The lead preview uses the snapped
            // position when the snap is valid, and the raw cursor otherwise.
            UpdateSnapHoverOnly(currentPoint, allowVertex: true);
            UpdateCustomLeadPreview(_lastSnapResult.IsValid ? _lastSnapResult.Position : currentPoint);
        }
        return;
    }

    // U尖角斜线模式
    if (_currentState == CamInteractionState.WaitingForUKeySlantB ||
        _currentState == CamInteractionState.WaitingForUKeySlantT)
    {
        if (worldPos != null)
        {
            var currentPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            // While a slant point is awaited, only snap candidates, vertices included, are shown.
            UpdateSnapHoverOnly(currentPoint, allowVertex: true);
        }
        return;
    }

    if (_currentState == CamInteractionState.WaitingForStartPoint)
    {
        // WaitingForStartPoint: 显示拾取点候选（VirtualSnap 预览）
        if (worldPos != null)
        {
            // Snap candidates, vertices included, are previewed while the start point is awaited.
            var hoverPoint = new CamVector2(worldPos.Value.X, worldPos.Value.Y);
            UpdateSnapHoverOnly(hoverPoint, allowVertex: true);
        }
        return;
    }

    // No return here: with an open generation target selected and no button held, snap candidates
    // are shown, and the later direction, transform and measure blocks still run.
    if (_currentState == CamInteractionState.Normal && e.LeftButton != MouseButtonState.Pressed
        && HasSelectedOpenGenerationTarget() && worldPos != null)
    {
        UpdateSnapHoverOnly(
            new CamVector2(worldPos.Value.X, worldPos.Value.Y),
            allowVertex: true);
    }

    if (_isSelectingDirection)
    {
        // 方向选择悬停高亮
        var mousePosInOverlay = ViewportToOverlay(mousePos);
        // Hit tests are done in overlay coordinates with a tolerance of 6 scaled by
        // _selectionArrowScale. For example, a scale of 1.5 gives a 9 unit tolerance.
        bool hoverCW = HitTestArrow(in _arrowCWScreenGeom, _arrowCWGeomValid, mousePosInOverlay, 6.0 * _selectionArrowScale);
        bool hoverCCW = HitTestArrow(in _arrowCCWScreenGeom, _arrowCCWGeomValid, mousePosInOverlay, 6.0 * _selectionArrowScale);
        // When both arrows are hit, or neither is, the default colors are restored, so an
        // ambiguous position highlights neither arrow.
        if (_arrowCW != null && _arrowCCW != null)
        {
            if (hoverCW && !hoverCCW)
            {
                SetArrowColor(_arrowCW, Colors.Yellow);
                SetArrowColor(_arrowCCW, Colors.Gray);
            }
            else if (hoverCCW && !hoverCW)
            {
                SetArrowColor(_arrowCCW, Colors.Yellow);
                SetArrowColor(_arrowCW, Colors.Gray);
            }
            else
            {
                SetArrowColor(_arrowCW, _arrowCWDefaultColor);
                SetArrowColor(_arrowCCW, _arrowCCWDefaultColor);
            }
        }
        return;
    }

    // While the left button is held during an interactive edit, deltaTransform is rebuilt each
    // move from the drag start, not added to the last move. It replaces the previous preview
    // transform.
    if (_isInteractiveTransforming && e.LeftButton == MouseButtonState.Pressed)
    {
        var currentPos = e.GetPosition(viewPort);
        var currentWorld = GetMouseWorldPosition(currentPos);
        if (currentWorld != null)
        {
            var mouseCurrentPoint = new CamVector2(currentWorld.Value.X, currentWorld.Value.Y);
            Transform3D deltaTransform = Transform3D.Identity;

            if (_currentEditAction == EditAction.Move)
            {
                // The start world point is recomputed from the stored screen position on each
                // move. For example, a start of (10,5) and a cursor at (12.5,4) show "2.50" and
                // "-1.00".
                var imageStart = GetMouseWorldPosition(_interactiveStartMousePos);
                if (imageStart != null)
                {
                    double dx = currentWorld.Value.X - imageStart.Value.X;
                    double dy = currentWorld.Value.Y - imageStart.Value.Y;
                    TxtParam1.Text = dx.ToString("F2");
                    TxtParam2.Text = dy.ToString("F2");
                    deltaTransform = new TranslateTransform3D(dx, dy, 0);
                }
            }
            else if (_currentEditAction == EditAction.Rotate)
            {
                // The rotation angle is the cursor's direction about the center in degrees, minus
                // _startAngle. For example, a cursor straight above the center gives 90, so with a
                // start of 30 the preview shows 60.0.
                CamVector2 vToMouse = mouseCurrentPoint - _interactiveCenter;
                double currentAngleRad = Math.Atan2(vToMouse.Y, vToMouse.X);
                double deltaAngle = currentAngleRad * 180.0 / Math.PI - _startAngle;
                TxtParam1.Text = deltaAngle.ToString("F1");

                // Transform3DGroup applies its children in order. Moving to the origin, rotating
                // about Z, then moving back rotates about _interactiveCenter and not about the
                // world origin.
                Transform3DGroup rotateAboutCenter = new Transform3DGroup();
                rotateAboutCenter.Children.Add(new TranslateTransform3D(-_interactiveCenter.X, -_interactiveCenter.Y, 0));
                rotateAboutCenter.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), deltaAngle)));
                rotateAboutCenter.Children.Add(new TranslateTransform3D(_interactiveCenter.X, _interactiveCenter.Y, 0));
                deltaTransform = rotateAboutCenter;
            }
            else if (_currentEditAction == EditAction.Scale)
            {
                double currentDist = CamVector2.Distance(mouseCurrentPoint, _interactiveCenter);
                // In Offset mode the distance change goes to ApplyScaleOffsetPreview.
                // deltaTransform stays Identity here, so the loop below sets identity transforms
                // on the visuals.
                if (CurrentScaleEditMode() == ScaleEditMode.Offset)
                {
                    var offset = currentDist - _startDist;
                    TxtParam1.Text = offset.ToString("F2");
                    ApplyScaleOffsetPreview(offset);
                }
                else
                {
                    // The factor is the ratio of the current to the starting distance. For
                    // example, 4 to 6 gives 1.50. A starting distance of 0.001 or less gives 1.0
                    // instead of dividing by nearly zero. Z is never scaled.
                    double scaleFactor = (Math.Abs(_startDist) > 0.001) ? (currentDist / _startDist) : 1.0;
                    TxtParam1.Text = scaleFactor.ToString("F2");

                    Transform3DGroup scaleAboutCenter = new Transform3DGroup();
                    scaleAboutCenter.Children.Add(new TranslateTransform3D(-_interactiveCenter.X, -_interactiveCenter.Y, 0));
                    scaleAboutCenter.Children.Add(new ScaleTransform3D(scaleFactor, scaleFactor, 1.0));
                    scaleAboutCenter.Children.Add(new TranslateTransform3D(_interactiveCenter.X, _interactiveCenter.Y, 0));
                    deltaTransform = scaleAboutCenter;
                }
            }
            else if (_currentEditAction == EditAction.Mirror)
            {
                // A screen drag of more than 10 pixels picks the axis from the larger component.
                // Below that, TxtParam1 keeps its current text, so a typed axis still applies.
                double dragDistX = currentPos.X - _interactiveStartMousePos.X;
                double dragDistY = currentPos.Y - _interactiveStartMousePos.Y;
                if (Math.Abs(dragDistX) > 10 || Math.Abs(dragDistY) > 10)
                {
                    if (Math.Abs(dragDistX) >= Math.Abs(dragDistY)) TxtParam1.Text = "X";
                    else TxtParam1.Text = "Y";
                }

                string axis = TxtParam1.Text.Trim().ToUpperInvariant();
                double sx = 1.0, sy = 1.0;
                // Axis "X" negates the X coordinates about the center, and "Y" negates Y. Any
                // other text leaves sx and sy at 1, which gives an identity preview.
                if (axis == "X") sx = -1.0;
                else if (axis == "Y") sy = -1.0;

                Transform3DGroup mirrorAboutCenter = new Transform3DGroup();
                mirrorAboutCenter.Children.Add(new TranslateTransform3D(-_interactiveCenter.X, -_interactiveCenter.Y, 0));
                mirrorAboutCenter.Children.Add(new ScaleTransform3D(sx, sy, 1.0));
                mirrorAboutCenter.Children.Add(new TranslateTransform3D(_interactiveCenter.X, _interactiveCenter.Y, 0));
                deltaTransform = mirrorAboutCenter;
            }

            foreach (var viz in _previewVisuals)
            {
                // Single-vertex entities are not transformed as visuals. Their short horizontal
                // stroke, 0.16 long and 5 thick, is redrawn at the transformed point, so the
                // marker keeps its size under scaling.
                if (_visualMap.TryGetValue(viz, out var entity) && entity.NumberOfVertices == 1)
                {
                    var pt = entity.GetPointAt(0);
                    var pt3D = new Point3D(pt.X, pt.Y, 0);
                    var transPt = deltaTransform.Transform(pt3D);
                    double armLen = 0.08;
                    viz.Thickness = 5.0;
                    viz.Points = new Point3DCollection 
                    { 
                        new Point3D(transPt.X - armLen, transPt.Y, 0), 
                        new Point3D(transPt.X + armLen, transPt.Y, 0) 
                    };
                }
                else
                {
                    // Every other preview visual gets the whole delta transform, replacing the one
                    // set on the previous move.
                    viz.Transform = deltaTransform;
                }
            }
        }
        return;
    }

    // With no button held, the left-down flag is cleared and any box drag is cancelled, releasing
    // mouse capture. The method returns unless in Measuring state, so measuring hover continues
    // without a button.
    if (e.LeftButton != MouseButtonState.Pressed)
    {
        _isLeftMouseDownOnViewport = false;
        if (_isDraggingSelection)
        {
            _isDraggingSelection = false;
            selectionBox.Visibility = Visibility.Collapsed;
            viewPort.ReleaseMouseCapture();
        }

        if (_currentState != CamInteractionState.Measuring)
        {
            return;
        }
    }

    // 等待起点拾取状态下不执行框选等常规交互
    if (_currentState == CamInteractionState.WaitingForStartPoint)
    {
        // Box selection is not started while a start point is awaited.
        return;
    }

    // Normal-state box selection uses the same 2 pixel threshold as join endpoint picking and
    // marks the event handled once the drag begins.
    if (_currentState == CamInteractionState.Normal &&
        _isLeftMouseDownOnViewport)
    {
        var currentPos = e.GetPosition(viewPort);
        var delta = currentPos - _startSelectPos;

        if (Math.Abs(delta.X) > 2 || Math.Abs(delta.Y) > 2)
        {
            _isDraggingSelection = true;
            double x = Math.Min(_startSelectPos.X, currentPos.X);
            double y = Math.Min(_startSelectPos.Y, currentPos.Y);
            double w = Math.Abs(delta.X);
            double h = Math.Abs(delta.Y);

            selectionBox.Width = w;
            selectionBox.Height = h;
            Canvas.SetLeft(selectionBox, x);
            Canvas.SetTop(selectionBox, y);
            selectionBox.Visibility = Visibility.Visible;
            e.Handled = true;
        }
    }

    if (_currentState == CamInteractionState.Measuring)
    {
        // --- 实时投影吸附与高亮逻辑 ---
        var mouseWorld = GetMouseWorldPosition(mousePos);
        // Each measuring move resets snappedPt to the cursor and clears endpointPick before the
        // segment search.
        if (mouseWorld != null)
        {
            var currentMousePt = new CamVector2(mouseWorld.Value.X, mouseWorld.Value.Y);
            UpdateSnapHoverOnly(currentMousePt, allowVertex: false);
            var snappedPt = currentMousePt;
            JoinEndpointPick? endpointPick = null;

            // 若已选择第一个点，将鼠标点投影到第一点处的法线上
            if (_measureHasFirstPoint && _measureEntity1 != null)
            {
                // The cursor is projected onto the line through the first point along its normal:
                // snappedPt = start + n·dot(mouse − start, n). With the start at (0,0), a unit
                // normal of (0,1) and the mouse at (3,4), this gives (0,4).
                var normalVec = GeometryHelper.GetNormalAtParam(_measureEntity1, _measureStartParam);
                double projDist = CamVector2.Dot(currentMousePt - _measureStartPt, normalVec);
                snappedPt = _measureStartPt + normalVec * projDist;
                // When the first pick was an endpoint, an endpoint found near the cursor overrides
                // the nearest-segment search result further down.
                if (_measureStartIsEndpoint &&
                    TryFindMeasurementEndpoint(currentMousePt, out var otherEndpoint))
                {
                    endpointPick = otherEndpoint;
                }
            }

            // VisualMap 为空时追加一次警告
            if (_visualMap.Count == 0 && !TxtLog.Text.Contains("警告: VisualMap为空"))
            {
                // The Contains check on the log text makes the warning appear only once.
                TxtLog.Text += " 警告: VisualMap为空，无法进行测量！";
            }

            // 鼠标悬浮测量高亮
            CamPolyline? closestMeasurePoly = null;
            // -1 marks that no segment was found. minDist is a world-space distance measured from
            // snappedPt.
            int closestMeasureSegIdx = -1;
            double minDist = double.MaxValue;

            foreach (var kvp in _visualMap)
            {
                var poly = kvp.Value;
                if (poly == null) continue;
                // A closed polyline has a closing segment, so its segment count equals its vertex
                // count, while an open one has one fewer. For example, 4 vertices give 4 segments
                // when closed and 3 when open.
                int nbSegments = poly.IsClosed ? poly.NumberOfVertices : poly.NumberOfVertices - 1;
                // A single-vertex entity is measured as a point, and segment index 0 stands for
                // that point.
                if (poly.NumberOfVertices == 1)
                {
                    // 单个端点：将单个端点当作一个 segment 的起点（或终点）比较点击距离
                    double d = CamVector2.Distance(snappedPt, poly.GetPointAt(0));
                    if (d < minDist)
                    {
                        minDist = d;
                        closestMeasurePoly = poly;
                        closestMeasureSegIdx = 0; // 使用索引0表示该单端点
                    }
                    continue;
                }
                for (int i = 0; i < nbSegments; i++)
                {
                    var p1 = poly.GetPointAt(i);
                    // The modulo wraps the closing segment of a closed polyline back to vertex 0.
                    var p2 = poly.GetPointAt((i + 1) % poly.NumberOfVertices);
                    double bulge = poly.GetBulgeAt(i);
                    double dist = double.MaxValue;

                    // A bulge below 1e-6 in magnitude is treated as a straight segment. Otherwise
                    // the arc distance is used.
                    if (Math.Abs(bulge) < 1e-6)
                    {
                        dist = GeometryHelper.GetDistanceToSegment(snappedPt, p1, p2);
                    }
                    else
                    {
                        dist = GeometryHelper.GetDistanceToArc(snappedPt, p1, p2, bulge);
                    }

                    // Strict less-than keeps the first candidate met when distances are equal.
                    if (dist < minDist)
                    {
                        minDist = dist;
                        closestMeasurePoly = poly;
                        closestMeasureSegIdx = i;
                    }
                }
            }

            if (endpointPick.HasValue)
            {
                var selectedEndpoint = endpointPick.Value;
                closestMeasurePoly = selectedEndpoint.Entity;
                // The segment becomes 0 if the picked endpoint matches the first vertex within the
                // squared tolerance. Otherwise it becomes NumberOfVertices − 2, the last segment
                // of an open polyline. minDist is set to 0 so the 5.0 threshold always passes.
                closestMeasureSegIdx =
                    CamVector2.DistanceSquared(selectedEndpoint.Point, selectedEndpoint.Entity.GetPointAt(0)) <= SimulationSweepAreaTolSq
                        ? 0
                        : selectedEndpoint.Entity.NumberOfVertices - 2;
                minDist = 0;
            }

            if (!_measureHasFirstPoint)
            {
                // Hovering highlights a segment only within 5.0 world units of it.
                if (closestMeasurePoly != null && closestMeasureSegIdx >= 0 && minDist < 5.0)
                {
                    // 尚未选择第一点时，高亮悬停的线段
                    bool isNewHighlight = (_lastHoverPoly != closestMeasurePoly || _lastHoverSegmentIndex != closestMeasureSegIdx);
                    // The last logged segment is not cleared when hover leaves, so moving away and
                    // back to the same segment does not log it again.
                    bool shouldLog = isNewHighlight && !(_lastLoggedHoverPoly == closestMeasurePoly && _lastLoggedHoverSegmentIndex == closestMeasureSegIdx);
                    DrawSegmentHighlight(_measureHoverSegment!, closestMeasurePoly, closestMeasureSegIdx, Colors.Yellow);
                    _lastHoverPoly = closestMeasurePoly;
                    _lastHoverSegmentIndex = closestMeasureSegIdx;
                    if (shouldLog) { _lastLoggedHoverPoly = closestMeasurePoly; _lastLoggedHoverSegmentIndex = closestMeasureSegIdx; }

                    // 计算并在悬浮显示所测量的曲线参数（基于2D数据）
                    var bulge = closestMeasurePoly.GetBulgeAt(closestMeasureSegIdx);
                    if (Math.Abs(bulge) > 1e-6)
                    {
                        int nextIdx = (closestMeasureSegIdx + 1) % closestMeasurePoly.NumberOfVertices;
                        var p1 = closestMeasurePoly.GetPointAt(closestMeasureSegIdx);
                        var p2 = closestMeasurePoly.GetPointAt(nextIdx);
                        // Arc segments show arc length, radius and center, computed from the two
                        // vertices and the bulge.
                        var arc = GeometryHelper.GetArcParams(p1, p2, bulge);
                        double sweepLen = GeometryHelper.GetSegmentLength(p1, p2, bulge);
                        // InvariantCulture keeps '.' as the decimal separator in the hover text.
                        // The WriteLog text below is formatted with the current culture.
                        string infoText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"弧长: {sweepLen:F4} mm | 半径: {arc.Radius:F4} mm | 圆心: ({arc.Center.X:F3}, {arc.Center.Y:F3})");
                        if (shouldLog)
                        {
                            WriteLog(
                                $"\n[测量悬浮] 弧长: {sweepLen:F4} mm | 半径: {arc.Radius:F4} mm | 圆心: ({arc.Center.X:F3}, {arc.Center.Y:F3})");
                        }
                        UpdateMeasureHoverInfo(infoText, mousePos);

                        // 更新圆心提示点位置
                        try
                        {
                            // The arc center is stored in world coordinates so the dot can be
                            // placed on screen from it. If this fails, the dot is hidden instead.
                            _currentArcCenterWorld = new System.Windows.Media.Media3D.Point3D(arc.Center.X, arc.Center.Y, 0);
                            UpdateArcCenterDotPosition();

                        }
                        catch
                        {
                            // 异常时隐藏圆心提示
                            _currentArcCenterWorld = null;
                            try
                            {
                                arcCenterDot.Visibility = Visibility.Collapsed;
                            }
                            catch
                            {
                                // 忽略隐藏异常
                            }
                        }
                    }
                    else
                    {
                        // 直线段
                        // 非圆弧时隐藏圆心标记
                        _currentArcCenterWorld = null;
                        // For straight segments the center dot is hidden, and only the chord
                        // length is shown.
                        try
                        {
                            if (arcCenterDot != null)
                            {
                                arcCenterDot.Visibility = Visibility.Collapsed;
                            } 
                        }
                        catch
                        {
                            // 忽略隐藏异常
                        }
                        int nextIdx = (closestMeasureSegIdx + 1) % closestMeasurePoly.NumberOfVertices;
                        var p1 = closestMeasurePoly.GetPointAt(closestMeasureSegIdx);
                        var p2 = closestMeasurePoly.GetPointAt(nextIdx);
                        double sweepLen = GeometryHelper.GetSegmentLength(p1, p2, 0.0);
                        string infoText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"直线 | 长度: {sweepLen:F4} mm");
                        if (shouldLog)
                        {
                            WriteLog($"\n[测量悬浮] 直线 | 长度: {sweepLen:F4} mm");
                        }
                        UpdateMeasureHoverInfo(infoText, mousePos);
                    }
                }
                else
                {
                    // Without a segment within range, the highlight, hover trackers, info panel
                    // and center dot are all cleared.
                    _measureHoverSegment!.Points = new Point3DCollection();
                    _lastHoverPoly = null;
                    _lastHoverSegmentIndex = -1;
                    HideMeasureHoverInfo();
                    // 隐藏圆心标记
                    _currentArcCenterWorld = null;
                    try
                    {
                        if (arcCenterDot != null) arcCenterDot.Visibility = Visibility.Collapsed;
                    }
                    catch
                    {
                        // 忽略隐藏异常
                    }
                    // The 3D arc center marker is hidden only in this no-target branch.
                    _arcCenterMarker!.Visible = false;
                }
            }

            // 如果选中了第一个曲线，绘制导航线
            if (_measureHasFirstPoint && _measureEntity1 != null)
            {
                // Once a first point exists, hover info is hidden and a guide line is drawn from
                // the first point toward the projected or endpoint position.
                HideMeasureHoverInfo();
                var normalVec = GeometryHelper.GetNormalAtParam(_measureEntity1, _measureStartParam);
                double projDist = CamVector2.Dot(currentMousePt - _measureStartPt, normalVec);
                // An endpoint pick takes precedence over the projection onto the normal.
                CamVector2 snappedPt2 = endpointPick?.Point ?? (_measureStartPt + normalVec * projDist);

                var p1_2d = WorldToScreen(_measureStartPt);
                var p3_2d = WorldToScreen(snappedPt2);

                measureGuideLine.Stroke = Brushes.Gold;
                // The line stays gold and dashed until a target lies within 5.0. Then it turns
                // solid lime green.
                measureGuideLine.StrokeDashArray = new DoubleCollection { 2, 2 };

                if (closestMeasurePoly != null && minDist < 5.0)
                {
                    // 高亮被鼠标悬浮靠近且指向的另一个曲线
                    if (endpointPick.HasValue)
                    {
                        p3_2d = WorldToScreen(endpointPick.Value.Point);
                    }
                    else
                    {
                        // The line's end moves to the closest point on the target polyline to the
                        // projected point, so it ends on the target curve.
                        CamVector2 intersectPt = GeometryHelper.GetClosestPointToPolyline(closestMeasurePoly, snappedPt2, out _);
                        p3_2d = WorldToScreen(intersectPt);
                    }

                    // 实时高亮第二个目标线段
                    measureGuideLine.Stroke = Brushes.LimeGreen;
                    measureGuideLine.StrokeDashArray = null;
                    DrawSegmentHighlight(_measureHoverSegment!, closestMeasurePoly, closestMeasureSegIdx, Colors.LimeGreen);

                    _lastHoverPoly = closestMeasurePoly;
                    _lastHoverSegmentIndex = closestMeasureSegIdx;
                }
                else
                {
                    // 移除第二个目标的高亮
                    _measureHoverSegment!.Points = new Point3DCollection();
                    _lastHoverPoly = null;
                    _lastHoverSegmentIndex = -1;
                }

                // Both ends are screen coordinates from WorldToScreen, because the guide line is a
                // 2D overlay shape.
                measureGuideLine.X1 = p1_2d.X;
                measureGuideLine.Y1 = p1_2d.Y;
                measureGuideLine.X2 = p3_2d.X;
                measureGuideLine.Y2 = p3_2d.Y;
                measureGuideLine.Visibility = Visibility.Visible;
            }
        }
        else
        {
            // With no world position, all measuring hover state is cleared so no stale highlight
            // stays.
            _measureHoverSegment!.Points = new Point3DCollection();
            _lastHoverPoly = null;
            _lastHoverSegmentIndex = -1;
            _currentArcCenterWorld = null;
            HideMeasureHoverInfo();
            try
            {
                if (arcCenterDot != null) arcCenterDot.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // 忽略隐藏异常
            }
        }

        // Called on every move in Measuring state, whether or not a segment was found.
        UpdateArcCenterDotPosition();
    }
}
}

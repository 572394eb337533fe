/*
 * Dispatches a mouse press on the 3D viewport through a fixed priority chain of interaction modes
 * and holds the hit-testing helpers that chain relies on. A popup check and coordinate-system
 * picking come first. Drawing and editing tool modes, measuring, direction-arrow picking and
 * manual start-point picking follow, then interactive transforms and finally double-click fit. The
 * first branch that matches usually marks the event handled, sets _suppressMouseUp and returns, so
 * the order of branches decides which mode wins. Modes, pending points and the interaction state
 * enum live in shared instance fields. PerformClickSelection converts a click to the z=0 plane,
 * picks the nearest polyline within a zoom-dependent radius and applies the Ctrl/Alt selection
 * rules.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using netDxf;  // DXF read/write
using System.Diagnostics.CodeAnalysis;
using Clipper2Lib;     // 偏移库 (Clipper2 InflatePaths)
using System.Windows.Threading;
using WireEdmAlgo;


namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only one branch acts per press, because each matching branch returns. The Ctrl+left
        /// cancel and delete-mode branches are the exceptions: they do not return, so the press
        /// keeps falling through to later checks. Moving a branch up or down changes which mode
        /// takes a click when several flags are set at once.
        /// </summary>
        private void ViewPort_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // UKey action dropdown popup is open => dismiss only
            if (UKeyActionPopup?.IsOpen == true && _pendingUKeyDefinitionPart == null)
            {
                // While the action popup is open and no definition part is pending, the press only
                // dismisses it. All drag and press flags are cleared and mouse-up is suppressed,
                // so the release cannot start a rubber-band selection or pick an entity behind the
                // popup.
                _lastMouseDownHit = false;
                _isDraggingSelection = false;
                _isLeftMouseDownOnViewport = false;
                _suppressMouseUp = true;
                e.Handled = true;
                return;
            }

            // These per-press flags are reset before any mode runs, so a value left from an
            // earlier click cannot leak into this one. _suppressMouseUp stays false unless a
            // branch below claims the click.
            _lastMouseDownHit = false;
            _isDraggingSelection = false;
            _suppressMouseUp = false; // 默认状态，仅在工具激活拦截时置真

            // 鼠标点击图纸画布时交还键盘焦点
            this.viewPort.Focus();

            // This is a viewport pixel position. Branches convert it to world coordinates on
            // demand, and that conversion can fail when the ray misses the drawing plane.
            Point mousePos = e.GetPosition(this.viewPort);

            // ====================== 坐标系拾取模式（最高优先级）======================
            if (_coordPickMode != CoordinatePickMode.None && e.ChangedButton == MouseButton.Left)
            {
                // The pick lands on the drawing plane and then snaps to a loaded vertex if one is
                // close enough. When no vertex is close, the raw plane point is used as it is.
                Point3D? wp = GetMouseWorldPosition(mousePos);
                if (wp.HasValue)
                {
                    CamCoordinateSystem? activeCs = ActiveDocument.ActiveCoordinateSystem;
                    CamVector2 picked = new CamVector2(wp.Value.X, wp.Value.Y);
                    if (TrySnapPointToLoadedVertex(picked, out var vertexSnap, false))
                    {
                        picked = vertexSnap;
                    }
                    // The mode is copied into a local because _coordPickMode is cleared at the end
                    // of this branch.
                    CoordinatePickMode mode = _coordPickMode;

                    if (activeCs != null)
                    {
                        if (mode == CoordinatePickMode.Origin)
                        {
                            activeCs.Origin = picked;
                            // Updating the origin also copies it into WcsToMcsOffset, so the
                            // document offset follows the active coordinate system's origin.
                            ActiveDocument.WcsToMcsOffset = activeCs.Origin;
                            WriteLog($"\n[坐标系] 原点已更新：({picked.X:F3}, {picked.Y:F3})");
                        }
                        else
                        {
                            activeCs.StartToolPoint = picked;
                            WriteLog($"\n[坐标系] 起始对刀点已更新：({picked.X:F3}, {picked.Y:F3})");
                        }

                        UpdateCoordinateUiFromActive();
                        UpdateCoordinateTriad();
                        UpdateMouseCoordReadout(picked);
                    }
                }
                else
                {
                    WriteLog("\n[坐标系] 拾取失败：未命中图纸平面。");
                }

                // Coordinate picking is one-shot. The mode is cleared whether the pick hit the
                // plane or not, and also when no active coordinate system exists, in which case
                // nothing is updated.
                _coordPickMode = CoordinatePickMode.None;
                _lastSnapResult = SnapResult.None;
                this.Cursor = Cursors.Arrow;
                DrawResults();
                e.Handled = true;
                return;
            }
            // =======================================================================

            if (e.ChangedButton == MouseButton.Left)
            {
                // The press position is stored as the anchor for a possible drag-selection
                // rectangle.
                _startSelectPos = mousePos;
                _isLeftMouseDownOnViewport = true;
            }

            // ====================== Ctrl+左键（取消起割点拾取） ======================
            if (e.ChangedButton == MouseButton.Left
                && _currentState == CamInteractionState.WaitingForStartPoint
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+left cancels a pending start-point pick by clearing all pending manual,
                // hole and reference points and returning to Idle. It does not return, so the same
                // click continues through the later checks. Because the state is now Idle, the
                // start-point branch below no longer fires.
                _isWaitingForStartPoint = false;
                _currentState = CamInteractionState.Idle;
                _activeSingleEntity = null;
                _pendingManualStartPt = null;
                _pendingExplicitHolePt = null;
                _pendingExplicitHoleEntity = null;
                _pendingAutoStartReferencePt = null;
                _pendingManualStartReferenceRequested = false;
                _lastSnapResult = SnapResult.None;
                this.Cursor = Cursors.Arrow;
            }

            // ====================== 添加齿轮 (ADDGEAR) ======================
            if (_currentEditAction == EditAction.AddGear && e.ChangedButton == MouseButton.Left)
            {
                // Each tool-mode branch from here on follows the same pattern. Its handler
                // consumes the left click, the event is marked handled, and _suppressMouseUp keeps
                // the release from also acting as a selection click.
                _suppressMouseUp = true;
                HandleAddGearClick(mousePos);
                e.Handled = true;
                return;
            }

            // 手动双击穿孔回扣点/中间段选择（在拓扑/自动起割点前优先消费）
            if (_isManualSerialPunchMode && e.ChangedButton == MouseButton.Left)
            {
                // Manual serial punch mode consumes the click only when its handler reports that
                // it used it. Otherwise the press falls through to the other modes.
                if (HandleManualSerialPunchClick(mousePos))
                {
                    _suppressMouseUp = true;
                    e.Handled = true;
                    return;
                }
            }

            // ====================== 开口曲线端点对齐点拾取模式 ======================
            // 优先于其它点击逻辑,避免拓扑模式/自动选段干扰第一次左键。
            if (_isJoinEndpointPickMode && e.ChangedButton == MouseButton.Left)
            {
                // Endpoint-alignment picking here only captures the mouse and marks the event
                // handled. It leaves _suppressMouseUp false, so no pick is made during the press
                // itself.
                viewPort.CaptureMouse();
                e.Handled = true;
                return;
            }

            // ====================== 断线 (LINECUT) ======================
            if (_isLineCutMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleLineCutClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 绘制参考点 ======================
            if (_isDrawPointMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleDrawPointClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 拾取自定义引线的进刀点 ======================
            if (_currentState == CamInteractionState.WaitingForCustomLeadCutIn && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleCustomLeadCutInClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 拾取自定义引线的穿孔点 ======================
            if (_currentState == CamInteractionState.WaitingForCustomLeadThread && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleCustomLeadThreadClick(mousePos);
                e.Handled = true;
                return;
            }


            // ====================== U-Key 斜边B/斜边T 拾点 ======================
            if (_currentState == CamInteractionState.WaitingForUKeySlantB || _currentState == CamInteractionState.WaitingForUKeySlantT)
            {
                // Slant point picking reacts only to the left button. Other buttons fall through
                // to the later checks while this state stays active.
                if (e.ChangedButton == MouseButton.Left)
                {
                    _suppressMouseUp = true;
                    HandleUKeySlantPointPick(mousePos);
                    e.Handled = true;
                    return;
                }
            }

            // ====================== 绘制直线图元 ======================
            if (_isDrawLineMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleDrawLineClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 绘制圆弧图元 ======================
            if (_isDrawCircleMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleDrawCircleClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 无芯工件 ======================
            if (_isPartialNoCoreMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandlePartialNoCoreClick(mousePos);
                e.Handled = true;
                return;
            }
            // ====================== 同步线编辑拖拽 ======================
            if (_isSyncLineEditMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleSyncLineEditMouseDown(mousePos);
                // The mouse is captured only when the press actually grabbed a sync-line endpoint.
                // That lets the drag keep receiving moves when the cursor leaves the viewport. A
                // press that grabs nothing does not capture.
                if (IsSyncLineEndpointDragActive())
                {
                    viewPort.CaptureMouse();
                }
                e.Handled = true;
                return;
            }

            // ====================== 修剪/延长拾取 ======================
            if (_isTrimExtendPickMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleTrimExtendClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 倒圆角/倒斜角拾取 ======================
            if (_isFilletChamferPickMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleFilletChamferClick(mousePos);
                e.Handled = true;
                return;
            }

            // ====================== 打断/等分拾取 ======================
            if (_isBreakSplitPickMode && e.ChangedButton == MouseButton.Left)
            {
                _suppressMouseUp = true;
                HandleBreakSplitClick(mousePos);
                e.Handled = true;
                return;
            }


            // ====================== 删除选择模式 (DELETE) ======================
            if (_isDeletePickMode && e.ChangedButton == MouseButton.Left)
            {
                // Delete mode only refreshes the cursor here and does not return, so the press
                // continues through the checks below.
                Cursor = GetDeleteModeCursor();
            }


        // ====================== 测量工具 ======================
            if (_currentState == CamInteractionState.Measuring && e.ChangedButton == MouseButton.Left)
            {
                // If the ray misses the plane, the click is swallowed without measuring. Otherwise
                // the last valid snap position is preferred over the raw plane point.
                Point3D? mPos = GetMouseWorldPosition(mousePos);
                if (!mPos.HasValue) { e.Handled = true; return; }
                CamVector2 clickPt = _lastSnapResult.IsValid ? _lastSnapResult.Position : new CamVector2(mPos.Value.X, mPos.Value.Y);
                bool hasEndpointHover = TryFindMeasurementEndpoint(clickPt, out JoinEndpointPick endpointHit);
                // An endpoint hit picks the polyline only on the first click, or on the second
                // click when the first point was itself an endpoint. In every other case the
                // currently hovered polyline is used.
                CamPolyline? selectedMeasurePolyline = hasEndpointHover
                    && (!_measureHasFirstPoint || _measureStartIsEndpoint)
                    ? endpointHit.Entity
                    : _lastHoverPoly;

                if (selectedMeasurePolyline == null)
                {
                    // Not hovering over anything, ignore click
                    WriteLog("\n[测量] 未悬停在任何图元上，请将鼠标移到曲线附近使其高亮后再点击。");
                    e.Handled = true; return;
                }

                if (!_measureHasFirstPoint)
                {
                    CamVector2 startPt;
                    double startParam;
                    int seg;
                    if (hasEndpointHover)
                    {
                        startPt = endpointHit.Point;
                        // A snapped endpoint is matched to the near end of the polyline. Within
                        // tolerance of vertex 0 it gets parameter 0 and segment 0. Otherwise it
                        // gets the last vertex: with 5 vertices the parameter is 4.0 and the
                        // segment is 3.
                        bool startAtPoint0 = CamVector2.DistanceSquared(startPt, selectedMeasurePolyline.GetPointAt(0)) <= SimulationSweepAreaTolSq;
                        startParam = startAtPoint0 ? 0.0 : selectedMeasurePolyline.NumberOfVertices - 1.0;
                        seg = startAtPoint0 ? 0 : selectedMeasurePolyline.NumberOfVertices - 2;
                    }
                    else
                    {
                        startPt = GeometryHelper.GetClosestPointToPolyline(selectedMeasurePolyline, clickPt, out startParam);
                        // The highlighted segment index is the integer part of the closest-point
                        // parameter. For example, parameter 2.4 highlights segment 2.
                        seg = (int)Math.Floor(startParam);
                    }

                    _measureEntity1 = selectedMeasurePolyline;
                    _measureStartPt = startPt;
                    _measureStartParam = startParam;
                    _measureHasFirstPoint = true;
                    _measureStartIsEndpoint = hasEndpointHover;

                    // The hover highlight is cleared so only the gold highlight of the chosen
                    // start segment remains visible.
                    _measureHoverSegment.Points = new Point3DCollection(); // Clear hover temporarily
                    DrawSegmentHighlight(_measureSelectedSegment, selectedMeasurePolyline, seg, Colors.Gold, 4.0);

                    WriteLog($"\n[测量] 已选择起点 ({startPt.X:F2}, {startPt.Y:F2})，请移动鼠标选择第二条曲线...");
                }
                else
                {
                    // ========== 第2次点击：确认第二条曲线，计算垂点（或直接端点）和距离 ==========
                    CamPolyline entity2 = selectedMeasurePolyline;
                    CamVector2 finalPt;

                    // When both points are endpoints, the distance is taken endpoint to endpoint
                    // with no projection.
                    if (_measureStartIsEndpoint && hasEndpointHover)
                    {
                        finalPt = endpointHit.Point;
                    }
                    else if (_measureEntity1 != null)
                    {
                        // 第1点基于线条的法线求交，共享同一条特征线的法线，彻底解决偏移导致的切向交点与自距为0的Bug
                        CamVector2 normal1 = GeometryHelper.GetNormalAtParam(_measureEntity1, _measureStartParam);
                        // The click is projected onto the normal line through the start point: d =
                        // dot(click - start, n) and straightLinePt = start + n*d. With start
                        // (0,0), normal (0,1) and click (3,5), d is 5 and the point is (0,5). The
                        // second curve's closest point to that is then used.
                        double d = CamVector2.Dot(clickPt - _measureStartPt, normal1);
                        CamVector2 straightLinePt = _measureStartPt + normal1 * d;
                        finalPt = GeometryHelper.GetClosestPointToPolyline(entity2, straightLinePt, out _);

                        // On the same curve, projecting along the normal can fall back onto the
                        // start point. When the result lies within 0.001 of the start, the plain
                        // nearest point to the click is used instead.
                        if (entity2 == _measureEntity1 && CamVector2.Distance(_measureStartPt, finalPt) < 0.001)
                        {
                            finalPt = GeometryHelper.GetClosestPointToPolyline(entity2, clickPt, out _);
                        }
                    }
                    else
                    {
                        // fallback 原有的最近点计算
                        finalPt = GeometryHelper.GetClosestPointToPolyline(entity2, clickPt, out _);
                    }

                    double dist = CamVector2.Distance(_measureStartPt, finalPt);

                    // 输出到日志
                    WriteLog($"\n[测量结果] 距离: {dist:F4} mm");

                    // 清除橡皮筋线
                    _measureDynamicLine.Points = new Point3DCollection();

                    // 绘制最终的测量线
                    var resultLine = new LinesVisual3D();
                    // The result line and its label are drawn at z=0. Both are added to
                    // _measurementVisuals as well as the scene so they can be found and removed
                    // later as a group.
                    var pts = new Point3DCollection
                        {
                            new Point3D(_measureStartPt.X, _measureStartPt.Y, 0),
                            new Point3D(finalPt.X, finalPt.Y, 0)
                        };
                    resultLine.Points = pts;
                    resultLine.Color = Colors.Gold; // 亮金色结果连线
                    resultLine.Thickness = 3;
                    modelContainer.Children.Add(resultLine);
                    _measurementVisuals.Add(resultLine);

                    // 标记测量结果文本
                    CamVector2 midPt = new CamVector2((_measureStartPt.X + finalPt.X) / 2, (_measureStartPt.Y + finalPt.Y) / 2);
                    var textMarker = new BillboardTextVisual3D();
                    textMarker.Text = $"{dist:F4} mm";
                    textMarker.Position = new Point3D(midPt.X, midPt.Y, 0);
                    textMarker.FontSize = 14;
                    textMarker.Foreground = Brushes.Gold;
                    // The label background is black with alpha 191 of 255, about 75 percent
                    // opaque, so the gold text stays readable over the geometry.
                    textMarker.Background = new SolidColorBrush(Color.FromArgb(191, 0, 0, 0));
                    modelContainer.Children.Add(textMarker);
                    _measurementVisuals.Add(textMarker);

                    // 隐藏吸附参考线，准备下一次
                    measureGuideLine.Visibility = Visibility.Hidden;
                    // All first-point state is reset, so the next click starts a new measurement.
                    // Measuring stays active and keeps repeating this two-click cycle.
                    _measureSelectedSegment.Points = new Point3DCollection(); // 清除选中线段高亮，回到待命状态二选一条线
                    _measureHoverSegment.Points = new Point3DCollection(); // Also clear hover segment highlight
                    _measureEntity1 = null;
                    _measureHasFirstPoint = false;
                    _measureStartIsEndpoint = false;
                    WriteLog($"\n[测量] 请点击选择第一条曲线上的点 (或点击按钮退出)...");
                }

                e.Handled = true;
                return;
            }
            // ====================================================================


            if ((_currentState == CamInteractionState.WaitingForDirection || _isSelectingDirection))
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // 统一处理：修正状态（如果处于 IsSelectingDirection 则转为 WaitingForDirection），然后立即提交
                    if (_activeSingleEntity == null)
                    {
                        // With no active entity, direction picking is abandoned and the state
                        // drops to Idle. The event is not marked handled.
                        if (_debugHoleSelect) DebugHoleSelect("[DirPick] active entity null, abort");
                        _currentState = CamInteractionState.Idle;
                        return;
                    }

                    if (_currentState != CamInteractionState.WaitingForDirection)
                    {
                        _currentState = CamInteractionState.WaitingForDirection;
                    }

                    if (_debugHoleSelect) DebugHoleSelect($"[DirPick] enter verts={_activeSingleEntity.NumberOfVertices} closed={_activeSingleEntity.IsClosed}");

                    bool isCCW = false;
                    bool preferNone = false; // Topology-only mode
                    bool hitCW = false, hitCCW = false;
                    // 箭头屏幕坐标依赖右视图的 OrthographicCamera.Width，滚轮缩放会改变 viewport-pixels-per-unit。
                    // 命中半径跟随 _selectionArrowScale。
                    Point clickOverlayPos = ViewportToOverlay(mousePos);

                    // Arrow hits are tested in overlay coordinates with a radius of 6 times
                    // _selectionArrowScale. The tolerance therefore grows and shrinks with the
                    // drawn arrows.
                    hitCW = HitTestArrow(in _arrowCWScreenGeom, _arrowCWGeomValid, clickOverlayPos, 6.0 * _selectionArrowScale);
                    hitCCW = HitTestArrow(in _arrowCCWScreenGeom, _arrowCCWGeomValid, clickOverlayPos, 6.0 * _selectionArrowScale);

                    // Exactly one arrow must be hit for the click to count. CW alone gives isCCW
                    // false and preferNone true. CCW alone gives isCCW true. Neither or both
                    // leaves clickedAny false, and the default combo is used instead, where index
                    // 0 means CCW.
                    bool clickedAny = hitCW ^ hitCCW; // XOR: 单选方向
                    if (hitCW && !hitCCW) preferNone = true;
                    else if (hitCCW && !hitCW) { isCCW = true; preferNone = false; }
                    else if (hitCW && hitCCW) clickedAny = false; // 同时点中两个箭头 → 双无效点击

                    if (!clickedAny)
                    {
                        // 未点在任何方向箭头上(或两箭头重叠)
                        // -> 使用默认方向(CmbDefaultDirection)
                        isCCW = CmbDefaultDirection.SelectedIndex == 0;
                    }

                    if (_debugHoleSelect) DebugHoleSelect($"[DirPick] hitCW={hitCW} hitCCW={hitCCW} clickedAny={clickedAny} clickedCCW={isCCW}");

                    // 立即提交当前方向，不再等待鼠标移动
                    CamVector2? holeCtx = null;
                    // The world click point goes along as hole context. It is null when the ray
                    // misses the plane.
                    var hitWp = GetMouseWorldPosition(mousePos);
                    if (hitWp.HasValue) holeCtx = new CamVector2(hitWp.Value.X, hitWp.Value.Y);
                    CommitDirectionSelection(isCCW, clickedAny, preferNone, holeCtx);
                    e.Handled = true;
                    return;
                }
            }

            if (_currentState == CamInteractionState.WaitingForStartPoint && e.ChangedButton == MouseButton.Left)
            {
                // The raw plane point is kept in pt for the boundary and hole tests. finalStartPt
                // is the version that may be snapped or replaced.
                _suppressMouseUp = true;

                Point3D? mPos = GetMouseWorldPosition(mousePos);

                if (mPos.HasValue)
                {
                    // mPos 是光标实际位置，作为判断无引刀/回扣是否为孔的依据，不被端点吸附污染。
                    CamVector2 pt = new CamVector2(mPos.Value.X, mPos.Value.Y);
                    CamVector2 finalStartPt = pt;
                    var selEnt = _activeSingleEntity!; // 刚在上方校验保证非空
                    // The maximum hole diameter defaults to 5.0. Only a positive number typed in
                    // TxtMaxHoleDia overrides it, so empty, zero, negative or unparsable text all
                    // keep 5.0.
                    double maxH = 5.0;
                    if (TxtMaxHoleDia != null && double.TryParse(TxtMaxHoleDia.Text, out var parsedMaxH) && parsedMaxH > 0) maxH = parsedMaxH;
                    CamPolyline? manualThreadingHole = null;

                    // 手动起割点也允许吸附到顶点/中点，确保生成引导线落在被选图元上。
                    if (_lastSnapResult.IsValid)
                    {
                        // The last valid hover snap wins. Only when there is none is a vertex snap
                        // attempted on the click point.
                        finalStartPt = _lastSnapResult.Position;
                    }
                    else
                    {
                        if (TrySnapPointToLoadedVertex(finalStartPt, out var finalStartSnap, true))
                        {
                            finalStartPt = finalStartSnap;
                        }
                    }

                    bool hadAutoBoundaryReference = _pendingManualStartReferenceRequested;
                    // A plain manual pick whose raw point selects a different boundary is treated
                    // as a change of entity. Pick mode is left, pending points are cleared and
                    // that boundary becomes the selection, and nothing is generated.
                    if (!hadAutoBoundaryReference &&
                        TryFindManualThreadingBoundarySelectionTarget(pt, selEnt, out var boundarySelectionTarget))
                    {
                        _isWaitingForStartPoint = false;
                        _currentState = CamInteractionState.Idle;
                        _activeSingleEntity = null;
                        _pendingManualStartPt = null;
                        _pendingExplicitHolePt = null;
                        _pendingExplicitHoleEntity = null;

                        ClearSelection();
                        SelectPolyline(boundarySelectionTarget);
                        this.Cursor = Cursors.Arrow;
                        WriteLog("\n[手动起割点] 已切换到所点图元。若要把其它图元作为穿丝孔，请点击该图元内部而不是轮廓。");
                        e.Handled = true;
                        return;
                    }

                    // This can replace finalStartPt with a hole point and return the hole
                    // polyline. manualThreadingHole stays null when no hole is resolved.
                    TryResolveManualThreadingHolePoint(
                        finalStartPt,
                        maxH,
                        selEnt,
                        out manualThreadingHole,
                        out finalStartPt);

                    // The inside/outside test uses the possibly replaced start point and only
                    // chooses the label written to the log.
                    bool isInternal = GeometryHelper.IsPointInsidePolyline(_activeSingleEntity, finalStartPt);

                    WriteLog($" 起割点已设定: {finalStartPt} ({(isInternal ? "内部-凹模" : "外部-凸模")})");

                    // The point is used as a manual start unless the request came from an
                    // automatic boundary reference and no threading hole was found.
                    bool useAsManualStart = !hadAutoBoundaryReference || manualThreadingHole != null;

                    // When an automatic boundary reference was requested, the point is stored
                    // either as an explicit hole tied to the found hole polyline or as a plain
                    // auto-start reference, never both.
                    if (hadAutoBoundaryReference)
                    {
                        if (manualThreadingHole != null)
                        {
                            _pendingExplicitHolePt = finalStartPt;
                            _pendingExplicitHoleEntity = manualThreadingHole;
                            _pendingAutoStartReferencePt = null;
                        }
                        else
                        {
                            _pendingAutoStartReferencePt = finalStartPt;
                        }
                    }

                    // An open explicit 4-axis part under an automatic reference does not generate
                    // here. Its pending points are stored, the pick state ends, and the direction
                    // selector is shown at the nearest curve point. It commits at once when the
                    // default direction is 0 (CCW) or 1. Index 2 leaves the choice to the
                    // selector.
                    if (hadAutoBoundaryReference
                        && !selEnt.IsClosed
                        && _entityPartMap.TryGetValue(selEnt, out var pending4AxisEntityPart)
                        && pending4AxisEntityPart?.IsExplicit4Axis == true)
                    {
                        _pendingOpenExplicitHolePt = manualThreadingHole != null ? finalStartPt : null;
                        _pendingOpenManualStartPt = manualThreadingHole == null ? finalStartPt : null;
                        _pendingManualStartReferenceRequested = false;
                        _isWaitingForStartPoint = false;
                        _currentState = CamInteractionState.Idle;

                        CamVector2 pendingFivePt = GeometryHelper.GetClosestPointToPolyline(
                            selEnt, finalStartPt, out _);
                        ShowDirectionSelector(selEnt, pendingFivePt);

                        int pendingFiveDir = CmbDefaultDirection?.SelectedIndex ?? 2;
                        if (pendingFiveDir != 2)
                        {
                            CommitDirectionSelection(
                                isCCW: pendingFiveDir == 0,
                                clickedAny: true,
                                preferNone: false,
                                holePointContext: pendingFivePt);
                        }

                        e.Handled = true;
                        return;
                    }

                    // For closed entities a default direction of 0 (CCW) or 1 reverses the
                    // polyline when its winding disagrees, together with the matching 4-axis top
                    // profile. Index 2 leaves the orientation as it is.
                    int defaultDir = CmbDefaultDirection?.SelectedIndex ?? 2;
                    if (selEnt.IsClosed && defaultDir != 2)
                    {
                        bool isCCW = defaultDir == 0;
                        if (isCCW != GeometryHelper.IsCounterClockwise(selEnt))
                        {
                            selEnt.Reverse();
                            ReverseExplicit4AxisTopForBottomDirectionChange(selEnt);
                        }
                    }

                    // 起割点选择完成：用拾取的手动起割点直接运行生成流程。
                    _last4AxisNoCoreGenerationRouted = false;

                    // The routed flag is cleared just above so a stale value cannot be read after
                    // this call. A part matching the pending 4-axis no-core definition goes
                    // through the no-core generator. Everything else goes through the
                    // single-entity flow.
                    bool generated = _entityPartMap.TryGetValue(selEnt, out var pending4AxisNoCorePart)
                        && ReferenceEquals(_pending4AxisNoCoreDefinitionPart, pending4AxisNoCorePart)
                        ? TryGenerate4AxisNoCorePart(
                            pending4AxisNoCorePart,
                            finalStartPt,
                            useAsManualStart,
                            pendingLeadOutBoundaryStart: null,
                            pendingLeadOutBoundaryEnd: null)
                        : SingleEntityGenFlow(selEnt, finalStartPt, useAsManualStart, true);

                    // On failure the order matters. A routed no-core attempt is finished first,
                    // then a safety abort is handled. Only if neither applies does the user stay
                    // in start-point picking to choose another point.
                    if (!generated)
                    {
                        if (_last4AxisNoCoreGenerationRouted)
                        {
                            FinishRouted4AxisNoCoreAttempt();
                            e.Handled = true;
                            return;
                        }

                        if (HandleSafetyAbortAfterGenerateFailure())
                        {
                            e.Handled = true;
                            return;
                        }

                        WriteLog("\n[提示] 当前起割点不可用，请重新选择。");
                        _isWaitingForStartPoint = true;
                        _currentState = CamInteractionState.WaitingForStartPoint;
                        this.Cursor = Cursors.Cross;
                        e.Handled = true;
                        return;
                    }
                    // After a successful generation, pick mode ends and the threading binding and
                    // serial connector are recorded with the final point. Then every pending
                    // start, hole and reference field is cleared so the next entity starts clean.
                    _isWaitingForStartPoint = false;
                    _currentState = CamInteractionState.Idle;

                    RecordThreadingBinding(selEnt, finalStartPt, manualThreadingHole, isManualStart: true);
                    TryApplyManualSerialIncrementalConnector(selEnt, finalStartPt);

                    _activeSingleEntity = null; // 算完清除
                    _pendingManualStartPt = null;
                    _pendingExplicitHolePt = null;
                    _pendingExplicitHoleEntity = null;
                    _pendingAutoStartReferencePt = null;
                    _pendingManualStartReferenceRequested = false;
                    _pendingOpenExplicitHolePt = null;
                    _pendingOpenManualStartPt = null;

                    // When custom lead mode is pinned, it moves on to the next entity instead of
                    // restoring the arrow cursor.
                    if (IsCustomLeadModePinned())
                    {
                        ContinueCustomLeadModeForNextEntity();
                    }
                    else
                    {
                        this.Cursor = Cursors.Arrow;
                    }
                    _suppressMouseUp = true; // 阻断贯穿

                }

                // The press is handled even when the ray misses the plane. In that case the state
                // stays WaitingForStartPoint and the user can click again.
                e.Handled = true;
                return;
            }

            if (_currentEditAction != EditAction.None && e.ChangedButton == MouseButton.Left) // EditModes 强区剥离
            {
                // Any other active edit action starts an interactive transform. The press point
                // and the selection centre become the reference for later mouse moves.
                _isInteractiveTransforming = true;
                _interactiveStartMousePos = mousePos;
                _interactiveCenter = GetSelectionCenter();

                // 在开始拖拽时仅收集选中的 Visuals，避免每帧都去找所有的 ChildVisuals
                _previewVisuals.Clear();
                // Only line visuals whose resolved selection target is selected are collected.
                // Preview visuals are resolved through ResolveDisplaySelectionTarget, so they
                // count as their target.
                foreach (var kv in _visualMap)
                {
                    if (_selectedEntities.Contains(ResolveDisplaySelectionTarget(kv.Value)) && kv.Key is LinesVisual3D dl)
                    {
                        _previewVisuals.Add(dl);
                    }
                }

                // 针对旋转/缩放，将原始点击的距离和角度作为基础
                if (_currentEditAction == EditAction.Rotate || _currentEditAction == EditAction.Scale)
                {
                    Point3D? mPos = GetMouseWorldPosition(mousePos);
                    if (mPos.HasValue)
                    {
                        CamVector2 v = new CamVector2(mPos.Value.X, mPos.Value.Y) - _interactiveCenter;
                        // Rotation and scaling measure from the selection centre, using the start
                        // angle in degrees and the start distance. For v = (0,2) the angle is 90
                        // and the distance is 2.
                        _startAngle = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;
                        _startDist = v.Length();
                    }
                }

                // The mouse is captured so the transform keeps tracking the pointer outside the
                // viewport until it is released.
                this.viewPort.CaptureMouse();
                e.Handled = true;
                return;
            }

            // A left double click that no mode consumed fits the view and suppresses the mouse-up.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                AutoFitView();
                _suppressMouseUp = true;
                e.Handled = true;
            }
        }

        // 视口像素 → 世界坐标的屏幕空间命中容差(删除/测量等拾取共用)。
        // 用 OrthographicCamera 的 Width 反算 world units/pixel;
        // 给一点最小/最大半径,避免极低或极高缩放下拾取过严或跨度过大。
        private double GetClickCaptureRadius()
        {
            // The radius is 8 pixels' worth of world units, clamped to 2..12. A width of 100 over
            // 1000 px gives 0.1 units per pixel, 0.8, clamped up to 2. A width of 1000 over 500 px
            // gives 16, clamped down to 12. Without a usable camera the fallback is 2.
            double wpp = GetViewportUnitsPerPixel();

            if (wpp > 0)
            {
                double r = wpp * 8.0; // ~8px 热区
                if (r < 2.0) r = 2.0;
                if (r > 12.0) r = 12.0;
                return r;
            }
            return 2.0; // 兜底
        }

        private double GetViewportUnitsPerPixel()
        {
            // This returns 0 when the camera is not orthographic or either width is not positive,
            // and callers treat 0 as "unknown scale".
            if (viewPort?.Camera is OrthographicCamera oc
                && viewPort.ActualWidth > 0 && oc.Width > 0)
            {
                return oc.Width / viewPort.ActualWidth;
            }

            return 0.0;
        }

        private static int GetDisplayArcStepCount(double sweepAngle)
        {
            // The step count is the absolute sweep times 50, truncated, with DisplayArcMinSteps as
            // the minimum. A sweep of 2.0 gives 100 steps.
            return Math.Max(DisplayArcMinSteps, (int)(Math.Abs(sweepAngle) * 50));
        }

        private static int GetSimulationArcStepCount(double sweepAngle)
        {
            // This uses the same rule with a floor of 5. A sweep of 0.05 gives 2, which is raised
            // to 5.
            return Math.Max(5, (int)(Math.Abs(sweepAngle) * 50));
        }

        private CamPolyline ResolveDisplaySelectionTarget(CamPolyline pl)
        {
            // A polyline that has a rotary preview selection target maps to that target. Any other
            // polyline maps to itself.
            return _rotaryPreviewSelectionTargets.TryGetValue(pl, out var preview)
                ? preview
                : pl;
        }

        /// <summary>
        /// 在当前 UI 消息泵周期内合并多项视口覆盖层刷新，避免多次同步刷新造成顿挫。
        /// </summary>
        private void QueueViewportOverlayRefresh()
        {
            // Repeated requests within one dispatcher cycle collapse into a single Render-priority
            // callback. The flag is cleared at the start of the callback, so a request made during
            // the refresh schedules one more pass instead of being lost.
            if (_viewportOverlayRefreshQueued) return;

            _viewportOverlayRefreshQueued = true;
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewportOverlayRefreshQueued = false;
                UpdateArcCenterDotPosition();
                RefreshMachineEventMarkers();
                RefreshAutoGapMarkers();
                RefreshDirectionOverlays();
            }), DispatcherPriority.Render);
        }

        private double GetOpenLinkTolerance()
        {
            return DefaultGapMarkerTolerance;
        }

        /// <summary>
        /// Returns true when the click was consumed by selection, a mode start or a deferred
        /// generation. Returns false when there are no visuals or nothing lies within the capture
        /// radius.
        /// </summary>
        private bool PerformClickSelection(Point mousePos, bool isCtrl, bool isAlt)
        {
            var mouseRay = Viewport3DHelper.Point2DtoRay3D(viewPort.Viewport, mousePos);
            if (mouseRay == null) return false;
            // The mouse ray is intersected with the z=0 drawing plane: t = -Origin.Z / Direction.Z
            // gives the hit point's X and Y.
            double tAt0 = -mouseRay.Origin.Z / mouseRay.Direction.Z;
            var worldPtAt0 = mouseRay.Origin + mouseRay.Direction * tAt0;
            var worldPt = new CamVector2(worldPtAt0.X, worldPtAt0.Y);

            if (_visualMap.Count > 0)
            {
                double captureRadius = GetClickCaptureRadius();

                HelixToolkit.Wpf.LinesVisual3D? bestVisual = null;
                CamPolyline? bestPl = null;
                double bestScore = double.MaxValue;
                double bestParam = 0.0;

                // Alt 拾取时开口段获得小幅距离优惠；闭合轮廓(如圆孔)不参与此偏置，
                // 避免圆孔抢走附近开口段的选择。
                double altOpenCurveBonus = isAlt ? Math.Min(captureRadius * 0.25, 0.5) : 0.0;

                // Without modifiers, a click on a hole that runs selected open paths takes
                // precedence over the nearest-curve search.
                if (!isCtrl && !isAlt && TryRunSelectedOpenFromClickedHole(worldPt, null))
                {
                    return true;
                }

                foreach (var kv in _visualMap)
                {
                    CamPolyline pl = kv.Value;
                    var closest = GeometryHelper.GetClosestPointToPolyline(pl, worldPt, out double param);
                    double d = CamVector2.Distance(worldPt, closest);
                    // The radius test uses the raw distance, while ranking uses a score. Under
                    // Alt, open curves get a bonus of min(radius/4, 0.5). With radius 2 the bonus
                    // is 0.5, so an open curve at 0.9 scores 0.4 and beats a closed one at 0.6.
                    double score = d - (isAlt && !CadSelectionHelper.IsEffectivelyClosed(pl) ? altOpenCurveBonus : 0.0);
                    if (d < captureRadius && score < bestScore)
                    {
                        bestScore = score;
                        bestParam = param;
                        bestVisual = kv.Key as LinesVisual3D;
                        bestPl = pl;
                    }
                }

                if (bestVisual != null && bestPl != null)
                {
                    // The nearest display polyline is swapped for its selection target before any
                    // rule below sees it.
                    bestPl = ResolveDisplaySelectionTarget(bestPl);
                    if (HandleFixedLayoutOrderPick(bestPl))
                    {
                        return true;
                    }

                    if (!isCtrl && !isAlt && TryRunSelectedOpenFromClickedHole(worldPt, bestPl))
                    {
                        return true;
                    }

                    // With custom lead mode pinned, a click on a closed, not yet generated entity
                    // selects it. Custom lead mode is then started on the dispatcher, after this
                    // click finishes.
                    if (IsCustomLeadModePinned()
                        && _currentState == CamInteractionState.Idle
                        && bestPl.IsClosed
                        && !IsAlreadyGeneratedEntity(bestPl))
                    {
                        if (!isCtrl)
                        {
                            ClearSelection();
                        }

                        ToggleSelection(bestVisual, bestPl);
                        _ = Dispatcher.BeginInvoke(new Action(() =>
                        {
                            StartCustomLeadMode(bestPl);
                        }));
                        return true;
                    }

                    // Clicking an already selected entity without modifiers runs generation with
                    // the click point, deferred to the dispatcher, instead of toggling the
                    // selection.
                    if (!isCtrl && !isAlt && _selectedEntities.Contains(bestPl))
                    {
                        // 点击已选中图元后直接退出拾取模式并生成，避免再回到线上选择一遍。
                        _ = Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _ = RunGenerationCore(worldPt);
                        }));
                        return true;
                    }

                    // A plain click on an open curve adds its whole connected chain to the
                    // selection and auto-selects its threading hole. Alt instead picks a single
                    // segment, or falls back to an exclusive selection and remembers the endpoint
                    // near the click.
                    if (!isCtrl && !bestPl.IsClosed)
                    {
                        if (isAlt)
                        {
                            if (TrySelectSingleOpenPolylineSegment(bestPl, bestParam, worldPt, isCtrl))
                            {
                                return true;
                            }

                            ClearSelection();
                            ToggleSelection(bestVisual, bestPl);
                            if (_selectedEntities.Contains(bestPl))
                            {
                                RememberOpenEndpointIntent(new[] { bestPl }, worldPt);
                            }
                        }
                        else
                        {
                            // 普通点击开口图元：链上的路径一起进入选择，保持原来的开口连接流程。
                            SelectConnectedOpenPolylines(bestPl, keepExisting: true, clickWorldPoint: worldPt);
                            AutoSelectThreadingHoleForEntity(bestPl);
                        }
                        return true;
                    }

                    // Ctrl on an open curve toggles without clearing. Alt toggles one segment or
                    // the curve itself, and plain Ctrl toggles the connected chain.
                    if (isCtrl && !bestPl.IsClosed)
                    {
                        if (isAlt)
                        {
                            if (TrySelectSingleOpenPolylineSegment(bestPl, bestParam, worldPt, isCtrl))
                            {
                                return true;
                            }

                            ToggleSelection(bestVisual, bestPl);
                            if (_selectedEntities.Contains(bestPl))
                            {
                                RememberOpenEndpointIntent(new[] { bestPl }, worldPt);
                            }
                        }
                        else
                        {
                            ToggleConnectedOpenPolylines(bestPl, worldPt);
                        }
                        return true;
                    }
                    else
                    {
                        // 闭合图元不做开口路径合并，一律每个图元单独 Toggle
                        if (!isCtrl)
                        {
                            // Closed curves toggle one at a time. A plain click first clears the
                            // selection, and the auto threading hole follows the entity's
                            // selection state.
                            ClearSelection(); // 闭合/普通反选和取消：做单体的独占点选
                        }
                        ToggleSelection(bestVisual, bestPl);
                        // 选中时自动选上对应穿孔；Ctrl 取消选中时同步取消自动穿孔
                        if (_selectedEntities.Contains(bestPl))
                        {
                            AutoSelectThreadingHoleForEntity(bestPl);
                        }
                        else if (isCtrl)
                        {
                            DeselectAutoThreadingHoleForEntity(bestPl);
                        }
                        return true;
                    }
                }
            }
            // There are no visuals, or no curve lies within the capture radius.
            return false;
        }
    }
}

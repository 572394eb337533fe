using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex
{
    public partial class MainWindow
    {
        // ---- viewport press / drag state ----
        private bool _suppressMouseUp;
        private bool _lastMouseDownHit;
        private bool _isDraggingSelection;
        private bool _isLeftMouseDownOnViewport;
        private Point _startSelectPos;
        private CamVector2 _lastMouseWorld;
        private SnapResult _lastSnapResult = SnapResult.None;
        private bool _isSnapEnabled = true;
        private LinesVisual3D? _snapMarker;
        private CoordinatePickMode _coordPickMode = CoordinatePickMode.None;

        // ---- generation pick state (start point, direction, holes) ----
        private CamPolyline? _activeSingleEntity;
        private bool _isWaitingForStartPoint;
        private bool _isSelectingDirection;
        // Only cleared (first-commit cancel paths): the manual start point is used on its click.
        private CamVector2? _pendingManualStartPt;
        private CamVector2? _pendingExplicitHolePt;
        private CamPolyline? _pendingExplicitHoleEntity;
        private CamVector2? _pendingAutoStartReferencePt;
        private bool _pendingManualStartReferenceRequested;
        private CamVector2? _pendingOpenExplicitHolePt;
        private CamVector2? _pendingOpenManualStartPt;
        private bool _last4AxisNoCoreGenerationRouted;
        private CamPart? _pending4AxisNoCoreDefinitionPart;
        private CamPart? _pendingUKeyDefinitionPart;
        // Developer trace switches (RuntimeDebugLog); no control sets them, the debug page has none.
        private bool _debugHoleSelect = false;
        private bool _debugNoCore = false;

        // ---- tool modes ----
        private bool _isJoinEndpointPickMode;
        private bool _isBreakSplitPickMode;
        private bool _isTrimExtendPickMode;
        private bool _isFilletChamferPickMode;
        private bool _isDrawPointMode;
        private bool _isDrawLineMode;
        private bool _isDrawCircleMode;
        private bool _isLineCutMode;
        private bool _isManualSerialPunchMode;
        private bool _isPartialNoCoreMode;
        private bool _is4AxisNoCoreMode;
        private bool _isCustomLeadModeLatched;
        private bool _isSyncLineEditMode;
        private CamPart? _syncLineEditPart;
        private CamVector2? _pendingSyncBottomAnchor;
        // The sync link whose top or bottom end is being dragged, with its value before the drag.
        private SyncLink? _syncLineDragLink;
        private bool _syncLineDragIsTop;
        private CamVector2 _syncLineDragStartPoint;
        private double _syncLineDragStartRatio;
        private bool _suppressMutualExclusionHandlers;
        private bool _viewportOverlayRefreshQueued;

        // ---- interactive transform (move / rotate / scale / mirror) ----
        private EditAction _currentEditAction = EditAction.None;
        private bool _isInteractiveTransforming;
        private Point _interactiveStartMousePos;
        private CamVector2 _interactiveCenter;
        private double _startAngle;
        private double _startDist;
        private readonly List<LinesVisual3D> _previewVisuals = new List<LinesVisual3D>();

        // ---- direction selector arrows (drawn on ArrowCanvas, in overlay pixels) ----
        private struct ArrowScreenGeometry
        {
            public Point Tail;
            public Point Tip;
        }

        private System.Windows.Shapes.Polyline? _arrowCW;
        private System.Windows.Shapes.Polyline? _arrowCCW;
        private Color _arrowCWDefaultColor = Colors.OrangeRed;
        private Color _arrowCCWDefaultColor = Colors.DeepSkyBlue;
        private ArrowScreenGeometry _arrowCWScreenGeom;
        private ArrowScreenGeometry _arrowCCWScreenGeom;
        private bool _arrowCWGeomValid;
        private bool _arrowCCWGeomValid;
        private double _selectionArrowScale = 1.0;
        private CamVector2 _directionAnchorWorld;
        private CamVector2 _directionForwardWorld;

        /// <summary>Rotary preview polylines mapped to the entity each stands for.</summary>
        private readonly Dictionary<CamPolyline, CamPolyline> _rotaryPreviewSelectionTargets = new Dictionary<CamPolyline, CamPolyline>();

        private Dictionary<Visual3D, CamPolyline> _visualMap
        {
            get { return ActiveDocument.Runtime.VisualMap; }
            set { ActiveDocument.Runtime.VisualMap = value ?? new Dictionary<Visual3D, CamPolyline>(); }
        }

        /// <summary>
        /// Casts the pick ray onto the drawing plane z=0. Null when the view cannot give a ray or
        /// the ray runs parallel to the plane.
        /// </summary>
        private Point3D? GetMouseWorldPosition(Point mousePos)
        {
            var ray = Viewport3DHelper.Point2DtoRay3D(viewPort.Viewport, mousePos);
            if (ray == null || Math.Abs(ray.Direction.Z) < 1e-12) return null;
            double t = -ray.Origin.Z / ray.Direction.Z;
            return ray.Origin + ray.Direction * t;
        }

        private Point WorldToScreen(CamVector2 world)
        {
            return Viewport3DHelper.Point3DtoPoint2D(viewPort.Viewport, new Point3D(world.X, world.Y, 0));
        }

        /// <summary>Viewport pixels to the arrow overlay canvas.</summary>
        private Point ViewportToOverlay(Point viewportPos)
        {
            return viewPort.TranslatePoint(viewportPos, ArrowCanvas);
        }

        private void UpdateMouseCoordReadout(CamVector2 world)
        {
            TxtCoord.Text = $"X: {world.X:F3}  Y: {world.Y:F3}";
        }

        /// <summary>Turns the corner triad to the active coordinate system's rotation.</summary>
        private void UpdateCoordinateTriad()
        {
            CamCoordinateSystem? cs = ActiveDocument.ActiveCoordinateSystem;
            // Screen Y runs down, so a counter-clockwise rotation is a negative screen angle.
            CoordTriadRotate.Angle = -(cs?.RotationDeg ?? 0.0);
        }

        /// <summary>
        /// Release of a viewport press: ends a transform drag, commits a box selection or a click
        /// selection, or picks a join endpoint.
        /// </summary>
        private void ViewPort_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            Point mousePos = e.GetPosition(viewPort);
            bool wasDragging = _isDraggingSelection;
            // False when the press went to a pick that ends on the press itself (coordinate pick,
            // closing the U-key popup): its release selects nothing.
            bool wasLeftDown = _isLeftMouseDownOnViewport;
            _isLeftMouseDownOnViewport = false;
            _isDraggingSelection = false;
            selectionBox.Visibility = Visibility.Collapsed;
            viewPort.ReleaseMouseCapture();

            if (_isInteractiveTransforming)
            {
                _isInteractiveTransforming = false;
                // The drag wrote its value into the edit popup boxes; applying them commits it.
                ApplyEditAction();
                e.Handled = true;
                return;
            }

            if (_syncLineDragLink != null)
            {
                // Release ends a sync-line end drag where the link now lies.
                _syncLineDragLink = null;
                if (_syncLineEditPart != null) MarkSyncLinePartDirty(_syncLineEditPart);
                WriteLog("\n[同步线] 端点已移动。", false);
                DrawResults();
                SaveLastSession();
                _suppressMouseUp = false;
                e.Handled = true;
                return;
            }

            if (_suppressMouseUp || !wasLeftDown)
            {
                _suppressMouseUp = false;
                return;
            }

            // The press answered the direction arrows; once the pick is over the arrows go.
            if (_arrowCWGeomValid || _arrowCCWGeomValid)
            {
                if (!_isSelectingDirection && _currentState != CamInteractionState.WaitingForDirection)
                    HideDirectionSelector();
                return;
            }

            bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            if (_isJoinEndpointPickMode)
            {
                if (wasDragging)
                {
                    // Boxing curves in this mode joins them.
                    PerformBoxSelection(_startSelectPos, mousePos, false);
                    JoinSelectedOpenPolylines();
                }
                else
                    HandleJoinEndpointClick(mousePos);
                e.Handled = true;
                return;
            }

            if (_isLocalSkimMode)
            {
                if (wasDragging)
                    HandleLocalSkimBox(new Rect(_startSelectPos, mousePos));
                else
                    HandleLocalSkimClick(mousePos);
                e.Handled = true;
                return;
            }

            if (_currentState != CamInteractionState.Normal) return;

            if (_isDeletePickMode)
            {
                // Delete mode removes what the click or the box hits instead of selecting it.
                ClearSelection();
                if (wasDragging)
                    PerformBoxSelection(_startSelectPos, mousePos, false);
                else
                {
                    PerformClickSelection(mousePos, false, isAlt);
                    // A click deletes what it hit, not the threading hole selected along with it.
                    foreach (var hole in _autoSelectedThreadingHoles.Values)
                        _selectedEntities.Remove(hole);
                }
                if (_selectedEntities.Count > 0)
                    PerformDeleteEntities();
                Cursor = GetDeleteModeCursor();
                e.Handled = true;
                return;
            }

            if (wasDragging)
            {
                PerformBoxSelection(_startSelectPos, mousePos, isCtrl);
                e.Handled = true;
                return;
            }

            _lastMouseDownHit = PerformClickSelection(mousePos, isCtrl, isAlt);
            if (!_lastMouseDownHit && !isCtrl)
                ClearSelection();
            e.Handled = true;
        }

        private void BtnSnapTop_Click(object sender, RoutedEventArgs e) => ToggleSnap();

        private void TxtSnapIndicator_Click(object sender, MouseButtonEventArgs e) => ToggleSnap();

        private void ToggleSnap()
        {
            _isSnapEnabled = !_isSnapEnabled;
            TxtSnapIndicator.Text = _isSnapEnabled ? "捕捉: 开" : "捕捉: 关";
            TxtSnapIndicator.Foreground = _isSnapEnabled ? Brushes.LimeGreen : Brushes.Gray;
            if (!_isSnapEnabled)
            {
                _lastSnapResult = SnapResult.None;
                ShowSnapMarker(null);
            }
            WriteLog(_isSnapEnabled ? "\n[捕捉] 已开启对象捕捉。" : "\n[捕捉] 已关闭对象捕捉。");
        }

        /// <summary>
        /// Finds the nearest snap point of the loaded drawing within the click radius: end points
        /// and arc centres always, every vertex when allowVertex is set, segment midpoints too.
        /// </summary>
        private SnapResult FindSnap(CamVector2 point, bool allowVertex, bool includeMidpoints)
        {
            if (!_isSnapEnabled) return SnapResult.None;
            double radius = GetClickCaptureRadius();
            double bestSq = radius * radius;
            SnapResult best = SnapResult.None;

            void Consider(CamVector2 candidate, SnapType type)
            {
                double dSq = CamVector2.DistanceSquared(point, candidate);
                if (dSq <= bestSq)
                {
                    bestSq = dSq;
                    best = new SnapResult(candidate, type);
                }
            }

            foreach (var pl in _loadedEntities)
            {
                if (pl == null || pl.NumberOfVertices == 0 || pl.IsAuxiliaryGraphic) continue;
                int n = pl.NumberOfVertices;
                if (!pl.IsClosed)
                {
                    Consider(pl.GetPointAt(0), SnapType.End);
                    Consider(pl.GetPointAt(n - 1), SnapType.End);
                }

                int segCount = pl.IsClosed ? n : n - 1;
                for (int i = 0; i < n; i++)
                {
                    if (allowVertex) Consider(pl.GetPointAt(i), SnapType.End);
                    if (i >= segCount) continue;
                    CamVector2 p1 = pl.GetPointAt(i);
                    CamVector2 p2 = pl.GetPointAt(i + 1);
                    double bulge = pl.GetBulgeAt(i);
                    if (Math.Abs(bulge) > 1e-9)
                        Consider(GeometryHelper.GetArcParams(p1, p2, bulge).Center, SnapType.Center);
                    if (includeMidpoints)
                        Consider(GeometryHelper.GetPointAtGlobalParam(pl, i + 0.5), SnapType.Mid);
                }
            }

            return best;
        }

        private bool TrySnapPointToLoadedVertex(CamVector2 point, out CamVector2 snapped, bool includeMidpoints)
        {
            SnapResult hit = FindSnap(point, allowVertex: true, includeMidpoints: includeMidpoints);
            snapped = hit.IsValid ? hit.Position : point;
            return hit.IsValid;
        }

        /// <summary>Hover-only snap: updates _lastSnapResult and its marker, changes nothing else.</summary>
        private void UpdateSnapHoverOnly(CamVector2 point, bool allowVertex)
        {
            _lastSnapResult = FindSnap(point, allowVertex, includeMidpoints: true);
            ShowSnapMarker(_lastSnapResult.IsValid ? _lastSnapResult.Position : null);
        }

        private void ShowSnapMarker(CamVector2? at)
        {
            if (_snapMarker == null)
            {
                _snapMarker = new LinesVisual3D { Color = Colors.Magenta, Thickness = 2 };
            }
            if (!modelContainer.Children.Contains(_snapMarker))
                modelContainer.Children.Add(_snapMarker);

            if (!at.HasValue)
            {
                _snapMarker.Points = new Point3DCollection();
                return;
            }

            // A small square of about 6 px around the snap point.
            double h = Math.Max(GetViewportUnitsPerPixel() * 6.0, 0.05);
            double x = at.Value.X, y = at.Value.Y;
            _snapMarker.Points = new Point3DCollection
            {
                new Point3D(x - h, y - h, 0), new Point3D(x + h, y - h, 0),
                new Point3D(x + h, y - h, 0), new Point3D(x + h, y + h, 0),
                new Point3D(x + h, y + h, 0), new Point3D(x - h, y + h, 0),
                new Point3D(x - h, y + h, 0), new Point3D(x - h, y - h, 0)
            };
        }

        private void DebugHoleSelect(string message)
        {
            RuntimeDebugLog.WriteLine(message);
        }

        // ====================== direction selector ======================

        /// <summary>
        /// Shows the CW and CCW arrows at the picked point of the entity and waits for a click on
        /// one of them (ViewPort_MouseDown commits it).
        /// </summary>
        private void ShowDirectionSelector(CamPolyline entity, CamVector2 point)
        {
            _activeSingleEntity = entity;
            _isSelectingDirection = true;
            _currentState = CamInteractionState.WaitingForDirection;
            GeometryHelper.GetClosestPointToPolyline(entity, point, out double param);
            CamVector2 tangent = entity.GetTangentAtParam(param);
            // The CCW arrow points the way a counter-clockwise run passes this point.
            bool entityIsCcw = !entity.IsClosed || GeometryHelper.IsCounterClockwise(entity);
            _directionAnchorWorld = point;
            _directionForwardWorld = entityIsCcw ? tangent : -tangent;

            _arrowCW ??= new System.Windows.Shapes.Polyline { StrokeThickness = 3 };
            _arrowCCW ??= new System.Windows.Shapes.Polyline { StrokeThickness = 3 };
            if (!ArrowCanvas.Children.Contains(_arrowCW)) ArrowCanvas.Children.Add(_arrowCW);
            if (!ArrowCanvas.Children.Contains(_arrowCCW)) ArrowCanvas.Children.Add(_arrowCCW);
            SetArrowColor(_arrowCW, _arrowCWDefaultColor);
            SetArrowColor(_arrowCCW, _arrowCCWDefaultColor);
            ArrowCanvas.Visibility = Visibility.Visible;
            RefreshDirectionOverlays();
            WriteLog("\n[方向] 请点击箭头选择切割方向（蓝色逆时针 / 红色顺时针）。");
        }

        private void HideDirectionSelector()
        {
            _isSelectingDirection = false;
            _arrowCWGeomValid = false;
            _arrowCCWGeomValid = false;
            if (_arrowCW != null) ArrowCanvas.Children.Remove(_arrowCW);
            if (_arrowCCW != null) ArrowCanvas.Children.Remove(_arrowCCW);
        }

        /// <summary>
        /// Re-projects the direction arrows after the camera moved. The arrow length follows the
        /// entity's size on screen (24..60 px), and _selectionArrowScale with it.
        /// </summary>
        private void RefreshDirectionOverlays()
        {
            if (!_isSelectingDirection || _arrowCW == null || _arrowCCW == null || _activeSingleEntity == null)
            {
                _arrowCWGeomValid = _arrowCCWGeomValid = false;
                return;
            }

            double upp = GetViewportUnitsPerPixel();
            CamVector2 dir = _directionForwardWorld.Length() > 1e-12 ? CamVector2.Normalize(_directionForwardWorld) : CamVector2.UnitX;
            var bounds = GetPolylineBounds(_activeSingleEntity);
            double sizePx = upp > 0 ? Math.Max(bounds.Width, bounds.Height) / upp : 160.0;
            double lengthPx = Math.Clamp(sizePx / 4.0, 24.0, 60.0);
            _selectionArrowScale = lengthPx / 40.0;

            Point anchor = ViewportToOverlay(WorldToScreen(_directionAnchorWorld));
            Point ahead = ViewportToOverlay(WorldToScreen(_directionAnchorWorld + dir));
            Vector screenDir = ahead - anchor;
            if (double.IsNaN(screenDir.X) || screenDir.Length < 1e-9)
            {
                _arrowCWGeomValid = _arrowCCWGeomValid = false;
                return;
            }
            screenDir.Normalize();

            _arrowCCWScreenGeom = new ArrowScreenGeometry { Tail = anchor, Tip = anchor + screenDir * lengthPx };
            _arrowCWScreenGeom = new ArrowScreenGeometry { Tail = anchor, Tip = anchor - screenDir * lengthPx };
            SetArrowPoints(_arrowCCW, _arrowCCWScreenGeom);
            SetArrowPoints(_arrowCW, _arrowCWScreenGeom);
            _arrowCWGeomValid = _arrowCCWGeomValid = true;
        }

        private void SetArrowPoints(System.Windows.Shapes.Polyline arrow, ArrowScreenGeometry g)
        {
            Vector back = g.Tail - g.Tip;
            double headLen = Math.Min(12.0 * _selectionArrowScale, back.Length * 0.5);
            back.Normalize();
            Vector side = new Vector(-back.Y, back.X);
            arrow.Points = new PointCollection
            {
                g.Tail, g.Tip,
                g.Tip + (back + side * 0.5) * headLen,
                g.Tip,
                g.Tip + (back - side * 0.5) * headLen
            };
        }

        private static bool HitTestArrow(in ArrowScreenGeometry geom, bool valid, Point p, double tolerance)
        {
            if (!valid) return false;
            Vector ab = geom.Tip - geom.Tail;
            double lenSq = ab.LengthSquared;
            double t = lenSq > 1e-12 ? Math.Clamp(Vector.Multiply(p - geom.Tail, ab) / lenSq, 0.0, 1.0) : 0.0;
            // The part of the shaft next to the shared tail counts for neither arrow.
            if (t < 0.2) return false;
            Point nearest = geom.Tail + ab * t;
            return (p - nearest).Length <= tolerance;
        }

        private static void SetArrowColor(System.Windows.Shapes.Polyline arrow, Color color)
        {
            arrow.Stroke = new SolidColorBrush(color);
        }

        private static Rect GetPolylineBounds(CamPolyline pl)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            int n = pl.NumberOfVertices;
            int segCount = pl.IsClosed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                var p = pl.GetPointAt(i);
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                if (i < segCount && Math.Abs(pl.GetBulgeAt(i)) > 1e-9)
                {
                    // Arcs bulge past their end points: the quadrant points their sweep passes
                    // are the extremes (the bounding box tool draws this rectangle).
                    var arc = GeometryHelper.GetArcParams(p, pl.GetPointAt(i + 1), pl.GetBulgeAt(i));
                    foreach (var q in new[]
                    {
                        new CamVector2(arc.Center.X + arc.Radius, arc.Center.Y), new CamVector2(arc.Center.X - arc.Radius, arc.Center.Y),
                        new CamVector2(arc.Center.X, arc.Center.Y + arc.Radius), new CamVector2(arc.Center.X, arc.Center.Y - arc.Radius)
                    })
                    {
                        if (!GeometryHelper.IsPointOnArcSweep(arc.Center, p, arc.SweepAngle, q)) continue;
                        minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                        minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                    }
                }
            }
            return n == 0 ? Rect.Empty : new Rect(minX, minY, maxX - minX, maxY - minY);
        }
    
        // ====================== generation pick states ======================

        // Named like the other help documents (HelpDocParamsDir): ID_title, after the wizard's title.
        private const string HelpDocTask4Axis = @"Docs\30_UserManual\TASK-4AXIS_4轴异形向导.md";

        /// <summary>Leaves start-point and direction picking and drops every pending pick value.</summary>
        private void ExitGenerationInteractionState(bool writeLog)
        {
            bool wasPicking = _isWaitingForStartPoint || _isSelectingDirection
                || _currentState == CamInteractionState.WaitingForStartPoint
                || _currentState == CamInteractionState.WaitingForDirection;
            _isWaitingForStartPoint = false;
            HideDirectionSelector();
            _currentState = CamInteractionState.Idle;
            _activeSingleEntity = null;
            _pendingManualStartPt = null;
            _pendingExplicitHolePt = null;
            _pendingExplicitHoleEntity = null;
            _pendingAutoStartReferencePt = null;
            _pendingManualStartReferenceRequested = false;
            _pendingOpenExplicitHolePt = null;
            _pendingOpenManualStartPt = null;
            _lastSnapResult = SnapResult.None;
            ShowSnapMarker(null);
            Cursor = Cursors.Arrow;
            if (writeLog && wasPicking) WriteLog("\n[生成] 已取消起割点/方向拾取。");
            DrawResults();
        }

        /// <summary>
        /// After a failed generation: when the safety check aborted it, the pick ends here instead
        /// of asking for another start point.
        /// </summary>
        private bool HandleSafetyAbortAfterGenerateFailure()
        {
            if (!_safetyAbortRequested) return false;
            ExitGenerationInteractionState(false);
            WriteLog("\n[安全] 生成已被安全检查中止，未生成轨迹。");
            return true;
        }

        /// <summary>
        /// A routed 4-axis no-core attempt that failed: its generator already said why, so the
        /// start point is not asked again; the mode ends and can be entered anew.
        /// </summary>
        private void FinishRouted4AxisNoCoreAttempt()
        {
            _last4AxisNoCoreGenerationRouted = false;
            Exit4AxisNoCoreMode(false);
            WriteLog("\n[4轴无芯] 本次生成未成功，已退出 4轴无芯模式。");
        }

        /// <summary>Keeps an explicit 4-axis top profile running the same way as its bottom after the bottom was reversed.</summary>
        private void ReverseExplicit4AxisTopForBottomDirectionChange(CamPolyline bottom)
        {
            if (!_entityPartMap.TryGetValue(bottom, out CamPart? part) || part == null || !part.IsExplicit4Axis) return;
            if (part.SourceTop == null || ReferenceEquals(part.SourceTop, bottom)) return;
            part.SourceTop.Reverse();
        }

        /// <summary>
        /// Esc leaves 4-axis no-core mode only when no dialog-like step of it is open: the U-key
        /// popup, a slant point pick or the direction arrows go first.
        /// </summary>
        private bool HasBlockingModalInteractionFor4AxisNoCore()
        {
            return UKeyActionPopup.IsOpen
                || _currentState == CamInteractionState.WaitingForUKeySlantB
                || _currentState == CamInteractionState.WaitingForUKeySlantT
                || _currentState == CamInteractionState.WaitingForDirection
                || _isSelectingDirection;
        }

        private void Exit4AxisNoCoreMode(bool writeLog)
        {
            // The mode's own threading-point pick ends with it.
            if (_isWaitingForStartPoint || _currentState == CamInteractionState.WaitingForStartPoint)
                ExitGenerationInteractionState(false);
            _is4AxisNoCoreMode = false;
            _pending4AxisNoCoreDefinitionPart = null;
            _last4AxisNoCoreGenerationRouted = false;
            Btn4AxisNoCoreTop.IsChecked = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[4轴无芯] 已退出 4轴无芯模式。");
            DrawResults();
        }

        private void ExitLineCutMode(bool writeLog)
        {
            _isLineCutMode = false;
            BtnLineCutTop.IsChecked = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[线切割] 已退出断线模式。");
            DrawResults();
        }

        private void ExitLocalSkimMode(bool writeLog)
        {
            _isLocalSkimMode = false;
            // The mode's five-row pass table gives way to the operator's table again.
            RestoreLocalSkimPassTable();
            BtnLocalSkimTop.IsChecked = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[局部精修] 已退出局部精修模式。");
            DrawResults();
        }

        private void ExitNoCorePickMode(bool writeLog)
        {
            _isNoCorePickMode = false;
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[无芯] 已退出无芯拾取模式。");
            DrawResults();
        }

        private bool IsSerialPunchWorkModeEnabled() => _isManualSerialPunchMode;

        /// <summary>
        /// In serial punch work mode, a part generated from a picked start point joins the current
        /// cluster: a straight connector from the end of the last chained part's last pass to
        /// its start, and the next serial order. False outside the mode.
        /// </summary>
        private bool TryApplyManualSerialIncrementalConnector(CamPolyline entity, CamVector2 startPoint)
        {
            if (!IsSerialPunchWorkModeEnabled() || !_serialPunchClusterId.HasValue) return false;
            if (!_entityPartMap.TryGetValue(entity, out CamPart? part) || part == null || part.Paths.Count == 0) return false;

            ChainSerialPunchPart(part, startPoint);
            return true;
        }

        /// <summary>Rubber line from the end of the last chained part to the hover point.</summary>
        private void UpdateManualSerialPunchPreview(CamVector2 hoverPoint)
        {
            UpdateSnapHoverOnly(hoverPoint, allowVertex: true);
            CamVector2 target = _lastSnapResult.IsValid ? _lastSnapResult.Position : hoverPoint;
            CamPart? last = _serialPunchLastPart;
            if (last == null || last.Paths.Count == 0)
            {
                SetPreviewLine(null);
                return;
            }
            CamPolyline lastPass = last.Paths[last.Paths.Count - 1];
            SetPreviewLine(new[] { lastPass.GetPointAt(lastPass.NumberOfVertices - 1), target });
        }

        private LinesVisual3D? _toolPreviewLine;

        /// <summary>
        /// One shared rubber-band visual for the tool previews (lead, serial connector, draw
        /// line/circle). Null or fewer than two points hides it; points are joined in order.
        /// </summary>
        private void SetPreviewLine(IReadOnlyList<CamVector2>? points)
        {
            _toolPreviewLine ??= new LinesVisual3D { Color = Colors.Cyan, Thickness = 1.5 };
            if (!modelContainer.Children.Contains(_toolPreviewLine))
                modelContainer.Children.Add(_toolPreviewLine);
            var pts = new Point3DCollection();
            if (points != null)
            {
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    pts.Add(new Point3D(points[i].X, points[i].Y, 0));
                    pts.Add(new Point3D(points[i + 1].X, points[i + 1].Y, 0));
                }
            }
            _toolPreviewLine.Points = pts;
        }

        // ====================== custom lead ======================

        // The entity's cut-in point before this pick, put back when the lead is cancelled half-way.
        private CamVector2? _customLeadPreviousCutIn;

        private bool IsCustomLeadModePinned() => _isCustomLeadModeLatched;

        private void StartCustomLeadMode(CamPolyline entity)
        {
            if (entity == null) return;
            _activeSingleEntity = entity;
            _currentState = CamInteractionState.WaitingForCustomLeadCutIn;
            Cursor = Cursors.Cross;
            WriteLog("\n[自定义引线] 请在轮廓上点击进刀点。");
        }

        private void HandleCustomLeadCutInClick(Point mousePos)
        {
            var wp = GetMouseWorldPosition(mousePos);
            if (!wp.HasValue || _activeSingleEntity == null) return;
            CamVector2 raw = new CamVector2(wp.Value.X, wp.Value.Y);
            CamVector2 picked = _lastSnapResult.IsValid ? _lastSnapResult.Position : raw;
            // The cut-in point always lies on the contour; the threading-point click
            // (HandleCustomLeadThreadClick) reads it from the entity.
            CamVector2 cutIn = GeometryHelper.GetClosestPointToPolyline(_activeSingleEntity, picked, out _);
            _customLeadPreviousCutIn = _activeSingleEntity.ExplicitCutInPoint;
            _activeSingleEntity.ExplicitCutInPoint = cutIn;
            _currentState = CamInteractionState.WaitingForCustomLeadThread;
            WriteLog($"\n[自定义引线] 进刀点 ({cutIn.X:F3}, {cutIn.Y:F3})，请点击穿丝点。");
        }

        private void UpdateCustomLeadPreview(CamVector2 point)
        {
            if (_activeSingleEntity == null)
            {
                SetPreviewLine(null);
                return;
            }
            if (_currentState == CamInteractionState.WaitingForCustomLeadThread && _activeSingleEntity.ExplicitCutInPoint.HasValue)
            {
                SetPreviewLine(new[] { point, _activeSingleEntity.ExplicitCutInPoint.Value });
                return;
            }
            // Before the cut-in: a short tick from the cursor to where the cut-in would land.
            CamVector2 onContour = GeometryHelper.GetClosestPointToPolyline(_activeSingleEntity, point, out _);
            SetPreviewLine(new[] { point, onContour });
        }

        /// <summary>After one custom lead was generated in pinned mode, waits for the next contour click.</summary>
        private void ContinueCustomLeadModeForNextEntity()
        {
            _activeSingleEntity = null;
            _currentState = CamInteractionState.Idle;
            SetPreviewLine(null);
            ClearSelection();
            Cursor = Cursors.Cross;
            WriteLog("\n[自定义引线] 请点击下一个闭合轮廓（Esc 退出）。");
        }

        private void ExitCustomLeadMode(bool writeLog)
        {
            _isCustomLeadModeLatched = false;
            BtnDrawCustomLeadTop.IsChecked = false;
            if (_currentState == CamInteractionState.WaitingForCustomLeadThread && _activeSingleEntity != null)
            {
                // Cancelled between the two clicks: the half-drawn lead leaves no cut-in behind.
                _activeSingleEntity.ExplicitCutInPoint = _customLeadPreviousCutIn;
            }
            if (_currentState == CamInteractionState.WaitingForCustomLeadCutIn || _currentState == CamInteractionState.WaitingForCustomLeadThread)
            {
                _currentState = CamInteractionState.Idle;
                _activeSingleEntity = null;
            }
            SetPreviewLine(null);
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[自定义引线] 已退出自定义引线模式。");
        }

        // ====================== U-Key wizard ======================

        /// <summary>Esc during the slant B/T pick: the half-picked points are dropped and the wizard opens again.</summary>
        private void CancelUKeySlantPointPick(bool writeLog)
        {
            CamPart? part = _pendingUKeyDefinitionPart;
            if (part != null)
            {
                part.UKeyBottomThreadPointB = null;
                part.UKeyTopThreadPointT = null;
                UKeyActionPopup.IsOpen = true;
            }
            _currentState = CamInteractionState.Idle;
            _lastSnapResult = SnapResult.None;
            ShowSnapMarker(null);
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[U-Key] 已取消斜边穿丝点拾取。");
            DrawResults();
        }

        private void BtnUKeyCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_currentState == CamInteractionState.WaitingForUKeySlantB || _currentState == CamInteractionState.WaitingForUKeySlantT)
                CancelUKeySlantPointPick(false);
            UKeyActionPopup.IsOpen = false;
            if (_isSyncLineEditMode && ReferenceEquals(_syncLineEditPart, _pendingUKeyDefinitionPart))
                ExitSyncLineEditMode(false);
            // The cancelled pair no longer stands for its contours in generation.
            foreach (var entity in _entityPartMap.Where(kv => ReferenceEquals(kv.Value, _pendingUKeyDefinitionPart)).Select(kv => kv.Key).ToList())
                _entityPartMap.Remove(entity);
            _pendingUKeyDefinitionPart = null;
            WriteLog("\n[U-Key] 已取消。");
            DrawResults();
        }

        // ====================== sync-line edit ======================

        private bool IsSyncLineEndpointDragActive() => _syncLineDragLink != null;

        private void CancelSyncLineEndpointDrag(bool writeLog)
        {
            if (_syncLineDragLink == null) return;
            // Puts the dragged end back where it was.
            if (_syncLineDragIsTop)
            {
                _syncLineDragLink.TopPoint = _syncLineDragStartPoint;
                _syncLineDragLink.TopRatio = _syncLineDragStartRatio;
            }
            else
            {
                _syncLineDragLink.BottomPoint = _syncLineDragStartPoint;
                _syncLineDragLink.BottomRatio = _syncLineDragStartRatio;
            }
            _syncLineDragLink = null;
            viewPort.ReleaseMouseCapture();
            if (writeLog) WriteLog("\n[同步线] 已取消端点拖动。", false);
            DrawResults();
        }

        private void CancelPendingSyncLineAnchor(bool writeLog)
        {
            _pendingSyncBottomAnchor = null;
            SetPreviewLine(null);
            if (writeLog) WriteLog("\n[同步线] 已取消未完成的同步线。", false);
            DrawResults();
        }

        private void ExitSyncLineEditMode(bool writeLog)
        {
            if (_syncLineDragLink != null) CancelSyncLineEndpointDrag(false);
            _pendingSyncBottomAnchor = null;
            _isSyncLineEditMode = false;
            _syncLineEditPart = null;
            SetPreviewLine(null);
            Cursor = Cursors.Arrow;
            if (writeLog) WriteLog("\n[同步线] 已退出同步线编辑模式。", false);
            DrawResults();
        }

        /// <summary>
        /// Mouse move in sync-line edit: drags the held link end along its contour, or shows the
        /// rubber line from a pending bottom anchor, or just the snap hover.
        /// </summary>
        private void UpdateSyncLineEditMouseMove(CamVector2 point)
        {
            CamPart? part = _syncLineEditPart;
            if (_syncLineDragLink != null && part != null)
            {
                CamPolyline? contour = _syncLineDragIsTop ? part.SourceTop : part.SourceBottom;
                if (contour == null || contour.NumberOfVertices < 2) return;
                CamVector2 onContour = GeometryHelper.GetClosestPointToPolyline(contour, point, out double param);
                double ratio = NormalizeSyncRatio(GetRatioAtParam(contour, param), contour.IsClosed);
                if (_syncLineDragIsTop)
                {
                    _syncLineDragLink.TopPoint = onContour;
                    _syncLineDragLink.TopRatio = ratio;
                }
                else
                {
                    _syncLineDragLink.BottomPoint = onContour;
                    _syncLineDragLink.BottomRatio = ratio;
                }
                DrawResults();
                return;
            }

            UpdateSnapHoverOnly(point, allowVertex: true);
            if (_pendingSyncBottomAnchor.HasValue)
                SetPreviewLine(new[] { _pendingSyncBottomAnchor.Value, _lastSnapResult.IsValid ? _lastSnapResult.Position : point });
        }

        private void DeleteSelectedSyncLine()
        {
            CamPart? part = _syncLineEditPart;
            if (part == null || part.UserSyncLines.All(l => !l.IsSelected))
            {
                WriteLog("\n[同步线] 请先点选要删除的同步线。", false);
                return;
            }
            PushUndoState();
            // Ctrl+Z inside the mode undoes through the sync-line step stack.
            PushSyncLineUndoStep(part);
            int removed = part.UserSyncLines.RemoveAll(l => l.IsSelected);
            MarkSyncLinePartDirty(part);
            WriteLog($"\n[同步线] 已删除 {removed} 条同步线。", false);
            DrawResults();
            SaveLastSession();
        }

        /// <summary>
        /// The entity's geometry changed: its toolpath no longer matches it, so the part goes (as
        /// the arc fit drops the part of a refitted contour) and the operation is marked dirty.
        /// </summary>
        private void MarkEntityOperationDirty(CamPolyline entity)
        {
            DropGeneratedPartOf(entity);
            Guid id = ActiveDocument.EnsureEntityId(entity);
            ActiveDocument.GetOrCreateOperation(id, () => new CamOperation { TargetEntityId = id }).MarkDirty();
        }
    }
}

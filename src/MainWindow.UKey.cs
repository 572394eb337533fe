/*
 * Key U turns two selected closed contours into a pending 4-axis definition part, opens a
 * draggable wizard popup for it, and on confirmation hands the part to threading-point picking and
 * then to single-entity generation. Create4AxisPart sets _pendingUKeyDefinitionPart and
 * _syncLineEditPart. The generate button, the slant-point picks, the sync-mode combo and the F4
 * batch repeat read those fields, and the slant path clears the pending part once generation
 * succeeds. Without slant threading, control passes from BtnUKeyGenerate_Click to
 * BeginUKeyStartPointPick; with it, two clicks go through HandleUKeySlantPointPick. The last two
 * methods keep the compensation mode and the taper check boxes consistent with the 4-axis box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace CalneDex
{
    public partial class MainWindow
    {
        // U 键向导弹窗的标题栏拖动：按下时的屏幕位置与弹窗偏移。
        private bool _uKeyPopupDragging;
        /// <summary>
        /// The drag start is kept in screen coordinates because the header moves with the popup; a
        /// position relative to the header would change under the mouse as the popup follows it.
        /// </summary>
        private Point _uKeyPopupDragStart;
        private double _uKeyPopupDragStartHorizontal;
        private double _uKeyPopupDragStartVertical;

        /// <summary>
        /// Key U: the two selected closed contours (first bottom, then top) become a pending
        /// XY-UV definition part; its sync lines can be edited while the wizard is open.
        /// </summary>
        private void Create4AxisPart()
        {
            // The test against true treats a missing box and an unchecked or indeterminate one
            // alike, so each of them refuses the command.
            if (UseTaperCompCheckBox?.IsChecked != true)
            {
                WriteLog("\n[4轴异形] 请先勾选“启用 4轴异形”。");
                return;
            }

            // Each selected entity is resolved to its generation source, and null, open or
            // under-two-vertex results are dropped. Distinct makes a contour picked twice count
            // once, so it fails the count check below. Selection order is kept, which makes
            // picked[0] the bottom.
            var picked = (_selectedEntities ?? Enumerable.Empty<CamPolyline>())
                .Select(e => ResolveGenerationSelectionSource(e))
                .Where(e => e != null && e.IsClosed && e.NumberOfVertices >= 2)
                .Cast<CamPolyline>()
                .Distinct()
                .ToList();
            // Exactly two are required; a selection of three or more is refused rather than cut
            // down to two.
            if (picked.Count != 2)
            {
                WriteLog("\n[4轴异形] 请先依次选中两个闭合轮廓：先底面（XY），后顶面（UV），再按 U。");
                return;
            }

            // The snapshot is taken before CreateUKeyDefinitionPart removes earlier parts of these
            // contours from _generatedParts, so an undo brings those parts back.
            PushUndoState();
            CamPart part = CreateUKeyDefinitionPart(picked[0], picked[1]);
            _pendingUKeyDefinitionPart = part;
            _syncLineEditPart = part;
            // Sync-line anchor, drag link and edit-undo history are reset so that nothing from a
            // previous part's editing applies to the new one.
            _pendingSyncBottomAnchor = null;
            _syncLineDragLink = null;
            _syncLineEditUndoStack.Clear();
            _isSyncLineEditMode = true;

            // The shown offset is the top centroid minus the bottom centroid: a bottom at (10,5)
            // and a top at (12,4) give ΔX=2.000 ΔY=-1.000.
            CamVector2 delta = GeometryHelper.GetCentroid(part.SourceTop) - GeometryHelper.GetCentroid(part.SourceBottom);
            TxtUKeyStatus.Text = $"底面 {part.SourceBottom.NumberOfVertices} 点 / 顶面 {part.SourceTop.NumberOfVertices} 点，同步线 {part.UserSyncLines.Count} 条";
            UKeyDeltaText.Text = $"ΔX={delta.X:F3}  ΔY={delta.Y:F3}";
            UKeyActionPopup.IsOpen = true;
            DrawResults();
            WriteLog("\n[4轴异形] ✓ 已配对底面/顶面轮廓。可点选添加同步线，完成后点击“生成轨迹”。");
        }

        /// <summary>
        /// The definition part of a bottom/top pair, registered for both contours so generation
        /// resolves the pair and its sync links from either one.
        /// </summary>
        private CamPart CreateUKeyDefinitionPart(CamPolyline bottom, CamPolyline top)
        {
            var config = GetJobConfigFromUI().Clone();
            config.Use4Axis = true;
            var part = new CamPart(new List<CamPolyline> { bottom }, config, new List<CamPolyline> { top })
            {
                SourceBottom = bottom,
                SourceTop = top,
                IsExplicit4Axis = true,
                UKeySyncMode = GetUKeySyncModeFromUi(),
                UKeySmartFillEnabled = GetUKeySyncModeFromUi() != UKeySyncMode.None,
                UKeySlantThreading = ChkUKeySlantThreading?.IsChecked == true,
                UKeyDieCenterReference = ChkUKeyDieCenterReference?.IsChecked == true
            };

            // Both contours map to the one new part. A part previously mapped to either of them is
            // taken out of the generated list, and each contour's operation, created on first use
            // and keyed by the entity's id, is marked dirty.
            foreach (var entity in new[] { bottom, top })
            {
                if (_entityPartMap.TryGetValue(entity, out var oldPart) && oldPart != null)
                {
                    _generatedParts.Remove(oldPart);
                }
                _entityPartMap[entity] = part;
                Guid id = ActiveDocument.EnsureEntityId(entity);
                ActiveDocument.GetOrCreateOperation(id, () => new CamOperation { TargetEntityId = id }).MarkDirty();
            }
            return part;
        }

        private void UKeyPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // The container takes keyboard focus so Enter and Escape reach UKeyPopup_KeyDown.
            UKeyPopupContainer.Focusable = true;
            Keyboard.Focus(UKeyPopupContainer);
        }

        /// <summary>
        /// Enter and Escape run the same code as the wizard's generate and cancel buttons.
        /// </summary>
        private void UKeyPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                BtnUKeyGenerate_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                BtnUKeyCancel_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void UKeyActionPopup_Closed(object? sender, EventArgs e)
        {
            // Closing the popup by any route ends a header drag in progress, so the mouse capture
            // and the temporary handlers do not outlive the popup.
            EndUKeyPopupHeaderDrag();
            viewPort?.Focus();
        }

        /// <summary>
        /// Drags the wizard by its header: the popup offsets follow the mouse until the button is
        /// released.
        /// </summary>
        private void UKeyPopupHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The move and release handlers are attached only for the length of one drag and
            // removed again in EndUKeyPopupHeaderDrag. Capturing the mouse keeps the events coming
            // when the pointer leaves the header.
            _uKeyPopupDragging = true;
            _uKeyPopupDragStart = UKeyPopupHeader.PointToScreen(e.GetPosition(UKeyPopupHeader));
            _uKeyPopupDragStartHorizontal = UKeyActionPopup.HorizontalOffset;
            _uKeyPopupDragStartVertical = UKeyActionPopup.VerticalOffset;
            UKeyPopupHeader.MouseMove += UKeyPopupHeader_DragMove;
            UKeyPopupHeader.MouseLeftButtonUp += UKeyPopupHeader_DragEnd;
            UKeyPopupHeader.CaptureMouse();
            e.Handled = true;
        }

        private void UKeyPopupHeader_DragMove(object sender, MouseEventArgs e)
        {
            if (!_uKeyPopupDragging)
            {
                return;
            }

            Point current = UKeyPopupHeader.PointToScreen(e.GetPosition(UKeyPopupHeader));
            // Each offset is its value at drag start plus the mouse travel: a start offset of 100
            // with the mouse moving from X 400 to 430 gives 130.
            UKeyActionPopup.HorizontalOffset = _uKeyPopupDragStartHorizontal + (current.X - _uKeyPopupDragStart.X);
            UKeyActionPopup.VerticalOffset = _uKeyPopupDragStartVertical + (current.Y - _uKeyPopupDragStart.Y);
        }

        private void UKeyPopupHeader_DragEnd(object sender, MouseButtonEventArgs e)
        {
            EndUKeyPopupHeaderDrag();
        }

        private void EndUKeyPopupHeaderDrag()
        {
            // Both the button release and the popup's Closed event call this method, so the guard
            // makes a second call do nothing and keeps the handlers from being removed twice.
            if (!_uKeyPopupDragging)
            {
                return;
            }

            _uKeyPopupDragging = false;
            UKeyPopupHeader.MouseMove -= UKeyPopupHeader_DragMove;
            UKeyPopupHeader.MouseLeftButtonUp -= UKeyPopupHeader_DragEnd;
            UKeyPopupHeader.ReleaseMouseCapture();
        }

        /// <summary>
        /// Closes the wizard and continues with the threading: the slant points B and T first
        /// when slant threading is on, otherwise the start point pick on the bottom contour (with
        /// the auto reference, the click only serves as a reference unless it hits a hole).
        /// </summary>
        private void BtnUKeyGenerate_Click(object sender, RoutedEventArgs e)
        {
            // The part is read before the popup is closed, because closing raises
            // UKeyActionPopup_Closed. Without a complete pending part the click only closes the
            // wizard.
            CamPart? part = _pendingUKeyDefinitionPart;
            UKeyActionPopup.IsOpen = false;
            if (part?.SourceBottom == null || part.SourceTop == null)
            {
                return;
            }

            if (_isSyncLineEditMode) ExitSyncLineEditMode(false);
            // The options are read again from the wizard's controls, so changes made while it was
            // open replace the values set when the part was created.
            part.UKeySyncMode = GetUKeySyncModeFromUi();
            part.UKeySmartFillEnabled = part.UKeySyncMode != UKeySyncMode.None;
            part.UKeySlantThreading = ChkUKeySlantThreading?.IsChecked == true;
            part.UKeyDieCenterReference = ChkUKeyDieCenterReference?.IsChecked == true;

            if (part.UKeySlantThreading)
            {
                // Earlier B and T points are cleared. The state change routes the next viewport
                // clicks to HandleUKeySlantPointPick.
                part.UKeyBottomThreadPointB = null;
                part.UKeyTopThreadPointT = null;
                _currentState = CamInteractionState.WaitingForUKeySlantB;
                Cursor = Cursors.Cross;
                WriteLog("\n[4轴异形] 斜穿丝：请点击底面轮廓上的穿丝点 B（Esc 取消）。");
                return;
            }

            BeginUKeyStartPointPick(part);
        }

        private void BeginUKeyStartPointPick(CamPart part)
        {
            _activeSingleEntity = part.SourceBottom;
            // The auto-reference radio decides whether the next click counts as a reference or as
            // the cutting start; the prompt below follows the same flag.
            _pendingManualStartReferenceRequested = RbUKeyAutoReference?.IsChecked == true;
            _isWaitingForStartPoint = true;
            _currentState = CamInteractionState.WaitingForStartPoint;
            Cursor = Cursors.Cross;
            WriteLog(_pendingManualStartReferenceRequested
                ? "\n[4轴异形] 请点击起割参考点（点中穿丝孔则以该孔为起点）。"
                : "\n[4轴异形] 请点击起割点（穿丝点）。");
        }

        /// <summary>
        /// Slant threading: B is picked on the bottom contour, then T on the top contour; with
        /// both set the part is generated from B.
        /// </summary>
        private void HandleUKeySlantPointPick(Point mousePos)
        {
            // The same handler serves both slant states. A click with no world position, or with
            // no complete pending part, is ignored and leaves the state unchanged.
            CamPart? part = _pendingUKeyDefinitionPart;
            var world = GetMouseWorldPosition(mousePos);
            if (part?.SourceBottom == null || part.SourceTop == null || !world.HasValue)
            {
                return;
            }

            var pt = new CamVector2(world.Value.X, world.Value.Y);
            if (_currentState == CamInteractionState.WaitingForUKeySlantB)
            {
                // The click is snapped to the nearest point on the bottom contour. Only B is set
                // here, and the state moves on to waiting for T.
                part.UKeyBottomThreadPointB = GeometryHelper.GetClosestPointToPolyline(part.SourceBottom, pt, out _);
                _currentState = CamInteractionState.WaitingForUKeySlantT;
                DrawResults();
                WriteLog("\n[4轴异形] 已设穿丝点 B，请点击顶面轮廓上的穿丝点 T。");
                return;
            }

            part.UKeyTopThreadPointT = GeometryHelper.GetClosestPointToPolyline(part.SourceTop, pt, out _);
            part.UKeySlantThreading = true;
            // Generation starts from B, so B also becomes the part's threading hole point.
            part.ThreadingHolePoint = part.UKeyBottomThreadPointB;
            _currentState = CamInteractionState.Idle;
            Cursor = Cursors.Arrow;
            WriteLog("\n[4轴异形] 已设穿丝点 T，开始生成。");
            // The pending part is cleared only when generation reports success; after a failure it
            // stays pending.
            if (part.UKeyBottomThreadPointB.HasValue &&
                SingleEntityGenFlow(part.SourceBottom, part.UKeyBottomThreadPointB.Value, isLeftClick: true, skipStartPointPick: true))
            {
                _pendingUKeyDefinitionPart = null;
            }
        }

        private void CmbUKeySyncMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive before the window has loaded are ignored.
            if (!IsLoaded)
            {
                return;
            }

            UKeySyncMode mode = GetUKeySyncModeFromUi();
            // The pending wizard part takes precedence over the part in sync-line editing. With
            // neither, the mode is not tied to a part and every operation of the active document
            // is marked dirty.
            CamPart? part = _pendingUKeyDefinitionPart ?? _syncLineEditPart;
            if (part != null)
            {
                part.UKeySyncMode = mode;
                part.UKeySmartFillEnabled = mode != UKeySyncMode.None;
                if (part.SourceBottom != null) MarkSyncLinePartDirty(part);
            }
            else
            {
                ActiveDocument.MarkAllOperationsDirty();
            }
            SaveUserConfig();
        }

        /// <summary>
        /// F4: repeats the last U-key pair over the selected closed contours (all loaded ones when
        /// nothing is selected): contours are paired by the template's bottom-to-top offset, get
        /// the template's sync links by ratio, and are generated from the template's threading
        /// point moved with them.
        /// </summary>
        private void ExecuteUKeyBatchRepeat()
        {
            // The template is the pending wizard part, or else the last explicit 4-axis part in
            // the generated list that has both contours.
            CamPart? template = _pendingUKeyDefinitionPart ??
                                _generatedParts.LastOrDefault(p => p != null && p.IsExplicit4Axis && p.SourceBottom != null && p.SourceTop != null);
            if (template?.SourceBottom == null || template.SourceTop == null)
            {
                WriteLog("\n[4轴批量] 请先用 U 键做好一组底面/顶面模板。");
                return;
            }

            // Contours that count as threading holes under the current maximum hole diameter are
            // kept out of the pairing.
            double holeThreshold = GetCurrentMaxHoleDiameter();
            IEnumerable<CamPolyline> pool = _selectedEntities != null && _selectedEntities.Count > 0
                ? _selectedEntities.Select(e => ResolveGenerationSelectionSource(e)).Where(e => e != null).Cast<CamPolyline>()
                : _loadedEntities;
            // The filter keeps closed contours with at least two vertices and drops auxiliary
            // graphics, threading holes, generated paths, the template's own contours and any
            // contour already in an explicit 4-axis part. Running F4 again therefore skips pairs
            // it has already made.
            var candidates = pool
                .Where(e => e.IsClosed && e.NumberOfVertices >= 2 && !e.IsAuxiliaryGraphic &&
                            !IsThreadingHoleEntity(e, holeThreshold) && !IsGeneratedPathEntity(e) &&
                            !ReferenceEquals(e, template.SourceBottom) && !ReferenceEquals(e, template.SourceTop) &&
                            !(_entityPartMap.TryGetValue(e, out var existing) && existing != null && existing.IsExplicit4Axis))
                .Distinct()
                .ToList();

            CamVector2 templateBottomCenter = GeometryHelper.GetCentroid(template.SourceBottom);
            // With the template's bottom centroid at (0,0) and its top centroid at (0,50), the
            // offset passed to the pairing is (0,50). Contours left without a partner come back in
            // unpaired and are only counted in the final log.
            CamVector2 bottomToTop = GeometryHelper.GetCentroid(template.SourceTop) - templateBottomCenter;
            var pairs = UKeyBatchPairing.PairByTemplateOffset(candidates, bottomToTop, out var unpaired, null, template.SourceBottom, template.SourceTop);
            if (pairs.Count == 0)
            {
                WriteLog("\n[4轴批量] 未找到与模板偏移相符的底面/顶面轮廓对。");
                return;
            }

            // The start point falls back in order: the threading point of the part now mapped to
            // the template's bottom, then B, then the template's own threading hole point, then
            // the bottom contour's first vertex.
            CamVector2 templateStart = (_entityPartMap.TryGetValue(template.SourceBottom, out var templateResult) ? templateResult?.ThreadingHolePoint : null)
                                       ?? template.UKeyBottomThreadPointB
                                       ?? template.ThreadingHolePoint
                                       ?? template.SourceBottom.GetPointAt(0);
            // One snapshot covers the whole batch, so a single undo reverts every pair generated
            // below.
            PushUndoState();
            int generated = 0;
            foreach (var pair in pairs)
            {
                CamPart part = CreateUKeyDefinitionPart(pair.Bottom, pair.Top);
                part.UKeySyncMode = template.UKeySyncMode;
                part.UKeySmartFillEnabled = template.UKeySmartFillEnabled;
                part.UKeyDieCenterReference = template.UKeyDieCenterReference;
                // Shift is the pair's bottom centroid minus the template's: a template bottom at
                // (0,0), a pair bottom at (30,0) and a template start of (5,2) give a start of
                // (35,2).
                CamVector2 shift = GeometryHelper.GetCentroid(pair.Bottom) - templateBottomCenter;
                foreach (var link in template.UserSyncLines)
                {
                    // Ratios carry the link over; the points follow the pair's own contours.
                    part.UserSyncLines.Add(new SyncLink
                    {
                        BottomRatio = link.BottomRatio,
                        TopRatio = link.TopRatio,
                        BottomPoint = ResolveSyncLinkPoint(pair.Bottom, new CamVector2(float.NaN, float.NaN), link.BottomRatio),
                        TopPoint = ResolveSyncLinkPoint(pair.Top, new CamVector2(float.NaN, float.NaN), link.TopRatio)
                    });
                }
                // Slant threading carries over only when the template has both B and T. Both
                // points are shifted by the pair offset, then snapped onto the pair's own
                // contours.
                if (template.UKeySlantThreading && template.UKeyBottomThreadPointB.HasValue && template.UKeyTopThreadPointT.HasValue)
                {
                    part.UKeySlantThreading = true;
                    part.UKeyBottomThreadPointB = GeometryHelper.GetClosestPointToPolyline(pair.Bottom, template.UKeyBottomThreadPointB.Value + shift, out _);
                    part.UKeyTopThreadPointT = GeometryHelper.GetClosestPointToPolyline(pair.Top, template.UKeyTopThreadPointT.Value + shift, out _);
                }

                // Without slant threading the shifted template start is used as it is, without
                // snapping it onto the contour.
                CamVector2 start = part.UKeySlantThreading && part.UKeyBottomThreadPointB.HasValue
                    ? part.UKeyBottomThreadPointB.Value
                    : templateStart + shift;
                // The session is not saved per pair; it is saved once after the loop, and only if
                // at least one pair was generated.
                if (SingleEntityGenFlow(pair.Bottom, start, isLeftClick: true, skipStartPointPick: true, saveSession: false))
                {
                    generated++;
                }
            }

            DrawResults();
            if (generated > 0) SaveLastSession();
            WriteLog($"\n[4轴批量] ✓ 已按模板生成 {generated}/{pairs.Count} 组。" +
                     (unpaired.Count > 0 ? $" 未配对轮廓 {unpaired.Count} 个。" : string.Empty));
        }

        /// <summary>
        /// 4-axis parts are cut with software offset: the top layer is offset by the program, so
        /// controller (H) compensation is switched back to software offset while 4-axis is on.
        /// </summary>
        private void Enforce4AxisCompatibilityWithControllerMode()
        {
            // Nothing changes while 4-axis is off or while the compensation combo does not exist.
            if (UseTaperCompCheckBox?.IsChecked != true || CmbCompensationMode == null)
            {
                return;
            }

            // The combo's item indexes are compared with the PathCompensationMode values, so the
            // item order has to match the enum order.
            if (CmbCompensationMode.SelectedIndex == (int)PathCompensationMode.ControllerH)
            {
                CmbCompensationMode.SelectedIndex = (int)PathCompensationMode.SoftwareOffset;
                WriteLog("\n[4轴异形] 4轴异形的上层轨迹由软件偏移生成，补偿方式已切换为“软件补偿”。");
            }
        }

        /// <summary>
        /// Keeps the taper options that exclude each other from being switched on together: taper
        /// compensation and variable taper are locked while 4-axis is on, and taper while the
        /// wedge corner strategy is selected. A checked box always stays enabled so it can be
        /// cleared; switching 4-axis on is refused by its own handler.
        /// </summary>
        private void UpdateTaperCornerMutualExclusion()
        {
            // Each box is enabled unless its lock applies and it is unchecked. With 4-axis on, an
            // unchecked taper compensation box is disabled, while a checked one stays enabled.
            bool use4Axis = UseTaperCompCheckBox?.IsChecked == true;
            if (ChkTaperComp != null)
            {
                ChkTaperComp.IsEnabled = !use4Axis || ChkTaperComp.IsChecked == true;
            }
            if (ChkVariableTaper != null)
            {
                ChkVariableTaper.IsEnabled = !use4Axis || ChkVariableTaper.IsChecked == true;
            }
            if (ChkTaper != null)
            {
                ChkTaper.IsEnabled = !IsScrapProcessStrategySelected() || ChkTaper.IsChecked == true;
            }
        }
    }
}

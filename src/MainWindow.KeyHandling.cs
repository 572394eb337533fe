/*
 * Routes keyboard input for the main window through one PreviewKeyDown handler. The handler first
 * resolves the real key, then tests a long ordered chain of conditions; the first match runs its
 * action, marks the event handled and returns. Because of this order, Escape cancels the earliest
 * active mode in the chain, and shortcuts placed after the text-box check do not take keystrokes
 * from text boxes. The open-lead helpers convert between combo-box positions and internal mode
 * numbers, limit the tangent mode in release builds, and latch a separate custom mode through a
 * toggle button. Several properties forward per-document runtime state from
 * ActiveDocument.Runtime, so the rest of the class can read that state like fields.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Runtime.InteropServices;
using netDxf;
using netDxf.Entities;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using System.Collections.Concurrent;
using System.Windows.Threading;
using System.Windows.Media.Converters;




namespace CalneDex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Forwards to the active document's runtime. Assigning null stores a new empty list, so
        /// anything set through this property leaves a non-null list behind.
        /// </summary>
        private List<ThreadingBindingRecord> _threadingBindingHistory
        {
            get { return ActiveDocument.Runtime.ThreadingBindingHistory; }
            set { ActiveDocument.Runtime.ThreadingBindingHistory = value ?? new List<ThreadingBindingRecord>(); }
        }

        /// <summary>
        /// Forwards to the active document's runtime, keyed by Guid. Assigning null stores a new
        /// empty dictionary.
        /// </summary>
        private Dictionary<System.Guid, SyncConstraintPairRecord> _syncConstraintPairs
        {
            get { return ActiveDocument.Runtime.SyncConstraintPairs; }
            set { ActiveDocument.Runtime.SyncConstraintPairs = value ?? new Dictionary<System.Guid, SyncConstraintPairRecord>(); }
        }

        /// <summary>
        /// Forwards to the active document's runtime. Assigning null stores an empty string.
        /// </summary>
        private string _currentDxfPath
        {
            get { return ActiveDocument.Runtime.CurrentDxfPath; }
            set { ActiveDocument.Runtime.CurrentDxfPath = value ?? ""; }
        }

        /// <summary>
        /// Unlike the neighbouring properties, this one passes null through unchanged, so the
        /// runtime field may hold null.
        /// </summary>
        private FourAxisNoCorePeelPreview _last4AxisNoCorePeelPreview
        {
            get { return ActiveDocument.Runtime.Last4AxisNoCorePeelPreview; }
            set { ActiveDocument.Runtime.Last4AxisNoCorePeelPreview = value; }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method and the evaluation of their
        /// arguments disappear from non-DEBUG builds. In DEBUG builds it writes only while
        /// _debugNoCore is set.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugNoCore(string msg)
        {
            if (_debugNoCore)
            {
                RuntimeDebugLog.WriteLine(msg);
            }
        }

        /// <summary>
        /// Constant false. Every internal-only branch below that tests it therefore takes the
        /// release path: combo item 2 is collapsed and the tangent restriction applies.
        /// </summary>
        private static bool IsInternalBuild
        {
            get { return false; }
        }

        /// <summary>
        /// Constant false; the flag that decides whether reference lines are drawn.
        /// </summary>
        private static bool ShouldDrawReferenceLines
        {
            get { return false; }
        }

        /// <summary>
        /// Valid mode numbers are 0 to 3. Anything outside that range falls back to 1, so -1 or 7
        /// both become 1.
        /// </summary>
        private static int NormalizeOpenLeadModeIndex(int modeIndex)
        {
            if (modeIndex < 0 || modeIndex > 3)
            {
                modeIndex = 1;
            }
            return modeIndex;
        }

        /// <summary>
        /// Decides whether tangent mode (mode 0) is allowed. It is allowed when nothing is
        /// selected, or when at least one selected entity is non-null and open. A selection of only
        /// closed contours returns false.
        /// </summary>
        private bool CanUseTangentLeadModeInRelease()
        {
            if (IsInternalBuild) return true;
            if (_selectedEntities == null || _selectedEntities.Count == 0) return true;
            return _selectedEntities.Any(ent => ent != null && !ent.IsClosed);
        }

        /// <summary>
        /// Normalizes the mode first, then demotes mode 0 to mode 1 when the current selection does
        /// not allow tangent mode. Example: mode 0 with two closed contours selected yields 1.
        /// </summary>
        private int NormalizeOpenLeadModeIndexForCurrentContext(int modeIndex)
        {
            modeIndex = NormalizeOpenLeadModeIndex(modeIndex);
            if (!IsInternalBuild && modeIndex == 0 && !CanUseTangentLeadModeInRelease())
            {
                modeIndex = 1;
            }
            return modeIndex;
        }

        // 下拉框顺序与内部模式编号的互相转换
        private static int ConvertOpenLeadModeUiIndexToModeIndex(int uiIndex)
        {
            switch (uiIndex)
            {
                case 0: return 1;
                case 1: return 0;
                case 2: return 2;
                case 3: return 3;
                default: return 1;
            }
        }

        /// <summary>
        /// Inverse of the conversion above. Out-of-range input is normalized before the switch, so
        /// 9 becomes mode 1 and then position 0.
        /// </summary>
        private static int ConvertOpenLeadModeIndexToUiIndex(int modeIndex)
        {
            modeIndex = NormalizeOpenLeadModeIndex(modeIndex);
            switch (modeIndex)
            {
                case 1: return 0;
                case 0: return 1;
                case 2: return 2;
                case 3: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// A pinned custom mode takes precedence and yields 3 regardless of the combo. A missing
        /// combo yields 1. Otherwise the combo position is converted, so SelectedIndex 1 gives mode
        /// 0.
        /// </summary>
        private int GetOpenLeadModeIndexFromUi()
        {
            if (IsCustomLeadModePinned())
            {
                return NormalizeOpenLeadModeIndex(3);
            }
            if (CmbOpenLeadMode == null)
            {
                return NormalizeOpenLeadModeIndex(1);
            }
            return NormalizeOpenLeadModeIndex(ConvertOpenLeadModeUiIndexToModeIndex(CmbOpenLeadMode.SelectedIndex));
        }

        /// <summary>
        /// Mode 3 has no combo entry. It is kept only by the latch flag and the custom-lead toggle
        /// button, and the combo is left as it is. Any other mode clears the latch and unchecks the
        /// button before it moves the combo.
        /// </summary>
        private void SetOpenLeadModeUiByModeIndex(int modeIndex)
        {
            if (modeIndex == 3)
            {
                _isCustomLeadModeLatched = true;
                if (BtnDrawCustomLeadTop != null) BtnDrawCustomLeadTop.IsChecked = true;
                return;
            }

            _isCustomLeadModeLatched = false;
            if (BtnDrawCustomLeadTop != null) BtnDrawCustomLeadTop.IsChecked = false;
            if (CmbOpenLeadMode == null) return;

            int uiIndex = ConvertOpenLeadModeIndexToUiIndex(NormalizeOpenLeadModeIndex(modeIndex));
            // Writes the combo only when it shows a different entry, so a combo that already
            // matches is left alone.
            if (CmbOpenLeadMode.SelectedIndex != uiIndex)
            {
                CmbOpenLeadMode.SelectedIndex = uiIndex;
            }
        }

        /// <summary>
        /// Adjusts which combo entries are offered. Item 2 is visible only in internal builds, and
        /// item 1 (tangent) is enabled per the current selection. The Count checks let the method
        /// work on a combo with fewer entries.
        /// </summary>
        private void ApplyOpenLeadModeFeatureGate(bool applyInternalDefaultWhenNoConfig = false)
        {
            if (CmbOpenLeadMode == null) return;

            if (CmbOpenLeadMode.Items.Count > 2)
            {
                if (CmbOpenLeadMode.Items[2] is ComboBoxItem internalItem)
                {
                    internalItem.Visibility = IsInternalBuild ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }

            bool canUseTangent = CanUseTangentLeadModeInRelease();
            if (CmbOpenLeadMode.Items.Count > 1)
            {
                if (CmbOpenLeadMode.Items[1] is ComboBoxItem tangentItem)
                {
                    tangentItem.IsEnabled = canUseTangent;
                }
            }

            // Mode 2 becomes the default only when the caller asks for it and the build is
            // internal. With IsInternalBuild returning false, this branch does not run.
            if (applyInternalDefaultWhenNoConfig && IsInternalBuild)
            {
                SetOpenLeadModeUiByModeIndex(2);
            }
        }

        /// <summary>
        /// Returns false only when sync-line edit mode is off. Otherwise it consumes Escape and
        /// undoes the innermost step, in this order: an endpoint drag, then a pending bottom
        /// anchor, then the mode itself. The mode exits when the edited part is not the pending
        /// U-key definition part, or when 4-axis no-core mode is active. In the remaining case it
        /// only logs a message, but it still returns true so that later Escape handlers do not run.
        /// </summary>
        private bool TryHandleSyncLineEditEscape()
        {
            if (!_isSyncLineEditMode) return false;

            if (IsSyncLineEndpointDragActive())
            {
                CancelSyncLineEndpointDrag(true);
            }
            else if (_pendingSyncBottomAnchor.HasValue)
            {
                CancelPendingSyncLineAnchor(true);
            }
            else if (!ReferenceEquals(_syncLineEditPart, _pendingUKeyDefinitionPart))
            {
                ExitSyncLineEditMode(true);
            }
            else if (_is4AxisNoCoreMode)
            {
                ExitSyncLineEditMode(true);
            }
            else
            {
                WriteLog("\n[同步线] 仍保持编辑模式；点击“生成轨迹”后退出。", false);
            }
            return true;
        }

        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Compares against the resolved key, so Alt combinations and IME-processed keys match
            // the same cases as plain keys.
            Key key = GetEffectiveKey(e);

            // The TextBox Text binding updates its source on LostFocus by default, so the focused
            // box is pushed first; otherwise ApplyEditAction would read the old value. This check
            // comes before the text-box early return, so Enter is consumed even while typing.
            if (key == Key.Enter && _currentEditAction != EditAction.None)
            {
                // 提交变量输入状态
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox focusedTextBox)
                {
                    System.Windows.Data.BindingExpression be = focusedTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                    be?.UpdateSource();
                }
                ApplyEditAction(); 
                e.Handled = true;
                return;
            }

            // Sync-line edit mode gets the first claim on Escape, ahead of popups and every other
            // mode.
            if (key == Key.Escape && TryHandleSyncLineEditEscape())
            {
                e.Handled = true;
                return;
            }

            if (key == Key.Escape)
            {
                // Closes the U-key popup through its own cancel handler, so the cancel logic runs
                // the same way as a button click.
                if (UKeyActionPopup?.IsOpen == true)
                {
                    BtnUKeyCancel_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }
            }

            if (key == Key.Escape && IsSerialPunchWorkModeEnabled())
            {
                ExitSerialPunchWorkMode(true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isLineCutMode)
            {
                ExitLineCutMode(true); 
                e.Handled = true;
                return;
            }

            // Cancelling a coordinate pick also clears the last snap, restores the arrow cursor
            // and redraws, so no snap marker stays on screen.
            if (key == Key.Escape && _coordPickMode != CoordinatePickMode.None)
            {
                _coordPickMode = CoordinatePickMode.None;
                _lastSnapResult = SnapResult.None;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                DrawResults();
                WriteLog("\n[坐标系] 已取消拾取。", false);
                e.Handled = true;
                return;
            }

            // Escape and the M key below both go through the same measure button handler.
            if (key == Key.Escape && _currentState == CamInteractionState.Measuring)
            {
                this.BtnMeasure_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isJoinEndpointPickMode)
            {
                ExitJoinEndpointMode(true, true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isBreakSplitPickMode)
            {
                ExitBreakSplitMode(true);
                e.Handled = true;
                return;
            }

            // Tab is consumed here so it cycles break-split candidates instead of moving keyboard
            // focus.
            if (key == Key.Tab && _isBreakSplitPickMode)
            {
                CycleBreakSplitHoverCandidate();
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isDeletePickMode)
            {
                ExitDeletePickMode(true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isTrimExtendPickMode)
            {
                ExitTrimExtendMode(true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isFilletChamferPickMode)
            {
                ExitFilletChamferMode(true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isDrawPointMode)
            {
                ExitDrawPointMode(true);
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && _isDrawLineMode)
            {
                // Escape works in two stages here: the first press drops a started segment, and a
                // second press with nothing pending leaves draw-line mode.
                if (_drawLineStartPoint != null || _drawLinePreviewPoint != null)
                    CancelPendingDrawLineSegment(true);
                else
                    ExitDrawLineMode(true);
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && _isDrawCircleMode)
            {
                ExitDrawCircleMode(true);
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && (_currentState == CamInteractionState.WaitingForCustomLeadCutIn || _currentState == CamInteractionState.WaitingForCustomLeadThread))
            {
                ExitCustomLeadMode(true);
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && (_currentState == CamInteractionState.WaitingForUKeySlantB || _currentState == CamInteractionState.WaitingForUKeySlantT))
            {
                CancelUKeySlantPointPick(true);
                e.Handled = true;
                return;
            }
            // Closes a pinned custom-lead mode but neither sets Handled nor returns. The same
            // Escape therefore continues to the later checks, for example clearing the selection.
            if (key == Key.Escape && IsCustomLeadModePinned() && _currentState == CamInteractionState.Idle)
            {
                ExitCustomLeadMode(true);
            }



            // 无穿丝点抓取
            if (key == Key.Escape && _isNoCorePickMode)
            {
                ExitNoCorePickMode(true);
                e.Handled = true;
                return;
            }


            // 4轴异形加工模式退出
            if (key == Key.Escape && _is4AxisNoCoreMode && !HasBlockingModalInteractionFor4AxisNoCore())
            {
                Exit4AxisNoCoreMode(true);
                e.Handled = true;
                return;
            }


            if (key == Key.Escape && _isPartialNoCoreMode)
            {
                ExitPartialNoCoreMode(true);
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && _isLocalSkimMode)
            {
                ExitLocalSkimMode(true);
                e.Handled = true;
                return;
            }

            // Enter ends partial no-core mode exactly like Escape above.
            if (key == Key.Enter && _isPartialNoCoreMode)
            {
                ExitPartialNoCoreMode(true);
                e.Handled = true;
                return;
            }



            if (key == Key.Escape && _currentEditAction == EditAction.AddGear)
            {
                // 退出齿条编辑模式（候补取消）
                CloseEditMode();
                e.Handled = true;
                return;
            }
            // Requires Shift alone, and skips text boxes, so typing a capital P into a field still
            // works.
            if (key == Key.P && Keyboard.Modifiers == ModifierKeys.Shift && !(e.OriginalSource is System.Windows.Controls.TextBox))
            {
                // Shift+P：无穿丝点（部分上切）快捷生成
                this.BtnPartialNoCore_Click(sender, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Returns true only when a fixed-layout order pick was active and has been exited.
            if (key == Key.Escape && TryExitFixedLayoutOrderPickMode("已退出顺序点选模式", true))
            {
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && this.SortPopup != null && this.SortPopup.IsOpen)
            {
                // 关闭排序弹窗
                this.SortPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // F1 opens the 4-axis help page while the U-key popup is open, and the general help
            // center otherwise.
            if (key == Key.F1)
            {
                if (UKeyActionPopup != null && UKeyActionPopup.IsOpen)
                    OpenHelpDocument(HelpDocTask4Axis, true);
                else
                    OpenHelpCenter();
                e.Handled = true;
                return;
            }

            if (key == Key.Escape && this.ConfigPopup.IsOpen)
            {
                this.ConfigPopup.IsOpen = false;
                this.ConsoleGuideBorder.Visibility = System.Windows.Visibility.Collapsed;
                e.Handled = true;
                return;
            }

            // Returns true only when a simulation session was active and has ended.
            if (key == Key.Escape && ExitSimulationSession())
            {
                e.Handled = true;
                return;
            }

            // Bit tests, so Alt being held does not affect these flags; Ctrl+Shift sets both.
            bool isCtrlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isShiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Ctrl+F4, F5 and F10 sit before the text-box check, so they work even while a field
            // has focus.
            if (isCtrlDown && !isShiftDown && key == Key.F4)
            {
                BtnCloseDocument_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (!isCtrlDown && !isShiftDown && key == Key.F5)
            {
                BtnSimulate_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (!isCtrlDown && !isShiftDown && key == Key.F10)
            {
                BtnSimStep_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // 如果光标正在文本框里，放行其余物理按键，不吞噬


            if (e.OriginalSource is System.Windows.Controls.TextBox)
            {
                return;
            }



            // Plain F4 comes after the text-box check, unlike Ctrl+F4 above.
            if (!isCtrlDown && !isShiftDown && key == Key.F4)
            {
                ExecuteUKeyBatchRepeat(); e.Handled = true; return;
            }



            // In sync-line edit mode, Ctrl+Z and Ctrl+C undo a sync-line step. They are caught
            // here before the general copy and undo shortcuts.
            if (_isSyncLineEditMode && isCtrlDown && !isShiftDown)
            {
                if (key == Key.Z || key == Key.C)
                {
                    TryUndoSyncLineEditStep();
                    e.Handled = true;
                    return;
                }
            }

            if (isCtrlDown && !isShiftDown && key == Key.L)
            {
                ToggleSyncLineEditMode();
                e.Handled = true;
                return;
            }

            // TryHandleDrawExactInput returns false when no exact input is pending. Enter then
            // continues down the chain.
            if (!isCtrlDown && !isShiftDown && key == Key.Enter && TryHandleDrawExactInput())
            {
                e.Handled = true;
                return;
            }

            if (!isCtrlDown && isShiftDown && key == Key.N)
            {
                StartNoCoreShortcut();
                e.Handled = true;
                return;
            }

            // Ctrl+C matches with or without Shift. Paste distinguishes Ctrl+V (normal) from
            // Shift+V (mirrored). Plain V, further down, opens taper zones.
            if (isCtrlDown && key == Key.C)
            {
                PerformCopy(); e.Handled = true; return;
            }
            if (isCtrlDown && !isShiftDown && key == Key.V)
            {
                PerformPaste(false); e.Handled = true; return; // 普通黏贴
            }
            if (!isCtrlDown && isShiftDown && key == Key.V)
            {
                PerformPaste(true); e.Handled = true; return; // Shift+V 镜像粘贴
            }

            // Shift is not tested here, so Ctrl+Shift+Z also undoes. A manual serial-punch step is
            // undone first; only when there is none does the document undo run.
            if (isCtrlDown && key == Key.Z)
            {
                if (TryUndoManualSerialPunchStep())
                {
                    e.Handled = true;
                    return;
                }
                PerformUndo();
                e.Handled = true; return;
            }
            if (isCtrlDown && key == Key.Y)
            {
                PerformRedo(); e.Handled = true; return;
            }
            if (isCtrlDown && !isShiftDown && key == Key.O)
            {
                BtnOpenDxf_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (isCtrlDown && !isShiftDown && key == Key.E)
            {
                BtnExportDxf_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Flips which parameter set the top layer uses and logs the new choice.
            if (isCtrlDown && isShiftDown && key == Key.T)
            {
                _compareTopUseBottomParams = !_compareTopUseBottomParams;
                WriteLog($"\n[参数切换] 顶层采用{(_compareTopUseBottomParams ? "底层参数" : "顶层映射参数")}");
                e.Handled = true;
                return;
            }


            // 齿条模式快速生成 (Ctrl + G)
            if (isCtrlDown && key == Key.G) { this.BtnGearAddTop_Click(this, new RoutedEventArgs()); e.Handled = true; return; }

            // 全选
            if (isCtrlDown && key == Key.A) { PerformSelectAll(); e.Handled = true; return; }


            // 配置控制台快捷键 Space
            if (key == Key.Space)
            {
                // 焦点在输入框时放行
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

                // Space toggles the configuration popup. Opening it places the popup next to the
                // mouse on the current monitor.
                if (this.ConfigPopup.IsOpen)
                {
                    // 配置弹窗已经打开时，快捷键作为开关关闭
                    this.ConfigPopup.IsOpen = false;
                    this.ConsoleGuideBorder.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // PointToScreen gives device pixels. Dividing by the DPI scale converts to
                    // device-independent units for Absolute placement, and the popup sits 12 units
                    // right of the pointer.
                    System.Windows.Point mp = Mouse.GetPosition(this);
                    System.Windows.Point ms = this.PointToScreen(mp);
                    var dpi = VisualTreeHelper.GetDpi(this);

                    this.ConfigPopup.PlacementTarget = null;
                    this.ConfigPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
                    this.ConfigPopup.HorizontalOffset = (ms.X / dpi.DpiScaleX) + 12; // 在鼠标右侧弹出

                    // Measuring with infinite space gives the panel's natural height. If that is
                    // zero or NaN, the popup itself is measured, and a negative or NaN result is
                    // then treated as 0.
                    double configPopupContentHeight = 0;
                    if (this.ConfigBorder != null)
                    {
                        this.ConfigBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        configPopupContentHeight = this.ConfigBorder.DesiredSize.Height;
                    }
                    if (configPopupContentHeight <= 0 || double.IsNaN(configPopupContentHeight))
                    {
                        this.ConfigPopup.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        configPopupContentHeight = this.ConfigPopup.DesiredSize.Height;
                    }
                    if (double.IsNaN(configPopupContentHeight) || configPopupContentHeight < 0) configPopupContentHeight = 0;

                    double dpiY = dpi.DpiScaleY;
                    double dpiX = dpi.DpiScaleX;
                    // Uses the work area of the monitor under the mouse, so taskbars and other
                    // monitors are taken into account.
                    System.Windows.Rect workArea = GetCurrentMonitorWorkArea(ms, dpiX, dpiY);
                    double workAreaTop = workArea.Top;
                    double workAreaHeight = workArea.Height;
                    double workAreaBottom = workAreaTop + workAreaHeight;
                    const double screenTopMargin = 10.0;
                    const double screenBottomMargin = 40.0;
                    // The panel is capped at the work area minus the 40-unit bottom margin. The
                    // cap is applied only when more than 200 units remain, so a very small work
                    // area does not shrink the panel.
                    double availableHeightForPopup = workAreaHeight - screenBottomMargin;
                    const double ConfigPopupMaxHeightReserveForTop = 200.0;
                    if (this.ConfigBorder != null && availableHeightForPopup > ConfigPopupMaxHeightReserveForTop)
                        this.ConfigBorder.MaxHeight = availableHeightForPopup;

                    // A measured height of 100 or less is treated as unreliable, and the full
                    // available height is used instead.
                    double cappedPopupHeight = configPopupContentHeight > 100
                        ? Math.Min(configPopupContentHeight, availableHeightForPopup)
                        : availableHeightForPopup;

                    // Centres vertically, then clamps between the top and bottom margins. Example:
                    // a work area from 0 to 1040 with a 600-high popup gives ideal 220, min 10,
                    // max 400, so the offset is 220. A 1200-high popup is capped to 1000, which
                    // gives ideal 20 and max 0; max is raised to 10, so the offset is 10.
                    double idealTopForCentering = workAreaTop + Math.Max(0, (workAreaHeight - cappedPopupHeight) / 2.0);
                    double minTopInWorkArea = workAreaTop + screenTopMargin;
                    double maxTopInWorkArea = workAreaBottom - cappedPopupHeight - screenBottomMargin;
                    if (maxTopInWorkArea < minTopInWorkArea) maxTopInWorkArea = minTopInWorkArea;

                    this.ConfigPopup.VerticalOffset = Math.Max(minTopInWorkArea, Math.Min(idealTopForCentering, maxTopInWorkArea));
                    this.ConfigPopup.IsOpen = true;
                    this.ConsoleGuideBorder.Visibility = System.Windows.Visibility.Visible;
                    // Refreshes the guide for the selected tab and the layout once the popup is
                    // open.
                    UpdateConsoleGuideUI(this.TabMainParams.SelectedItem as TabItem);

                    this.UpdateInterfaceLayout();
                }
                e.Handled = true;
                return;
            }







            // These edit-mode letters set Handled but do not return. No later branch matches Y, R,
            // S or I, so the chain ends anyway.
            if (_selectedEntities.Count > 0)
            {
                if (key == Key.Y) { SwitchEditMode(EditAction.Move); e.Handled = true; }
                else if (key == Key.R) { SwitchEditMode(EditAction.Rotate); e.Handled = true; }
                else if (key == Key.S) { SwitchEditMode(EditAction.Scale); e.Handled = true; }
                else if (key == Key.I) { SwitchEditMode(EditAction.Mirror); e.Handled = true; }
            }

            // Escape that reaches this point always returns here, whether or not anything was
            // cancelled. The priority is: a pending generation step, then the selection, then the
            // config popup.
            if (key == Key.Escape)
            {
                // 1. 优先退出 CAM 轨迹生成的等待状态
                if (_currentState == CamInteractionState.WaitingForDirection || _currentState == CamInteractionState.WaitingForStartPoint || _isSelectingDirection || _isWaitingForStartPoint)
                {
                    // The pinned state is captured before the interaction state is exited, and the
                    // custom lead mode is closed afterwards.
                    bool wasCustomLeadMode = IsCustomLeadModePinned();
                    ExitGenerationInteractionState(true);
                    if (wasCustomLeadMode) ExitCustomLeadMode(false);
                    e.Handled = true;
                }
                else if (_selectedEntities.Count > 0)
                {
                    // 2. 其次取消当前选中对象
                    ClearSelection();
                    e.Handled = true;
                }
                else if (this.ConfigPopup.IsOpen)
                {
                    this.ConfigPopup.IsOpen = false;
                    this.ConsoleGuideBorder.Visibility = System.Windows.Visibility.Collapsed;
                    e.Handled = true;
                }
                return;
            }




            // In sync-line edit mode, Delete removes the selected sync line. Otherwise
            // Shift+Delete calls PerformDeleteEntities and plain Delete calls PerformDelete.
            if (key == Key.Delete)
            {
                if (_isSyncLineEditMode)
                {
                    DeleteSelectedSyncLine();
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    PerformDeleteEntities();
                }
                else
                {
                    PerformDelete();
                }
                e.Handled = true; return;
            }
            // Plain V reaches this point only because Ctrl+V and Shift+V were handled earlier.
            if (!isCtrlDown && !isShiftDown && key == Key.V)
            {
                BtnEditTaperZones_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // D reverses the cutting direction of one selected closed contour that already has
            // paths. The checks run in order: exactly one selected, a mapped part with paths, then
            // closed; each failure logs and stops.
            if (key == Key.D)
            {
                if (_selectedEntities.Count != 1)
                {
                    WriteLog("\n[D键] 请只选中一个已生成轨迹的闭合源图元。");
                    e.Handled = true;
                    return;
                }

                CamPolyline selectedSourceEntity = _selectedEntities[0];
                if (!_entityPartMap.TryGetValue(selectedSourceEntity, out CamPart selectedPart) ||
                    selectedPart.Paths == null ||
                    selectedPart.Paths.Count == 0)
                {
                    WriteLog("\n[D键] 当前选中图元没有已生成轨迹，请先生成轨迹。");
                    e.Handled = true;
                    return;
                }

                if (!selectedSourceEntity.IsClosed)
                {
                    WriteLog("\n[D键] 反向切割当前仅支持闭合轮廓。");
                    e.Handled = true;
                    return;
                }

                // The threading point is the part's stored hole point. If there is none, it is the
                // first vertex of the first path, and if that path is empty, the source entity's
                // first point.
                CamVector2 holeRefPt = selectedPart.ThreadingHolePoint ??
                                      (selectedPart.Paths[0].NumberOfVertices > 0
                                          ? selectedPart.Paths[0].GetPointAt(0)
                                          : selectedSourceEntity.GetPointAt(0));
                // Looked up before the contour is reversed and regenerated, so the binding below
                // records the hole that matched before the change.
                CamPolyline oldMatchedTubeHole = FindHoleEntityNearPoint(holeRefPt, GetCurrentMaxHoleDiameter());

                // The undo snapshot is taken before Reverse, so undo restores the original
                // direction. The operation is marked dirty so it is regenerated.
                PushUndoState();
                selectedSourceEntity.Reverse();
                System.Guid oppositeEntId = ActiveDocument.EnsureEntityId(selectedSourceEntity);
                ActiveDocument.GetOrCreateOperation(oppositeEntId, () => new CamOperation { TargetEntityId = oppositeEntId }).MarkDirty();
                WriteLog($"\n[D键] 已切换为相反切割方向，按原穿丝点 ({holeRefPt.X:F1}, {holeRefPt.Y:F1}) 重算。");

                // The binding is recorded only when regeneration succeeds. Its fourth argument is
                // true only when a tube hole was found near the point.
                if (SingleEntityGenFlow(selectedSourceEntity, holeRefPt, isLeftClick: true, skipStartPointPick: false))
                {
                    RecordThreadingBinding(selectedSourceEntity, holeRefPt, oldMatchedTubeHole, oldMatchedTubeHole != null);
                }
                e.Handled = true;
                return;
            }



            // 四轴生成
            if (key == Key.U)
            {
                if (_isSyncLineEditMode) ExitSyncLineEditMode(false);
                this.Create4AxisPart();
                e.Handled = true;
            }
            else if (key == Key.G)
            {
                ExecuteQuickGenerate(); // 执行 CAM 单次加工轨迹生成逻辑
                e.Handled = true;
            }
            else if (key == Key.M)
            {
                this.BtnMeasure_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }


        /// <summary>
        /// WPF reports Alt combinations as Key.System with the real key in SystemKey, and keys
        /// consumed by an IME as Key.ImeProcessed with the real key in ImeProcessedKey. This method
        /// returns the real key in both cases.
        /// </summary>
        private static Key GetEffectiveKey(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.System) return e.SystemKey;
            if (e.Key == Key.ImeProcessed) return e.ImeProcessedKey;
            return e.Key;
        }

    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalneDex
{
    public partial class MainWindow
    {
        // 当前参与预览的全部零件（无生成结果时为载入轮廓包成的一个零件）
        private List<CamPart> _allParts
        {
            get { return ActiveDocument.Runtime.AllParts; }
            set { ActiveDocument.Runtime.AllParts = value ?? new List<CamPart>(); }
        }
        // UpdateTabCutoffUi 设置勾选框时会再次触发自身，置位期间的嵌套调用直接返回
        private bool _isApplyingTabUi;
        // 进入楔形断料前用户对“精修”勾选的选择；离开楔形时恢复一次后清空
        private bool? _savedUseFinishBeforeWedge;

        /// <summary>
        /// Shared handler of the cutting-parameter controls: the values are read from the UI when
        /// generating, so a change marks the operations dirty, refreshes what depends on the
        /// control and is saved to the user config.
        /// </summary>
        private void OnMachiningParamChanged(object sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(sender, ChkSupportsAwt))
            {
                // Same filling as at startup: the AWT codes show only while AWT is on.
                bool awt = ChkSupportsAwt.IsChecked == true;
                if (TxtAwtPauseCode != null) TxtAwtPauseCode.Text = awt ? AwtWireCutCode : string.Empty;
                if (TxtAwtRethreadCode != null) TxtAwtRethreadCode.Text = awt ? AwtWireThreadCode : string.Empty;
            }
            else if (ReferenceEquals(sender, CmbCompensationMode))
            {
                // Controller compensation cannot drive the software-offset top layer of 4-axis parts.
                Enforce4AxisCompatibilityWithControllerMode();
            }
            else if (ReferenceEquals(sender, ChkReturnToThreadingHole) && IsLoaded)
            {
                RefreshGeneratedReturnToThreadingHoleBeforeCut();
                DrawResults();
            }
            else if (ReferenceEquals(sender, ChkShowGapMarkers) || ReferenceEquals(sender, TxtGapMarkerTol))
            {
                // Gap markers are display only.
                if (IsLoaded) RefreshAutoGapMarkers();
                SaveUserConfig();
                return;
            }
            else if (ReferenceEquals(sender, CmbCustomStopMode) || ReferenceEquals(sender, TxtCustomStopValue))
            {
                // These only prepare the next stop that BtnAddCustomStop adds.
                SaveUserConfig();
                return;
            }

            if (IsLoaded) ActiveDocument.MarkAllOperationsDirty();
            RefreshUiAfterSettingChange();
            SaveUserConfig();
        }

        private void OnLeadInterferenceCheckChanged(object sender, RoutedEventArgs e)
        {
            bool on = ChkLeadInterferenceCheck?.IsChecked != false;
            if (IsLoaded)
            {
                // Turning the check off lets leads cross other contours, so it is logged.
                WriteLog(on ? "\n[安全] 引线干涉检查已开启。" : "\n[安全] 引线干涉检查已关闭，生成时不再检查引线与其他轮廓的干涉。");
                ActiveDocument.MarkAllOperationsDirty();
            }
            SaveUserConfig();
        }

        /// <summary>
        /// Only the display changes: the markers are drawn with the results.
        /// </summary>
        private void OnThreadingHoleMarkerOptionChanged(object sender, RoutedEventArgs e)
        {
            if (IsLoaded) DrawResults();
            SaveUserConfig();
        }

        // 智能识别：“无孔默认”第二项为凹模，其余为凸模
        private PartType GetNoHoleDefaultPartType()
            => CmbDefaultType?.SelectedIndex == 1 ? PartType.Die : PartType.Punch;

        // 智能识别：“加工类型”第二项为强制孔内（穿丝孔）加工
        private bool IsForceInsideHoleModeEnabled()
            => CmbMachiningType?.SelectedIndex == 1;

        #region NC 输出选项
        private void CmbNcSortingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNcOutputOptionUi();
            if (!IsLoaded) return;
            // Entry reuse and the rough/finish pauses of generated parts follow the sorting mode.
            RefreshGeneratedRoughFinishTransitionPauseEvents();
            ActiveDocument.MarkAllOperationsDirty();
            DrawResults();
            SaveUserConfig();
        }

        private void CmbSubroutineMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNcOutputOptionUi();
            if (!IsLoaded) return;
            SaveUserConfig();
        }

        private void CmbRoughFinishNcOutputMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNcOutputOptionUi();
            if (!IsLoaded) return;
            // The rough/finish pauses are placed at generation from this mode.
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        /// <summary>
        /// The skip factor applies only to interlaced sorting, and the rough/finish output choice
        /// only to the sortings that separate rough and finish passes.
        /// </summary>
        private void UpdateNcOutputOptionUi()
        {
            NcSortingMode mode = NcSortingModeFromUiIndex(Math.Max(0, CmbNcSortingMode?.SelectedIndex ?? 0));
            if (PanelInterlaceParams != null)
                PanelInterlaceParams.Visibility = mode == NcSortingMode.InterlacedThermal ? Visibility.Visible : Visibility.Collapsed;
            bool roughFinish = IsRoughFinishSortingMode(mode);
            if (CmbRoughFinishNcOutputMode != null) CmbRoughFinishNcOutputMode.IsEnabled = roughFinish;
            if (LblRoughFinishNcOutputMode != null) LblRoughFinishNcOutputMode.IsEnabled = roughFinish;
        }
        #endregion

        private static double GetMachiningLineAbsAngle(MachiningLineInfo line) => line.AbsAngleDeg;
    }
}

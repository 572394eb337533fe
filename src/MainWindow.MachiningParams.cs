using System;
using System.Collections.Generic;
using System.Linq;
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
        /// 引线干涉检查: the lead-in of the main pass (threading point to the contour) must not
        /// cross another closed contour. A contour around the threading point (the threading hole the
        /// lead starts in) does not count.
        /// </summary>
        private bool TryFindLeadInterference(CamPolyline ent, CamPart part, out string reason)
        {
            reason = string.Empty;
            CamPolyline main = part?.Paths?.FirstOrDefault();
            if (ChkLeadInterferenceCheck?.IsChecked == false || main == null || main.ContourStartIndex <= 0)
                return false;

            CamVector2 threadPoint = main.GetPointAt(0);
            int leadEnd = Math.Min(main.ContourStartIndex, main.NumberOfVertices - 1);
            foreach (CamPolyline other in _loadedEntities)
            {
                if (other == null || ReferenceEquals(other, ent) || ReferenceEquals(other, part.SourceBottom) || ReferenceEquals(other, part.SourceTop)
                    || !other.IsClosed || other.IsAuxiliaryGraphic
                    || GeometryHelper.IsPointInsidePolyline(other, threadPoint))
                    continue;

                int n = other.NumberOfVertices;
                for (int i = 0; i < leadEnd; i++)
                {
                    CamVector2 a = main.GetPointAt(i), b = main.GetPointAt(i + 1);
                    CamVector2 ab = b - a;
                    double len2 = CamVector2.Dot(ab, ab);
                    if (len2 < 1e-12) continue;
                    for (int k = 0; k < n; k++)
                    {
                        // The hits lie on the other contour's segment; only those strictly inside
                        // the lead piece count, so touching at the lead's ends is no crossing.
                        foreach (CamVector2 hit in GeometryHelper.GetSegmentLineIntersections(other.GetPointAt(k), other.GetPointAt((k + 1) % n), other.GetBulgeAt(k), a, b))
                        {
                            double t = CamVector2.Dot(hit - a, ab) / len2;
                            if (t > 1e-6 && t < 1 - 1e-6)
                            {
                                reason = $"引线与其他轮廓干涉（交点 {hit.X:F3}, {hit.Y:F3}），已中止生成。请调整起割点，或在安全设置中关闭引线干涉检查。";
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 防跌落: the pass that cuts the tab (AntiDropPassIndex) pauses 防跌落距离 before the end of
        /// its contour cut, so the part can be secured before it comes loose.
        /// </summary>
        private void ApplyAntiDropPause(CamPart part)
        {
            if (part?.Config?.AntiDropEnabled != true || !part.AntiDropPassIndex.HasValue) return;
            int passIndex = part.AntiDropPassIndex.Value;
            if (passIndex < 0 || passIndex >= part.Paths.Count || part.Paths[passIndex] == null) return;
            CamPolyline pass = part.Paths[passIndex];
            // A die's pre-cut pause already holds the slug on this pass.
            if (pass.NumberOfVertices < 2 || pass.Events.Any(ev => ev.Reason == MachineEventReason.AntiDrop)) return;

            double distance = double.TryParse(TxtAntiDropDist?.Text, out double d) && d > 0 ? d : 1.0;
            int endIndex = pass.ContourEndIndex >= 0 ? Math.Min(pass.ContourEndIndex, pass.NumberOfVertices - 1) : pass.NumberOfVertices - 1;
            double contourStart = pass.GetDistanceAtParameter(Math.Max(0, pass.ContourStartIndex));
            double param = pass.GetParameterAtDistance(Math.Max(contourStart, pass.GetDistanceAtParameter(endIndex) - distance));

            // Pauses are emitted at vertices, so the pause point gets a vertex of its own (on the
            // top path too, which is paired vertex by vertex).
            if (Math.Abs(param - Math.Round(param)) > 1e-6)
            {
                CamPolyline? top = part.TopPaths != null && passIndex < part.TopPaths.Count ? part.TopPaths[passIndex] : null;
                var split = new List<double> { param };
                if (top != null && top != pass && top.NumberOfVertices == pass.NumberOfVertices)
                    SplitPathAtParamsInPlace(top, split);
                SplitPathAtParamsInPlace(pass, split);
            }

            int vertex = Math.Min((int)Math.Ceiling(param - 1e-6), pass.NumberOfVertices - 1);
            pass.Events.Add(new MachineEvent
            {
                Position = pass.GetPointAt(vertex),
                Code = "M00",
                Description = "防跌落暂停",
                VertexIndex = vertex,
                Reason = MachineEventReason.AntiDrop
            });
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

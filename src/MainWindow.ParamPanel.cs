/*
 * Turns parameter-panel choices into processing settings and keeps the dependent controls in step
 * with them. Corner and relief combo boxes are read as strategy enums by label-text matching.
 * Auto-match fills the punch and die pass tables from either a BQ provider or a scored lookup in
 * _techDatabase. Most setting handlers follow one order: refresh dependent controls, mark the
 * document's operations dirty, then save the user config. The custom-stop panel resolves a single
 * selection to a target contour and lists that operation's stops as distances; add and remove edit
 * the stops, push them into cached parts and rebuild the panel.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace CalneDex
{
    public partial class MainWindow
    {
        #region 辅助方法：策略解析
        /// <summary>
        /// Tests the selected item's label against keywords in a fixed order, so the first match
        /// wins; a label containing both "Linear" and "Triangle" gives LinearDwell. A missing
        /// selection, a non-ComboBoxItem or no matching keyword gives None.
        /// </summary>
        private CornerStrategy ParseStrategyFromCombo(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                string content = item.Content.ToString() ?? "None";
                if (content.Contains("Circle") || content.Contains("圆环")) return CornerStrategy.CircularLoop;
                if (content.Contains("Linear") || content.Contains("直线")) return CornerStrategy.LinearDwell;
                if (content.Contains("Triangle") || content.Contains("三角")) return CornerStrategy.TriangularLoop;
                if (content.Contains("Bisector") || content.Contains("角分线")) return CornerStrategy.BisectorOvercut;
                // "Thorn" is a third keyword for ReverseArcLoop besides the two tangent words.
                if (content.Contains("Tangent") || content.Contains("切向") || content.Contains("Thorn")) return CornerStrategy.ReverseArcLoop;
                // The bare dwell word alone is enough, so any label containing it that no earlier
                // test caught maps to TrueDwell.
                if (content.Contains("TrueDwell") || content.Contains("真实驻留") || content.Contains("驻留")) return CornerStrategy.TrueDwell;
                if (content.Contains("FishTail") || content.Contains("鱼尾")) return CornerStrategy.FishTailLoop;
            }
            return CornerStrategy.None;
        }

        /// <summary>
        /// Uses the same ordered substring scheme as the corner parser; BisectorRelief is
        /// recognised only by its Chinese label, with no English keyword.
        /// </summary>
        private ReliefStrategy ParseReliefFromCombo(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                string content = item.Content.ToString() ?? "None";
                if (content.Contains("DogBone") || content.Contains("狗骨头")) return ReliefStrategy.DogBone;
                if (content.Contains("CornerCube") || content.Contains("方形")) return ReliefStrategy.CornerCube;
                if (content.Contains("角分线")) return ReliefStrategy.BisectorRelief;
                if (content.Contains("Tangent") || content.Contains("切向")) return ReliefStrategy.TangentArchRelief;
            }
            return ReliefStrategy.None;
        }
        #endregion


        private void UpdateDbFilter()
        {
            if (_techDatabase == null) return;
            var query = _techDatabase.AsEnumerable();
        }

        private void OnSearchCriteriaChanged(object sender, RoutedEventArgs e)
        {
            // Events raised before the window has finished loading do nothing here.
            if (!IsLoaded) return;
            // Matching runs first, so the pass tables already hold the new parameters when
            // operations are marked dirty and the preview is rebuilt.
            PerformAutoMatch();
            ActiveDocument.MarkAllOperationsDirty();
            RefreshUiAfterSettingChange();
            SaveUserConfig();
        }

        /// <summary>
        /// 设置变更后统一刷新界面：开放轮廓模式、接头 Tab 启停禁用、引入折线预览。
        /// </summary>
        private void RefreshUiAfterSettingChange()
        {
            UpdateInterfaceLayout();
            UpdateTabCutoffUi();

            // The 3D preview is rebuilt only when there are parts; a null or empty list skips it.
            if (_allParts != null && _allParts.Count > 0)
            {
                Update3DPreview(_allParts);
            }
        }

        private void PerformAutoMatch()
        {
            // While the local skim-pass table is active, the tables are left exactly as they are.
            if (_isLocalSkimPassTableActive)
                return;

            // A null factory combo and no selection (-1) both fall back to index 0, the database
            // path.
            int factoryIndex = CmbFactory?.SelectedIndex ?? 0;
            if (factoryIndex < 0) factoryIndex = 0;

            if (factoryIndex == 1)
            {
                // Index 1 only works with a BQTechProvider; with any other provider, nothing
                // changes.
                var bqProvider = _currentProvider as BQTechProvider;
                if (bqProvider == null) return;
                if (CmbMaterial.SelectedItem == null) return;
                var matItem = CmbMaterial.SelectedItem as ComboBoxItem;
                string mat = matItem?.Content?.ToString() ?? "普通料";
                var guideItem = CmbGuideState.SelectedItem as ComboBoxItem;
                string guide = guideItem?.Content?.ToString() ?? "默认";
                // The guide label is stored on the provider before the search, so SearchTech sees
                // the current work mode.
                bqProvider.CurrentWorkModeName = guide;

                // If the height does not parse, thick stays 0 and the search still runs.
                double.TryParse(TxtHeight.Text, out double thick);
                int skim = CmbSkimCount.SelectedIndex;

                var result = bqProvider.SearchTech(mat, thick, skim);

                // Both lists are cleared, but this path fills only the punch list, so the die list
                // stays empty.
                _uiPassListPunch.Clear();
                _uiPassListDie.Clear();

                if (result.Success)
                {
                    foreach (var p in result.Passes)
                    {
                        _uiPassListPunch.Add(p);
                    }
                    if (result.Passes.Count > 0)
                    {
                        // The displayed name prefers the pass numbered 1 and otherwise takes the
                        // first pass.
                        var best = result.Passes.FirstOrDefault(p => p.PassIndex == 1) ?? result.Passes.FirstOrDefault();
                        TxtRawTechName.Text = best?.CodeName ?? "N/A";
                    }
                    else
                    {
                        TxtRawTechName.Text = "N/A";
                    }
                }
                else
                {
                    TxtRawTechName.Text = "Miss";
                }
                return;
            }

            if (_techDatabase == null || _techDatabase.Count == 0) return;
            if (CmbMaterial.SelectedItem == null) return;
            var mItem = CmbMaterial.SelectedItem as ComboBoxItem;
            string material = mItem?.Content?.ToString() ?? "普通料";
            // The guide state is cast from the combo index, so it relies on the items being in the
            // same order as the enum values.
            var g = (WireGuideState)CmbGuideState.SelectedIndex;
            double.TryParse(TxtHeight.Text, out double h);
            double.TryParse(TxtWireDia.Text, out double wire);
            int sk = CmbSkimCount.SelectedIndex;
            // The match fills only existing rows, so the tables first follow the chosen skim count.
            InitializeDefaultPassRows(sk);

            // Punch and die entries are looked up separately with the same criteria. Each one is
            // applied only if found, so a miss leaves that table's previous values.
            TechEntry punchEntry = FindBestTechEntry(material, g, h, wire, sk, false);
            TechEntry dieEntry = FindBestTechEntry(material, g, h, wire, sk, true);

            if (punchEntry != null) ApplyPunchParamsToUI(punchEntry);
            if (dieEntry != null) ApplyDieParamsToUI(dieEntry);

            // The shown code comes from the punch entry when forced inside-hole mode is on or the
            // default part type is not Die. Otherwise it comes from the die entry.
            TechEntry displayEntry = IsForceInsideHoleModeEnabled() || GetNoHoleDefaultPartType() != PartType.Die
                ? punchEntry
                : dieEntry;

            if (displayEntry != null && displayEntry.Passes.Count > 0)
            {
                TxtRawTechName.Text = displayEntry.Passes[0].RawCode ?? "N/A";
            }
            else
            {
                TxtRawTechName.Text = "N/A";
            }
        }

        /// <summary>
        /// Candidates must have the die or punch marker in their name, a material that contains the
        /// selected text, and an exact guide state. With none, the result is null. The rest are
        /// ranked by a penalty score, lowest first; OrderBy is stable, so ties keep database order.
        /// Example: wire 0.20 vs entry 0.18 adds 0.02*10000=200; an entry with 3 passes counts as 1
        /// skim, and against a request for 2 it adds 5000; height 40 vs 30 adds 10, for 5210 in
        /// total.
        /// </summary>
        private TechEntry FindBestTechEntry(string mat, WireGuideState guide, double h, double wire, int skim, bool isDie)
        {
            var candidates = _techDatabase.Where(x =>
                (isDie ? x.Name.Contains("凹模") : x.Name.Contains("凸模")) &&
                x.Material.Contains(mat) &&
                x.GuideState == guide).ToList();

            if (candidates.Count == 0) return null;

            return candidates.OrderBy(x =>
            {
                double s = 0;
                // The weights make a wire-diameter gap of 0.001 cost 10, as much as 10 units of
                // height. A skim mismatch outweighs any wire gap below 0.5.
                s += Math.Abs(x.WireDia - wire) * 10000;
                int entrySkim = Math.Max(0, x.Passes.Count - 2);
                if (entrySkim != skim) s += 5000;
                s += Math.Abs(x.Height - h);
                return s;
            }).First();
        }

        /// <summary>
        /// Copies each entry pass into the punch row with the same PassIndex. Entry passes without
        /// a row are dropped, and rows without an entry pass keep their old values. The row
        /// receives Details.Clone() rather than the entry's own Details object.
        /// </summary>
        private void ApplyPunchParamsToUI(TechEntry entry)
        {
            if (_uiPassListPunch == null) return;
            foreach (var techPass in entry.Passes)
            {
                var uiItem = _uiPassListPunch.FirstOrDefault(x => x.PassIndex == techPass.PassIndex);
                if (uiItem != null)
                {
                    uiItem.Offset = techPass.Offset;
                    if (techPass.Details != null)
                        uiItem.Params = techPass.Details.Clone();
                }
            }
        }

        /// <summary>
        /// Mirrors the punch version for the die table, with the same PassIndex matching and the
        /// same handling of unmatched rows.
        /// </summary>
        private void ApplyDieParamsToUI(TechEntry entry)
        {
            if (_uiPassListDie == null) return;
            foreach (var techPass in entry.Passes)
            {
                var uiItem = _uiPassListDie.FirstOrDefault(x => x.PassIndex == techPass.PassIndex);
                if (uiItem != null)
                {
                    uiItem.Offset = techPass.Offset;
                    if (techPass.Details != null)
                        uiItem.Params = techPass.Details.Clone();
                }
            }
        }

        #region 事件
        private void ChkTaper_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Set while mutual-exclusion logic changes checkboxes itself, so those changes do not
            // run this handler again.
            if (_suppressMutualExclusionHandlers) return;

            bool enabled = ChkTaper.IsChecked == true;
            // Each rejection returns before any dirty marking or config save, so a refused taper
            // change is never persisted.
            if (enabled && IsScrapProcessStrategySelected())
            {
                RejectCheckBoxSelection(ChkTaper, "启用上下异形",
                    "当前角策略为「线切割废工序」",
                    "废工序不需要角部补偿。请先切换为 <无角策略>。");
                return;
            }
            if (enabled && IsAngleStrategyUiSelected() && IsTwoAxisFixedTaperBlockingAngleStrategy())
            {
                RejectCheckBoxSelection(ChkTaper, "启用上下异形",
                    "当前角策略 + 双轴+固定锥度",
                    "请先切换为 <无角策略>，或启用 4轴同步体系。");
                return;
            }
            // The taper value is editable only while taper is on and variable taper is not
            // checked; a null variable-taper box counts as unchecked.
            if (TxtTaper != null)
                TxtTaper.IsEnabled = enabled && !(ChkVariableTaper?.IsChecked ?? false);

            UpdateTaperCornerMutualExclusion();
            RefreshUiAfterSettingChange();
            // Unlike the other setting handlers, dirty marking here waits until the window is
            // loaded.
            if (IsLoaded) ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        /// <summary>
        /// These handlers share one sequence: refresh the tab/cutoff controls, invalidate every
        /// operation, then persist the config.
        /// </summary>
        private void OnTabSettingsChanged(object sender, RoutedEventArgs e)
        {
            UpdateTabCutoffUi();
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        private void OnTabShapeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTabCutoffUi();
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        private void OnCutoffToggleChanged(object sender, RoutedEventArgs e)
        {
            UpdateTabCutoffUi();
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        private void OnAntiDropToggleChanged(object sender, RoutedEventArgs e)
        {
            // Passing true moves focus into the anti-drop distance box when it becomes visible.
            UpdateTabCutoffUi(true);
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        private void OnUseFinishChanged(object sender, RoutedEventArgs e)
        {
            UpdateTabCutoffUi();
            ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }
        #endregion

        #region 接头Tab UI联动
        private void UpdateTabCutoffUi(bool focusAntiDropDistance = false)
        {
            // Re-entry guard: setting IsChecked below can raise handlers that call back into this
            // method. The finally block always clears the flag, even if an exception is thrown.
            if (_isApplyingTabUi) return;
            _isApplyingTabUi = true;
            try
            {
                bool isRotaryModule = false;
                bool tabSectionChecked = ChkTabEnable != null && ChkTabEnable.IsChecked == true;
                if (isRotaryModule && ChkTabEnable != null)
                {
                    if (ChkTabEnable.IsChecked == true)
                    {
                        ChkTabEnable.IsChecked = false;
                        tabSectionChecked = false;
                    }
                }
                if (ChkTabEnable != null)
                    ChkTabEnable.IsEnabled = !isRotaryModule;

                // isWedge is true when the scrap-process corner strategy is selected. It turns off
                // the open-module and cutoff controls and hides the anti-drop section.
                bool isWedge = IsScrapProcessStrategySelected();

                bool effectiveTabOn = tabSectionChecked && !isRotaryModule;
                // Control levels: effectiveTabOn needs the tab box checked; openModuleActive also
                // needs no scrap strategy; mainTabActive also needs the cutoff box checked.
                bool openModuleActive = effectiveTabOn && !isWedge;
                bool mainTabActive = effectiveTabOn && !isWedge
                    && ChkCutoffEnable != null && ChkCutoffEnable.IsChecked == true;
                // Shape index 1 is the wedge shape; a null combo counts as index 0.
                bool shapeIsWedge = (CmbTabShape?.SelectedIndex ?? 0) == 1;

                if (TxtStayLen != null) TxtStayLen.IsEnabled = openModuleActive;
                if (CmbStayLengthMode != null) CmbStayLengthMode.IsEnabled = openModuleActive;

                bool effectiveCutoff = mainTabActive;
                if (PanelTabWedge != null)
                    PanelTabWedge.Visibility = (effectiveCutoff && shapeIsWedge) ? Visibility.Visible : Visibility.Collapsed;

                if (ChkUseFinish != null)
                {
                    // On entering wedge cutoff, the user's finish choice is saved once and then
                    // forced off and locked. Leaving wedge with cutoff still on restores that
                    // choice and clears the saved value. Example: finish checked, switch to wedge,
                    // and it is saved as true and unchecked; switch back and it is checked again.
                    if (effectiveCutoff && shapeIsWedge)
                    {
                        if (!_savedUseFinishBeforeWedge.HasValue)
                            _savedUseFinishBeforeWedge = ChkUseFinish.IsChecked == true;
                        ChkUseFinish.IsChecked = false;
                        ChkUseFinish.IsEnabled = false;
                    }
                    else if (effectiveCutoff)
                    {
                        ChkUseFinish.IsEnabled = true;
                        if (_savedUseFinishBeforeWedge.HasValue)
                            ChkUseFinish.IsChecked = _savedUseFinishBeforeWedge.Value;
                        _savedUseFinishBeforeWedge = null;
                    }
                    else
                    {
                        // With cutoff inactive, the finish box is only disabled, and any saved
                        // value is kept for later.
                        ChkUseFinish.IsEnabled = false;
                    }
                }

                if (GrpTabMain != null) GrpTabMain.IsEnabled = effectiveCutoff;
                if (GrpTabCutoff != null) GrpTabCutoff.IsEnabled = true;

                if (ChkDieTakeSlugPauseEnable != null) ChkDieTakeSlugPauseEnable.IsEnabled = openModuleActive;
                if (ChkTabHandlingPause != null) ChkTabHandlingPause.IsEnabled = openModuleActive;

                // The residual offset is editable only with cutoff active and no finish pass.
                if (TxtResidualCutoffOffset != null)
                    TxtResidualCutoffOffset.IsEnabled = effectiveCutoff && ChkUseFinish?.IsChecked != true;

                // The anti-drop section ignores the tab checkbox; only the scrap strategy hides
                // it.
                bool antiDropSectionOpen = !isWedge;

                if (PanelAntiDropToggle != null)
                {
                    PanelAntiDropToggle.Visibility = antiDropSectionOpen
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                bool antiDropInputOn = antiDropSectionOpen
                    && ChkAntiDropEnable != null && ChkAntiDropEnable.IsChecked == true;
                if (PanelAntiDropDistance != null)
                {
                    PanelAntiDropDistance.Visibility = antiDropInputOn
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                // Focus is moved only when the caller asked for it and the distance input is
                // actually shown.
                if (antiDropInputOn && focusAntiDropDistance && TxtAntiDropDist != null)
                {
                    if (TxtAntiDropDist != null)
                    {
                        TxtAntiDropDist.Focus();
                        TxtAntiDropDist.SelectAll();
                    }
                }

                if (ChkCutoffEnable != null) ChkCutoffEnable.IsEnabled = effectiveTabOn && !isWedge;
                if (TxtResidualCutoffOffset != null)
                    TxtResidualCutoffOffset.IsEnabled = effectiveCutoff && ChkUseFinish?.IsChecked != true;
                if (ChkAntiDropEnable != null) ChkAntiDropEnable.IsEnabled = antiDropSectionOpen;
                if (TxtAntiDropDist != null) TxtAntiDropDist.IsEnabled = antiDropInputOn;
            }
            finally { _isApplyingTabUi = false; }
        }
        #endregion

        #region Custom Stop（主割停点编辑 + 反馈）

        private bool IsOpenSelectionLocked()
        {
            // True only for a non-empty selection made entirely of open contours; an empty
            // selection gives false.
            if (_selectedEntities == null || _selectedEntities.Count == 0) return false;
            return _selectedEntities.All(e => !e.IsClosed);
        }

        private void RefreshSelectionDependentUi()
        {
            UpdateTabCutoffUi();
            ApplyOpenLeadModeFeatureGate(false);
            RefreshCustomStopPanel();
            RefreshRotaryIndexingUiState();
            RefreshAutoGapMarkers();
            // In delete-pick mode, the panels are refreshed but no custom lead editing is started.
            if (_isDeletePickMode) return;

            // Lead mode 3 in idle state starts custom lead editing on the first selected closed
            // entity that is not already mapped to a generated part.
            if (GetOpenLeadModeIndexFromUi() == 3 && _currentState == CamInteractionState.Idle)
            {
                var c = _selectedEntities != null && _selectedEntities.Count > 0
                    ? _selectedEntities.FirstOrDefault(ent => ent != null && ent.IsClosed && !_entityPartMap.ContainsKey(ent))
                    : null;
                if (c != null)
                    StartCustomLeadMode(c);
            }
        }

        private void RefreshCustomStopPanel()
        {
            if (GrpCustomStop == null || TxtCustomStopLength == null)
                return;

            // Active stop state is reset first, so a stale operation never survives a selection
            // change. The panel stays disabled unless exactly one entity is selected and it
            // resolves to a target.
            _customStopUiItems.Clear();
            _activeStopOperation = null;
            _activeStopEntity = null;
            _activeStopMainLength = 0;

            if (_selectedEntities == null || _selectedEntities.Count != 1)
            {
                GrpCustomStop.IsEnabled = false;
                TxtCustomStopLength.Text = "—";
                return;
            }

            var sel = _selectedEntities[0];
            CamPolyline target = ResolveCustomStopTarget(sel);

            if (target == null)
            {
                GrpCustomStop.IsEnabled = false;
                TxtCustomStopLength.Text = "—";
                return;
            }

            var eid = ActiveDocument.EnsureEntityId(target);
            // Selecting an entity can create its operation, seeded with a clone of the current UI
            // job config.
            var op = ActiveDocument.GetOrCreateOperation(
                eid,
                () => new CamOperation { TargetEntityId = eid, Parameters = GetJobConfigFromUI().Clone() });
            _activeStopOperation = op;
            _activeStopEntity = target;
            _activeStopMainLength = GetMainPassLength(target);

            // Lengths at or below 1e-6 are shown as 0.000; the same threshold blocks adding stops.
            TxtCustomStopLength.Text = _activeStopMainLength > 1e-6
                ? _activeStopMainLength.ToString("F3")
                : "0.000";
            GrpCustomStop.IsEnabled = true;

            foreach (var stop in op.CustomStops)
            {
                string disp = BuildCustomStopDisplay(stop, _activeStopMainLength);
                _customStopUiItems.Add(new CustomStopUiItem { Stop = stop, DisplayText = disp });
            }
        }

        /// <summary>
        /// Resolution order: a generated part whose top source is the selection gives its bottom
        /// source. A loaded entity gives itself. A selection found in a part's paths or top paths
        /// gives that part's bottom source or its first path. Otherwise the result is null, so a
        /// selected top contour edits the bottom contour's operation.
        /// </summary>
        private CamPolyline ResolveCustomStopTarget(CamPolyline selected)
        {
            foreach (var part in _generatedParts)
            {
                if (part != null && part.SourceTop == selected && part.SourceBottom != null)
                    return part.SourceBottom;
            }

            if (_loadedEntities.Contains(selected))
                return selected;

            foreach (var part in _generatedParts)
            {
                if (part != null && ((part.Paths != null && part.Paths.Contains(selected))
                                  || (part.TopPaths != null && part.TopPaths.Contains(selected))))
                {
                    return part.SourceBottom ?? part.Paths?.FirstOrDefault();
                }
            }

            return null;
        }

        private double GetMainPassLength(CamPolyline target)
        {
            // Prefers the first path of the mapped part over the raw entity length, so stops are
            // measured along the generated main pass.
            if (_entityPartMap.TryGetValue(target, out var part)
                && part != null && part.Paths != null && part.Paths.Count > 0)
            {
                return part.Paths[0].Length;
            }

            return target.Length;
        }

        private string BuildCustomStopDisplay(CustomStopPoint stop, double totalLength)
        {
            if (totalLength <= 1e-6) return "—";
            double distance = ComputeCustomStopDistance(stop, totalLength);
            return $"{distance:F3} mm";
        }

        private double ComputeCustomStopDistance(CustomStopPoint stop, double totalLength)
        {
            // Percent mode scales the total length, and absolute mode uses the value directly; the
            // result is clamped to [0, total]. Example: on a total of 50, 25% gives 12.5, and an
            // absolute 60 is clamped to 50.
            double d = stop.Mode == CustomStopMode.Percent
                ? totalLength * (stop.Value / 100.0)
                : stop.Value;
            return Math.Max(0, Math.Min(totalLength, d));
        }

        private void BtnAddCustomStop_Click(object sender, RoutedEventArgs e)
        {
            if (_activeStopOperation == null || _activeStopEntity == null)
            {
                MessageBox.Show("请先选中一个图元。");
                return;
            }
            if (TxtCustomStopValue == null || CmbCustomStopMode == null)
                return;

            if (!double.TryParse(TxtCustomStopValue.Text, out double val))
            {
                MessageBox.Show("请输入有效的停点数值。");
                return;
            }
            if (_activeStopMainLength <= 1e-6)
            {
                MessageBox.Show("主割总长为 0，无法添加停点。");
                return;
            }

            // Index 1 selects percent, and any other index selects absolute distance.
            var mode = CmbCustomStopMode.SelectedIndex == 1
                ? CustomStopMode.Percent : CustomStopMode.Absolute;

            // Both bounds are exclusive. Percent 0 or 100 is rejected; with a main length of 50,
            // an absolute 50 is rejected but 49.9 is accepted.
            if (mode == CustomStopMode.Percent)
            {
                if (val <= 0 || val >= 100) { MessageBox.Show("百分比应在 0~100 之间。"); return; }
            }
            else
            {
                if (val <= 0 || val >= _activeStopMainLength)
                {
                    MessageBox.Show("绝对距离应在 0~主割总长 之间。");
                    return;
                }
            }

            var stop = new CustomStopPoint { Mode = mode, Value = val };
            // Order matters: the stop is added, the operation is marked dirty, the stops are
            // pushed into the parts, and the panel is rebuilt from op.CustomStops so it lists the
            // new stop.
            _activeStopOperation.CustomStops.Add(stop);
            _activeStopOperation.MarkDirty();
            ApplyCustomStopsToCachedPart(_activeStopOperation);
            RefreshCustomStopPanel();
        }

        private void BtnRemoveCustomStop_Click(object sender, RoutedEventArgs e)
        {
            if (_activeStopOperation == null) return;
            var btn = sender as Button;
            // The button's Tag carries the row item, and the stop is removed by reference from the
            // operation's list.
            if (btn?.Tag is CustomStopUiItem item)
            {
                _activeStopOperation.CustomStops.Remove(item.Stop);
                _activeStopOperation.MarkDirty();
                ApplyCustomStopsToCachedPart(_activeStopOperation);
                RefreshCustomStopPanel();
            }
        }

        /// <summary>
        /// Applies the full stop list to the cached part and also to the mapped part when that is a
        /// different object. Only if neither exists does it take the first generated part whose
        /// paths contain the active entity. The display is redrawn only when at least one part was
        /// updated.
        /// </summary>
        private void ApplyCustomStopsToCachedPart(CamOperation op)
        {
            bool any = false;
            if (op.CachedPart != null)
            {
                ApplyCustomStopsToPart(op.CachedPart, op.CustomStops);
                any = true;
            }
            if (_activeStopEntity != null && _entityPartMap.TryGetValue(_activeStopEntity, out var part)
                && part != op.CachedPart)
            {
                ApplyCustomStopsToPart(part, op.CustomStops);
                any = true;
            }
            if (!any && _activeStopEntity != null && _generatedParts != null)
            {
                foreach (var p in _generatedParts)
                {
                    if (p != null && p.Paths != null && p.Paths.Contains(_activeStopEntity))
                    {
                        ApplyCustomStopsToPart(p, op.CustomStops);
                        any = true;
                        break;
                    }
                }
            }

            if (!any) return;
            DrawResults();
            Update3DPreview(null);
        }

        #endregion
    }
}

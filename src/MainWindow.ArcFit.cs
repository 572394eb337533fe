/*
 * Handles three toolbar actions: manual arc fitting of the selected contours, DXF export, and the
 * 4-axis special-shape checkbox, which is guarded by mutual-exclusion rules. Fitting runs in two
 * passes. The first pass restores, cleans, fits and checks each connected target and only collects
 * the accepted results. The second pass applies those results to the document, part map, selection
 * and operations, pushing one undo snapshot before the first change. Export writes generated part
 * geometry, or the loaded entities when no parts exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using Clipper2Lib;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fits every connected target built from the selection, then replaces only the targets
        /// whose fit produced an accepted change, so the document stays untouched when every
        /// candidate is unchanged or rejected.
        /// </summary>
        private void BtnTestArcFitTop_Click(object sender, RoutedEventArgs e)
        {
            // The default of 0.001 stays when the textbox is missing, unparsable or not positive;
            // for example "0" or "-0.01" both leave tol at 0.001.
            double tol = 0.001;
            if (TxtAutoFitTol != null && double.TryParse(TxtAutoFitTol.Text, out double parsedTol) && parsedTol > 0)
                tol = parsedTol;

            // Nulls and repeated references are dropped before grouping, so an entity selected
            // twice cannot appear in two targets.
            List<CamPolyline> selectedRefs = _selectedEntities.Where(entity => entity != null).Distinct().ToList();
            double linkTol = GetOpenLinkTolerance();
            // Open entities whose ends lie within linkTol are joined into one target; each target
            // carries a Grouped polyline plus the Members it replaces.
            var fitTargets = BuildConnectedFitTargets(selectedRefs, linkTol);
            if (fitTargets.Count == 0)
            {
                WriteLog("\n[拟合] 请先选择要进行拟合的图元。");
                MessageBox.Show("未选择图元，请先在画布上点击选取一个或多个图元。");
                return;
            }

            int fittedCount = 0;
            int safeFittedCount = 0;
            int rejectedFitCount = 0;
            int localSkimRepairCount = 0;
            // Ensures PushUndoState runs at most once, and only when at least one replacement is
            // actually applied.
            bool undoPushed = false;
            var replacements = new List<(List<CamPolyline> Members, CamPolyline FittedSource, bool SafeFit, int RepairCount)>();
            for (int targetIndex = 0; targetIndex < fitTargets.Count; targetIndex++)
            {
                var target = fitTargets[targetIndex];
                CamPolyline targetSource = target.Grouped;
                List<CamPolyline> targetMembers = target.Members;
                // Lowest index among the members, or -1 when none resolves; it is used only in the
                // diagnostic record.
                int rawEntityMin = targetMembers.Select(GetEntityIndex).Where(index => index >= 0).DefaultIfEmpty(-1).Min();
                CamPolyline restoredSource = targetSource;
                // When the source carries a baseline from an earlier fit, fitting restarts from
                // that unfitted geometry instead of refitting already fitted arcs; with no
                // FitBaseline, restoredSource remains targetSource.
                bool restoredFromBaseline = targetSource.FitBaseline?.TryRestore(targetSource, out restoredSource) == true;
                bool safeFit = ShouldUseFourAxisSafeFit(restoredSource, tol, Is4AxisUiSelected());
                // Safe fit forces 0.001 whatever the user entered, while the user's tol is still
                // reported in diagnostics and the summary log.
                double effectiveTol = safeFit ? 0.001 : tol;
                // A target with any member no longer loaded is logged as rejected and skipped,
                // without being counted in rejectedFitCount.
                if (targetMembers.Any(entity => !_loadedEntities.Contains(entity)))
                {
                    WriteFitTargetDiagnostic("Manual", ActiveDocument.Name, targetIndex, fitTargets.Count,
                        rawEntityMin, targetMembers.Count,
                        targetSource, targetSource, tol, effectiveTol, safeFit, "Rejected", "TargetMembersNotLoaded");
                    continue;
                }
                if (restoredFromBaseline)
                    WriteLog($"\n[拟合] 目标 {targetIndex + 1}/{fitTargets.Count} 已从未拟合基线重新计算。");

                // 第一阶段：执行轮廓重构。
                restoredSource = PrepareManualFitSource(restoredSource, effectiveTol, out var preFitCleanup);
                if (preFitCleanup.HasChanges)
                {
                    WriteLog($"\n[拟合清理] 目标 {targetIndex + 1}/{fitTargets.Count} 已清理退化几何："
                        + $"重复/零长顶点 {preFitCleanup.RemovedVertices} 个，"
                        + $"短往返倒刺 {preFitCleanup.RemovedBarbs} 处，"
                        + $"重复/退化图元 {preFitCleanup.RemovedEntities} 个。");
                }
                // The multi-member flag tells the builder the target is a merge of several
                // entities; it also reports whether the fit was rejected, how many local repairs
                // it made and a skip reason.
                CamPolyline outputPoly = BuildFitAndOffsetRepairCandidate(
                    restoredSource,
                    effectiveTol,
                    targetMembers.Count > 1,
                    out bool fitRejected,
                    out int repairCount,
                    out string fitSkipReason);

                List<CamPolyline> cleanedOutputs = CadCleanHelper.CleanDegenerateImportGeometryForImport(new[] { outputPoly }, out var postFitCleanup, effectiveTol);
                // The cleaned result is adopted only when cleaning yields exactly one polyline; if
                // it splits or removes everything, the uncleaned fit is kept.
                if (cleanedOutputs.Count == 1)
                    outputPoly = cleanedOutputs[0];
                if (postFitCleanup.HasChanges)
                {
                    WriteLog($"\n[拟合清理] 目标 {targetIndex + 1}/{fitTargets.Count} 的拟合结果已清理退化几何："
                        + $"重复/零长顶点 {postFitCleanup.RemovedVertices} 个，"
                        + $"短往返倒刺 {postFitCleanup.RemovedBarbs} 处，"
                        + $"重复/退化图元 {postFitCleanup.RemovedEntities} 个。");
                }

                if (fitRejected) rejectedFitCount++;
                // Acceptance needs a new object and either several members, since merging them is
                // itself a change, or an effective arc change on a single entity; the comparison
                // is against targetSource, not the restored baseline.
                bool accepted = !ReferenceEquals(outputPoly, targetSource)
                    && (targetMembers.Count > 1 || HasEffectiveArcFitChange(targetSource, outputPoly));
                WriteFitTargetDiagnostic("Manual", ActiveDocument.Name, targetIndex, fitTargets.Count,
                    rawEntityMin, targetMembers.Count,
                    restoredSource, outputPoly, tol, effectiveTol, safeFit,
                    accepted ? "Accepted" : (fitRejected ? "Rejected" : "Unchanged"),
                    fitSkipReason);
                if (accepted)
                {
                    // The baseline pairs the unfitted restoredSource with the output, so a later
                    // fit of this result can start over from the original geometry.
                    outputPoly.FitBaseline = FitBaselineState.Create(restoredSource, outputPoly);
                    replacements.Add((targetMembers, outputPoly, safeFit, repairCount));
                }
            }

            WriteLog($"\n[拟合诊断] 已按目标记录 {fitTargets.Count} 条明细到 debug_logs/runtime-debug.log。");

            // 第二阶段：仅整体替换发生变化的目标，绝不修改未拟合目标。
            foreach (var replacement in replacements)
            {
                if (!undoPushed)
                {
                    PushUndoState();
                    undoPushed = true;
                }

                List<CamPolyline> oldMembers = replacement.Members;
                CamPolyline newSource = replacement.FittedSource;
                // The fitted polyline takes the slot of the member that appears earliest in
                // _loadedEntities, preserving drawing order.
                CamPolyline replacementPosition = oldMembers
                    .OrderBy(member => _loadedEntities.IndexOf(member))
                    .First();

                foreach (var oldMember in oldMembers)
                {
                    // The whole generated part is discarded, together with every map entry
                    // pointing at it, so entities sharing that part must be regenerated as well.
                    if (_entityPartMap.TryGetValue(oldMember, out CamPart oldPart))
                    {
                        _generatedParts.Remove(oldPart);
                        foreach (var mapped in _entityPartMap.Where(kv => ReferenceEquals(kv.Value, oldPart)).Select(kv => kv.Key).ToList())
                            _entityPartMap.Remove(mapped);
                    }

                    _selectedEntities.Remove(oldMember);
                }

                ActiveDocument.ReplaceEntity(replacementPosition, newSource);
                foreach (var oldMember in oldMembers)
                {
                    // The position member is skipped here because it is the one passed to
                    // ReplaceEntity.
                    if (!ReferenceEquals(oldMember, replacementPosition))
                        _loadedEntities.Remove(oldMember);
                }

                Guid entityId = ActiveDocument.EnsureEntityId(newSource);
                // Cached pre-generated vertices, bulges and local skim segments describe the old
                // geometry, so they are cleared and the operation is marked dirty to rebuild.
                if (ActiveDocument.TryGetOperation(entityId, out CamOperation operation) && operation != null)
                {
                    operation.PreGenVertices = null;
                    operation.PreGenBulges = null;
                    operation.PreGenLocalSkimSegments = null;
                    operation.MarkDirty();
                }

                _selectedEntities.Add(newSource);
                fittedCount++;
                localSkimRepairCount += replacement.RepairCount;
                if (replacement.SafeFit)
                    safeFittedCount++;
            }

            // Entity ids are synced, operations dirtied and views redrawn only when at least one
            // replacement happened.
            if (fittedCount > 0)
            {
                WriteLog($"\n[拟合] 已成功对 {fittedCount} 个轮廓执行拟合与共线/共圆归并，使用容差 {tol:F4} mm。");
                if (safeFittedCount > 0)
                    WriteLog($"\n[拟合] 已对 {safeFittedCount} 个密集图元使用 4轴安全弦高容差 {0.001:F4} mm。");
                if (localSkimRepairCount > 0)
                    WriteLog($"\n[拟合] 补偿引导局部修复已消除 {localSkimRepairCount} 处碎段窄颈风险。");
                ActiveDocument.SyncEntityIds(_loadedEntities);
                ActiveDocument.MarkAllOperationsDirty();
                DrawResults();
                Update3DPreview();
            }
            else if (rejectedFitCount == 0)
            {
                // The "no effective change" message appears only when nothing was rejected;
                // rejections get their own message below.
                WriteLog("\n[拟合] 图元重构未发生有效转换（可能已是最佳状态或遇到错误）。");
            }
            if (rejectedFitCount > 0)
                WriteLog($"\n[拟合] {rejectedFitCount} 个候选会提高主割偏移拓扑风险，已保留原图。");
        }

        /// <summary>
        /// Asks for a target path first, then exports, and reports a failure in a message box
        /// without changing any state.
        /// </summary>
        private void BtnExportDxf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "DXF Files|*.dxf",
                FileName = "export.dxf"
            };

            // A cancelled dialog returns before any geometry is collected.
            if (dlg.ShowDialog() != true)
                return;

            List<CamPolyline> exportPolys = CollectExportPolylines();

            if (exportPolys.Count == 0)
            {
                MessageBox.Show("没有可导出的图元或路径。");
                return;
            }

            // The success log is written only after SavePolylines returns; any exception it throws
            // is shown to the user instead.
            try
            {
                DxfExporter.SavePolylines(dlg.FileName, exportPolys);
                WriteLog($"\n[导出] DXF 已保存: {Path.GetFileName(dlg.FileName)}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出 DXF 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Generated parts take precedence: when at least one part exists, the loaded entities are
        /// not exported at all.
        /// </summary>
        private List<CamPolyline> CollectExportPolylines()
        {
            var result = new List<CamPolyline>();
            if (_generatedParts != null && _generatedParts.Count > 0)
            {
                foreach (var part in _generatedParts)
                {
                    // Each part contributes its SourceBottom if present, otherwise its Paths; a
                    // part with neither contributes nothing.
                    if (part.SourceBottom != null)
                        result.Add(part.SourceBottom);
                    else if (part.Paths != null && part.Paths.Count > 0)
                        result.AddRange(part.Paths);
                }
                return result;
            }

            // Falls back to the raw loaded entities only when no parts have been generated; with
            // neither, the list is empty and the caller reports it.
            if (_loadedEntities != null && _loadedEntities.Count > 0)
                result.AddRange(_loadedEntities);

            return result;
        }

        private void BtnSyncLineEdit_Click(object sender, RoutedEventArgs e)
        {
            ToggleSyncLineEditMode();
        }

        /// <summary>
        /// Checking is refused while taper compensation or variable taper is on, and unchecking is
        /// refused while a fixed taper blocks the selected angle strategy.
        /// </summary>
        private void UseTaperCompCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Set while this code changes IsChecked itself, so the programmatic change does not
            // re-enter the handler.
            if (_suppressMutualExclusionHandlers)
                return;
            if (UseTaperCompCheckBox == null)
                return;

            if (UseTaperCompCheckBox.IsChecked == true)
            {
                var active = new List<string>();
                // The refusal message lists every active conflicting option, joined into one text.
                if (ChkTaperComp?.IsChecked == true) active.Add("锥补");
                if (ChkVariableTaper?.IsChecked == true) active.Add("变锥");
                if (active.Count > 0)
                {
                    RejectCheckBoxSelection(
                        UseTaperCompCheckBox,
                        "启用 4轴异形",
                        string.Join("、", active),
                        "请先取消" + string.Join("和", active) + "。");
                    return;
                }
            }
            else if (IsAngleStrategyUiSelected() && IsTwoAxisFixedTaperBlockingAngleStrategy())
            {
                // Unchecking is reverted by re-checking under the suppression flag; finally resets
                // the flag even if setting IsChecked throws.
                try
                {
                    _suppressMutualExclusionHandlers = true;
                    UseTaperCompCheckBox.IsChecked = true;
                }
                finally
                {
                    _suppressMutualExclusionHandlers = false;
                }
                UpdateTaperCornerMutualExclusion();
                WriteMutualExclusionWarning("取消 4轴异形", "固定锥度与当前角策略",
                    "请先取消固定锥度，或切换为 <无角策略>。");
                return;
            }
            // Only an accepted change reaches this point: controller-mode compatibility is
            // enforced, the exclusion UI is refreshed, operations are dirtied once the window has
            // loaded, and the setting is saved.
            Enforce4AxisCompatibilityWithControllerMode();
            UpdateTaperCornerMutualExclusion();
            if (IsLoaded)
                ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }
    }
}

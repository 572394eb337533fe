using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalneDex
{
    public partial class MainWindow
    {
        // HB 工艺库条目（材料/导丝/厚度/丝径 → 各刀条件），由 LoadTechDatabase 填充，自动匹配从中挑选
        private List<TechEntry> _techDatabase = new List<TechEntry>();

        private const string NoAngleStrategyItemText = "<无角策略>";
        // 当前所选角策略模板；选 <无角策略> 或读取失败时为 null
        private AngleStrategyConfig? _angleStrategyConfig;
        private bool _isFillingAngleTemplates;
        // 填充列表时的已存模板名；之后由配置载入改了名字就重新列出并选中它
        private string? _angleTemplateListFor;

        private static string AngleTemplateDirectory => Path.Combine(AppContext.BaseDirectory, "Config");

        #region 刀次表
        private void HookPassList(ObservableCollection<PassUiModel> list)
        {
            foreach (var row in list)
                row.PropertyChanged += OnPassRowChanged;
            list.CollectionChanged += (s, e) =>
            {
                if (e.OldItems != null)
                    foreach (PassUiModel row in e.OldItems) row.PropertyChanged -= OnPassRowChanged;
                if (e.NewItems != null)
                    foreach (PassUiModel row in e.NewItems) row.PropertyChanged += OnPassRowChanged;
            };
        }

        private void OnPassRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not PassUiModel row) return;
            // A typed condition code brings its parameters from the current library; an unknown
            // code (no ConditionCode in the lookup result) keeps the row as it is.
            if (e.PropertyName == nameof(PassUiModel.CodeName) && row.IsCodeEditable && !string.IsNullOrWhiteSpace(row.CodeName))
            {
                var found = _currentProvider?.GetConditionByCode(row.CodeName);
                if (found?.ConditionCode != null)
                    row.Params = found;
            }
            if (IsLoaded) ActiveDocument.MarkAllOperationsDirty();
        }

        /// <summary>
        /// Fills both pass tables with the lead-in row, the main cut and skimCount skims.
        /// </summary>
        private void InitializeDefaultPassRows(int skimCount)
        {
            string[] names = { "引线", "主割", "修一", "修二", "修三", "修四" };
            foreach (var list in new[] { _uiPassListPunch, _uiPassListDie })
            {
                if (list == null) continue;
                list.Clear();
                for (int i = 0; i <= skimCount + 1; i++)
                {
                    list.Add(new PassUiModel
                    {
                        PassIndex = i,
                        PassName = i < names.Length ? names[i] : $"刀{i}"
                    });
                }
            }
        }
        #endregion

        #region 工艺库导入 / BQ 规则
        private void OnImportLibClicked(object sender, RoutedEventArgs e)
        {
            bool isBq = _currentProvider is BQTechProvider;
            var dlg = new OpenFileDialog
            {
                Title = isBq ? "导入 BQ 工艺库" : "导入 HB 工艺库（可多选凸模/凹模库）",
                Filter = "工艺库 (*.txt;*.dat)|*.txt;*.dat|所有文件 (*.*)|*.*",
                Multiselect = !isBq
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                TechRuntimeFiles.EnsureConfigDirectoryExists();
                if (isBq)
                {
                    // The file is read into a separate provider first, so a file without usable
                    // rows cannot wipe the current library.
                    var staging = new BQTechProvider();
                    staging.LoadLibrary(dlg.FileName);
                    string temp = TechRuntimeFiles.BqDatabasePath + ".import";
                    staging.SaveLibrary(temp);
                    if (new FileInfo(temp).Length == 0)
                    {
                        File.Delete(temp);
                        MessageBox.Show("所选文件中没有可用的 BQ 放电条件。", "导入工艺库");
                        return;
                    }
                    File.Copy(temp, TechRuntimeFiles.BqDatabasePath, true);
                    File.Delete(temp);
                    var bq = (BQTechProvider)_currentProvider;
                    bq.LoadMappingRules(TechRuntimeFiles.BqMappingRulesPath);
                    WriteLog($"\n[工艺库] 已导入 BQ 工艺库: {Path.GetFileName(dlg.FileName)}");
                }
                else
                {
                    var entries = dlg.FileNames
                        .SelectMany(f => string.Equals(Path.GetExtension(f), ".dat", StringComparison.OrdinalIgnoreCase)
                            ? TechDatabaseStore.LoadCompressedDataByPath(f) ?? new List<TechEntry>()
                            : VendorDbLoader.LoadFileToEntries(f))
                        .Where(x => string.Equals(x.Factory, "HB", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (entries.Count == 0)
                    {
                        MessageBox.Show("所选文件中没有可用的 HB 工艺。", "导入工艺库");
                        return;
                    }
                    TechDatabaseStore.SaveHbTextLibraryByPath(TechRuntimeFiles.HbDatabasePath, entries);
                    _currentProvider.LoadLibrary(TechRuntimeFiles.HbDatabasePath);
                    LoadTechDatabase();
                    WriteLog($"\n[工艺库] 已导入 HB 工艺 {entries.Count} 条（{dlg.FileNames.Length} 个文件）。");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入工艺库失败: " + ex.Message);
                return;
            }

            // The provider keeps its kind, so this refreshes the search lists, conditions and the
            // match from the reloaded library without switching.
            OnFactoryChanged(CmbFactory, null);
            RefreshUiAfterSettingChange();
        }

        private void BtnEditRules_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProvider is not BQTechProvider bq)
            {
                MessageBox.Show("BQ 规则编辑仅在 BQ 模式下可用，请先在系统环境配置中选择 BQ。", "提示");
                return;
            }
            new BqRuleEditorWindow(bq) { Owner = this }.ShowDialog();
            // The editor changes the provider's rules in place (materials and work modes too), so
            // the search lists and the match are redone from them.
            OnFactoryChanged(CmbFactory, null);
            RefreshUiAfterSettingChange();
        }
        #endregion

        #region 角策略模板
        /// <summary>
        /// Lists Config\*.json (BQ rules and post config excluded) after the <无角策略> entry and selects the
        /// given file name, or <无角策略> when it is not there. The selection handler does not run
        /// while the list is filled.
        /// </summary>
        private void RefreshAngleTemplateList(string? selectFileName)
        {
            _isFillingAngleTemplates = true;
            _angleTemplateListFor = _requestedAngleTemplateFileName;
            try
            {
                CmbAngleTemplate.Items.Clear();
                CmbAngleTemplate.Items.Add(new ComboBoxItem { Content = NoAngleStrategyItemText, Tag = string.Empty });
                int selectIndex = 0;
                string rulesFile = Path.GetFileName(TechRuntimeFiles.BqMappingRulesPath);
                if (Directory.Exists(AngleTemplateDirectory))
                {
                    foreach (string file in Directory.GetFiles(AngleTemplateDirectory, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileName(file);
                        if (string.Equals(name, rulesFile, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(name, PostConfigFileName, StringComparison.OrdinalIgnoreCase)) continue;
                        CmbAngleTemplate.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(file), Tag = name });
                        if (string.Equals(name, selectFileName, StringComparison.OrdinalIgnoreCase))
                            selectIndex = CmbAngleTemplate.Items.Count - 1;
                    }
                }
                CmbAngleTemplate.SelectedIndex = selectIndex;
                _angleStrategyConfig = LoadSelectedAngleTemplate(out _);
            }
            finally { _isFillingAngleTemplates = false; }
        }

        private void EnsureAngleTemplateList()
        {
            if (CmbAngleTemplate == null) return;
            if (CmbAngleTemplate.Items.Count == 0
                || !string.Equals(_angleTemplateListFor, _requestedAngleTemplateFileName, StringComparison.OrdinalIgnoreCase))
                RefreshAngleTemplateList(_requestedAngleTemplateFileName);
        }

        private string GetSelectedAngleTemplateFileName()
            => (CmbAngleTemplate?.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

        private AngleStrategyConfig? LoadSelectedAngleTemplate(out string? error)
        {
            error = null;
            string name = GetSelectedAngleTemplateFileName();
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                return AngleStrategyIO.LoadJson(Path.Combine(AngleTemplateDirectory, name));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        private void CmbAngleTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFillingAngleTemplates) return;

            if (IsAngleStrategyUiSelected() && IsTwoAxisFixedTaperBlockingAngleStrategy())
            {
                // Same exclusion as enabling fixed taper with an angle strategy: fall back to none.
                _isFillingAngleTemplates = true;
                try { CmbAngleTemplate.SelectedIndex = 0; }
                finally { _isFillingAngleTemplates = false; }
                WriteMutualExclusionWarning("选择角策略模板", "双轴+固定锥度",
                    "请先取消固定锥度，或启用 4轴同步体系。");
            }

            _angleStrategyConfig = LoadSelectedAngleTemplate(out string? error);
            if (error != null)
            {
                MessageBox.Show($"角策略模板读取失败: {error}", "角策略模板");
                _isFillingAngleTemplates = true;
                try { CmbAngleTemplate.SelectedIndex = 0; }
                finally { _isFillingAngleTemplates = false; }
            }
            _requestedAngleTemplateFileName = GetSelectedAngleTemplateFileName();
            _angleTemplateListFor = _requestedAngleTemplateFileName;

            UpdateTaperCornerMutualExclusion();
            UpdateTabCutoffUi();
            if (IsLoaded) ActiveDocument.MarkAllOperationsDirty();
            SaveUserConfig();
        }

        private void BtnLoadAngleTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "加载角策略模板",
                Filter = "JSON 文件|*.json",
                InitialDirectory = AngleTemplateDirectory
            };
            if (dlg.ShowDialog() != true) return;

            string name = Path.GetFileName(dlg.FileName);
            try
            {
                // Loading first rejects a file that is not a template before it is copied.
                AngleStrategyIO.LoadJson(dlg.FileName);
                Directory.CreateDirectory(AngleTemplateDirectory);
                string target = Path.Combine(AngleTemplateDirectory, name);
                if (!string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    File.Copy(dlg.FileName, target, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"角策略模板加载失败: {ex.Message}", "角策略模板");
                return;
            }

            RefreshAngleTemplateList(null);
            SelectAngleTemplate(name);
        }

        private void BtnEditAngleTemplate_Click(object sender, RoutedEventArgs e)
        {
            EnsureAngleTemplateList();
            string name = GetSelectedAngleTemplateFileName();
            if (string.IsNullOrEmpty(name)) name = new UserConfig().AngleTemplateFileName;
            string path = Path.Combine(AngleTemplateDirectory, name);

            AngleStrategyConfig cfg;
            try { cfg = AngleStrategyIO.LoadJson(path); }
            catch (Exception ex)
            {
                MessageBox.Show($"角策略模板读取失败: {ex.Message}", "角策略模板");
                return;
            }

            Directory.CreateDirectory(AngleTemplateDirectory);
            var win = new AngleStrategyEditorWindow { Owner = this, SaveFilePath = path };
            win.LoadConfig(cfg);
            if (win.ShowDialog() != true || win.Result == null) return;

            // Save As may have written another file; that one becomes the selected template.
            RefreshAngleTemplateList(null);
            SelectAngleTemplate(Path.GetFileName(win.SaveFilePath ?? path));
        }

        /// <summary>
        /// Selects the template through the combo, so the selection handler stores and applies it.
        /// </summary>
        private void SelectAngleTemplate(string fileName)
        {
            for (int i = 0; i < CmbAngleTemplate.Items.Count; i++)
            {
                if (CmbAngleTemplate.Items[i] is ComboBoxItem item
                    && string.Equals(item.Tag as string, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    if (CmbAngleTemplate.SelectedIndex == i)
                        CmbAngleTemplate_SelectionChanged(CmbAngleTemplate, null!);
                    else
                        CmbAngleTemplate.SelectedIndex = i;
                    return;
                }
            }
        }

        private bool IsAngleStrategyUiSelected()
        {
            EnsureAngleTemplateList();
            return !string.IsNullOrEmpty(GetSelectedAngleTemplateFileName());
        }

        /// <summary>
        /// The wire-cut scrap strategy is the template whose name says 废工序, the name the
        /// rejection messages use.
        /// </summary>
        private bool IsScrapProcessStrategySelected()
        {
            EnsureAngleTemplateList();
            string shown = (CmbAngleTemplate?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;
            return IsAngleStrategyUiSelected() && shown.Contains("废工序");
        }

        /// <summary>
        /// Fixed taper on a two-axis setup (4-axis sync off) cannot carry an angle strategy.
        /// </summary>
        private bool IsTwoAxisFixedTaperBlockingAngleStrategy()
            => ChkTaper?.IsChecked == true && UseTaperCompCheckBox?.IsChecked != true;

        /// <summary>
        /// Unticks a checkbox whose new state conflicts with another setting, without running its
        /// handler again, and tells the user why.
        /// </summary>
        private void RejectCheckBoxSelection(CheckBox box, string action, string conflict, string hint)
        {
            try
            {
                _suppressMutualExclusionHandlers = true;
                box.IsChecked = false;
            }
            finally
            {
                _suppressMutualExclusionHandlers = false;
            }
            UpdateTaperCornerMutualExclusion();
            WriteMutualExclusionWarning(action, conflict, hint);
        }
        #endregion
    }
}

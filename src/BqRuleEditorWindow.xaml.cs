/*
 * A WPF editor for the cutting rules held in the provider's mapping config, organised as material
 * → process group (work mode plus cut count) → thickness grades → cut steps. The three combo boxes
 * pick a process group, whose grades fill the list sorted by minimum height; picking a grade fills
 * the height boxes and the step grid. All edits go straight into the shared config objects, and
 * Save asks the provider to write its rules to the runtime rules file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalneDex
{
    public partial class BqRuleEditorWindow : Window
    {
        private BQTechProvider _provider;
        /// <summary>
        /// Used when the provider has no mapping config yet.
        /// </summary>
        private BqMappingConfig _config;
        
        /// <summary>
        /// When nothing is selected, these fall back to fixed default values; the cut count is
        /// parsed from the item's text.
        /// </summary>
        private string CurrentMaterialName => (CmbMaterial.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "普通料";
        private string CurrentWorkMode => (CmbWorkMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "默认";
        private int CurrentCutCount => int.Parse((CmbCutCount.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "3");

        /// <summary>
        /// Rebuilt on every grade change; the code-change callback looks up the edited row's
        /// position in this collection.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<BqStepUiModel> _uiSteps = new System.Collections.ObjectModel.ObservableCollection<BqStepUiModel>();

        public BqRuleEditorWindow(BQTechProvider provider)
        {
            InitializeComponent();
            _provider = provider;
            _config = _provider.MappingConfig;
            if (_config == null) _config = new BqMappingConfig();
            
            // Runs before the window is loaded, which is why the selection handlers check
            // IsLoaded.
            RefreshGradesList();
        }

        /// <summary>
        /// Merely browsing a material, mode and cut count combination creates and stores an empty
        /// rule and group for it.
        /// </summary>
        private void RefreshGradesList()
        {
            var pg = GetOrCreateProcessGroup(CurrentMaterialName, CurrentWorkMode, CurrentCutCount);
            
            // Clearing first makes the list rebind to the new sorted copy even when the bound
            // source is similar.
            LstGrades.ItemsSource = null;
            LstGrades.ItemsSource = pg.ThicknessGrades.OrderBy(g => g.MinHeight).ToList();
            
            if (LstGrades.Items.Count > 0)
            {
                // This selection change triggers LstGrades_SelectionChanged, which fills the
                // details pane.
                LstGrades.SelectedIndex = 0;
            }
        }

        private BqProcessGroup GetOrCreateProcessGroup(string matName, string mode, int cutCount)
        {
            var mat = GetOrCreateMaterialRule(matName);
            // A group is matched on both mode and cut count, so the same mode with 3 and with 4
            // cuts are separate groups.
            var pg = mat.ProcessGroups.FirstOrDefault(p => p.AlgorithmName == mode && p.CutCount == cutCount);
            if (pg == null)
            {
                pg = new BqProcessGroup { AlgorithmName = mode, CutCount = cutCount };
                mat.ProcessGroups.Add(pg);
            }
            return pg;
        }

        private BqMaterialRule GetOrCreateMaterialRule(string matName)
        {
            var mat = _config.Materials.FirstOrDefault(m => m.MaterialName == matName);
            if (mat == null)
            {
                mat = new BqMaterialRule(matName);
                _config.Materials.Add(mat);
            }
            return mat;
        }

        private void CmbMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshGradesList();
            UpdateDetailsPane();
        }

        private void CmbWorkMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshGradesList();
            UpdateDetailsPane();
        }

        private void CmbCutCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshGradesList();
            UpdateDetailsPane();
        }

        /// <summary>
        /// Fires on user picks and on every programmatic reselect from RefreshGradesList or
        /// BtnAddGrade_Click.
        /// </summary>
        private void LstGrades_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDetailsPane();
        }

        private void UpdateDetailsPane()
        {
            var grade = LstGrades.SelectedItem as BqThicknessGrade;
            if (grade == null)
            {
                TxtMinH.Text = "";
                TxtMaxH.Text = "";
                GridSteps.ItemsSource = null;
                return;
            }

            TxtMinH.Text = grade.MinHeight.ToString();
            TxtMaxH.Text = grade.MaxHeight.ToString();

            // The grade's steps are padded or trimmed to match the cut count: a grade with 2 steps
            // at 3 cuts gains a blank step with index 2, while one with 4 steps loses its last
            // step.
            int cutCount = CurrentCutCount;
            
            while (grade.Steps.Count < cutCount)
            {
                grade.Steps.Add(new BqCutStep { StepIndex = grade.Steps.Count, ConditionCode = "", Offset = 0 });
            }
            while (grade.Steps.Count > cutCount)
            {
                grade.Steps.RemoveAt(grade.Steps.Count - 1);
            }

            // Dynamically attached callback to handle sweeping for DataGrid code changes
            Action<BqStepUiModel> onCodeChanged = senderModel =>
            {
                // A code is read as "C" plus digits or as bare digits; "C12" gives 12 and "7"
                // gives 7, while "C" alone or "X5" yields no number and nothing changes.
                if (string.IsNullOrEmpty(senderModel.ConditionCode)) return;

                string code = senderModel.ConditionCode;
                string digits = "";
                if (code.StartsWith("C") && code.Length > 1)
                {
                    digits = code.Substring(1);
                }
                else if (char.IsDigit(code[0]))
                {
                    digits = code;
                }

                if (int.TryParse(digits, out int codeInt))
                {
                    int idx = _uiSteps.IndexOf(senderModel);
                    if (idx < 0) return;

                    // Sweep subsequent steps linearly from the typed code
                    for (int i = idx + 1; i < _uiSteps.Count; i++)
                    {
                        var nextStep = _uiSteps[i];
                        int nextCodeInt = codeInt + (i - idx);
                        string nextCode = "C" + nextCodeInt.ToString();
                        nextStep.ConditionCode = nextCode;
                    }
                }
            };

            // Each UI model wraps the stored step and receives the provider and callback.
            _uiSteps = new System.Collections.ObjectModel.ObservableCollection<BqStepUiModel>(
                grade.Steps.Select(s => new BqStepUiModel(s, _provider, onCodeChanged))
            );
            
            GridSteps.ItemsSource = _uiSteps;
        }

        /// <summary>
        /// Text that does not parse leaves the old height unchanged; the list is redrawn but not
        /// re-sorted until the next RefreshGradesList.
        /// </summary>
        private void TxtRange_LostFocus(object sender, RoutedEventArgs e)
        {
            var grade = LstGrades.SelectedItem as BqThicknessGrade;
            if (grade == null) return;

            if (double.TryParse(TxtMinH.Text, out double minH)) grade.MinHeight = minH;
            if (double.TryParse(TxtMaxH.Text, out double maxH)) grade.MaxHeight = maxH;

            LstGrades.Items.Refresh(); // Refresh display
        }

        private void BtnAddGrade_Click(object sender, RoutedEventArgs e)
        {
            var pg = GetOrCreateProcessGroup(CurrentMaterialName, CurrentWorkMode, CurrentCutCount);
            
            // The new grade starts at the highest existing max height and spans 10: after a 0–10
            // grade it becomes 10–20 and copies that grade's steps; with no grades it is 0–10 with
            // no steps, padded when displayed.
            var lastGrade = pg.ThicknessGrades.OrderBy(g => g.MaxHeight).LastOrDefault();
            double start = 0;
            if (lastGrade != null)
            {
                start = lastGrade.MaxHeight;
            }

            var newGrade = new BqThicknessGrade { MinHeight = start, MaxHeight = start + 10.0 };
            if (lastGrade != null)
            {
                foreach (var s in lastGrade.Steps)
                {
                    newGrade.Steps.Add(new BqCutStep { StepIndex = s.StepIndex, ConditionCode = s.ConditionCode, Offset = s.Offset });
                }
            }

            pg.ThicknessGrades.Add(newGrade);
            RefreshGradesList();
            // Runs after the refresh, which had selected the first grade, so the new grade ends up
            // selected.
            LstGrades.SelectedItem = newGrade;
        }

        private void BtnRemoveGrade_Click(object sender, RoutedEventArgs e)
        {
            var grade = LstGrades.SelectedItem as BqThicknessGrade;
            if (grade == null) return;

            var pg = GetOrCreateProcessGroup(CurrentMaterialName, CurrentWorkMode, CurrentCutCount);
            pg.ThicknessGrades.Remove(grade);
            
            // Selection then falls back to the first remaining grade, or the pane clears if none
            // remain.
            RefreshGradesList();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            var owner = this.Owner as MainWindow;
            owner?.OpenHelpDocument(@"Docs\30_UserManual\Params\PARAM-BQ-RULES_工艺库编辑.md", true);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                 string path = TechRuntimeFiles.BqMappingRulesPath;
                // Any exception from the save is caught and shown with its message instead of
                // closing the window.
                _provider.SaveMappingRules(path);
                MessageBox.Show("保存成功!", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

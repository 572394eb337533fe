/*
 * Lets the user edit a list of angle zones in a data grid and save them as an angle strategy
 * config. LoadConfig fills the grid's observable collection from a config. The add, remove and
 * move buttons change that collection, and its order is the match priority the evaluator uses.
 * Save and Save As build a new config from the text boxes and rows, write it as JSON, set Result
 * and close the window with a true dialog result; Cancel closes it with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalneDex {

public partial class AngleStrategyEditorWindow : Window {
    /// <summary>
    /// Both save buttons set this before writing, so it is non-null after a failed write too, even
    /// though the window then stays open.
    /// </summary>
    public AngleStrategyConfig? Result { get; private set; }  // null until user saves/applies
    public string? SaveFilePath { get; set; }

    /// <summary>
    /// Bound to the grid, so adding, removing or moving items here updates the rows; row order
    /// becomes the zone order in the saved config.
    /// </summary>
    public ObservableCollection<ZoneViewModel> Zones { get; } = new();

    // 枚举选项（label, value）
    private static readonly (string, CornerStrategy)[] OuterOptions = [
        ("无", CornerStrategy.None),
        ("圆环过切", CornerStrategy.CircularLoop),
        ("直线延时", CornerStrategy.LinearDwell),
        ("三角回路", CornerStrategy.TriangularLoop),
        ("角分线过切", CornerStrategy.BisectorOvercut),
        ("切向弧尖", CornerStrategy.ReverseArcLoop),
        ("真实驻留", CornerStrategy.TrueDwell),
        ("鱼尾回路", CornerStrategy.FishTailLoop),
    ];
    /// <summary>
    /// Supplies the labels for the inner-strategy combo column, as OuterOptions does for the outer
    /// one; each label is paired with the enum value written into the row.
    /// </summary>
    private static readonly (string, ReliefStrategy)[] InnerOptions = [
        ("无", ReliefStrategy.None),
        ("狗骨头", ReliefStrategy.DogBone),
        ("方形避空", ReliefStrategy.CornerCube),
        ("角分线过切", ReliefStrategy.BisectorRelief),
        ("切向弧尖", ReliefStrategy.TangentArchRelief),
    ];

    public AngleStrategyEditorWindow() {
        InitializeComponent();
        // Must follow InitializeComponent, because the combo columns are looked up among the grid
        // columns that the XAML creates.
        SetupDataGridComboColumns();
        DgZones.ItemsSource = Zones;
    }

    /// <summary>
    /// Only the name, version and zones of cfg are read into the window.
    /// </summary>
    public void LoadConfig(AngleStrategyConfig cfg) {
        TxtTemplateName.Text = cfg.Name;
        TxtVersion.Text = cfg.Version;
        Zones.Clear();
        foreach (var rule in cfg.Zones)
            Zones.Add(ZoneViewModel.FromRule(rule));
        TxtStatus.Text = $"已加载 {cfg.Zones.Count} 个区间";
    }

    /// <summary>
    /// The built config holds the trimmed name and version, the rows in grid order and None as both
    /// default strategies; pass overrides stay empty and the default params stay at zero.
    /// </summary>
    private AngleStrategyConfig BuildConfig() => new() {
        Name    = TxtTemplateName.Text.Trim(),
        Version = TxtVersion.Text.Trim(),
        DefaultOuterStrategy = CornerStrategy.None,
        DefaultInnerStrategy = ReliefStrategy.None,
        Zones   = Zones.Select(z => z.ToRule()).ToList(),
    };

    // ── 下拉框列设置（代码填充，避免 XAML 内联字典复杂度） ──
    private void SetupDataGridComboColumns() {
        // Columns are found by header text, so a column whose XAML header differs gets no options.
        // Each option becomes an object with Display and Tag, so the combo shows the label and
        // writes the enum value to the row.
        foreach (var col in DgZones.Columns) {
            if (col is DataGridComboBoxColumn dgCol) {
                if (dgCol.Header?.ToString() == "外角策略") {
                    dgCol.ItemsSource = OuterOptions.Select(o => new { Display = o.Item1, Tag = o.Item2 }).ToList();
                    dgCol.DisplayMemberPath = "Display";
                    dgCol.SelectedValuePath = "Tag";
                } else if (dgCol.Header?.ToString() == "内角策略") {
                    dgCol.ItemsSource = InnerOptions.Select(o => new { Display = o.Item1, Tag = o.Item2 }).ToList();
                    dgCol.DisplayMemberPath = "Display";
                    dgCol.SelectedValuePath = "Tag";
                }
            }
        }
    }

    // ── 按钮事件 ──
    private void BtnAddZone_Click(object sender, RoutedEventArgs e) {
        // A new zone continues from the last row: with no rows, the first zone is 0–45, and after
        // a 0–45 row the next is 45–90. Max is capped at 180, so once a row reaches 180 the next
        // one is 180–180. Both sides start disabled.
        double prevMax = Zones.Count > 0 ? Zones.Last().MaxAngleDeg : 0;
        Zones.Add(new ZoneViewModel {
            Name          = $"Zone{Zones.Count + 1}",
            MinAngleDeg   = prevMax,
            MaxAngleDeg   = Math.Min(prevMax + 45, 180),
            OuterEnabled  = false,
            InnerEnabled  = false,
        });
        TxtStatus.Text = $"已添加区间（共 {Zones.Count} 个）";
    }

    private void BtnRemoveZone_Click(object sender, RoutedEventArgs e) {
        // Does nothing when no row is selected.
        if (DgZones.SelectedItem is ZoneViewModel sel) {
            Zones.Remove(sel);
            TxtStatus.Text = $"已删除区间（剩余 {Zones.Count} 个）";
        }
    }

    private void BtnMoveUp_Click(object sender, RoutedEventArgs e) {
        int idx = DgZones.SelectedIndex;
        // At the top (0) or with no selection (-1) there is nothing to move; afterwards the
        // selection follows the moved row.
        if (idx <= 0) return;
        Zones.Move(idx, idx - 1);
        DgZones.SelectedIndex = idx - 1;
    }

    private void BtnMoveDown_Click(object sender, RoutedEventArgs e) {
        int idx = DgZones.SelectedIndex;
        // Stops at the last row or when no row is selected.
        if (idx < 0 || idx >= Zones.Count - 1) return;
        Zones.Move(idx, idx + 1);
        DgZones.SelectedIndex = idx + 1;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e) {
        Result = BuildConfig();
        // Without a save path, Save only sets Result and closes, without writing a file. A failed
        // write shows the error and keeps the window open.
        if (!string.IsNullOrEmpty(SaveFilePath)) {
            try { AngleStrategyIO.SaveJson(Result, SaveFilePath); TxtStatus.Text = $"已保存到 {System.IO.Path.GetFileName(SaveFilePath)}"; }
            catch (Exception ex) { MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        }
        DialogResult = true;
        Close();
    }

    private void BtnSaveAs_Click(object sender, RoutedEventArgs e) {
        // Starts in the Config folder under the app's base directory and suggests the template
        // name as the file name; on success the chosen path becomes SaveFilePath.
        var dlg = new Microsoft.Win32.SaveFileDialog {
            Title      = "另存为角策略配置",
            Filter     = "JSON 文件|*.json",
            FileName   = TxtTemplateName.Text + ".json",
            InitialDirectory = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config"),
        };
        if (dlg.ShowDialog() == true) {
            Result = BuildConfig();
            try { AngleStrategyIO.SaveJson(Result, dlg.FileName); SaveFilePath = dlg.FileName; TxtStatus.Text = $"已另存为 {System.IO.Path.GetFileName(dlg.FileName)}"; DialogResult = true; Close(); }
            catch (Exception ex) { MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
    private void BtnCancel_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }
}
} // namespace CalneDex

/*
 * Nesting preview and reset for the active document. A preview click lays copies of the generated
 * parts on a sheet read from the UI. It backs up the pre-nesting parts and entity map once in the
 * document runtime, then swaps in the placed parts. Reset swaps the backup back and clears it.
 * Both paths push an undo state, replace the shared part lists through one helper, and refresh
 * simulation, drawing, 3D preview and session. A line overlay of the sheet and its margin area is
 * redrawn whenever the mode or its display option changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 排样：预览、还原与板材轮廓显示
    // ==========================================

    private LinesVisual3D? _nestSheetVisual;

    private NestingConfig ReadNestingConfigFromUi()
    {
        return new NestingConfig
        {
            SheetWidth = ReadRotaryDouble(TxtNestSheetW, 1000.0),
            SheetHeight = ReadRotaryDouble(TxtNestSheetH, 500.0),
            Margin = ReadRotaryDouble(TxtNestMargin, 5.0),
            Spacing = ReadRotaryDouble(TxtNestSpacing, 2.0),
            AllowRotate90 = ChkNestRotate?.IsChecked == true
        };
    }

    /// <summary>
    /// Lays the generated parts (each TxtNestQty times) on the sheet. The parts from before the
    /// first preview are kept in the document, so a repeated preview starts from them again.
    /// </summary>
    private void BtnNestPreview_Click(object sender, RoutedEventArgs e)
    {
        var runtime = ActiveDocument.Runtime;
        // While a preview is shown, the backup is the source rather than the placed copies now in
        // _generatedParts, so a repeated preview never nests already-nested parts.
        bool previewActive = runtime.NestingPreviewActive && runtime.NestingBackupParts != null;
        var sourceParts = previewActive ? runtime.NestingBackupParts! : _generatedParts.ToList();
        if (sourceParts.Count == 0)
        {
            MessageBox.Show("请先生成轨迹，再进行排样。", "排样");
            return;
        }

        // Empty or non-numeric text gives 1; a typed zero or negative number is rejected below.
        int quantity = int.TryParse(TxtNestQty?.Text, out int typed) ? typed : 1;
        if (quantity < 1)
        {
            MessageBox.Show("排样数量必须大于等于 1。", "排样");
            return;
        }

        var config = ReadNestingConfigFromUi();
        // Every source part gets the same quantity and a 1-based label, e.g. three parts with
        // quantity 2 ask for six placements.
        var items = sourceParts.Select((part, index) => new NestingItem(part, quantity, $"零件 {index + 1}")).ToList();
        var result = new SimpleRowNestingEngine().Nest(items, config);
        if (result.Placements.Count == 0)
        {
            MessageBox.Show(string.IsNullOrWhiteSpace(result.Message) ? "板材上放不下任何零件。" : result.Message, "排样");
            return;
        }

        // Undo is pushed only once a result has placements, so a failed attempt leaves no undo
        // step.
        PushUndoState();
        // The backup is taken only on the first preview; overwriting it on a repeat would make
        // reset restore a nested layout.
        if (!previewActive)
        {
            runtime.NestingBackupParts = sourceParts;
            // A copy is kept because the helper clears the live map.
            runtime.NestingBackupEntityMap = new Dictionary<CamPolyline, CamPart>(_entityPartMap);
        }

        var placedParts = result.Placements.Select(p => p.PlacedPart).ToList();
        // Each placed copy is mapped from its bottom and top sources; when one source has several
        // copies, the indexer in the helper leaves the last copy mapped.
        ReplaceGeneratedPartsForNesting(placedParts, placedParts
            .SelectMany(part => new[] { part.SourceBottom, part.SourceTop }.Where(source => source != null).Select(source => (source!, part))));
        runtime.NestingPreviewActive = true;
        RefreshAfterNestingChange();
        WriteLog($"\n[排样] 已放置 {result.Placements.Count} 件，未放置 {result.UnplacedParts.Count} 件，板材利用率 {result.UtilizationRatio:P1}。");
    }

    private void BtnNestReset_Click(object sender, RoutedEventArgs e)
    {
        var runtime = ActiveDocument.Runtime;
        if (!runtime.NestingPreviewActive || runtime.NestingBackupParts == null)
        {
            WriteLog("\n[排样] 当前没有可还原的排样。");
            return;
        }

        PushUndoState();
        // With no stored map the parts come back with an empty entity map.
        var backupMap = runtime.NestingBackupEntityMap ?? new Dictionary<CamPolyline, CamPart>();
        ReplaceGeneratedPartsForNesting(runtime.NestingBackupParts, backupMap.Select(pair => (pair.Key, pair.Value)));
        runtime.NestingBackupParts = null;
        runtime.NestingBackupEntityMap = null;
        runtime.NestingPreviewActive = false;
        RefreshAfterNestingChange();
        WriteLog("\n[排样] 已还原排样前的零件。");
    }

    private void ReplaceGeneratedPartsForNesting(List<CamPart> parts, IEnumerable<(CamPolyline Entity, CamPart Part)> entityMap)
    {
        _generatedParts.Clear();
        _generatedParts.AddRange(parts);
        _entityPartMap.Clear();
        foreach (var (entity, part) in entityMap) _entityPartMap[entity] = part;
        // The placed outlines of the replaced parts are no longer drawn.
        _selectedEntities.RemoveAll(pl => !_loadedEntities.Contains(pl));
        _allParts = new List<CamPart>(_generatedParts);
        // A fixed cutting order names the parts that were replaced.
        ActiveDocument.Runtime.FixedLayoutOrder.Clear();
    }

    private void RefreshAfterNestingChange()
    {
        RebuildSimulationData();
        ApplyNestModeUi();
        DrawResults();
        Update3DPreview();
        SaveLastSession();
    }

    /// <summary>
    /// Reset is offered only while a nesting preview is shown.
    /// </summary>
    private void ApplyNestModeUi()
    {
        bool active = ActiveDocument?.Runtime.NestingPreviewActive == true;
        if (BtnNestReset != null) BtnNestReset.IsEnabled = active;
        if (BtnNestResetTop != null) BtnNestResetTop.IsEnabled = active;
        if (BtnNestPreview != null) BtnNestPreview.Content = active ? "重新排样" : "排样预览";
        RefreshNestSheetOverlay();
    }

    private void OnNestSheetVisualOptionChanged(object sender, RoutedEventArgs e)
    {
        RefreshNestSheetOverlay();
        // Changes made while user config is applied or the UI is initialising are not saved back.
        if (IsLoaded && !_isApplyingUserConfig && !_isInitializingUi) SaveUserConfig();
    }

    /// <summary>
    /// The sheet outline and its usable area inside the margins, shown while a nesting preview is
    /// active and the option is on.
    /// </summary>
    private void RefreshNestSheetOverlay()
    {
        if (modelContainer == null) return;
        // The previous outline is removed first so it disappears when the preview ends or the
        // option is turned off; the same visual object is reused.
        if (_nestSheetVisual != null && modelContainer.Children.Contains(_nestSheetVisual)) modelContainer.Children.Remove(_nestSheetVisual);
        // Only an explicitly unchecked box hides the outline; a missing checkbox still shows it.
        if (ActiveDocument?.Runtime.NestingPreviewActive != true || ChkNestShowSheet?.IsChecked == false) return;

        var config = ReadNestingConfigFromUi();
        var points = new Point3DCollection();
        AddRectangle(0, 0, config.SheetWidth, config.SheetHeight);
        // The inner rectangle is drawn only if the margins leave room, e.g. 1000 x 500 with margin
        // 5: 10 < 500, giving (5,5) to (995,495).
        if (config.Margin > 0 && config.Margin * 2 < Math.Min(config.SheetWidth, config.SheetHeight))
            AddRectangle(config.Margin, config.Margin, config.SheetWidth - config.Margin, config.SheetHeight - config.Margin);
        _nestSheetVisual ??= new LinesVisual3D { Color = Colors.SteelBlue, Thickness = 1 };
        _nestSheetVisual.Points = points;
        modelContainer.Children.Add(_nestSheetVisual);

        void AddRectangle(double x0, double y0, double x1, double y1)
        {
            // The corners sit at z = -0.01, just below the z = 0 plane.
            var corners = new[] { new Point3D(x0, y0, -0.01), new Point3D(x1, y0, -0.01), new Point3D(x1, y1, -0.01), new Point3D(x0, y1, -0.01) };
            for (int i = 0; i < corners.Length; i++)
            {
                points.Add(corners[i]);
                // LinesVisual3D draws each consecutive point pair as one segment, so every edge is
                // added as a pair; the modulo closes the last edge back to the first corner.
                points.Add(corners[(i + 1) % corners.Length]);
            }
        }
    }
}

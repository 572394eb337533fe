using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 轨迹排序与固定切割顺序
    // ==========================================

    // Set while clicks on parts build the fixed cutting order; with insert, picked parts go in
    // after the first picked part of the existing order instead of starting a new order.
    private bool _isFixedLayoutOrderPickMode;
    private bool _isFixedLayoutOrderInsertMode;
    private List<(string Label, SortOption Option)>? _sortOptions;

    private List<CamPart> DocumentFixedLayoutOrder => ActiveDocument.Runtime.FixedLayoutOrder;

    private void BtnSortTop_Click(object sender, RoutedEventArgs e)
    {
        if (_generatedParts.Count == 0)
        {
            WriteLog("\n[排序] 请先生成轨迹。");
            return;
        }

        EnsureSortOptionButtons();
        UpdateFixedOrderStatus();
        SortPopup.PlacementTarget = BtnSortTop;
        SortPopup.Placement = PlacementMode.Bottom;
        SortPopup.IsOpen = true;
        SortPopupPanel.Focus();
    }

    /// <summary>
    /// The sort choices, one button each above the panel's "固定顺序" heading (the popup's title
    /// sits outside the panel); keys 1..n choose them too.
    /// </summary>
    private void EnsureSortOptionButtons()
    {
        if (_sortOptions != null) return;
        _sortOptions = new List<(string, SortOption)>
        {
            ("1  保持生成顺序", new SortOption { Action = () => ApplyToolpathSorter(new PassthroughToolpathSorter(), "保持生成顺序") }),
            ("2  先孔后外形（最短空程）", new SortOption { Action = () => ApplyToolpathSorter(new HoleFirstToolpathSorter(ResolveSortStartPoint()), "先孔后外形") }),
            ("3  交错切割（分散热变形）", new SortOption { Action = () => ApplyToolpathSorter(new InterlacedToolpathSorter(ReadInterlaceSkipFactor(), ResolveSortStartPoint()), "交错切割") })
        };
        for (int i = 0; i < _sortOptions.Count; i++)
        {
            var option = _sortOptions[i].Option;
            var button = new Button { Content = _sortOptions[i].Label, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4) };
            button.Click += (_, _) => option.Action();
            SortPopupPanel.Children.Insert(i, button);
        }
    }

    private void SortPopup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SortPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        int index = e.Key >= Key.D1 && e.Key <= Key.D9 ? e.Key - Key.D1
            : e.Key >= Key.NumPad1 && e.Key <= Key.NumPad9 ? e.Key - Key.NumPad1
            : -1;
        if (_sortOptions != null && index >= 0 && index < _sortOptions.Count)
        {
            _sortOptions[index].Option.Action();
            e.Handled = true;
        }
    }

    private CamVector2? ResolveSortStartPoint() => ActiveDocument.ActiveCoordinateSystem?.StartToolPoint;

    private int ReadInterlaceSkipFactor()
        => int.TryParse(TxtInterlaceSkipFactor?.Text, out int factor) && factor >= 2 ? factor : 2;

    private void ApplyToolpathSorter(IToolpathSorter sorter, string label)
    {
        var sorted = sorter.Sort(_generatedParts.ToList(), GetJobConfigFromUI());
        // A sort replaces any fixed order.
        DocumentFixedLayoutOrder.Clear();
        ApplyPartOrder(sorted);
        SortPopup.IsOpen = false;
        WriteLog($"\n[排序] 已按“{label}”排列 {sorted.Count} 个零件。");
    }

    /// <summary>
    /// Fixed order by containment: inner contours before the ones around them, nearest first.
    /// </summary>
    private void BtnFixedOrderAuto_Click(object sender, RoutedEventArgs e)
    {
        var parts = _generatedParts.ToList();
        var byEntity = new Dictionary<CamPolyline, CamPart>();
        var outlines = new List<CamPolyline>();
        foreach (var part in parts)
        {
            var outline = part.SourceBottom ?? part.Paths.FirstOrDefault();
            if (outline == null || byEntity.ContainsKey(outline)) continue;
            byEntity[outline] = part;
            outlines.Add(outline);
        }

        var sorted = ContainmentTree.Build(outlines).SortByContainmentThenNearest(outlines)
            .Where(byEntity.ContainsKey)
            .Select(outline => byEntity[outline])
            .ToList();
        SetFixedLayoutOrder(sorted, "自动（由内到外）");
    }

    /// <summary>
    /// Fixed order of the shortest route the hole-first sorter finds.
    /// </summary>
    private void BtnFixedOrderShortest_Click(object sender, RoutedEventArgs e)
    {
        var sorted = new HoleFirstToolpathSorter(ResolveSortStartPoint()).Sort(_generatedParts.ToList(), GetJobConfigFromUI());
        SetFixedLayoutOrder(sorted.ToList(), "最短空程");
    }

    private void BtnFixedOrderPick_Click(object sender, RoutedEventArgs e)
    {
        EnterFixedLayoutOrderPickMode(insert: false);
    }

    private void BtnFixedOrderInsert_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentFixedLayoutOrder.Count == 0)
        {
            WriteLog("\n[排序] 还没有固定顺序，请先点选或自动生成顺序。");
            return;
        }

        EnterFixedLayoutOrderPickMode(insert: true);
    }

    private void EnterFixedLayoutOrderPickMode(bool insert)
    {
        if (_generatedParts.Count == 0) return;
        if (!insert) DocumentFixedLayoutOrder.Clear();
        // An insert place picked in an earlier session is not carried over.
        _fixedOrderInsertAfter = null;
        _isFixedLayoutOrderPickMode = true;
        _isFixedLayoutOrderInsertMode = insert;
        SortPopup.IsOpen = false;
        Cursor = Cursors.Hand;
        UpdateFixedOrderStatus();
        WriteLog(insert
            ? "\n[排序] 插入模式：先点已排序的零件，再依次点要排在它后面的零件，Esc 结束。"
            : "\n[排序] 点选模式：按切割顺序依次点击零件，Esc 结束。");
    }

    /// <summary>
    /// Leaves the pick mode and applies the order picked so far; false when the mode was not on.
    /// </summary>
    private bool TryExitFixedLayoutOrderPickMode(string message, bool writeLog)
    {
        if (!_isFixedLayoutOrderPickMode) return false;
        _isFixedLayoutOrderPickMode = false;
        _isFixedLayoutOrderInsertMode = false;
        Cursor = Cursors.Arrow;
        if (DocumentFixedLayoutOrder.Count > 0) ApplyPartOrder(DocumentFixedLayoutOrder.ToList());
        UpdateFixedOrderStatus();
        if (writeLog) WriteLog($"\n[排序] {message}（已定 {DocumentFixedLayoutOrder.Count}/{_generatedParts.Count} 个零件）");
        return true;
    }

    private void SetFixedLayoutOrder(List<CamPart> order, string label)
    {
        TryExitFixedLayoutOrderPickMode(string.Empty, false);
        DocumentFixedLayoutOrder.Clear();
        DocumentFixedLayoutOrder.AddRange(order);
        ApplyPartOrder(order);
        SortPopup.IsOpen = false;
        UpdateFixedOrderStatus();
        WriteLog($"\n[排序] 固定顺序：{label}，共 {order.Count} 个零件。");
    }

    /// <summary>
    /// Reorders the generated parts: the given ones first in the given order, the rest after them
    /// as they were. The simulation and the NC program take the parts in this order.
    /// </summary>
    private void ApplyPartOrder(IReadOnlyList<CamPart> order)
    {
        var ordered = order.Where(_generatedParts.Contains).Distinct().ToList();
        ordered.AddRange(_generatedParts.Where(part => !ordered.Contains(part)));
        _generatedParts.Clear();
        _generatedParts.AddRange(ordered);
        _allParts = new List<CamPart>(_generatedParts);
        RebuildSimulationData();
        DrawResults();
        SaveLastSession();
    }

    private void UpdateFixedOrderStatus()
    {
        if (TxtFixedOrderStatus == null) return;
        TxtFixedOrderStatus.Text = _isFixedLayoutOrderPickMode
            ? $"{(_isFixedLayoutOrderInsertMode ? "插入" : "点选")}中：已定 {DocumentFixedLayoutOrder.Count}/{_generatedParts.Count}"
            : DocumentFixedLayoutOrder.Count > 0
                ? $"固定顺序：{DocumentFixedLayoutOrder.Count}/{_generatedParts.Count} 个零件"
                : "未设置固定顺序";
    }
}

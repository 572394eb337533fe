using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalneDex;

public partial class MainWindow
{
    // 左边栏未固定时收起后仍露出的宽度，鼠标移入此处即展开。
    private const double LeftToolbarPeekWidth = 10.0;
    // 弹窗与工作区边缘保持的距离，与空格键打开参数控制台时相同。
    private const double ConfigPopupScreenMargin = 10.0;
    private const double ConfigPopupBottomMargin = 40.0;

    private bool _isLeftToolbarHovered;
    private bool _isConfigPopupPinned;
    private bool _isDraggingConfigPopup;
    private Point _configDragStartScreen;
    private double _configDragStartHorizontalOffset;
    private double _configDragStartVerticalOffset;

    #region 工具栏布局
    private void CmbToolbarLayout_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyToolbarLayout();
        SaveUserConfig();
    }

    /// <summary>
    /// Full（1）：绘图与加工工具放在顶部工具栏；Simple（0）：顶部只留文件与仿真，工具移到可滚动的左边栏。
    /// </summary>
    private void ApplyToolbarLayout()
    {
        if (AdaptiveToolBarPanel == null) return;
        var layout = (WorkspaceToolbarLayout)Math.Clamp(CmbToolbarLayout?.SelectedIndex ?? (int)WorkspaceToolbarLayout.Full, 0, 1);
        bool useLeftToolbar = layout == WorkspaceToolbarLayout.Simple;

        // 面板可能由布局放在 Panel、Border 或 ContentControl 中，先从原处取下。
        switch (AdaptiveToolBarPanel.Parent)
        {
            case Panel panel: panel.Children.Remove(AdaptiveToolBarPanel); break;
            case Decorator decorator: decorator.Child = null; break;
            case ContentControl content: content.Content = null; break;
        }

        if (useLeftToolbar)
        {
            AdaptiveToolBarPanel.Orientation = Orientation.Vertical;
            LeftToolBarHost.Children.Add(AdaptiveToolBarPanel);
        }
        else
        {
            AdaptiveToolBarPanel.Orientation = Orientation.Horizontal;
            var topHost = TopAdaptiveToolBarSeparator.Parent as Panel ?? TopToolBarHost;
            int index = topHost.Children.IndexOf(TopAdaptiveToolBarSeparator);
            topHost.Children.Insert(index >= 0 ? index + 1 : topHost.Children.Count, AdaptiveToolBarPanel);
        }

        TopAdaptiveToolBarSeparator.Visibility = useLeftToolbar ? Visibility.Collapsed : Visibility.Visible;
        LeftToolBarPanel.Visibility = useLeftToolbar ? Visibility.Visible : Visibility.Collapsed;
        UpdateLeftToolbarSlide();
    }
    #endregion

    #region 左边栏固定与悬停
    private void BtnLeftToolbarPin_Click(object sender, RoutedEventArgs e)
    {
        _isLeftToolbarPinned = BtnLeftToolbarPin.IsChecked == true;
        UpdateLeftToolbarSlide();
        SaveUserConfig();
    }

    private void LeftToolBarPanel_MouseEnter(object sender, MouseEventArgs e)
    {
        _isLeftToolbarHovered = true;
        UpdateLeftToolbarSlide();
    }

    private void LeftToolBarPanel_MouseLeave(object sender, MouseEventArgs e)
    {
        _isLeftToolbarHovered = false;
        UpdateLeftToolbarSlide();
    }

    /// <summary>
    /// 固定时左边栏占住自己那一列的宽度；未固定时收到左侧只露一条边（负右边距把该列让给视口），悬停时浮在视口上展开。
    /// </summary>
    private void UpdateLeftToolbarSlide()
    {
        if (LeftToolBarPanel == null || LeftToolBarPanelTranslate == null) return;
        BtnLeftToolbarPin.IsChecked = _isLeftToolbarPinned;
        double width = LeftToolBarPanel.ActualWidth;
        if (_isLeftToolbarPinned || width <= LeftToolbarPeekWidth)
        {
            LeftToolBarPanel.Margin = new Thickness(0);
            LeftToolBarPanelTranslate.X = 0;
            return;
        }

        double hidden = width - LeftToolbarPeekWidth;
        LeftToolBarPanel.Margin = new Thickness(0, 0, -hidden, 0);
        Panel.SetZIndex(LeftToolBarPanel, 1);
        LeftToolBarPanelTranslate.X = _isLeftToolbarHovered ? 0 : -hidden;
    }
    #endregion

    #region 滚轮浏览工具栏
    // 顶部工具栏只有横向滚动：竖直滚轮换成左右移动。
    private void ToolBarScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer || viewer.ScrollableWidth <= 0) return;
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    // 左边栏与操作指南共用：在内容较长时按滚轮纵向滚动，不把滚轮交给里面的控件。
    private void LeftToolBarScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer || viewer.ScrollableHeight <= 0) return;
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }
    #endregion

    #region 窗口尺寸与界面布局
    private void WorkspaceRootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateInterfaceLayout();
    }

    /// <summary>
    /// 按当前厂家和窗口尺寸整理界面：刀次表表头（HB 凸模 + 凹模，BQ 单表）、左边栏高度与收起位置、
    /// 已打开的参数控制台保持在显示器工作区内。
    /// </summary>
    private void UpdateInterfaceLayout()
    {
        bool isBq = _currentProvider is BQTechProvider;
        if (HeaderGridHB != null) HeaderGridHB.Visibility = isBq ? Visibility.Collapsed : Visibility.Visible;
        if (HeaderGridBQ != null) HeaderGridBQ.Visibility = isBq ? Visibility.Visible : Visibility.Collapsed;
        if (PanelPunchTitle != null) PanelPunchTitle.Visibility = isBq ? Visibility.Collapsed : Visibility.Visible;
        if (PanelDieSection != null) PanelDieSection.Visibility = isBq ? Visibility.Collapsed : Visibility.Visible;
        if (BtnEditRules != null) BtnEditRules.Visibility = isBq ? Visibility.Visible : Visibility.Collapsed;

        if (WorkspaceRootGrid != null && WorkspaceRootGrid.ActualHeight > 0 && LeftToolBarScrollViewer != null)
        {
            LeftToolBarScrollViewer.MaxHeight = WorkspaceRootGrid.ActualHeight;
        }
        UpdateLeftToolbarSlide();

        if (ConfigPopup != null && ConfigPopup.IsOpen)
        {
            AdjustConfigPopupToWorkArea();
        }
    }
    #endregion

    #region 旋转轴页开关
    private void ChkRotaryAxisPageEnabled_CheckedChanged(object sender, RoutedEventArgs e)
    {
        ApplyRotaryAxisPageVisibility();
        if (_isApplyingUserConfig) return;
        RefreshRotaryIndexingUiState();
        SaveUserConfig();
    }

    /// <summary>
    /// 把当前零件、工艺缺省值和旋转轴配置交给圆柱展开面板；选中零件时只交选中的零件。
    /// </summary>
    private void ConfigureCylindricalWrapPanel(bool generatePreview)
    {
        if (CylindricalWrapPanel == null) return;
        var parts = ResolveSelectedRotaryTargetParts();
        if (parts.Count == 0 && _generatedParts != null) parts = _generatedParts.ToList();

        var mainPass = _uiPassListPunch?.FirstOrDefault(p => p.PassIndex == 1) ?? _uiPassListPunch?.FirstOrDefault();
        double? wireDiameter = double.TryParse(TxtWireDia?.Text, out double wire) ? wire : null;
        CylindricalWrapPanel.Configure(
            parts,
            ActiveDocument?.ActiveCoordinateSystem?.Origin ?? CamVector2.Zero,
            mainPass?.CodeName,
            mainPass?.Offset,
            wireDiameter,
            BuildRotaryIndexingConfigFromUi(),
            GetJobConfigFromUI(),
            preferProfileMode: (CmbRotaryFunctionMode?.SelectedIndex ?? 0) == 2,
            generatePreview: generatePreview);
    }
    #endregion

    #region 参数控制台弹窗
    private void ConfigPopup_Opened(object? sender, EventArgs e)
    {
        // 是否关闭由本窗口决定（固定按钮、空格、Esc、点在弹窗外），不交给 Popup 自动关闭。
        ConfigPopup.StaysOpen = true;
        BtnPin.IsChecked = _isConfigPopupPinned;
        // 内容此时还未布局，待布局完成后再按实际高度放回工作区。
        Dispatcher.BeginInvoke(new Action(AdjustConfigPopupToWorkArea), DispatcherPriority.Loaded);
    }

    private void ConfigPopup_Closed(object? sender, EventArgs e)
    {
        EndConfigPopupDrag();
        if (ConsoleGuideBorder != null) ConsoleGuideBorder.Visibility = Visibility.Collapsed;
        // 键盘焦点回到主窗口，快捷键继续有效。
        Keyboard.Focus(this);
    }

    private void BtnPin_Click(object sender, RoutedEventArgs e)
    {
        _isConfigPopupPinned = BtnPin.IsChecked == true;
    }

    private void ConfigBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ConfigPopup.IsOpen || sender is not UIElement header) return;
        _isDraggingConfigPopup = true;
        _configDragStartScreen = ToDeviceIndependentScreenPoint(header, e.GetPosition(header));
        _configDragStartHorizontalOffset = ConfigPopup.HorizontalOffset;
        _configDragStartVerticalOffset = ConfigPopup.VerticalOffset;
        header.CaptureMouse();
        e.Handled = true;
    }

    private void ConfigBorder_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingConfigPopup || sender is not UIElement header) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndConfigPopupDrag();
            return;
        }

        Point current = ToDeviceIndependentScreenPoint(header, e.GetPosition(header));
        ConfigPopup.HorizontalOffset = _configDragStartHorizontalOffset + (current.X - _configDragStartScreen.X);
        ConfigPopup.VerticalOffset = _configDragStartVerticalOffset + (current.Y - _configDragStartScreen.Y);
    }

    private void ConfigBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingConfigPopup) return;
        EndConfigPopupDrag();
        AdjustConfigPopupToWorkArea();
        e.Handled = true;
    }

    private void EndConfigPopupDrag()
    {
        _isDraggingConfigPopup = false;
        if (ConfigDragHeader != null && ConfigDragHeader.IsMouseCaptured) ConfigDragHeader.ReleaseMouseCapture();
    }

    // 弹窗在 Absolute 放置下的偏移是 DIP，而 PointToScreen 给的是像素。
    private Point ToDeviceIndependentScreenPoint(Visual relativeTo, Point point)
    {
        Point px = relativeTo.PointToScreen(point);
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(px.X / dpi.DpiScaleX, px.Y / dpi.DpiScaleY);
    }

    /// <summary>
    /// 把已打开的参数控制台放回其所在显示器的工作区：限制最大高度，并让左上角落在边距以内。
    /// </summary>
    private void AdjustConfigPopupToWorkArea()
    {
        // 偏移只在绝对放置（空格键按鼠标位置打开）时是屏幕坐标。
        if (ConfigPopup == null || !ConfigPopup.IsOpen || ConfigBorder == null
            || ConfigPopup.Placement != PlacementMode.Absolute) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var popupPx = new Point(ConfigPopup.HorizontalOffset * dpi.DpiScaleX, ConfigPopup.VerticalOffset * dpi.DpiScaleY);
        Rect workArea = GetCurrentMonitorWorkArea(popupPx, dpi.DpiScaleX, dpi.DpiScaleY);

        double availableHeight = workArea.Height - ConfigPopupBottomMargin;
        if (availableHeight > 0) ConfigBorder.MaxHeight = availableHeight;
        ConfigBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = ConfigBorder.ActualWidth > 0 ? ConfigBorder.ActualWidth : ConfigBorder.DesiredSize.Width;
        double height = Math.Min(ConfigBorder.ActualHeight > 0 ? ConfigBorder.ActualHeight : ConfigBorder.DesiredSize.Height, Math.Max(0, availableHeight));

        double minLeft = workArea.Left + ConfigPopupScreenMargin;
        double maxLeft = Math.Max(minLeft, workArea.Right - width - ConfigPopupScreenMargin);
        double minTop = workArea.Top + ConfigPopupScreenMargin;
        double maxTop = Math.Max(minTop, workArea.Bottom - height - ConfigPopupBottomMargin);
        ConfigPopup.HorizontalOffset = Math.Clamp(ConfigPopup.HorizontalOffset, minLeft, maxLeft);
        ConfigPopup.VerticalOffset = Math.Clamp(ConfigPopup.VerticalOffset, minTop, maxTop);
    }

    /// <summary>
    /// 点在参数控制台以外时关闭未固定的控制台；点在文本框以外时结束文本框编辑，让其 LostFocus 提交数值。
    /// </summary>
    private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ConfigPopup.IsOpen && !_isConfigPopupPinned && !ConfigBorder.IsMouseOver)
        {
            ConfigPopup.IsOpen = false;
        }

        // 点到的若是另一个文本框，它随后会自己取得焦点。
        if (Keyboard.FocusedElement is TextBox focusedBox && !focusedBox.IsMouseOver)
        {
            Keyboard.Focus(this);
        }
    }
    #endregion
}

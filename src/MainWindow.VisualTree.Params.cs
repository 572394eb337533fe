/*
 * Builds the pages of the parameter console in code and adds them to TabMainParams.
 * BuildMainParamTabs calls one page builder per tab and wraps each result in a scrolling page.
 * Each builder takes the window's named controls, fills combo boxes in an item order that other
 * code reads as indexes or enum values, and nests the controls in GroupBoxes, rows and stacks. The
 * pass table uses code-built data templates bound to PassUiModel, and ConditionFieldConverter
 * reads ConditionParams fields by name. A WPF element can have only one parent, so the builders
 * place each named control once and can run only one time.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CalneDex;

/// <summary>
/// The pages of the parameter console (TabMainParams). The tab headers are matched as strings by
/// FindMainParamTab and UpdateConsoleGuideUI, and each page holds the controls that
/// UpdateConsoleGuideUI describes for it.
/// </summary>
public partial class MainWindow : Window
{
    // Pass table columns: name, code, the physical columns of ConditionParams, offset. The first
    // four physical columns are shared; the HB and BQ libraries each add four of their own.
    private static readonly string[] PassCommonColumns = { "ON", "OFF", "IP", "SV" };
    /// <summary>
    /// Each string here is both the header text of a column and the name of the ConditionParams
    /// field that ConditionFieldConverter reads for it. A name with no matching public field gives
    /// an empty cell.
    /// </summary>
    private static readonly string[] PassHbColumns = { "OV", "WT", "WF", "WA" };
    /// <summary>
    /// Every row carries cells for all twelve parameter columns. The BQ cells follow HeaderGridBQ's
    /// visibility, so only one library's four extra columns show at a time.
    /// </summary>
    private static readonly string[] PassBqColumns = { "GP", "V", "SW", "FT" };
    /// <summary>
    /// The header and the row template take their widths from these same constants, which keeps the
    /// columns aligned. With one library's columns hidden, a row is 44 + 70 + 8 × 42 + 62 = 512
    /// wide.
    /// </summary>
    private const double PassNameWidth = 44, PassCodeWidth = 70, PassParamWidth = 42, PassOffsetWidth = 62;

    /// <summary>
    /// The order of Items.Add sets the tab order, and SelectedIndex 0 opens on the first page
    /// added.
    /// </summary>
    private void BuildMainParamTabs()
    {
        // Unlike the other pages, the rotary and debug tabs are the window's named TabItems, so
        // header, content and visibility are set on those fields. The rotary tab starts collapsed.
        TabRotary.Header = "旋转轴设置";
        TabRotary.Content = UiPage(BuildRotaryPage());
        TabRotary.Visibility = Visibility.Collapsed;
        TabDebugSettings.Header = "调试设置";
        TabDebugSettings.Content = UiPage(BuildDebugPage());
        TabMainParams.Items.Add(new TabItem { Header = "基础设置", Content = UiPage(BuildBasicPage()) });
        TabMainParams.Items.Add(new TabItem { Header = "加工参数", Content = UiPage(BuildPassTablePage()) });
        TabMainParams.Items.Add(new TabItem { Header = "高级设置", Content = UiPage(BuildAdvancedPage()) });
        TabMainParams.Items.Add(TabRotary);
        TabMainParams.Items.Add(TabDebugSettings);
        TabMainParams.Items.Add(new TabItem { Header = "系统设置", Content = UiPage(BuildSystemPage()) });
        TabMainParams.SelectedIndex = 0;
    }

    /// <summary>
    /// Fills the combo boxes before placing them, then returns five stacked sections: work, skim
    /// plan, lead-in with tabs and stops, taper, and strategy.
    /// </summary>
    private UIElement BuildBasicPage()
    {
        // The matched process name is shown in a read-only box inside GrpMatchId.
        TxtRawTechName.IsReadOnly = true;
        UiFill(GrpMatchId, UiField("匹配工艺", TxtRawTechName, 140));
        // HB material names as VendorDbLoader names them; the readers take the item Content.
        UiCombo(CmbMaterial, "钢", "硬质合金", "铜", "铝", "石墨", "PCD");
        // These labels are named TextBlocks placed with UiLabelFixed, rather than the plain
        // strings that UiField takes.
        TxtLabelGuideState.Text = "工作方式";
        // Index is cast to WireGuideState: Closed, UpperOpen, LowerOpen, BothOpen.
        UiCombo(CmbGuideState, "封闭", "上开放", "下开放", "上下开放");
        TxtLabelWireDia.Text = "丝径(mm)";
        var work = UiGroup("工件参数", BtnHelpParamTech,
            GrpMatchId,
            UiField("材料", CmbMaterial),
            UiRow(UiLabelFixed(TxtLabelGuideState), UiWidth(CmbGuideState, 90)),
            UiField("厚度(mm)", TxtHeight),
            UiRow(UiLabelFixed(TxtLabelWireDia), UiWidth(TxtWireDia, 90)));

        // Index = number of skims after the main cut.
        UiCombo(CmbSkimCount, "仅主割", "一修一", "一修二", "一修三", "一修四");
        // BorderSkimPlanPanel holds the skim group as its Child. The border itself, not the group,
        // goes into the page stack.
        BorderSkimPlanPanel.Child = UiGroup("修刀方案", BtnHelpParamSkim, UiField("修刀次数", CmbSkimCount));

        // UI order 0 normal (mode 1), 1 tangent (mode 0), 2 arc entry (mode 2, internal builds).
        UiCombo(CmbOpenLeadMode, "法线延长", "切线延长", "进刀圆弧");
        var lead = UiGroup("进退刀", BtnHelpParamLead,
            UiField("引线长度(mm)", TxtLeadLen),
            UiField("退出长度(mm)", TxtExitLen),
            UiField("开放轮廓引线", CmbOpenLeadMode),
            UiText(ChkOpenRecip, "开放轮廓往返切割"),
            UiText(ChkOpenEndPause, "开放轮廓末端暂停"),
            UiText(ChkReturnToThreadingHole, "切割前回到穿丝孔"));

        // StayLengthMode order: AbsoluteMm, EndSegmentPercent. TabShape order: Straight, Wedge.
        UiCombo(CmbStayLengthMode, "绝对值(mm)", "末段百分比(%)");
        UiCombo(CmbTabShape, "直口", "楔形");
        TxtResidualCutoffOffset.ToolTip = "留空时使用引线长度";
        // The cutoff, wedge and anti-drop controls are filled into their own named panels, which
        // the tabs group then lists. PanelTabWedge sits inside GrpTabMain.
        UiFill(GrpTabCutoff, UiText(ChkCutoffEnable, "残料割断"), UiField("割断偏移(mm)", TxtResidualCutoffOffset));
        UiFill(PanelTabWedge, UiField("楔角(°)", TxtTabWedgeAngle, 60), UiField("楔长(mm)", TxtTabWedgeLen, 60));
        UiFill(GrpTabMain, UiField("割断形状", CmbTabShape), UiText(ChkUseFinish, "割断后精修"), PanelTabWedge);
        UiFill(PanelAntiDropToggle, UiText(ChkAntiDropEnable, "防跌落"));
        UiFill(PanelAntiDropDistance, UiField("防跌落距离(mm)", TxtAntiDropDist));
        // On the stay-length row, TxtStayLen and CmbStayLengthMode sit side by side; the combo
        // decides whether the length reads as millimetres or as a percentage.
        var tabs = UiGroup("留料与防跌落", BtnHelpParamEvent,
            UiText(ChkTabEnable, "启用留料"),
            UiRow(UiLabelFixed(new TextBlock { Text = "留料长度" }), UiWidth(TxtStayLen, 60), UiWidth(CmbStayLengthMode, 110)),
            UiText(ChkTabHandlingPause, "留料处理暂停 (M00)"),
            GrpTabCutoff,
            GrpTabMain,
            PanelAntiDropToggle,
            PanelAntiDropDistance,
            UiText(ChkDieTakeSlugPauseEnable, "凹模取废料暂停"));

        // CustomStopMode order: Absolute, Percent.
        UiCombo(CmbCustomStopMode, "距离(mm)", "百分比(%)");
        TxtCustomStopLength.Text = "—";
        // Each stop row gets a remove button whose Tag carries its item (BuildCustomStopTemplate).
        LstCustomStops.ItemTemplate = BuildCustomStopTemplate();
        UiFill(GrpCustomStop,
            UiRow(UiLabelFixed(new TextBlock { Text = "主割长度" }), TxtCustomStopLength),
            UiRow(UiWidth(CmbCustomStopMode, 100), UiWidth(TxtCustomStopValue, 70), UiText(BtnAddCustomStop, "添加停点")),
            LstCustomStops);
        var stops = UiGroup("M00 停点", BtnHelpCustomStop,
            new TextBlock { Text = "选中一条轮廓后，按主割长度添加暂停点", Foreground = Brushes.DimGray },
            GrpCustomStop);

        // UKeySyncMode order: DefaultSync, AutoFill, SmartSmooth, FeatureSkeleton.
        UiCombo(CmbUKeySyncMode, "默认同步(点对点)", "自动补点", "智能平滑", "特征骨架");
        TxtVarTaperSummary.Foreground = Brushes.DimGray;
        TxtVarTaperSummary.TextWrapping = TextWrapping.Wrap;
        var taper = UiGroup("锥度与异形", BtnHelpTaperPanel,
            UiRow(UiWidth(UiText(ChkTaper, "固定锥度(°)"), 110), UiWidth(TxtTaper, 70)),
            UiRow(UiWidth(UiText(ChkTaperComp, "锥度补偿"), 110), UiWidth(TxtTaperComp, 70)),
            UiRow(UiWidth(UiText(ChkVariableTaper, "变锥度"), 110), UiText(BtnEditTaperZones, "编辑分区…")),
            TxtVarTaperSummary,
            UiText(UseTaperCompCheckBox, "启用 4轴异形 (XY-UV)"),
            UiField("4轴同步方式", CmbUKeySyncMode, 140),
            UiText(ChkUKeySlantThreading, "4轴斜穿丝"));

        // A null help button leaves the header as a plain string.
        var strategy = UiGroup("角策略与自交修剪", null,
            BuildStrategyGrid(),
            UiRow(UiText(ChkSelfIntersectionTrim, "大补偿自交修剪"), UiText(BtnHelpSelfIntersectTrim, "?")),
            UiText(ChkShowSimSweep, "仿真时显示扫掠面"));

        // The console guide describes lead-in/out, tabs and M00 stops as one section.
        var leadAndTabs = UiGroup("进退刀与留料", null, lead, tabs, stops);
        return UiStack(work, BorderSkimPlanPanel, leadAndTabs, taper, strategy);
    }

    /// <summary>
    /// The result is a two-level layout. GridBasicStrategy holds a header row and one row per pass
    /// with outer- and inner-corner controls. An outer grid places it in column 0, a 12-wide gap in
    /// column 1 and the template group in the star column 2.
    /// </summary>
    private UIElement BuildStrategyGrid()
    {
        TxtHeaderExt.Text = "外角处理";
        TxtHeaderInt.Text = "内角处理";
        // Only the columns are added here; UiCell adds the rows as the cells need them.
        for (int c = 0; c < 3; c++) GridBasicStrategy.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        UiCell(GridBasicStrategy, new TextBlock { Text = "刀次" }, 0, 0);
        UiCell(GridBasicStrategy, TxtHeaderExt, 0, 1);
        UiCell(GridBasicStrategy, TxtHeaderInt, 0, 2);
        // Each tuple ties one pass to its outer and inner checkbox and parameter box. Row 0 holds
        // the headers, so entry i goes to grid row i + 1: the third entry lands in row 3.
        var rows = new (string Pass, CheckBox Ext, TextBox ExtParam, CheckBox Int, TextBox IntParam)[]
        {
            ("主割", ChkExtMain, TxtParamExtMain, ChkIntMain, TxtParamIntMain),
            ("修一", ChkExt1, TxtParamExt1, ChkInt1, TxtParamInt1),
            ("修二", ChkExt2, TxtParamExt2, ChkInt2, TxtParamInt2),
            ("修三", ChkExt3, TxtParamExt3, ChkInt3, TxtParamInt3),
            ("修四", ChkExt4, TxtParamExt4, ChkInt4, TxtParamInt4),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            var r = rows[i];
            UiCell(GridBasicStrategy, new TextBlock { Text = r.Pass, VerticalAlignment = VerticalAlignment.Center }, i + 1, 0);
            UiCell(GridBasicStrategy, UiRow(r.Ext, UiWidth(r.ExtParam, 50)), i + 1, 1);
            UiCell(GridBasicStrategy, UiRow(r.Int, UiWidth(r.IntParam, 50)), i + 1, 2);
        }

        BorderAngleTemplatePanel.Child = UiStack(
            UiRow(new TextBlock { Text = "模板 ", VerticalAlignment = VerticalAlignment.Center }, UiWidth(CmbAngleTemplate, 150)),
            UiRow(UiText(BtnLoadAngleTemplate, "加载"), UiText(BtnEditAngleTemplate, "编辑"), UiText(BtnHelpAngleTemplate, "?")));
        GrpStrategyDetail.Header = "角策略模板";
        GrpStrategyDetail.Content = BorderAngleTemplatePanel;

        // ColStrategyGap and ColStrategyDetail are named ColumnDefinitions, so their widths are
        // set here. The star width gives the template group all the width the strategy grid
        // leaves.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColStrategyGap.Width = new GridLength(12);
        ColStrategyDetail.Width = new GridLength(1, GridUnitType.Star);
        grid.ColumnDefinitions.Add(ColStrategyGap);
        grid.ColumnDefinitions.Add(ColStrategyDetail);
        UiCell(grid, GridBasicStrategy, 0, 0);
        UiCell(grid, GrpStrategyDetail, 0, 2);
        return grid;
    }

    /// <summary>
    /// The HB and BQ headers are stacked together with the BQ one collapsed, so the table opens
    /// with HB columns. Both the punch and die lists share one row template.
    /// </summary>
    private UIElement BuildPassTablePage()
    {
        UiFill(PanelPunchTitle, new TextBlock { Text = "凸模刀次参数", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        BuildPassHeader(HeaderGridHB, PassHbColumns);
        BuildPassHeader(HeaderGridBQ, PassBqColumns);
        // Collapsing this header also collapses the BQ cells of every row, through the Visibility
        // binding in PassParamCell.
        HeaderGridBQ.Visibility = Visibility.Collapsed;
        // A DataTemplate is instantiated once per item, so the punch and die ItemsControls can
        // share the same one.
        var rowTemplate = BuildPassRowTemplate();
        IcParamsPunch.ItemTemplate = rowTemplate;
        IcParamsDie.ItemTemplate = rowTemplate;
        // The die table exists only for the HB library, so its header is the HB one.
        UiFill(PanelDieSection,
            new TextBlock { Text = "凹模刀次参数", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) },
            BuildPassHeader(new Grid(), PassHbColumns),
            IcParamsDie);
        return UiStack(PanelPunchTitle, HeaderGridHB, HeaderGridBQ, IcParamsPunch, PanelDieSection,
            new TextBlock { Text = "修改代号或偏移后按 Enter 生效", Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) });
    }

    /// <summary>
    /// Adds one bold header row to the given grid and returns that grid, so a caller can build it
    /// inline. The row has 11 labels: name, code, four common, four library columns and offset.
    /// </summary>
    private static Grid BuildPassHeader(Grid grid, string[] modeColumns)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        void Add(string text, double width) => row.Children.Add(new TextBlock { Text = text, Width = width, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
        Add("刀次", PassNameWidth);
        Add("代号", PassCodeWidth);
        foreach (var c in PassCommonColumns.Concat(modeColumns)) Add(c, PassParamWidth);
        Add("偏移H", PassOffsetWidth);
        grid.Children.Add(row);
        return grid;
    }

    /// <summary>
    /// One row per PassUiModel: name, editable code and offset, and the physical parameters of
    /// its ConditionParams. The HB and BQ columns follow the visibility of their header grids.
    /// </summary>
    private DataTemplate BuildPassRowTemplate()
    {
        // The cells are appended in the same order and with the same widths as BuildPassHeader's
        // labels.
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetValue(FrameworkElement.WidthProperty, PassNameWidth);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(PassUiModel.PassName)) { Mode = BindingMode.OneWay });
        row.AppendChild(name);

        var code = PassTextBox(nameof(PassUiModel.CodeName), PassCodeWidth);
        // The code box is disabled whenever the model reports IsCodeEditable false.
        code.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(PassUiModel.IsCodeEditable)) { Mode = BindingMode.OneWay });
        row.AppendChild(code);

        // Common cells get no header, so they always show. The HB and BQ cells bind to their
        // header grid's visibility, and a collapsed cell takes no width.
        foreach (var c in PassCommonColumns) row.AppendChild(PassParamCell(c, null));
        foreach (var c in PassHbColumns) row.AppendChild(PassParamCell(c, HeaderGridHB));
        foreach (var c in PassBqColumns) row.AppendChild(PassParamCell(c, HeaderGridBQ));
        // The offset is edited through the same TwoWay box as the code.
        row.AppendChild(PassTextBox(nameof(PassUiModel.Offset), PassOffsetWidth));
        return new DataTemplate(typeof(PassUiModel)) { VisualTree = row };
    }

    /// <summary>
    /// Builds a TextBox bound TwoWay to the given path. TextBox.Text writes back on lost focus by
    /// default; the Enter handler pushes the text to the model at once.
    /// </summary>
    private static FrameworkElementFactory PassTextBox(string path, double width)
    {
        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetValue(FrameworkElement.WidthProperty, width);
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        // Enter commits the cell, as the page's guide says; leaving the cell commits as well.
        box.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((s, e) =>
        {
            // GetBindingExpression returns null when the box has no Text binding, and the
            // null-conditional then skips the update.
            if (e.Key == Key.Enter && s is TextBox t) t.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }));
        return box;
    }

    /// <summary>
    /// Binds the whole Params object and lets the converter pick one field by name. The binding
    /// watches only the Params property, so a field changed in place on the same object does not
    /// refresh the cell.
    /// </summary>
    private static FrameworkElementFactory PassParamCell(string field, Grid? header)
    {
        var cell = new FrameworkElementFactory(typeof(TextBlock));
        cell.SetValue(FrameworkElement.WidthProperty, PassParamWidth);
        cell.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        cell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        cell.SetBinding(TextBlock.TextProperty, new Binding(nameof(PassUiModel.Params))
        {
            Mode = BindingMode.OneWay,
            Converter = ConditionFieldConverter.Instance,
            ConverterParameter = field
        });
        // The binding path is the string "Visibility" with the header grid as its source. Since
        // Visibility is a dependency property, changing the header's visibility later updates
        // every cell bound to it.
        if (header != null)
            cell.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(Visibility)) { Source = header });
        return cell;
    }

    /// <summary>ConditionParams holds fields, which WPF cannot bind; this reads one by name.</summary>
    private sealed class ConditionFieldConverter : IValueConverter
    {
        /// <summary>
        /// The converter keeps no state, so one shared instance serves every cell.
        /// </summary>
        public static readonly ConditionFieldConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not ConditionParams, or a missing field name, gives an empty string;
            // GetField returns null for an unknown name, which also ends up empty. The invariant
            // culture writes 0.5 as "0.5" whatever the system decimal separator is.
            if (value is not ConditionParams p || parameter is not string field) return string.Empty;
            return System.Convert.ToString(typeof(ConditionParams).GetField(field)?.GetValue(p), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// The parameter cells are one-way TextBlocks, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Custom stop rows: the stop's text and a remove button carrying the item.</summary>
    private DataTemplate BuildCustomStopTemplate()
    {
        // The remove button is appended first and docked right. The DockPanel's last child, the
        // text, then fills the rest of the width.
        var row = new FrameworkElementFactory(typeof(DockPanel));
        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(DockPanel.DockProperty, Dock.Right);
        remove.SetValue(ContentControl.ContentProperty, "删除");
        remove.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
        // A Binding with no path binds to the row's data item itself, so the click handler can
        // read the stop from the button's Tag.
        remove.SetBinding(FrameworkElement.TagProperty, new Binding());
        remove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(BtnRemoveCustomStop_Click));
        row.AppendChild(remove);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The path is given as a string, so renaming DisplayText on CustomStopUiItem would leave
        // the text empty without any compile error.
        text.SetBinding(TextBlock.TextProperty, new Binding("DisplayText") { Mode = BindingMode.OneWay });
        row.AppendChild(text);
        return new DataTemplate(typeof(CustomStopUiItem)) { VisualTree = row };
    }

    /// <summary>
    /// Returns five stacked groups: identification, import and safety, coordinate systems, 2D
    /// no-core, and nesting with NC output.
    /// </summary>
    private UIElement BuildAdvancedPage()
    {
        // MachiningType: 1 forces the inside-hole (die) reading; DefaultType follows PartType
        // (Punch, Die); DefaultDirection 0 CCW, 1 CW, 2 ask; OpenSide follows OpenOffsetSide.
        UiCombo(CmbMachiningType, "自动识别", "强制内孔");
        UiCombo(CmbDefaultType, "凸模", "凹模");
        UiCombo(CmbDefaultDirection, "逆时针 (CCW)", "顺时针 (CW)", "每次询问");
        UiCombo(CmbOpenSide, "左侧", "右侧");
        var identify = UiGroup("智能识别", BtnHelpParamSmartIdentify,
            UiField("最大孔径(mm)", TxtMaxHoleDia),
            UiField("加工类型", CmbMachiningType, 120),
            UiField("无孔默认", CmbDefaultType, 120),
            UiField("缺省方向", CmbDefaultDirection, 120),
            UiField("穿丝孔搜索半径", TxtHoleSearchRadius),
            UiText(ChkShowThreadingHoleMarkers, "显示穿丝孔标记"),
            UiField("开放轮廓偏移侧", CmbOpenSide, 120));

        // Most rows pair a checkbox (170 wide) with a 40-wide label and its tolerance box. The
        // micro-segment row adds a second label and a count box.
        var safety = UiGroup("导入与安全", BtnHelpParamSafety,
            UiText(ChkLeadInterferenceCheck, "引线干涉检查"),
            UiText(ChkCleanAndPreprocessImport, "导入时清理与预处理"),
            UiRow(UiWidth(UiText(ChkAutoFitImport, "导入自动圆弧拟合"), 170), UiLabelFixed(new TextBlock { Text = "公差" }, 40), UiWidth(TxtAutoFitTol, 70)),
            UiRow(UiWidth(UiText(ChkAutoConnectImport, "导入自动连接开口"), 170), UiLabelFixed(new TextBlock { Text = "公差" }, 40), UiWidth(TxtAutoConnectTol, 70)),
            UiRow(UiWidth(UiText(ChkShowGapMarkers, "显示未修复缺口"), 170), UiLabelFixed(new TextBlock { Text = "公差" }, 40), UiWidth(TxtGapMarkerTol, 70)),
            UiRow(UiWidth(UiText(ChkAlertMicro, "生成前微短线拦截"), 170), UiLabelFixed(new TextBlock { Text = "长度" }, 40), UiWidth(TxtAlertMicroTol, 70),
                UiLabelFixed(new TextBlock { Text = " 条数" }, 40), UiWidth(TxtAlertMicroCount, 50)));

        // The coordinate systems and the G54-G59 work offsets are filled by BindCoordinateSystemUi.
        TxtCoordStartToolPoint.Text = "起刀点: 未设置";
        TxtCoordStartToolPoint.VerticalAlignment = VerticalAlignment.Center;
        var coord = UiGroup("坐标系/G54-G59", BtnHelpParamCoord,
            UiRow(UiLabelFixed(new TextBlock { Text = "坐标系" }), UiWidth(CmbCoordSystem, 130),
                UiText(BtnCoordAdd, "新建"), UiText(BtnCoordRename, "重命名"), UiText(BtnCoordDelete, "删除")),
            UiField("工件坐标", CmbCoordWorkOffset),
            UiField("原点 X", TxtCoordOriginX),
            UiField("原点 Y", TxtCoordOriginY),
            UiField("旋转(°)", TxtCoordRotation),
            UiRow(UiText(BtnCoordOriginZero, "原点归零"), UiText(BtnCoordOriginMouse, "鼠标拾取原点"), UiText(BtnCoordApply, "应用")),
            UiRow(TxtCoordStartToolPoint),
            UiRow(UiText(BtnCoordStartToolPick, "拾取起刀点"), UiText(BtnCoordStartToolClear, "清除起刀点")));

        // NoCorePattern, NoCoreStartPoint and NoCoreStitchMode orders.
        UiCombo(CmbNoCorePattern, "自动", "轮廓平行", "螺旋", "往复");
        UiCombo(CmbNoCoreStart, "自动", "形心", "指定点");
        UiCombo(CmbNoCoreStitch, "直线", "小圆弧");
        var noCore = UiGroup("2D无芯", BtnHelpParamNoCore,
            UiField("步距(mm)", TxtNoCoreStepOver),
            UiField("精修余量(mm)", TxtNoCoreFinish),
            UiField("切缝宽(mm)", TxtNoCoreKerf),
            UiField("自动往复阈值(mm)", TxtNoCoreAutoLW),
            UiField("路径方式", CmbNoCorePattern, 120),
            UiField("起刀方式", CmbNoCoreStart, 120),
            UiField("缝合方式", CmbNoCoreStitch, 120),
            UiText(ChkNoCoreAllowMultiHole, "允许多孔"));

        // The nest sheet fields go into PanelNestLayoutParams as one stack added to its Children,
        // rather than through UiFill.
        PanelNestLayoutParams.Children.Add(UiStack(
            UiField("板材宽(mm)", TxtNestSheetW),
            UiField("板材高(mm)", TxtNestSheetH),
            UiField("边距(mm)", TxtNestMargin),
            UiField("间距(mm)", TxtNestSpacing),
            UiField("数量", TxtNestQty)));
        // NcSortingMode order; RoughFinishNcOutputMode order; SubroutineMode order;
        // PathCompensationMode order.
        UiCombo(CmbNcSortingMode, "按零件完整加工", "先粗后精(按刀次分组)", "交错热平衡", "两阶段(按零件)");
        // The interlace skip factor has its own named panel inside the nest group, separate from
        // the sorting combo.
        UiFill(PanelInterlaceParams, UiField("交错跳步系数", TxtInterlaceSkipFactor));
        UiCombo(CmbCompensationMode, "软件补偿(系统叠加)", "机床补偿(G41/G42 H)");
        UiCombo(CmbSubroutineMode, "平铺输出", "子程序复用");
        LblRoughFinishNcOutputMode.Text = "粗精割输出";
        UiCombo(CmbRoughFinishNcOutputMode, "单文件(粗割后暂停)", "粗精分两个文件");
        var nest = UiGroup("排样与NC输出", BtnHelpParamNest,
            PanelNestLayoutParams,
            UiRow(UiText(ChkNestRotate, "允许旋转"), UiText(ChkNestShowSheet, "显示板材")),
            UiRow(UiText(BtnNestPreview, "排样预览"), UiText(BtnNestReset, "取消排样")),
            UiField("NC 排序", CmbNcSortingMode, 170),
            PanelInterlaceParams,
            UiField("补偿方式", CmbCompensationMode, 170),
            UiField("子程序", CmbSubroutineMode, 170),
            UiRow(UiLabelFixed(LblRoughFinishNcOutputMode), UiWidth(CmbRoughFinishNcOutputMode, 170)));

        return UiStack(identify, safety, coord, noCore, nest);
    }

    /// <summary>
    /// Returns the function group above the axes group, even though the axes group is built first.
    /// </summary>
    private UIElement BuildRotaryPage()
    {
        // Topology 1 is the two-axis parent/child table. Direction items: 0 positive, 1 negative.
        UiCombo(CmbRotaryTopology, "单旋转轴", "双轴(父子结构)");
        TxtRotaryAxis1Header.Text = "第一旋转轴（父轴）";
        TxtRotaryAxis2Header.Text = "第二旋转轴（子轴）";
        TxtRotaryAxis1Header.FontWeight = TxtRotaryAxis2Header.FontWeight = FontWeights.Bold;
        // The direction items are named ComboBoxItems, one pair per combo, since an item can
        // belong to only one ItemsControl. The chained assignments give both pairs the same
        // captions, and SelectedIndex 0 picks the positive item.
        ItemRotaryAxis1Positive.Content = ItemRotaryAxis2Positive.Content = "正向";
        ItemRotaryAxis1Negative.Content = ItemRotaryAxis2Negative.Content = "反向";
        CmbRotaryTiltDirection.Items.Add(ItemRotaryAxis1Positive);
        CmbRotaryTiltDirection.Items.Add(ItemRotaryAxis1Negative);
        CmbRotaryTiltDirection.SelectedIndex = 0;
        CmbRotarySpinDirection.Items.Add(ItemRotaryAxis2Positive);
        CmbRotarySpinDirection.Items.Add(ItemRotaryAxis2Negative);
        CmbRotarySpinDirection.SelectedIndex = 0;
        UiFill(PanelRotaryMountAngle, UiField("装夹角度(°)", TxtRotaryMountAngle));
        var axes = UiGroup("机床轴与标定", BtnHelpRotarySettings,
            UiField("结构", CmbRotaryTopology, 140),
            TxtRotaryAxis1Header,
            UiField("轴地址", TxtRotaryTiltAddress),
            UiField("正方向", CmbRotaryTiltDirection),
            UiField("下限(°)", TxtRotaryTiltMin),
            UiField("上限(°)", TxtRotaryTiltMax),
            UiText(ChkRotarySpinUnlimited, "无限旋转"),
            UiField("零偏(°)", TxtRotaryTiltZero),
            UiVector("旋转轴点", TxtRotaryTiltCenterX, TxtRotaryTiltCenterY, TxtRotaryTiltCenterZ),
            UiVector("轴向矢量", TxtRotarySpinDirX, TxtRotarySpinDirY, TxtRotarySpinDirZ),
            TxtRotaryAxis2Header,
            UiField("轴地址", TxtRotarySpinAddress),
            UiField("正方向", CmbRotarySpinDirection),
            UiField("下限(°)", TxtRotarySpinMin),
            UiField("上限(°)", TxtRotarySpinMax),
            UiText(ChkRotaryAxis2Unlimited, "无限旋转"),
            UiField("零偏(°)", TxtRotarySpinZero),
            UiVector("旋转轴点", TxtRotarySpinPointX, TxtRotarySpinPointY, TxtRotarySpinPointZ),
            UiVector("轴向矢量", TxtRotaryTiltToSpinX, TxtRotaryTiltToSpinY, TxtRotaryTiltToSpinZ),
            UiVector("子轴安装偏移", TxtRotaryMountX, TxtRotaryMountY, TxtRotaryMountZ),
            PanelRotaryMountAngle,
            UiField("下导丝嘴 Z", TxtRotaryLowerGuideZ),
            UiField("上导丝嘴 Z", TxtRotaryUpperGuideZ),
            UiText(ChkRotaryWireVertical, "电极丝保持竖直"));

        // Index 0 is indexing; 1 and 2 are the wrap modes (CylindricalWrapModeIndex + 1).
        UiCombo(CmbRotaryFunctionMode, "旋转轴分度", "圆柱展开：图案刻槽", "圆柱展开：轮廓缠绕");
        // ApplyMode: 0 single pose, 1 angle array. ProcessMode: standard, keep slant wire, keep
        // vertical wire.
        UiCombo(CmbRotaryApplyMode, "单姿态", "分度阵列");
        UiCombo(CmbRotaryProcessMode, "标准（剪丝重穿）", "固定工位斜丝连续", "固定工位直丝连续");
        UiFill(PanelRotaryArraySettings,
            UiField("起始角(°)", TxtRotaryArrayStart),
            UiField("步距(°)", TxtRotaryArrayStep),
            UiField("次数", TxtRotaryArrayCount),
            UiField("加工方式", CmbRotaryProcessMode, 150));
        // The indexing parameters form one stack added to PanelRotaryIndexingParameters, which
        // then goes inside PanelRotaryIndexingSettings.
        PanelRotaryIndexingParameters.Children.Add(UiStack(
            UiField("应用方式", CmbRotaryApplyMode, 120),
            UiField("第一轴角度(°)", TxtRotaryPoseTilt),
            UiField("第二轴角度(°)", TxtRotaryPoseSpin),
            PanelRotaryArraySettings,
            UiField("圆柱直径(mm)", TxtRotaryCylinderDiameter)));
        TxtRotarySelectedPose.Foreground = Brushes.DimGray;
        TxtRotarySelectedPose.TextWrapping = TextWrapping.Wrap;
        UiFill(PanelRotaryIndexingSettings,
            PanelRotaryIndexingParameters,
            UiRow(UiText(BtnRotaryApplyPose, "应用到选中零件"), UiText(BtnRotaryClearPose, "清除姿态")),
            TxtRotarySelectedPose);
        // The wrap settings reuse the existing CylindricalWrapPanel as the Child of their border.
        PanelCylindricalWrapSettings.Child = CylindricalWrapPanel;
        // The indexing and wrap settings panels are both placed in the function group under the
        // mode combo.
        var function = UiGroup("旋转轴功能", BtnHelpRotaryFunction,
            UiRow(UiLabelFixed(new TextBlock { Text = "功能" }), UiWidth(CmbRotaryFunctionMode, 170), UiText(BtnCylindricalWrapPreview, "展开预览")),
            PanelRotaryIndexingSettings,
            PanelCylindricalWrapSettings);

        return UiStack(function, axes);
    }

    /// <summary>
    /// A single group holds the debug settings; with no help button, its header is plain text.
    /// </summary>
    private UIElement BuildDebugPage() => UiGroup("调试参数", null,
        UiText(ChkUKeyDieCenterReference, "4轴内孔以凹模中心为补偿参考"),
        UiField("无芯上层步距(mm)", TxtNoCoreTopStepOver));

    private UIElement BuildSystemPage()
    {
        // Item 0 is the HB library and item 1 the BQ one.
        UiCombo(CmbFactory, "HB（慢走丝）", "BQ（中走丝）");
        LblManualPauseCode.Text = "手动暂停代码";
        LblAwtResumeCode.Text = "AWT 恢复代码";
        BtnEditRules.ToolTip = "BQ 规则编辑：材料、厚度与工艺条件的检索规则";
        var env = UiGroup("系统环境配置", BtnHelpSysEnv,
            UiRow(UiLabelFixed(new TextBlock { Text = "后处理模式" }), UiWidth(CmbFactory, 150), UiText(BtnEditRules, "⚙")),
            UiRow(UiText(BtnImportLib, "导入外部工艺库…")),
            UiText(ChkSupportsAwt, "机床支持自动穿丝 (AWT)"),
            UiText(ChkRotaryAxisPageEnabled, "启用旋转轴设置页"),
            UiRow(UiLabelFixed(LblManualPauseCode), UiWidth(TxtManualPauseCode, 90)),
            UiField("AWT 剪丝代码", TxtAwtPauseCode),
            UiField("AWT 穿丝代码", TxtAwtRethreadCode),
            UiRow(UiLabelFixed(LblAwtResumeCode), UiWidth(TxtAwtResumeCode, 90)));
        // WorkspaceToolbarLayout: 0 Simple (tools in the left bar), 1 Full (all in the top bar).
        UiCombo(CmbToolbarLayout, "左边栏（精简顶部工具栏）", "顶部工具栏（完整）");
        var layout = UiGroup("主工具栏布局", null, UiField("布局", CmbToolbarLayout, 200));
        var license = UiGroup("软件授权与更新", null,
            UiRow(UiText(BtnLicense, "查看许可证"), UiText(BtnCheckUpdate, "检查更新")),
            UiText(ChkAutoCheckUpdates, "启动时自动检查更新"));
        // Stacks the environment, toolbar layout and license groups in that order.
        return UiStack(env, layout, license);
    }

    // ---- page builders ----

    private static ScrollViewer UiPage(UIElement content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border { Padding = new Thickness(8), Child = content }
    };

    /// <summary>
    /// Without a help button the header is the string itself. With one, the button is captioned
    /// "?", padded and given a tooltip built from the header, and the header becomes a row of text
    /// and button. The children are stacked in the order given.
    /// </summary>
    private static GroupBox UiGroup(string header, ButtonBase? help, params UIElement[] children)
    {
        object head = header;
        if (help != null)
        {
            UiText(help, "?");
            help.Padding = new Thickness(5, 0, 5, 0);
            help.ToolTip = header + " 帮助";
            head = UiRow(new TextBlock { Text = header }, help);
        }
        return new GroupBox
        {
            Header = head,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(6, 4, 6, 4),
            Content = UiStack(children)
        };
    }

    /// <summary>
    /// A label followed by three 60-wide boxes for the X, Y and Z parts.
    /// </summary>
    private static StackPanel UiVector(string label, TextBox x, TextBox y, TextBox z)
        => UiRow(UiLabelFixed(new TextBlock { Text = label }), UiWidth(x, 60), UiWidth(y, 60), UiWidth(z, 60));

    /// <summary>
    /// Adds auto-height rows until the given row exists: placing at row 5 in an empty grid adds six
    /// rows, 0 to 5. Columns are not added here, so the caller must define them first.
    /// </summary>
    private static void UiCell(Grid grid, UIElement element, int row, int column)
    {
        while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}

/*
 * Holds state the window's partial parts share: geometry tolerances and the Clipper scale, the
 * punch and die pass tables, the current tech provider and toolpath adapter, settings kept only in
 * the config file, and flags that stop config saves during startup and while a config loads. Small
 * helpers convert combo-box indices to enum values and back for sync mode, rotary function mode
 * and NC sorting. Two static helpers map a source contour parameter onto a target contour through
 * sync anchors, and parse numbers typed with either decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace CalneDex;

public partial class MainWindow
{
    // 几何比较的通用容差（参数、长度、凸度、叉积）。
    private const double ExitLenConstraintTolerance = 1e-6;
    // 出口边长与孔边的最小安全余量，也是 UserConfig 中第三刀出口系数和旋转工件直径的下限（0.1 mm）。
    private const double ExitLenHoleSafetyMargin = 0.1;
    // 未修复缺口标记的缺省容差，与 UserConfig.UnrepairedGapMarkerTolerance 的缺省值一致。
    private const double DefaultGapMarkerTolerance = 0.05;
    // Clipper 整数坐标的缩放（1 mm = 1000 单位）；也用作求交合理性检查的最小距离和排样板宽缺省值。
    private const double _safetyClipperScale = 1000.0;

    // AWT 自动穿丝机床的剪丝 / 穿丝 M 代码，即 NC 实际输出的代码；界面框只显示、不可编辑。
    private string AwtWireCutCode => NcGenerator.FixedAwtPauseCode;
    private string AwtWireThreadCode => NcGenerator.FixedAwtRethreadCode;

    // 刀次表（凸模 / 凹模）；构造函数创建后绑定到 IcParamsPunch / IcParamsDie。
    private ObservableCollection<PassUiModel> _uiPassListPunch = null!;
    private ObservableCollection<PassUiModel> _uiPassListDie = null!;

    // 当前工艺提供器：CmbFactory 0 = HB，1 = BQ（OnFactoryChanged 切换）。
    private ITechProvider _currentProvider = null!;
    private IToolpathAdapter _toolpathAdapter = null!;

    // 只在 AppUserConfig.xml 中保存、界面上没有对应控件的设置；缺省值与 UserConfig 相同。
    private double _dxfZCheckTolerance = 1e-6;
    private string _ncViewerPath = string.Empty;
    private string _odaFileConverterPath = string.Empty;
    private string _updateFeedUrl = string.Empty;
    private bool _exportHoleList = true;
    private int _holeListFormatIndex;
    private string _requestedAngleTemplateFileName = "default_corner.json";
    private bool _rotaryCylinderDiameterAuto = true;
    private bool _uiExitLenUsesMainOffsetDefault;
    private List<VariableTaperZone> _pendingTaperZones = new List<VariableTaperZone>();

    // 构造到 Loaded 之间为 true；其间控件事件不保存配置。
    private bool _isInitializingUi = true;
    // LoadUserConfig 向控件写值期间为 true。
    private bool _isApplyingUserConfig;
    private bool _hasLoadedUserConfig;
    // 为 true 时每次保存配置都写入运行日志。
    private readonly bool _debugUserConfig = false;
    private bool _isLeftToolbarPinned = true;
    private bool _isDeletePickMode;

    private UKeySyncMode GetUKeySyncModeFromUi()
    {
        int index = CmbUKeySyncMode?.SelectedIndex ?? -1;
        // An index that is not a defined enum value, including -1 when the combo is missing or has
        // no selection, falls back to None.
        return Enum.IsDefined(typeof(UKeySyncMode), index) ? (UKeySyncMode)index : UKeySyncMode.None;
    }

    private void SetUKeySyncModeUi(UKeySyncMode mode)
    {
        if (CmbUKeySyncMode != null) CmbUKeySyncMode.SelectedIndex = (int)mode;
    }

    // CmbRotaryFunctionMode：0 = 旋转轴分度，1 / 2 = 圆柱展开（槽 / 轮廓）；只在旋转轴页启用时有效。
    private bool IsRotaryIndexingEnabledFromUi()
    {
        return ChkRotaryAxisPageEnabled?.IsChecked == true && (CmbRotaryFunctionMode?.SelectedIndex ?? 0) == 0;
    }

    private bool IsCylindricalWrapFunctionSelected()
    {
        return ChkRotaryAxisPageEnabled?.IsChecked == true && (CmbRotaryFunctionMode?.SelectedIndex ?? 0) >= 1;
    }

    // 配置文件保存 NcSortingMode 的枚举值，与下拉框的项顺序无关。
    private int StoredNcSortingIndexFromUiIndex(int uiIndex)
    {
        // A negative index, such as -1 for no selection, is clamped to the first item before
        // mapping.
        return (int)NcSortingModeFromUiIndex(Math.Max(0, uiIndex));
    }

    private int UiIndexFromStoredNcSortingIndex(int storedIndex)
    {
        // The combo's items are searched for the one whose mode equals the stored value; an empty
        // combo, a missing combo or no match selects item 0.
        int count = CmbNcSortingMode?.Items.Count ?? 0;
        for (int i = 0; i < count; i++)
        {
            if ((int)NcSortingModeFromUiIndex(i) == storedIndex) return i;
        }
        return 0;
    }

    /// <summary>
    /// 按同步映射把源轮廓参数换成目标轮廓参数（两同步点之间线性插值）。超出映射范围时返回 false；
    /// 落在目标不动的区间（源在走、目标停在一点）时 isStationarySyncInterval 为 true。
    /// </summary>
    internal static bool TryMapRuntimeSyncParam(
        RuntimeSyncMapContext context,
        double sourceParam,
        out double targetParam,
        out bool isStationarySyncInterval)
    {
        targetParam = 0.0;
        isStationarySyncInterval = false;
        if (context == null || double.IsNaN(sourceParam)) return false;

        // With fewer than two anchors the map falls back to a two-point line from (SourceCs,
        // TargetCs) to (SourceCe, TargetCe).
        IReadOnlyList<(double Source, double Target)> anchors = context.Anchors.Count >= 2
            ? context.Anchors
            : new[] { ((double)context.SourceCs, (double)context.TargetCs), ((double)context.SourceCe, (double)context.TargetCe) };
        var first = anchors[0];
        var last = anchors[anchors.Count - 1];
        // A source range of zero length, or a parameter beyond either end by more than the
        // tolerance, cannot be mapped.
        if (last.Source - first.Source <= ExitLenConstraintTolerance
            || sourceParam < first.Source - ExitLenConstraintTolerance
            || sourceParam > last.Source + ExitLenConstraintTolerance)
            return false;

        // 源参数相同的多个同步点（目标跳变）取最后一个，使落在跳变处的参数映射到跳变之后。
        int i = 0;
        while (i < anchors.Count - 2 && anchors[i + 1].Source <= sourceParam) i++;
        // The loop stops at Count - 2, so b is at most the last anchor and a parameter past it
        // extrapolates nothing.
        var a = anchors[i];
        var b = anchors[i + 1];
        double span = b.Source - a.Source;
        // Example: anchors (0, 0) and (2, 10) with sourceParam 0.5 give t = 0.25 and a target of
        // 2.5. A span shorter than the tolerance takes t = 1, which is b's target.
        double t = span > ExitLenConstraintTolerance ? Math.Clamp((sourceParam - a.Source) / span, 0.0, 1.0) : 1.0;
        targetParam = a.Target + t * (b.Target - a.Target);
        // Stationary only where the source really advances but both targets agree within the
        // tolerance.
        isStationarySyncInterval = span > ExitLenConstraintTolerance && Math.Abs(b.Target - a.Target) <= ExitLenConstraintTolerance;
        return true;
    }

    /// <summary>
    /// 接受 "." 或 "," 作小数点、前后空白；空串、NaN 和无穷大返回 false。
    /// </summary>
    internal static bool TryParseDoubleFlexible(string text, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Commas become dots before the invariant-culture parse, so " 3,25 " reads as 3.25.
        string normalized = text.Trim().Replace(',', '.');
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            || double.IsNaN(parsed) || double.IsInfinity(parsed))
            return false;
        value = parsed;
        return true;
    }

    private static string InvariantFormattableString<T1, T2, T3>(T1 a, T2 b, T3 c, Func<T1, T2, T3, FormattableString> format)
    {
        // The invariant culture makes numbers use "." as the decimal point whatever the user's
        // locale.
        return FormattableString.Invariant(format(a, b, c));
    }
}

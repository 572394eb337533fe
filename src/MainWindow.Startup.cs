/*
 * Handles the main window's startup and environment work: it resets the debug log, loads the HB
 * process library, sizes the window to its monitor, turns the IME on or off by focus, and handles
 * update checks, the license dialog and help documents. A factory change swaps `_currentProvider`,
 * refills the material and guide-state combos, then refreshes the layout. When a user triggers it,
 * it also re-reads pass conditions, re-runs auto-matching, marks operations dirty and saves the
 * config. State shared across these methods includes the cached HB combo items, `_originalImc`,
 * and the `_isInitializingUi` and `_isApplyingUserConfig` flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CalneDex;

public partial class MainWindow
{
    // 工作区小于此尺寸（DIP）时直接最大化，否则按工作区比例设定窗口大小。
    private const double AdaptiveMaximizeWidth = 1400.0;
    /// <summary>
    /// Example: a 1920×1040 work area passes both thresholds, so the window becomes 1728×936,
    /// offset 96 from the left and 52 from the top of the work area.
    /// </summary>
    private const double AdaptiveMaximizeHeight = 800.0;
    private const double AdaptiveWindowFraction = 0.9;

    // 切到 BQ 时材料 / 工作方式下拉改为 BQ 规则中的名称；这里保留 HB 的原始下拉项以便切回。
    private List<object>? _hbMaterialItems;
    /// <summary>
    /// Both lists are filled once, by the first `ApplyFactorySearchItems` call, and are never
    /// overwritten by the `??=` assignments after that.
    /// </summary>
    private List<object>? _hbGuideStateItems;

    private void ResetRuntimeDebugLogOnStartup()
    {
        RuntimeDebugLog.ResetOnStartup();
        RuntimeDebugLog.WriteLine($"[Startup] Main window {GetBuildVersionToken()}");
    }

    /// <summary>
    /// 发布版中内部引线模式（下拉第 3 项）被锁定：已选中时改回缺省模式。showLockMessage 时在日志中说明锁定。
    /// </summary>
    private void ApplyOpenLeadModeFeatureGate(bool showLockMessage, bool applyInternalDefaultWhenNoConfig = false)
    {
        // The one-argument overload runs first; the release-build lock below then overrides
        // whatever selection it left.
        ApplyOpenLeadModeFeatureGate(applyInternalDefaultWhenNoConfig);
        if (IsInternalBuild || CmbOpenLeadMode == null) return;

        // Index 2 is the third dropdown item; in a release build it is forced back to index 1.
        if (CmbOpenLeadMode.SelectedIndex == 2)
        {
            SetOpenLeadModeUiByModeIndex(1);
        }
        if (showLockMessage)
        {
            WriteLog("\n[引线] 内部引线模式仅在内部版提供，当前版本已锁定。", false);
        }
    }

    /// <summary>
    /// HB 自动匹配用的工艺条目（凸模 / 凹模，按材料、导丝状态、厚度、丝径）来自程序目录 Config 下的 HB 工艺库。
    /// </summary>
    private void LoadTechDatabase()
    {
        try
        {
            // On IO, access or argument errors the library becomes an empty list, so later
            // matching finds no entries instead of failing; other exception types still propagate.
            _techDatabase = VendorDbLoader.LoadFileToEntries(TechRuntimeFiles.HbDatabasePath);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            _techDatabase = new List<TechEntry>();
            RuntimeDebugLog.WriteLine($"[TechDb] HB library not loaded: {ex.Message}");
        }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // 界面已建好：从这里起控件改动才保存配置。
        _isInitializingUi = false;
        // The flag is cleared before the layout update, so control changes made from here on count
        // as user edits.
        UpdateInterfaceLayout();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// 窗口重新激活时按当前焦点处理 IME（与焦点切换时相同），避免快捷键被输入法截获。
    /// </summary>
    private void MainWindow_Activated(object? sender, EventArgs e) => ApplyImeForFocus(Keyboard.FocusedElement);

    /// <summary>
    /// 焦点在文本框/密码框/下拉框上时恢复系统 IME，在其他控件上时关闭。
    /// </summary>
    private void ApplyImeForFocus(object? focus)
    {
        try
        {
            // The handle is zero until the window has a Win32 window, and then nothing happens.
            nint hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != nint.Zero)
            {
                if (focus is TextBox || focus is PasswordBox || focus is ComboBox)
                {
                    // 开启系统 IME（恢复默认关联）
                    if (_originalImc != nint.Zero)
                    {
                        // Restores only a context captured earlier; if none was ever captured, the
                        // IME stays as it is.
                        ImmAssociateContext(hwnd, _originalImc);
                    }
                }
                else
                {
                    // 关闭系统 IME（关联空输入上下文，并记住原上下文）
                    nint oldImc = ImmAssociateContext(hwnd, nint.Zero);
                    // Only the first non-zero context is kept, because later disassociation calls
                    // return zero once the context is already detached.
                    if (oldImc != nint.Zero && _originalImc == nint.Zero)
                    {
                        _originalImc = oldImc;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// CmbFactory：0 = HB，1 = BQ。切换工艺提供器、查询下拉项和刀次表表头；由界面触发时重新取条件并自动匹配。
    /// </summary>
    private void OnFactoryChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // A null combo counts as index 0, so HB is the fallback.
        bool isBq = (CmbFactory?.SelectedIndex ?? 0) == 1;
        // A provider is rebuilt only when its type differs, so selecting the same factory again
        // keeps the loaded rules or library.
        if (isBq && _currentProvider is not BQTechProvider)
        {
            var bq = new BQTechProvider();
            bq.LoadMappingRules(TechRuntimeFiles.BqMappingRulesPath);
            _currentProvider = bq;
        }
        else if (!isBq && _currentProvider is not HBTechProvider)
        {
            var hb = new HBTechProvider();
            hb.LoadLibrary(TechRuntimeFiles.HbDatabasePath);
            _currentProvider = hb;
            // The BQ match left its own rows (punch only); the HB match fills rows by pass index,
            // so both tables get the startup rows back.
            if (!_isLocalSkimPassTableActive) InitializeDefaultPassRows(3);
        }

        ApplyFactorySearchItems();
        UpdateInterfaceLayout();
        UpdateConsoleGuideUI(TabMainParams?.SelectedItem as TabItem);

        // 构造函数随后自己调用 RefreshAllConditions / PerformAutoMatch；载入配置期间也不重复。
        if (sender == null || _isApplyingUserConfig) return;
        RefreshAllConditions();
        PerformAutoMatch();
        // The `IsLoaded` check keeps operations from being marked dirty before the window has
        // finished loading.
        if (IsLoaded) ActiveDocument.MarkAllOperationsDirty();
        SaveUserConfig();
    }

    private void ApplyFactorySearchItems()
    {
        if (CmbMaterial == null || CmbGuideState == null) return;
        // Captures the XAML-defined HB items before any BQ items replace them.
        _hbMaterialItems ??= CmbMaterial.Items.Cast<object>().ToList();
        _hbGuideStateItems ??= CmbGuideState.Items.Cast<object>().ToList();

        IEnumerable<object> materials = _hbMaterialItems;
        IEnumerable<object> guideStates = _hbGuideStateItems;
        if (_currentProvider is BQTechProvider bq)
        {
            materials = bq.GetAvailableMaterials().Select(name => new ComboBoxItem { Content = name });
            // Algorithm names are collected across every material's process groups, and `Distinct`
            // removes names shared by several materials.
            guideStates = bq.MappingConfig.Materials
                .SelectMany(m => m.ProcessGroups)
                .Select(g => g.AlgorithmName)
                .Distinct()
                .Select(name => new ComboBoxItem { Content = name });
        }

        ReplaceComboItemsKeepingSelection(CmbMaterial, materials);
        ReplaceComboItemsKeepingSelection(CmbGuideState, guideStates);
    }

    private static void ReplaceComboItemsKeepingSelection(ComboBox combo, IEnumerable<object> items)
    {
        var next = items.ToList();
        // Default equality compares item references, so freshly built BQ items never match and the
        // combo is always rebuilt; the cached HB objects do match, so reapplying HB returns early.
        if (combo.Items.Cast<object>().SequenceEqual(next)) return;
        // The selection is carried over by its displayed text, because the item objects themselves
        // are replaced.
        string? selected = (combo.SelectedItem as ComboBoxItem)?.Content?.ToString();
        combo.Items.Clear();
        foreach (var item in next) combo.Items.Add(item);
        SelectComboItemByContent(combo, selected);
    }

    /// <summary>
    /// 按各刀的条件码从当前工艺提供器重新取放电参数；库中没有的条件码保留原参数。
    /// </summary>
    private void RefreshAllConditions()
    {
        if (_currentProvider == null) return;
        // A null punch or die list is treated as empty, and punch rows are visited before die
        // rows.
        var rows = (_uiPassListPunch ?? Enumerable.Empty<PassUiModel>()).Concat(_uiPassListDie ?? Enumerable.Empty<PassUiModel>());
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.CodeName)) continue;
            var condition = _currentProvider.GetConditionByCode(row.CodeName);
            // A condition without a code means the provider has no entry, so the row keeps its
            // current parameters.
            if (!string.IsNullOrEmpty(condition.ConditionCode)) row.Params = condition;
        }
    }

    /// <summary>
    /// 按窗口所在显示器的工作区设定初始大小并居中；工作区较小时直接最大化。
    /// </summary>
    private void InitializeAdaptiveWindowSize()
    {
        // Runs only in the normal state and only once the window is attached to a presentation
        // source, since `PointToScreen` and `GetDpi` need it.
        if (WindowState != WindowState.Normal || PresentationSource.FromVisual(this) == null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The window centre is converted to screen coordinates, which are used to pick the monitor
        // the window is on.
        Point centerPx = PointToScreen(new Point(ActualWidth / 2.0, ActualHeight / 2.0));
        Rect workArea = GetCurrentMonitorWorkArea(centerPx, dpi.DpiScaleX, dpi.DpiScaleY);
        if (workArea.Width < AdaptiveMaximizeWidth || workArea.Height < AdaptiveMaximizeHeight)
        {
            WindowState = WindowState.Maximized;
            return;
        }

        // Sizes are rounded to whole units; each margin is then half of the space left over.
        Width = Math.Round(workArea.Width * AdaptiveWindowFraction);
        Height = Math.Round(workArea.Height * AdaptiveWindowFraction);
        Left = workArea.Left + (workArea.Width - Width) / 2.0;
        Top = workArea.Top + (workArea.Height - Height) / 2.0;
    }

    /// <summary>
    /// 启动时检查更新：只在勾选自动检查且设置了更新源时进行，没有新版本或检查失败时不打扰用户。
    /// </summary>
    private async void BeginStartupSoftwareUpdateCheck()
    {
        // `IsChecked != true` treats both unchecked and null as off.
        if (ChkAutoCheckUpdates?.IsChecked != true || string.IsNullOrWhiteSpace(_updateFeedUrl)) return;
        // The method is `async void`, so every exception is caught here and only logged, never
        // shown to the user.
        try
        {
            var result = await SoftwareUpdateService.CheckForUpdateAsync(_updateFeedUrl);
            if (result.IsNewer) OfferSoftwareUpdate(result);
        }
        catch (Exception ex)
        {
            RuntimeDebugLog.WriteLine("[Update] Startup check failed: " + ex.Message);
        }
    }

    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_updateFeedUrl))
        {
            MessageBox.Show(this, "未设置更新源。请在 AppUserConfig.xml 的 UpdateFeedUrl 中填写更新清单地址。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button is disabled while a check runs so that clicks cannot start overlapping
        // checks; the `finally` block re-enables it on success and on failure.
        BtnCheckUpdate.IsEnabled = false;
        try
        {
            var result = await SoftwareUpdateService.CheckForUpdateAsync(_updateFeedUrl);
            if (result.IsNewer)
                OfferSoftwareUpdate(result);
            else
                MessageBox.Show(this, $"当前已是最新版本 v{result.CurrentVersion}（更新源最新 v{result.LatestVersion}）。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "检查更新失败: " + ex.Message, "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    private void OfferSoftwareUpdate(SoftwareUpdateService.UpdateCheckResult result)
    {
        string text = $"发现新版本 v{result.LatestVersion}（当前 v{result.CurrentVersion}）。";
        if (!string.IsNullOrWhiteSpace(result.Notes)) text += "\n\n" + result.Notes;
        // With no download URL, only the version text and notes are shown.
        if (string.IsNullOrWhiteSpace(result.DownloadUrl))
        {
            MessageBox.Show(this, text, "软件更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, text + "\n\n是否打开下载页面？", "软件更新", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;
        try
        {
            // `UseShellExecute` opens the URL through the shell, so it is not run as an executable
            // path.
            Process.Start(new ProcessStartInfo(result.DownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "打开下载页面失败: " + ex.Message, "软件更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ChkAutoCheckUpdates_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox state is persisted as soon as it changes.
        SaveUserConfig();
    }

    /// <summary>
    /// 查看 / 更换注册码。窗口自己验证并保存注册码；关闭窗口不影响当前已通过的授权。
    /// </summary>
    private void BtnLicense_Click(object sender, RoutedEventArgs e)
    {
        var licenseWindow = new LicenseWindow { Owner = this, IsStartupMode = false };
        // Only a dialog result of true is logged; cancelling writes nothing.
        if (licenseWindow.ShowDialog() == true)
        {
            WriteLog("\n[授权] 注册码已更新。", false);
        }
    }

    // 帮助文档（程序目录下 Docs 中的 Markdown），由 OpenHelpDocument 打开。
    private const string HelpDocCenter = @"Docs\00_HelpCenter_帮助中心.md";
    /// <summary>
    /// The trailing backslash lets file names be appended directly, for example
    /// `OpenParamHelp("PARAM-GEAR_齿轮.md")` opens `Docs\30_UserManual\Params\PARAM-GEAR_齿轮.md`.
    /// </summary>
    private const string HelpDocParamsDir = @"Docs\30_UserManual\Params\";

    private void OpenHelpCenter() => OpenHelpDocument(HelpDocCenter, true);

    private void OpenParamHelp(string fileName) => OpenHelpDocument(HelpDocParamsDir + fileName, true);

    private void BtnHelpCenter_Click(object sender, RoutedEventArgs e) => OpenHelpCenter();
    private void BtnHelpUKeyWizard_Click(object sender, RoutedEventArgs e) => OpenHelpDocument(HelpDocTask4Axis, true);
    private void BtnHelpParamTech_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-TECH_工件与工艺匹配.md");
    private void BtnHelpCustomStop_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-CUSTOM-STOP_自定义停点.md");
    private void BtnHelpTaperPanel_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-TAPER_锥度与异形.md");
    private void BtnHelpParamLead_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-LEAD_进退刀.md");
    private void BtnHelpParamSkim_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-SKIM_修刀方案.md");
    private void BtnHelpParamEvent_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-EVENT_留料与防跌落.md");
    private void BtnHelpAngleTemplate_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-ANGLE_角策略模板.md");
    private void BtnHelpSelfIntersectTrim_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-SELF-TRIM_自交修剪.md");
    private void BtnHelpParamSmartIdentify_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-SMART-IDENTIFY_智能识别.md");
    private void BtnHelpParamSafety_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-SAFETY_导入与安全.md");
    private void BtnHelpParamCoord_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-COORD_坐标系.md");
    private void BtnHelpParamNoCore_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-NOCORE_2D无芯.md");
    private void BtnHelpParamNest_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-NEST_排样与NC输出.md");
    private void BtnHelpRotarySettings_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-ROTARY_旋转轴设置.md");
    private void BtnHelpRotaryFunction_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-ROTARY-FUNCTION_分度与圆柱展开.md");
    private void BtnHelpSysEnv_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-SYS-ENV_系统环境配置.md");
    private void BtnHelpParamGear_Click(object sender, RoutedEventArgs e) => OpenParamHelp("PARAM-GEAR_齿轮.md");

    /// <summary>
    /// 显示 / 隐藏操作指南面板。
    /// </summary>
    private void BtnToggleGuide_Click(object sender, RoutedEventArgs e)
    {
        if (OperationGuidePanel == null) return;
        // `Collapsed` also frees the panel's layout space, and any state other than `Visible`
        // switches to `Visible`.
        OperationGuidePanel.Visibility = OperationGuidePanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}

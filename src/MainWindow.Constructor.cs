/*
 * Builds the main CAM window: the constructor wires the document tabs, pass-parameter lists,
 * tech-library provider, 3D viewport and input events in a fixed order, and defers session restore
 * and the update check to the Loaded event. The helpers manage settings-tab visibility, the guide
 * text for the selected parameter tab, and the build label. The console guide, the rotary-tab
 * logic and the selection handler share the tab control, matched by exact header text. The Win32
 * helpers return a monitor's usable work area in WPF units and pick the right window-long entry
 * point for the process bitness.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        // 自动出口边长调整按实体记录，避免不同入口方向的线共用同一个字段。
        private readonly Dictionary<CamPolyline, (double Start, double End, string Mode)> _autoExitLenAdjustmentsByEntity =
            new Dictionary<CamPolyline, (double Start, double End, string Mode)>();

        public MainWindow()
        {
            // On .NET Core only Unicode and ASCII encodings are built in, so code-page encodings
            // must be registered before any later step reads or writes non-Unicode text.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ResetRuntimeDebugLogOnStartup();
            InitializeComponent();
            UpdateBuildVersionDisplay();
            if (GrpMatchId != null) GrpMatchId.Visibility = Visibility.Collapsed;
            // This runs once here and again after LoadUserConfig, so any values the configuration
            // load put into these controls are replaced by the release defaults.
            ApplyReleaseDebugSettingDefaults();
            // The first pass is silent; the second, after the config load, shows the lock message
            // only when no user configuration was loaded.
            ApplyOpenLeadModeFeatureGate(showLockMessage: false);
            DataContext = ActiveDocument;
            // The adapter wraps the GenerateToolpathLegacy method group, so toolpath requests made
            // through the adapter go to that method.
            _toolpathAdapter = new LegacyToolpathAdapter(GenerateToolpathLegacy);
            if (TabDocuments != null)
            {
                // Tabs bind directly to the workspace document collection, and the selection
                // starts on the active document, which is also the DataContext.
                TabDocuments.ItemsSource = _workspace.Documents;
                TabDocuments.SelectedItem = ActiveDocument;
            }
            BindCoordinateSystemUi();

            // --- Ui list binding setup (WPF ObservableCollection) ---
            _uiPassListPunch = new System.Collections.ObjectModel.ObservableCollection<PassUiModel>();
            _uiPassListDie = new System.Collections.ObjectModel.ObservableCollection<PassUiModel>();
            if (IcParamsPunch != null) IcParamsPunch.ItemsSource = _uiPassListPunch;
            if (IcParamsDie != null) IcParamsDie.ItemsSource = _uiPassListDie;
            if (EventOverlay != null) EventOverlay.ItemsSource = _eventMarkers;
            if (LstCustomStops != null) LstCustomStops.ItemsSource = _customStopUiItems;
            // Hooks are attached before the default rows are added, so those rows go into
            // collections that already carry the hooks.
            HookPassList(_uiPassListPunch);
            HookPassList(_uiPassListDie);
            InitializeDefaultPassRows(3);
            TabMainParams.SelectionChanged += TabMainParams_SelectionChanged;

            LoadTechDatabase();
            // The HB provider is the starting default; UpdateConsoleGuideUI picks its HB or BQ
            // text by testing this field's type.
            _currentProvider = new HBTechProvider();
            _currentProvider.LoadLibrary(TechRuntimeFiles.HbDatabasePath);
            // This handler is added before the session-restore lambda, and Loaded handlers run in
            // the order they were added.
            Loaded += MainWindow_Loaded;
            SetupViewport(); /* 初始化 3D 预览 */
            // The head light starts pointed along the camera view and is kept aligned by the
            // CameraChanged handler below.
            if (viewPort.Camera is not null) { ViewportHeadLight.Direction = viewPort.Camera.LookDirection; }
            SetupMeasurementVisuals();  // 初始化测量可视化组件
            LoadUserConfig();          // 启动时从 AppUserConfig.xml 读取偏好设置
            ApplyReleaseDebugSettingDefaults();
            ApplyToolbarLayout();
            // The AWT code boxes are read-only and get the cut and thread codes only when the
            // checkbox is ticked after the config load; otherwise they are empty.
            bool initAwtEnabled = ChkSupportsAwt != null && ChkSupportsAwt.IsChecked == true;
            if (TxtAwtPauseCode != null)
            {
                TxtAwtPauseCode.Text = initAwtEnabled ? AwtWireCutCode : string.Empty;
                TxtAwtPauseCode.IsEnabled = false;
            }
            if (TxtAwtRethreadCode != null)
            {
                TxtAwtRethreadCode.Text = initAwtEnabled ? AwtWireThreadCode : string.Empty;
                TxtAwtRethreadCode.IsEnabled = false;
            }
            ApplyNestModeUi();          // 用户配置加载完成后再按当前模式校正界面
            ApplyOpenLeadModeFeatureGate(showLockMessage: !_hasLoadedUserConfig);
            UpdateTabCutoffUi(focusAntiDropDistance: false);
            // This calls the handler directly with null sender and args, so it must not depend on
            // either.
            OnFactoryChanged(null, null);
            RefreshAllConditions();
            PerformAutoMatch();
            viewPort.MouseDown += ViewPort_MouseDown;
            PreviewMouseMove += ViewPort_MouseMove; /* 全窗口监听拖拽，更跟手 */
            viewPort.MouseUp += ViewPort_MouseUp;
            
            // 绑定相机变化事件，光源跟随相机调整方向并刷新视口叠加层
            viewPort.CameraChanged += (s, e) => {
                if (viewPort.Camera is not null) { ViewportHeadLight.Direction = viewPort.Camera.LookDirection; }
                QueueViewportOverlayRefresh();
            };
            // Resizing moves screen positions just as a camera change does, so both queue the same
            // overlay refresh.
            viewPort.SizeChanged += (s, e) => QueueViewportOverlayRefresh();

            PreviewKeyDown += MainWindow_PreviewKeyDown; // 预览快捷键
            this.Activated += MainWindow_Activated;

            // 窗口加载后再读会话，此时 viewport、参数 UI 已初始化
            Loaded += (s, e) =>
            {
                InitializeAdaptiveWindowSize();
                LoadLastSession();
                BeginStartupSoftwareUpdateCheck();
            };

            // 焦点切换到文本框/密码框/下拉框时恢复系统 IME，切换到其他控件时关闭
            GotKeyboardFocus += (s, e) =>
            {
                // IME is switched off on every focus change first; ApplyImeForFocus then
                // re-associates the saved context only for text-entry controls.
                System.Windows.Input.InputMethod.Current.ImeState = System.Windows.Input.InputMethodState.Off;
                ApplyImeForFocus(e.NewFocus);
            };
        }

        private void UpdateBuildVersionDisplay()
        {
            if (TxtBuildVersion == null) return;
            // The prefix text is fixed; only the version token comes from the update service.
            TxtBuildVersion.Text = $"Artemis CAM Core {GetBuildVersionToken()}";
        }

        private static string GetBuildVersionToken()
        {
            try
            {
                string version = SoftwareUpdateService.GetCurrentVersionToken();
                // Underscores in the token become dots, so "1_2_3" is shown as "v1.2.3".
                return "v" + version.Replace('_', '.');
            }
            catch
            {
                // Any exception from the update service, including a null token failing on
                // Replace, shows "vUnknown" instead of stopping the constructor.
                return "vUnknown";
            }
        }

        private void ApplyReleaseDebugSettingDefaults()
        {
            // 隐藏调试设置页，并恢复发布缺省值。
            if (TabDebugSettings != null) TabDebugSettings.Visibility = Visibility.Collapsed;

            // 内圈/内孔基于公共凹模参考给凸模补偿，这是大补偿场景的固定回归基线。
            if (ChkUKeyDieCenterReference != null) ChkUKeyDieCenterReference.IsChecked = true;
            if (TxtNoCoreTopStepOver != null) TxtNoCoreTopStepOver.Text = string.Empty;
        }

        private void ApplyRotaryAxisPageVisibility()
        {
            if (TabRotary == null) return;
            // A null checkbox counts as unchecked, so the rotary tab is hidden.
            bool enabled = ChkRotaryAxisPageEnabled?.IsChecked == true;
            TabRotary.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (!enabled)
            {
                // A hidden tab can stay selected, so selection moves to the system-settings tab,
                // if it exists, to keep a hidden page from showing.
                if (ReferenceEquals(TabMainParams?.SelectedItem, TabRotary))
                {
                    var sysTab = FindMainParamTab("系统设置");
                    if (sysTab != null) TabMainParams.SelectedItem = sysTab;
                }
            }
            // The guide refresh runs on every call, because the selected tab may have just
            // changed.
            UpdateConsoleGuideUI(TabMainParams?.SelectedItem as TabItem);
        }

        private TabItem FindMainParamTab(string header)
        {
            if (TabMainParams == null) return null;
            foreach (var item in TabMainParams.Items)
            {
                // Headers are compared with an exact ordinal match of their string form, so a
                // renamed or translated header will not be found; items that are not TabItem are
                // skipped and the first match wins.
                if (item is TabItem ti && string.Equals(ti.Header?.ToString(), header, StringComparison.Ordinal)) return ti;
            }
            return null;
        }

        private void UpdateConsoleGuideUI(TabItem item)
        {
            // When any guide control or the item is missing, the whole update is skipped and the
            // old text stays.
            if (item == null || ConsoleGuideDetailTitle == null || ConsoleGuideDetailContent == null) return;
            bool isHb = _currentProvider is HBTechProvider;
            string modeText = isHb ? "HB模式" : "BQ模式";
            string header = item.Header?.ToString() ?? "";
            ConsoleGuideDetailTitle.Text = $"当前页面: {header} ({modeText})";

            // Branches match the header text exactly; a header not listed here gets the fallback
            // message at the end.
            if (header == "基础设置")
            {
                if (isHb)
                {
                    ConsoleGuideDetailContent.Text =
                        "• [工件参数]: 材料、丝径、厚度和工作方式用于匹配 HB 工艺库。\n" +
                        "• [修刀方案]: 支持仅主割到一修四，次数越多加工时间越长，尺寸和光洁度通常更稳。\n" +
                        "• [进退刀与留料]: 设置引线、退出线、M00 停点、残料留料和防跌落。\n" +
                        "• [锥度与异形]: 固定锥度、变锥、4 轴 XY-UV 和同步线都从这里进入。\n" +
                        "• [角策略与自交修剪]: 控制内外角处理，以及大补偿时的自交修剪。";
                }
                else
                {
                    ConsoleGuideDetailContent.Text =
                        "• [工件参数]: 材料、丝径、厚度用于匹配 BQ 工艺库。\n" +
                        "• [修刀方案]: 支持仅主割到一修四，次数越多加工时间越长，光洁度通常更好。\n" +
                        "• [进退刀与留料]: 设置引线、退出线、M00 停点、残料留料和防跌落。\n" +
                        "• [锥度与异形]: 固定锥度、变锥、4 轴 XY-UV 和同步线都从这里进入。\n" +
                        "• [角策略与自交修剪]: 控制内外角处理，以及大补偿时的自交修剪。";
                }
            }
            else if (header == "加工参数")
            {
                if (isHb)
                {
                    ConsoleGuideDetailContent.Text =
                        "• [参数范围]: HB 模式显示凸模和凹模刀次参数。\n" +
                        "• [自动匹配]: 修改材料、丝径、厚度、工作方式或修刀方案后会重新匹配工艺。\n" +
                        "• [关键列]: ON/OFF/IP/SV/OV 控制放电；WT/WF/WA 控制张力、走丝和冲水。\n" +
                        "• [偏移H]: 刀补值，可按实际尺寸修正。\n" +
                        "• [操作]: 修改参数后按 Enter 生效。";
                }
                else
                {
                    ConsoleGuideDetailContent.Text =
                        "• [参数范围]: BQ 模式显示一组加工参数。\n" +
                        "• [自动匹配]: 修改材料、丝径、厚度或修刀方案后会重新匹配工艺。\n" +
                        "• [代号列]: 可输入或选择条件代码，并带出对应参数。\n" +
                        "• [关键列]: ON/OFF/IP/SV/GP/V/SW/FT 等来自 BQ 工艺库，偏移H用于刀补修正。\n" +
                        "• [操作]: 修改参数后按 Enter 生效。";
                }
            }
            else if (header == "高级设置")
            {
                if (isHb)
                {
                    ConsoleGuideDetailContent.Text =
                        "• [智能识别]: 设定最大孔径、加工类型、无孔默认和缺省方向。\n" +
                        "• [导入与安全]: 控制导入自动平滑和生成前微短线拦截。\n" +
                        "• [坐标系/G54-G59]: 新建、重命名、删除坐标系，并设置原点与旋转。\n" +
                        "• [2D无芯]: 设置步距、精修余量、起刀方式、缝合方式和多孔策略。\n" +
                        "• [排样与NC输出]: 设置排样模式、板材尺寸、间距、数量和 NC 输出顺序。";
                }
                else
                {
                    ConsoleGuideDetailContent.Text =
                        "• [智能识别]: 设定最大孔径、加工类型、无孔默认和缺省方向。\n" +
                        "• [导入与安全]: 控制导入自动平滑和生成前微短线拦截。\n" +
                        "• [坐标系/G54-G59]: 新建、重命名、删除坐标系，并设置原点与旋转。\n" +
                        "• [2D无芯]: 设置步距、精修余量、起刀方式、缝合方式和多孔策略。\n" +
                        "• [排样与NC输出]: 设置排样模式、板材尺寸、间距、数量和 NC 输出顺序。";
                }
            }
            else if (header == "旋转轴设置")
            {
                ConsoleGuideDetailContent.Text =
                    "• [旋转轴分度]: 启用工作台或夹具旋转轴分度导出。\n" +
                    "• [机床轴]: 配置单旋转轴或双轴父子结构、轴地址、方向、限位和零偏。\n" +
                    "• [标定]: 设置旋转轴点、轴向矢量、导丝嘴上下 Z 面和装夹参数。\n" +
                    "• [分度应用]: 可对选中零件设置单姿态，也可用起始角、步距和次数生成分度阵列。\n" +
                    "• [预览/导出]: 仿真和 NC 导出使用同一套旋转补偿结果。";
            }
            else if (header == "调试设置")
            {
                // This text describes the debug page, which ApplyReleaseDebugSettingDefaults keeps
                // collapsed.
                ConsoleGuideDetailContent.Text = "• [调试参数]: 仅 DEBUG 版显示，用于开发期验证隐藏工艺开关。\n• [发布默认]: Release 版隐藏本页，并使用发布缺省值。";
            }
            else if (header == "系统设置")
            {
                if (isHb)
                {
                    ConsoleGuideDetailContent.Text =
                        "• [系统环境配置]: 选择 HB/BQ 后处理模式，并可导入外部工艺库。\n" +
                        "• [机床与方案介绍]: HB 模式显示“了解汉霸慢走丝机床”。\n" +
                        "• [主工具栏布局]: 可切换顶部工具栏或左边栏，左边栏支持滚轮浏览。\n" +
                        "• [软件授权与更新]: 查看许可证状态，检查更新，并设置自动检查更新。";
                }
                else
                {
                    ConsoleGuideDetailContent.Text =
                        "• [系统环境配置]: 选择 HB/BQ 后处理模式，并可导入外部工艺库。\n" +
                        "• [机床与方案介绍]: BQ 模式显示“了解霸器中走丝机床”。\n" +
                        "• [BQ 规则编辑]: 点击齿轮按钮配置材料、厚度与工艺条件的检索规则。\n" +
                        "• [软件授权与更新]: 查看许可证状态，检查更新，并设置自动检查更新。";
                }
            }
            else
            {
                ConsoleGuideDetailContent.Text = "暂无说明。请选择有效的参数页面。";
            }
        }

        private void TabMainParams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from combo boxes and lists
            // inside the tabs; checking the source type keeps those from triggering tab logic.
            if (e.Source is TabControl)
            {
                UpdateConsoleGuideUI(TabMainParams.SelectedItem as TabItem);
                // The cylindrical-wrap panel is configured again only when the rotary tab is
                // opened with that function selected.
                if (ReferenceEquals(TabMainParams.SelectedItem, TabRotary) && IsCylindricalWrapFunctionSelected())
                    ConfigureCylindricalWrapPanel(true);
                AdjustConfigPopupToWorkArea();
            }
        }

        #region Monitor WorkArea Utilities
        // 按监视器的工作区（rcWork）计算窗口可用范围，取不到时退回系统工作区。

        private static Rect GetCurrentMonitorWorkArea(Point screenPointPx, double dpiX, double dpiY)
        {
            try
            {
                // MONITOR_DEFAULTTONEAREST returns the nearest monitor even when the point is off
                // every screen, so a handle is normally returned.
                IntPtr hMonitor = MonitorFromPoint(new POINT((int)screenPointPx.X, (int)screenPointPx.Y), MONITOR_DEFAULTTONEAREST);
                if (hMonitor != IntPtr.Zero)
                {
                    // GetMonitorInfo requires cbSize to be set to the struct size first, or the
                    // call fails.
                    MONITORINFO mi = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
                    if (GetMonitorInfo(hMonitor, ref mi))
                    {
                        // Pixels are divided by the DPI scale, so a 2560x1400 work area at dpiX =
                        // dpiY = 1.25 gives 2048x1120.
                        return new Rect(
                            mi.rcWork.Left / dpiX,
                            mi.rcWork.Top / dpiY,
                            (mi.rcWork.Right - mi.rcWork.Left) / dpiX,
                            (mi.rcWork.Bottom - mi.rcWork.Top) / dpiY);
                    }
                }
            }
            catch { }

            // This fallback is used whenever the monitor lookup returns no handle, fails, or
            // throws.
            var wa = SystemParameters.WorkArea;
            return new Rect(wa.Left / dpiX, wa.Top / dpiY, wa.Width / dpiX, wa.Height / dpiY);
        }

        private static IntPtr SetWindowLongPtrSafe(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            // An 8-byte IntPtr means a 64-bit process; 32-bit user32 does not export
            // SetWindowLongPtr, so that case must call SetWindowLong instead.
            if (IntPtr.Size == 8)
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            else
                return SetWindowLong32(hWnd, nIndex, dwNewLong);
        }
        #endregion
    }
}

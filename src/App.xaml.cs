/*
 * Starts the app. It installs handlers that log unhandled exceptions to a file and show them, then
 * checks the saved license key silently, shows the license window only when that check fails, and
 * finally opens the main window. The shutdown mode stays explicit until the main window is shown,
 * so closing the license dialog does not end the app by itself.
 */
using System;
using System.IO;
using System.Windows;

namespace CalneDex
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Places an empty data object on the clipboard before anything else runs.
            System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject());

            // Both handlers overwrite this one file, so only the last exception is kept.
            string logPath = Path.Combine(AppContext.BaseDirectory, "Themes", "startup_error.log");
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // UI-thread exceptions are marked handled and then end the app through Shutdown; the
            // AppDomain handler below only logs and shows the error.
            this.DispatcherUnhandledException += (sender, args) =>
            {
                File.WriteAllText(logPath, args.Exception.ToString());
                System.Windows.MessageBox.Show("启动报错: " + args.Exception.ToString());
                args.Handled = true;
                Current.Shutdown();
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    File.WriteAllText(logPath, ex.ToString());
                    System.Windows.MessageBox.Show("核心崩溃: " + ex.ToString());
                }
            };
            base.OnStartup(e);
            RuntimeDebugLog.ResetOnStartup();

            // 阻止出现任何莫名其妙的自己走完流程自动退出
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // ================= 静默验证区 =================
            bool isAlreadyValid = false;
            string savedKey = LicenseUtils.LoadSavedLicenseKey();

            // Any exception during validation, like a false result, leaves isAlreadyValid false
            // and falls through to the license window.
            if (!string.IsNullOrWhiteSpace(savedKey))
            {
                try
                {
                    var (isKeyOk, _, _) = LicenseUtils.ValidateLicense(savedKey);
                    if (isKeyOk)
                    {
                        isAlreadyValid = true;
                    }
                }
                catch { /* 发生任何异常，直接视为验证失败 */ }
            }
            
            // ================= 验证窗口 =================
            // 如果静默验证未通过，弹出标准的验证窗口
            if (!isAlreadyValid)
            {
                // Any dialog result other than true, including closing the window, shuts the app
                // down before the main window is created.
                var lw = new LicenseWindow { IsStartupMode = true };
                if (lw.ShowDialog() != true)
                {
                    // 用户点击“退出系统”或直接关闭，程序干净退出
                    Application.Current.Shutdown();
                    return;
                }
            }

            // 验证通过后，实例化主界面
            var mainWindow = new MainWindow();

            this.MainWindow = mainWindow;

            mainWindow.Show();

            // 主界面显示后，改为主窗口关闭时退出
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
    }
}

using System;
using System.IO;

namespace CalneDex;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Startup hooks. Both handlers write to the same log file and overwrite it, so only the latest
    /// exception is kept.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject());
        
        // The log sits under the application folder. CreateDirectory does nothing when the folder
        // already exists.
        string logPath = Path.Combine(AppContext.BaseDirectory, "Themes", "startup_error.log");
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(logPath));
        // UI-thread exceptions are marked handled so WPF's default crash does not run, and then
        // the app shuts down. After any dispatcher exception, the app always exits.
        this.DispatcherUnhandledException += (sender, args) =>
        {
            File.WriteAllText(logPath, args.Exception.ToString());
            System.Windows.MessageBox.Show("启动报错: " + args.Exception.ToString());
            args.Handled = true;
            Current.Shutdown();
        };
        // This catches exceptions from non-UI threads. This event cannot cancel termination, so it
        // only logs and shows the message before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                // The exception object is not always an Exception, so other payloads are neither
                // logged nor shown.
                File.WriteAllText(logPath, ex.ToString());
                System.Windows.MessageBox.Show("核心崩溃: " + ex.ToString());
            }
        };
        // The handlers are attached before base startup, so they also cover failures raised while
        // the main window is being created.
        base.OnStartup(e);
    }
}

/*
 * Resolves a help path against the program directory and opens it with the shell's default
 * program; a missing file only warns when showMissingMessage is set, and a failed launch shows the
 * exception message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// 用系统默认程序打开程序目录下的 Markdown 帮助文档（如 Docs\30_UserManual\...）。
    /// </summary>
    internal void OpenHelpDocument(string relativePath, bool showMissingMessage)
    {
        string fullPath = Path.Combine(AppContext.BaseDirectory, relativePath);
        if (!File.Exists(fullPath))
        {
            if (showMissingMessage)
                MessageBox.Show("未找到帮助文档: " + fullPath, "帮助", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute lets the shell choose the program associated with the file type,
            // rather than starting the file itself as an executable.
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开帮助文档失败: " + ex.Message, "帮助", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

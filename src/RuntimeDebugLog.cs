/*
 * Appends timestamped lines to one log file beside the program. ResetOnStartup empties the file at
 * most once per process, and WriteLine adds to it. Both calls share a lock, and both swallow IO
 * and access errors so logging never stops the caller.
 */
using System;
using System.IO;

namespace CalneDex
{
    /// <summary>
    /// Plain-text diagnostic log beside the program (debug_logs/runtime-debug.log). It is cleared
    /// once per start, and a failed write never reaches the caller.
    /// </summary>
    public static class RuntimeDebugLog
    {
        /// <summary>
        /// One lock for reset and append, so lines from several threads don't interleave inside the
        /// file.
        /// </summary>
        private static readonly object _sync = new object();
        private static bool _resetDone;

        public static string LogPath => Path.Combine(AppContext.BaseDirectory, "debug_logs", "runtime-debug.log");

        public static void ResetOnStartup()
        {
            lock (_sync)
            {
                // After the first call the flag turns any later call into a no-op, so a second
                // call can't wipe lines already written.
                if (_resetDone) return;
                _resetDone = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.WriteAllText(LogPath, string.Empty);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }

        public static void WriteLine(string message)
        {
            lock (_sync)
            {
                try
                {
                    // The folder is created on every write, so writing still works if
                    // ResetOnStartup never ran or failed.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    // The time has no date: HH:mm:ss.fff in local time.
                    File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

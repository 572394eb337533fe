/*
 * Checks for a newer release. It downloads a JSON manifest from the given feed, parses its
 * "version" field and compares it with this assembly's version. It returns both versions along
 * with the manifest's url and notes. Network, JSON and version-format errors propagate to the
 * caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalneDex
{
    /// <summary>
    /// 软件更新检查：从更新源（UserConfig.UpdateFeedUrl）读取清单 {"version":"1.2.4","url":"...","notes":"..."}，
    /// 与本程序版本比较。更新源地址不写在代码里。
    /// </summary>
    public static class SoftwareUpdateService
    {
        public sealed class UpdateCheckResult
        {
            public string CurrentVersion { get; init; } = "";
            public string LatestVersion { get; init; } = "";
            public bool IsNewer { get; init; }
            public string DownloadUrl { get; init; } = "";
            public string Notes { get; init; } = "";
        }

        /// <summary>
        /// One shared client for every check. A request that runs past 10 seconds is cancelled and
        /// throws.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// 程序集版本的前三段，以下划线连接，例如 1_2_3。
        /// </summary>
        public static string GetCurrentVersionToken()
        {
            // An assembly with no version counts as 0.0.0.
            Version v = typeof(SoftwareUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}_{v.Minor}_{Math.Max(0, v.Build)}";
        }

        /// <summary>
        /// 读取更新源清单并与当前版本比较。网络错误、清单无效或版本号无法解析时抛出异常，由调用方提示。
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(string feedUrl, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(feedUrl))
                throw new ArgumentException("未设置更新源。", nameof(feedUrl));

            // The feed is trimmed before the request. A bad URL or failed request throws from
            // here.
            string json = await Http.GetStringAsync(feedUrl.Trim(), cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A missing "version" property yields "", which TryParseVersion rejects, so the
            // FormatException below is thrown.
            string latest = root.TryGetProperty("version", out var ver) ? ver.GetString() ?? "" : "";
            if (!TryParseVersion(latest, out Version latestVersion))
                throw new FormatException("更新清单中的版本号无效: " + latest);

            string current = GetCurrentVersionToken();
            // The result is ignored because a token built from integers always parses. For
            // example, "1_2_3" becomes 1.2.3.
            TryParseVersion(current, out Version currentVersion);
            return new UpdateCheckResult
            {
                CurrentVersion = current.Replace('_', '.'),
                LatestVersion = latestVersion.ToString(),
                IsNewer = IsNewerVersion(latestVersion, currentVersion),
                DownloadUrl = root.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "",
                Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : ""
            };
        }

        // 1.2 与 1.2.0 视为同一版本：缺失的段按 0 比较。
        private static bool IsNewerVersion(Version latest, Version current)
        {
            // Version(1,2) has Build and Revision of -1, and Normalize makes it 1.2.0.0. So "1.2"
            // against 1.2.0 is not newer.
            static Version Normalize(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
            return Normalize(latest) > Normalize(current);
        }

        // 接受 "1.2.4"、"v1.2.4" 与版本令牌 "1_2_4"。
        private static bool TryParseVersion(string text, out Version version)
        {
            // Each of "v1.2.4", "V1.2.4" and "1_2_4" becomes "1.2.4". A single number such as "1"
            // fails, because Version needs two to four parts.
            string normalized = (text ?? "").Trim().TrimStart('v', 'V').Replace('_', '.');
            if (Version.TryParse(normalized, out Version? parsed))
            {
                version = parsed;
                return true;
            }
            // A failed parse still leaves a non-null 0.0 in version.
            version = new Version(0, 0);
            return false;
        }
    }
}

/*
 * Runs netDxf's loader on a background task with a time limit and remembers files that timed out.
 * Entries are keyed by full path and stamped with last-write time and length. A later request for
 * the same unchanged file fails at once with a TimeoutException instead of parsing again. A
 * changed file is parsed afresh, and a successful load clears its entry.
 */
using netDxf;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace CalneDex;

/// <summary>
/// DXF 解析超时保护层（超时后会记录同文件已超时状态，避免坏文件反复卡死）。
/// </summary>
internal static class DxfParseGuard
{
    internal const int DefaultTimeoutMs = 5000;

    private static readonly ConcurrentDictionary<string, TimeoutCacheEntry> TimeoutCache =
        new(StringComparer.OrdinalIgnoreCase);

    internal static DxfDocument LoadWithTimeout(string filePath, int timeoutMs = DefaultTimeoutMs)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("DXF 路径为空。", nameof(filePath));
        // A zero or negative timeout falls back to 5000 ms.
        if (timeoutMs <= 0) timeoutMs = DefaultTimeoutMs;

        var key = GetCacheKey(filePath);
        var hasStamp = TryGetFileStamp(key, out var lastWriteUtc, out var length);
        if (hasStamp && TimeoutCache.TryGetValue(key, out var cached))
        {
            if (cached.LastWriteUtc == lastWriteUtc && cached.Length == length)
                throw new TimeoutException($"DXF 解析已记录为超时（> {cached.TimeoutMs} ms）。");
        }

        // Task.Wait stops waiting but does not cancel the load, so after a timeout the load keeps
        // running on its own. Exceptions from DxfDocument.Load reach callers wrapped in an
        // AggregateException.
        var task = Task.Run(() => DxfDocument.Load(filePath));
        if (!task.Wait(timeoutMs))
        {
            // Without a file stamp nothing is recorded, so a missing or unreadable file is tried
            // again on every call.
            if (hasStamp)
            {
                TimeoutCache[key] = new TimeoutCacheEntry
                {
                    LastWriteUtc = lastWriteUtc,
                    Length = length,
                    TimeoutMs = timeoutMs
                };
            }
            throw new TimeoutException($"DXF 解析超时（> {timeoutMs} ms）。");
        }

        TimeoutCache.TryRemove(key, out _);
        return task.Result ?? throw new Exception("加载 DXF 文档失败（结果为空）。");
    }

    private static bool TryGetFileStamp(string filePath, out DateTime lastWriteUtc, out long length)
    {
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
            {
                lastWriteUtc = DateTime.MinValue;
                length = -1L;
                return false;
            }
            lastWriteUtc = info.LastWriteTimeUtc;
            length = info.Length;
            return true;
        }
        catch
        {
            lastWriteUtc = DateTime.MinValue;
            length = -1L;
            return false;
        }
    }

    private static string GetCacheKey(string filePath)
    {
        try
        {
            return Path.GetFullPath(filePath);
        }
        catch
        {
            return filePath;
        }
    }

    private sealed class TimeoutCacheEntry
    {
        public DateTime LastWriteUtc { get; init; }
        public long Length { get; init; }
        public int TimeoutMs { get; init; }
    }
}

/*
 * Decides which file should actually be parsed when a DXF is imported. It reads the $ACADVER
 * header value, maps it to a netDxf version, and treats anything older than AutoCAD 2000 as
 * legacy. A legacy file is copied into a fresh temporary job folder and handed to the external
 * converter, and the ACAD2000 DXF it writes becomes the import path. A missing converter, a failed
 * run, a timeout or missing output each come back as a failed DxfCompatibilityResult with its own
 * message.
 */
using netDxf.Header;
using System;
using System.Diagnostics;
using System.IO;

namespace CalneDex;

/// <summary>DXF 版本探测；极旧版（ACADVER 低于 AutoCAD 2000）尝试 ODA 转为 ACAD2000 再导入。</summary>
internal static class DxfCompatibilityResolver
{
    private const string DefaultOutVersion = "ACAD2000";
    private const string DefaultOutType = "DXF";
    private const int ProcessTimeoutMs = 120000;

    /// <summary>
    /// Returns the source path unchanged when no conversion is needed, or the converted copy
    /// otherwise. missingConverterResolver is called only when resolving configuredConverterExe
    /// gives a blank result. Its answer goes through the same resolver, so a bad path from the
    /// callback still ends in the "converter not found" failure.
    /// </summary>
    public static DxfCompatibilityResult ResolveForImport(string sourcePath, string? configuredConverterExe = null, Func<string?>? missingConverterResolver = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return DxfCompatibilityResult.Fail(sourcePath ?? string.Empty, DxfVersion.Unknown, "未知", "DXF 路径为空。");
        if (!File.Exists(sourcePath))
            return DxfCompatibilityResult.Fail(sourcePath, DxfVersion.Unknown, "未知", "DXF 文件不存在：" + sourcePath);

        // An unreadable or headerless file gets the placeholder token. IsLegacyToken rejects that
        // token, so such files pass through unconverted and the parser decides what to do with
        // them.
        var token = TryReadAcadVerToken(sourcePath) ?? "未知";
        var mapped = MapVersionToken(token);
        if (!IsLegacyToken(token))
            return DxfCompatibilityResult.Ok(sourcePath, sourcePath, mapped, token, false, "该版本可直接支持。");

        var converter = ExternalToolPathResolver.ResolveOdaFileConverter(configuredConverterExe);
        if (string.IsNullOrWhiteSpace(converter) && missingConverterResolver is not null)
            converter = ExternalToolPathResolver.ResolveOdaFileConverter(missingConverterResolver());
        if (string.IsNullOrWhiteSpace(converter))
        {
            return DxfCompatibilityResult.Fail(
                sourcePath,
                mapped,
                token,
                "检测到 AutoCAD 2000 之前的旧版 DXF，但未找到 ODAFileConverter。请安装 ODA File Converter，或手动转换为 AutoCAD 2000 及以上版本。");
        }

        // On success, converted points into the temporary job folder, not next to the source file.
        if (!TryConvertToAcad2000Dxf(sourcePath, converter, out var converted, out var convertError))
        {
            return DxfCompatibilityResult.Fail(
                sourcePath,
                mapped,
                token,
                "旧版 DXF 自动转换失败：" + convertError);
        }

        return DxfCompatibilityResult.Ok(sourcePath, converted, mapped, token, true, "检测到旧版 DXF，已转换为 ACAD2000。");
    }

    /// <summary>
    /// Named tokens pass when they start with "AutoCad20", so "AutoCad14" is legacy. Code tokens
    /// count as legacy only when they are "AC" followed by digits, are at least six characters
    /// long, and hold a number from 1 to 1014. So AC1009 and AC1014 are legacy, while AC1015 and
    /// AC1032 are not. Null, blank and unrecognised text count as current.
    /// </summary>
    private static bool IsLegacyToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        if (token.StartsWith("AutoCad", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(token, "AutoCad2000", StringComparison.OrdinalIgnoreCase)) return false;
            if (token.StartsWith("AutoCad20", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        return token.StartsWith("AC", StringComparison.OrdinalIgnoreCase)
               && token.Length >= 6
               && int.TryParse(token[2..], out _)
               && (int.TryParse(token[2..], out var n2) && n2 > 0 && n2 < 1015);
    }

    /// <summary>
    /// Only the listed codes are recognised. Any other code maps to Unknown, and the caller keeps
    /// the raw token.
    /// </summary>
    private static DxfVersion MapVersionToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return DxfVersion.Unknown;
        return token.ToUpperInvariant() switch
        {
            "AC1032" => DxfVersion.AutoCad2018,
            "AC1027" => DxfVersion.AutoCad2013,
            "AC1024" => DxfVersion.AutoCad2010,
            "AC1021" => DxfVersion.AutoCad2007,
            "AC1018" => DxfVersion.AutoCad2004,
            "AC1015" => DxfVersion.AutoCad2000,
            "AC1014" => DxfVersion.AutoCad14,
            "AC1012" => DxfVersion.AutoCad13,
            "AC1009" => DxfVersion.AutoCad12,
            "AC1006" => DxfVersion.AutoCad10,
            _ => DxfVersion.Unknown
        };
    }

    /// <summary>
    /// Scans at most the first 400 lines. The line after "$ACADVER" is the group code and the one
    /// after that is the value, so "$ACADVER", "  1", "AC1009" yields "AC1009". Returns null when
    /// the variable is not found, its value is blank, or reading throws.
    /// </summary>
    private static string? TryReadAcadVerToken(string sourcePath)
    {
        try
        {
            using var sr = new StreamReader(sourcePath);
            string? line;
            int n = 0;
            while ((line = sr.ReadLine()) != null)
            {
                if (n++ >= 400) break;
                if (string.Equals(line.Trim(), "$ACADVER", StringComparison.OrdinalIgnoreCase))
                {
                    _ = sr.ReadLine(); // group code 1
                    var val = sr.ReadLine();
                    if (string.IsNullOrWhiteSpace(val)) break;
                    return val.Trim();
                }
            }
        }
        catch (Exception)
        {
            // ignore
        }

        return null;
    }

    private static bool TryConvertToAcad2000Dxf(string sourcePath, string converterExe, out string convertedPath, out string error)
    {
        convertedPath = string.Empty;
        error = string.Empty;

        // A timestamp plus a GUID gives each call its own job folder, so repeated or concurrent
        // conversions do not share input or output directories.
        var temp = Path.Combine(Path.GetTempPath(), "ArtemisCam", "DxfCompat");
        var jobKey = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}";
        var inputDir = Path.Combine(temp, jobKey, "in");
        var outputDir = Path.Combine(temp, jobKey, "out");
        Directory.CreateDirectory(inputDir);
        Directory.CreateDirectory(outputDir);

        var sourceName = Path.GetFileName(sourcePath);
        var inputFile = Path.Combine(inputDir, sourceName);
        // The converter processes whole folders, so only the source file is copied into the input
        // folder.
        File.Copy(sourcePath, inputFile, true);

        // ODAFileConverter: INPUT OUTPUT [OUTDXFVER] [OUTTYPE] [RECURSIVE] [AUDIT] [FILTER]
        var argsVariants = new[]
        {
            $"\"{inputDir}\" \"{outputDir}\" {DefaultOutVersion} {DefaultOutType} 0 1 \"*.DXF\"",
            $"\"{inputDir}\" \"{outputDir}\" {DefaultOutVersion} {DefaultOutType} 0 1"
        };

        // The variant with a file filter is tried first. If it fails to run or produces no DXF,
        // the variant without the filter is tried. error keeps the message from the last failed
        // attempt.
        foreach (var args in argsVariants)
        {
            if (!TryRunConverterProcess(converterExe, args, out var err))
            {
                error = err;
                continue;
            }

            // Output is expected under the source's base name with a .dxf extension. Failing that,
            // the first .dxf in the output folder is used.
            var expected = Path.Combine(outputDir, Path.ChangeExtension(sourceName, ".dxf"));
            if (File.Exists(expected))
            {
                convertedPath = expected;
                return true;
            }

            var exported = Directory.GetFiles(outputDir, "*.dxf", SearchOption.TopDirectoryOnly);
            if (exported.Length > 0)
            {
                convertedPath = exported[0];
                return true;
            }

            error = "转换程序已结束，但未找到输出的 DXF 文件。";
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the process starts, exits within two minutes and returns exit code 0.
    /// Any exception, such as a missing executable, becomes the error text.
    /// </summary>
    private static bool TryRunConverterProcess(string converterExe, string args, out string error)
    {
        error = string.Empty;
        try
        {
            using var proc = new Process();
            proc.StartInfo.FileName = converterExe;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;

            if (!proc.Start())
            {
                error = "无法启动转换程序。";
                return false;
            }

            // Both redirected streams are read asynchronously before waiting, so a converter that
            // writes a lot of output cannot stall on a full pipe while this method waits for it to
            // exit.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();

            // On timeout the process is killed and its output is dropped.
            if (!proc.WaitForExit(ProcessTimeoutMs))
            {
                try
                {
                    proc.Kill();
                }
                catch
                {
                    // ignored
                }

                error = "转换程序运行超时。";
                return false;
            }

            // Both streams are drained while the process runs; stderr is preferred for the diagnostic,
            // falling back to stdout when stderr is blank.
            var stderr = stderrTask.Result;
            var stdout = stdoutTask.Result;
            if (proc.ExitCode != 0)
            {
                // stderr is used for the message when it has text; otherwise stdout is used, e.g.
                // exit code 1 with blank stderr reports stdout.
                var combined = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                error = $"转换程序退出码={proc.ExitCode}，详细信息：{TrimDiag(combined)}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Replaces line breaks with spaces and cuts the text to 320 characters. Blank input becomes a
    /// placeholder meaning "empty".
    /// </summary>
    private static string TrimDiag(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "（空）";
        var s = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= 320 ? s : s[..320];
    }
}

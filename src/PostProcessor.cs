/*
 * Rewrites generic G-code text into a controller's dialect using a PostConfig. Apply adds the
 * header lines, then passes each input line through MapLineCommands, which swaps whole
 * space-separated tokens found in CommandMap. It then adds the footer lines and, if enabled,
 * numbers the lines with AddLineNumbers, and joins everything with the platform newline. Header
 * and footer lines are not token-mapped. Numbering runs after both have been added, so they are
 * numbered too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CalneDex;

/// <summary>
/// 后处理器 - 将通用 G 代码转换为特定机床格式
/// </summary>
public static class PostProcessor
{
    public static string Apply(string rawGCode, PostConfig cfg)
    {
        // A null config or blank input is returned as-is, without header or footer.
        if (cfg == null) return rawGCode; // 保护
        if (string.IsNullOrWhiteSpace(rawGCode)) return rawGCode;

        var lines = new List<string>();
        
        // 添加头部
        if (cfg.HeaderLines != null && cfg.HeaderLines.Count > 0) {
            lines.AddRange(cfg.HeaderLines);
        }

        // 处理每一行
        var inputLines = rawGCode.Replace("\r\n", "\n").Split('\n');
        foreach (var line in inputLines)
        {
            var processed = line;
            
            // 应用命令映射
            if (cfg.CommandMap != null && cfg.CommandMap.Count > 0) {
                processed = MapLineCommands(processed, cfg.CommandMap);
            }
            
            lines.Add(processed);
        }
        
        // 添加尾部
        if (cfg.FooterLines != null && cfg.FooterLines.Count > 0) {
            lines.AddRange(cfg.FooterLines);
        }
        
        // 添加行号
        if (cfg.EnableLineNumbers) {
            lines = AddLineNumbers(lines, cfg);
        }

        return string.Join(Environment.NewLine, lines);
    }
    
    /// <summary>
    /// 为每一行添加行号
    /// </summary>
    private static List<string> AddLineNumbers(List<string> lines, PostConfig cfg)
    {
        var result = new List<string>(lines.Count);
        int lineNum = cfg.LineNumberStart;
        
        foreach (var line in lines) {
            // Blank lines are passed through without a number and do not advance the counter.
            if (string.IsNullOrWhiteSpace(line)) {
                result.Add(line);
                continue;
            }
            
            // 格式化行号: N10, N20 ...
            string lineNumStr = string.Format(cfg.LineNumberFormat, lineNum);
            // Leading indentation is dropped so exactly one space separates the number from the
            // code.
            result.Add(lineNumStr + " " + line.TrimStart());
            
            lineNum += cfg.LineNumberStep;
        }
        
        return result;
    }

    private static string MapLineCommands(string line, Dictionary<string, string> map)
    {
        if (string.IsNullOrWhiteSpace(line)) return line;
        
        // 简单逐词替换：基于空格分隔
        var parts = line.Split(' ');
        for (int i = 0; i < parts.Length; i++) {
            var token = parts[i];
            if (string.IsNullOrWhiteSpace(token)) continue;
            
            // 以分号结尾的注释保留分号，但让映射作用于前面内容
            var suffix = "";
            // One trailing semicolon is held aside so "G00;" still matches a key "G00" and, mapped
            // to "G90 G00", becomes "G90 G00;".
            if (token.EndsWith(";")) {
                suffix = ";";
                token = token.Substring(0, token.Length - 1);
            }
            // A mapped value may hold several words; it is inserted as-is and not mapped again.
            if (map.TryGetValue(token, out var mapped)) token = mapped;
            
            parts[i] = token + suffix;
        }
        return string.Join(" ", parts);
    }
}

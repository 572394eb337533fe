/*
 * Writes a list of threading-hole records next to an NC file in two forms: a CSV with a fixed
 * twelve-column header, and a boxed text report with aligned columns. Both exporters build their
 * output path the same way: they strip the NC file's extension and append a suffix. Both return
 * silently when the path is blank or the list is empty, and both write UTF-8 with a byte-order
 * mark, replacing any existing file. The CSV escapes only the diameter and remark columns. The
 * text report translates part types and adds a warning block when any hole is virtual or a
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CalneDex
{
    /// <summary>
    /// 穿丝孔导出：CSV（可导入表格/模切管理系统）+ 文本清单（人工核对/建库）。
    /// </summary>
    public static class ThreadingHoleExporter
    {
        /// <summary>
        /// 导出穿丝孔清单为 CSV。文件名 = NC 文件名（无扩展名）+ "_holes.csv"。
        /// </summary>
        public static void ExportCsv(string ncFilePath, List<ThreadingHoleRecord> records)
        {
            // The records list itself is dereferenced here without a null check, so only an empty
            // list takes the quiet return.
            if (string.IsNullOrWhiteSpace(ncFilePath) || records.Count == 0)
            {
                return;
            }

            // ChangeExtension with null drops the extension, so part.nc becomes part and the
            // output is part_holes.csv in the same folder.
            string baseName = Path.ChangeExtension(ncFilePath, null);
            string csvPath = baseName + "_holes.csv";

            var sb = new StringBuilder();
            sb.AppendLine("Seq,PartId,PartType,HoleX,HoleY,HoleDia,HoleKind,NeedPreDrill,BindingMode,BoundEntityCount,NcOrder,Remark");
            foreach (var r in records)
            {
                // Invariant culture keeps '.' as the decimal mark, so numbers never add stray
                // commas to the row. F4 rounds coordinates to four decimals, so 12.34567 is
                // written as 12.3457. Only HoleDia and Remark go through CsvEscape; the other text
                // fields are written as they are.
                sb.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3:F4},{4:F4},{5},{6},{7},{8},{9},{10},{11}",
                    r.Seq,
                    r.PartId,
                    r.PartType,
                    r.HoleX,
                    r.HoleY,
                    CsvEscape(r.HoleDia),
                    r.HoleKind,
                    r.NeedPreDrill ? "Yes" : "No",
                    r.BindingMode,
                    r.BoundEntityCount,
                    r.NcOrder,
                    CsvEscape(r.Remark)));
            }

            // The true flag makes the encoding emit a UTF-8 byte-order mark before the text.
            File.WriteAllText(csvPath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// 导出穿丝孔清单为格式化文本（人工核对/建库）。文件名 = NC 文件名（无扩展名）+ "_holes.txt"。
        /// </summary>
        public static void ExportTxt(string ncFilePath, List<ThreadingHoleRecord> records)
        {
            if (string.IsNullOrWhiteSpace(ncFilePath) || records.Count == 0)
            {
                return;
            }

            string baseName = Path.ChangeExtension(ncFilePath, null);
            string txtPath = baseName + "_holes.txt";

            // One virtual or fallback record is enough to print the warning block. The kind
            // comparison is exact and case-sensitive.
            bool hasFallbackOrVirtual = false;
            foreach (var r in records)
            {
                if (r.HoleKind == "Virtual" || r.HoleKind == "Fallback")
                {
                    hasFallbackOrVirtual = true;
                    break;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine("  ArtemisCam 穿丝孔清单 (Threading Hole List)");
            // DateTime.Now is local time, so the header differs on every export.
            sb.AppendLine($"  生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  NC 文件:  {Path.GetFileName(ncFilePath)}");
            sb.AppendLine($"  孔位数:   {records.Count}");
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine();

            if (hasFallbackOrVirtual)
            {
                sb.AppendLine("  ⚠ 警告: 以下清单包含虚拟穿丝孔/回退孔位，仅为 CAM 编程参考；");
                sb.AppendLine("          上机前请确认工件在该坐标已有预钻孔或预击穿。");
                sb.AppendLine();
            }

            // Negative widths left-align and positive widths right-align. Values longer than their
            // width are not cut, so a long kind or remark shifts the columns after it.
            sb.AppendLine($"  {"#",-3} | {"类型",-4} | {"穿丝孔 X",10} | {"穿丝孔 Y",10} | {"孔径",-6} | {"来源",-10} | {"预钻",-4} | {"备注"}");
            sb.AppendLine($"  {"---",-3}-+-{"----",-4}-+-{"----------",10}-+-{"----------",10}-+-{"------",-6}-+-{"----------",-10}-+-{"----",-4}-+-{"----"}");

            foreach (var r in records)
            {
                // Only Die, Punch and Open are translated; any other part type is printed
                // unchanged.
                string typeStr = r.PartType switch
                {
                    "Die" => "凹模",
                    "Punch" => "凸模",
                    "Open" => "开放",
                    _ => r.PartType
                };
                string preDrillStr = r.NeedPreDrill ? "是" : "否";
                // Coordinates use F3 here, one decimal fewer than the CSV's F4.
                sb.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "  {0,-3} | {1,-4} | {2,10:F3} | {3,10:F3} | {4,-6} | {5,-10} | {6,-4} | {7}",
                    r.Seq, typeStr, r.HoleX, r.HoleY, r.HoleDia, r.HoleKind, preDrillStr, r.Remark));
            }

            sb.AppendLine();
            sb.AppendLine("═══════════════════════════════════════════════════════════════");

            File.WriteAllText(txtPath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Wraps a field in quotes when it holds a comma, a double quote or a line feed, and
        /// doubles any inner quotes, so a"b becomes "a""b". Null and empty values give an empty
        /// field, and a lone carriage return does not trigger quoting.
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }
    }
}

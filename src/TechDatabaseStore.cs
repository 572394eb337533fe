/*
 * Reads and writes the process library in two forms. The .dat form is a GZip-compressed JSON list
 * of TechEntry. The other is a space-separated HB text file with one line per pass. It also
 * flattens one vendor's passes into a lookup by condition code, and CreateConditionEntries
 * rebuilds entries from such a lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CalneDex
{
    /// <summary>
    /// .dat 工艺库：GZip 压缩的 JSON 工艺条目列表
    /// </summary>
    public static class TechDatabaseStore
    {
        // ConditionParams 用的是公有字段，需显式包含
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// 文件不存在、损坏或格式不符时返回 null。
        /// </summary>
        public static List<TechEntry>? LoadCompressedDataByPath(string path)
        {
            // The bare catch turns any failure into null, whether a missing file, bad GZip or bad
            // JSON. A JSON document of null also returns null.
            try
            {
                using var file = File.OpenRead(path);
                using var gzip = new GZipStream(file, CompressionMode.Decompress);
                return JsonSerializer.Deserialize<List<TechEntry>>(gzip, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        public static void SaveCompressedDataByPath(string path, List<TechEntry> entries)
        {
            // File.Create replaces an existing file. Unlike loading, any error here reaches the
            // caller.
            using var file = File.Create(path);
            // The GZip stream is declared after the file, so it is disposed first. Disposing it
            // writes the compressed tail before the file closes.
            using var gzip = new GZipStream(file, CompressionLevel.Optimal);
            JsonSerializer.Serialize(gzip, entries, JsonOptions);
        }

        /// <summary>
        /// HB 文本库：条件码、13 列条件与 H1~H4，HBTechProvider 与 VendorDbLoader 都能读回。
        /// 每刀的偏移写在其刀序对应的 H 列（VendorDbLoader 从那里取）；数字按不变区域性写出。
        /// </summary>
        public static void SaveHbTextLibraryByPath(string path, List<TechEntry> entries)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("放电条件 ON OFF IP SV OV AON AOFF WT WF WA NUM F M H1 H2 H3 H4");
            foreach (var pass in entries.SelectMany(e => e.Passes))
            {
                if (string.IsNullOrWhiteSpace(pass.RawCode) || pass.Details == null) continue;
                var d = pass.Details;
                var h = new double[4];
                // Only passes 1 to 4 place their offset in an H column. For example, PassIndex 2
                // with Offset 0.12 writes H2 = 0.12 and zeros in the other three. PassIndex 0 or
                // above 4 writes all zeros.
                if (pass.PassIndex >= 1 && pass.PassIndex <= 4) h[pass.PassIndex - 1] = pass.Offset;
                var columns = new object[] { d.ON, d.OFF, d.IP, d.SV, d.OV, d.AON, d.AOFF, d.WT, d.WF, d.WA, d.NUM, d.F, d.M, h[0], h[1], h[2], h[3] };
                // The invariant culture keeps a dot as the decimal mark, so the space-separated
                // columns stay readable in any locale.
                sb.AppendLine(pass.RawCode.Trim() + " " + string.Join(" ", columns.Select(c => Convert.ToString(c, inv))));
            }
            // The text is UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// 把该厂家所有条目的各刀条件按条件码（去空格、大写）汇总；重复码以后出现者为准。
        /// </summary>
        public static Dictionary<string, ConditionParams> BuildConditionLookup(List<TechEntry> entries, string factory)
        {
            var lookup = new Dictionary<string, ConditionParams>();
            // The vendor name is matched case-insensitively.
            foreach (var entry in entries.Where(e => string.Equals(e.Factory, factory, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var pass in entry.Passes)
                {
                    if (string.IsNullOrWhiteSpace(pass.RawCode) || pass.Details == null) continue;
                    // Trim removes only leading and trailing spaces, and ToUpper makes "a1" and
                    // "A1" one key.
                    string code = pass.RawCode.Trim().ToUpper();
                    var cond = pass.Details.Clone();
                    cond.ConditionCode = code;
                    // Assignment overwrites, so the last entry and pass with a given code wins.
                    lookup[code] = cond;
                }
            }
            return lookup;
        }

        /// <summary>
        /// 条件表存成每个条件码一条工艺条目，读回时由 BuildConditionLookup 还原。
        /// </summary>
        public static List<TechEntry> CreateConditionEntries(string factory, Dictionary<string, ConditionParams> lookup)
        {
            // Entries come out sorted by code. Each Details is the lookup's own ConditionParams
            // object.
            return lookup.OrderBy(kvp => kvp.Key).Select(kvp => new TechEntry
            {
                Name = kvp.Key,
                Factory = factory,
                SourceCode = kvp.Key,
                Passes = new List<TechPassData> { new TechPassData { RawCode = kvp.Key, Details = kvp.Value } }
            }).ToList();
        }
    }
}

/*
 * Reads one or two whitespace-separated condition tables encoded in GB2312 and turns them into
 * TechEntry records. Each kept row's code ends in a pass digit. Rows are grouped by the code minus
 * its last character, and characters of that prefix are looked up in small tables to set the die
 * flag, material, wire diameter and height. Every row in a group becomes a TechPassData carrying
 * its discharge parameters and, for passes 1 to 4, the matching offset column. Missing files yield
 * nothing, and a group that throws is dropped without error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CalneDex
{
    public static class VendorDbLoader
    {
        public static List<TechEntry> LoadAndConvert(string file1, string file2)
        {
            var result = new List<TechEntry>();
            // Entries from file1 come first, then file2. They are not de-duplicated, so a prefix
            // found in both files yields two entries.
            if (!string.IsNullOrEmpty(file1) && File.Exists(file1))
                result.AddRange(LoadFileToEntries(file1));
            if (!string.IsNullOrEmpty(file2) && File.Exists(file2))
                result.AddRange(LoadFileToEntries(file2));
            return result;
        }

        public static List<TechEntry> LoadFileToEntries(string filePath)
        {
            var entries = new List<TechEntry>();
            if (!File.Exists(filePath)) 
                return entries;

            var rawRows = ParseRawRows(filePath);
            // Codes shorter than six characters are dropped. The key removes only the last
            // character, so codes ABCDE1 and ABCDE2 share the key ABCDE.
            var grouped = rawRows.Where(r => r.Code.Length >= 6).GroupBy(r => r.Code.Substring(0, r.Code.Length - 1));

            foreach (var group in grouped)
            {
                string basePrefix = group.Key;
                // Contains is ordinal and case-sensitive, so only an uppercase F in the prefix
                // excludes the group.
                if (basePrefix.Contains("F")) continue;

                try
                {
                    var props = ParseProperties(basePrefix);
                    var lib = new TechEntry
                    {
                        Name = props.IsDie ? $"HB-凹模-{props.MaterialName}" : $"HB-凸模-{props.MaterialName}",
                        Factory = "HB",
                        IsDie = props.IsDie,
                        SourceCode = basePrefix,
                        Material = props.MaterialName,
                        GuideState = props.GuideState,
                        Height = props.Height,
                        WireDia = props.WireDia,
                        Passes = new List<TechPassData>()
                    };

                    // Rows sort by pass digit; OrderBy is stable, so rows with the same digit keep
                    // their file order.
                    var rows = group.OrderBy(r => r.PassIndex).ToList();
                    if (rows.Count < 2) continue; // Must have at least cutoff and 1 skim or 1 main

                    // SkimCount counts the rows beyond two: 2 rows give 0, and 5 rows give 3.
                    lib.SkimCount = Math.Max(0, rows.Count - 2);

                    foreach (var row in rows)
                    {
                        var passData = new TechPassData
                        {
                            PassIndex = row.PassIndex,
                            RawCode = row.Code,
                            Details = row.Params
                        };
                        
                        // Pass digits 1 to 4 read Offsets at digit minus one, so pass 3 takes the
                        // third offset column. Pass 0 and passes 5 to 9 get offset 0.
                        if (row.PassIndex > 0 && row.PassIndex <= 4)
                        {
                            passData.Offset = row.Offsets[row.PassIndex - 1];
                        }
                        else
                        {
                            passData.Offset = 0;
                        }

                        lib.Passes.Add(passData);
                    }
                    
                    // The entry is added only after all its passes are built, so an exception
                    // part-way leaves no partial entry, and the empty catch drops just this group.
                    entries.Add(lib);
                }
                catch { }
            }
            return entries;
        }

        /// <summary>
        /// One parsed line. Offsets always has four slots, and any slot whose field 14 to 17 is
        /// absent stays 0.
        /// </summary>
        private class RawRow
        {
            public int PassIndex;
            public string Code = "";
            public ConditionParams Params = new();
            public double[] Offsets = new double[4];
        }

        private static List<RawRow> ParseRawRows(string path)
        {
            var rows = new List<RawRow>();
            // GB2312 is not available from Encoding.GetEncoding on .NET Core and later unless the
            // code-pages provider is registered first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding("GB2312");
            var lines = File.ReadAllLines(path, encoding);
            foreach(string rawLine in lines)
            {
                // Blank lines, lines starting with the header word and any line containing FFFF
                // are skipped before splitting.
                if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith("放电") || rawLine.Contains("FFFF")) continue;
                var parts = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than 14 fields lack the code plus 13 parameter columns, so they
                // are skipped.
                if (parts.Length < 14) continue;
                
                var row = new RawRow();
                row.Code = parts[0].Trim();
                // A line is kept only when its code ends in a digit, and that digit (0 to 9)
                // becomes the pass index.
                if (char.IsDigit(row.Code.Last()))
                {
                    row.PassIndex = row.Code.Last() - '0';
                    // The (int) casts truncate toward zero, so a field of 3.7 stores 3, and a
                    // field that fails to parse becomes 0 through Val.
                    row.Params = new ConditionParams {
                        ON = (int)Val(parts[1]), OFF = Val(parts[2]), IP = (int)Val(parts[3]),
                        SV = (int)Val(parts[4]), OV = (int)Val(parts[5]), AON = (int)Val(parts[6]),
                        AOFF = Val(parts[7]), WT = (int)Val(parts[8]), WF = (int)Val(parts[9]),
                        WA = (int)Val(parts[10]), NUM = (int)Val(parts[11]), F = Val(parts[12]), M = (int)Val(parts[13])
                    };
                    for (int i = 0; i < 4; i++)
                        if (14 + i < parts.Length) row.Offsets[i] = Val(parts[14 + i]);
                    
                    rows.Add(row);
                }
            }
            return rows;
        }

        private struct Props
        {
            public bool IsDie;
            public string MaterialName;
            public WireGuideState GuideState;
            public double WireDia;
            public double Height;
        }

        private static Props ParseProperties(string prefix)
        {
            var props = new Props();
            // Only a leading E marks a die; any other first character gives a punch entry.
            props.IsDie = prefix.StartsWith("E");
            // Character 1 is read as a digit index into materials, so '2' selects the third name.
            // A non-digit gives a negative or too-large index and falls back to the first
            // material.
            int matIndex = prefix.Length > 1 ? prefix[1] - '0' : 0;
            string[] materials = { "钢", "硬质合金", "铜", "铝", "石墨", "PCD" };
            props.MaterialName = matIndex >= 0 && matIndex < materials.Length ? materials[matIndex] : "钢";
            // GuideState is not read from the code, so every entry is Closed.
            props.GuideState = WireGuideState.Closed; // Default
            // Character 3 selects the wire diameter the same way: '1' gives 0.12, and any
            // out-of-range character gives 0.18.
            int diaIndex = prefix.Length > 3 ? prefix[3] - '0' : 0;
            double[] diameters = { 0.18, 0.12, 0.2, 0.25, 0.3 };
            props.WireDia = diaIndex >= 0 && diaIndex < diameters.Length ? diameters[diaIndex] : 0.18;
            
            // Characters 4 and 5 are parsed as a number. A five-character prefix falls back to
            // "00", which gives height 10. A number matching none of 0, 10, 20, 30 or 40 gives 40,
            // for example "15". Characters that do not parse leave Height at 0.
            if (int.TryParse(prefix.Length > 5 ? prefix.Substring(4, 2) : "00", out int thicknessIndex))
            {
                if (thicknessIndex == 0) props.Height = 10;
                else if (thicknessIndex == 10) props.Height = 40;
                else if (thicknessIndex == 20) props.Height = 60;
                else if (thicknessIndex == 30) props.Height = 80;
                else if (thicknessIndex == 40) props.Height = 100;
                else props.Height = 40;
            }
            
            return props;
        }

        /// <summary>
        /// This TryParse uses the current culture, so how a field's decimal mark parses depends on
        /// the machine's culture settings; anything unparsable becomes 0.
        /// </summary>
        private static double Val(string s) => double.TryParse(s, out double v) ? v : 0;
    }
}

/*
 * Supplies wire-cut process parameters for a provider that reports itself as BQ-Wire. A condition
 * library maps upper-cased condition codes to parameter sets. It is loaded from either a
 * compressed .dat store or a whitespace-separated text table. A JSON mapping config lists
 * materials, their process groups and thickness grades, each grade holding indexed cut steps.
 * LoadMappingRules is meant to run first, reading the config and then loading the library;
 * SearchTech then narrows by material, work mode and cut count, then thickness, and turns the
 * chosen grade's steps into passes whose parameters are cloned from the library.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;

namespace CalneDex
{
    public class BQTechProvider : ITechProvider
    {
        public string ProviderName => "BQ-Wire";
        public bool SupportsAutoSelection => true;

        // === 内部数据 ===
        private Dictionary<string, ConditionParams> _database = new Dictionary<string, ConditionParams>();
        /// <summary>
        /// Replaced as a whole by LoadMappingRules, which falls back to an empty config when the
        /// file is missing or fails to parse.
        /// </summary>
        public BqMappingConfig MappingConfig { get; private set; } = new BqMappingConfig();

        // === 状态属性 ===
        public string CurrentWorkModeName { get; set; } = "默认";

        // === 接口实现 ===

        public void LoadLibrary(string filePath)
        {
            // Clearing comes before the existence check, so a missing file, or a .dat file that
            // yields no entries, leaves the library empty rather than keeping old contents.
            _database.Clear();
            if (!File.Exists(filePath)) return;

            if (string.Equals(Path.GetExtension(filePath), ".dat", StringComparison.OrdinalIgnoreCase))
            {
                var entries = TechDatabaseStore.LoadCompressedDataByPath(filePath);
                if (entries == null) return;
                _database = TechDatabaseStore.BuildConditionLookup(entries, "BQ");
                return;
            }

            // Any exception during reading or parsing is swallowed, keeping whatever rows were
            // added before it.
            try
            {
                // 解析同一个 38.695.18.... 文本格式
                var lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) ||
                        line.StartsWith("放电条件") ||
                        line.Trim().StartsWith("ON")) continue;

                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Rows with fewer than ten tokens are ignored, so ten columns are required;
                    // columns eleven to sixteen are optional and keep their defaults when absent.
                    if (parts.Length >= 10)
                    {
                        string code = parts[0].Trim().ToUpper();
                        var param = new ConditionParams
                        {
                            ConditionCode = code
                        };
                        // The (int) casts truncate toward zero, so a token 3.7 stores 3 in ON.
                        if (parts.Length > 1) param.ON = (int)ParseDouble(parts[1]);
                        if (parts.Length > 2) param.OFF = ParseDouble(parts[2]);
                        if (parts.Length > 3) param.IP = (int)ParseDouble(parts[3]);
                        if (parts.Length > 4) param.SV = (int)ParseDouble(parts[4]);
                        if (parts.Length > 5) param.GP = ParseDouble(parts[5]);
                        if (parts.Length > 6) param.V = ParseDouble(parts[6]);
                        if (parts.Length > 7) param.SW = ParseDouble(parts[7]);
                        if (parts.Length > 8) param.FT = ParseDouble(parts[8]);
                        if (parts.Length > 9) param.LFT = ParseDouble(parts[9]);
                        if (parts.Length > 10) param.LOFF = ParseDouble(parts[10]);
                        if (parts.Length > 11) param.NUM = (int)ParseDouble(parts[11]);
                        if (parts.Length > 12) param.LNUM = ParseDouble(parts[12]);
                        if (parts.Length > 13) param.HP = ParseDouble(parts[13]);
                        if (parts.Length > 14) param.FP = ParseDouble(parts[14]);
                        if (parts.Length > 15) param.IP_S = ParseDouble(parts[15]);
                        _database[code] = param;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Exceptions from the compressed store propagate unchanged, while text-format failures are
        /// wrapped in an IOException with the original as inner exception.
        /// </summary>
        public void SaveLibrary(string filePath)
        {
            if (string.Equals(Path.GetExtension(filePath), ".dat", StringComparison.OrdinalIgnoreCase))
            {
                var entries = TechDatabaseStore.CreateConditionEntries("BQ", _database);
                TechDatabaseStore.SaveCompressedDataByPath(filePath, entries);
                return;
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                // Rows are written in key order with no header line, in the same column order that
                // LoadLibrary reads back.
                foreach (var kvp in _database.OrderBy(k => k.Key))
                {
                    var p = kvp.Value;
                    // The code is left-aligned in six characters and each value right-aligned in
                    // four. Wider values just widen their column, which the loader tolerates
                    // because it splits on any run of spaces or tabs.
                    string line = $"{p.ConditionCode,-6} " +
                                  $"{p.ON,4} {p.OFF,4} {p.IP,4} {p.SV,4} {p.GP,4} {p.V,4} {p.SW,4} {p.FT,4} {p.LFT,4} {p.LOFF,4} {p.NUM,4} {p.LNUM,4} {p.HP,4} {p.FP,4} {p.IP_S,4}";
                    sb.AppendLine(line);
                }
                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception ex)
            {
                throw new IOException("保存库文件失败: " + ex.Message, ex);
            }
        }

        public void LoadMappingRules(string jsonPath)
        {
            string effectiveMappingPath = jsonPath;
            // The legacy rules file is used only when the requested path is the standard rules
            // path and that file is missing.
            if (!File.Exists(effectiveMappingPath)
                && string.Equals(effectiveMappingPath, TechRuntimeFiles.BqMappingRulesPath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(TechRuntimeFiles.BqLegacyMappingRulesPath))
            {
                effectiveMappingPath = TechRuntimeFiles.BqLegacyMappingRulesPath;
            }

            // 1. 读取配置文件
            if (File.Exists(effectiveMappingPath))
            {
                try
                {
                    string json = File.ReadAllText(effectiveMappingPath);
                    MappingConfig = JsonSerializer.Deserialize<BqMappingConfig>(json) ?? new BqMappingConfig();
                }
                catch { MappingConfig = new BqMappingConfig(); }
            }
            else
            {
                MappingConfig = new BqMappingConfig();
            }

            // 2. 加载数据库
            string defaultDbPath = TechRuntimeFiles.BqDatabasePath;
            string targetDbPath = MappingConfig.LibraryPath;
            if (string.IsNullOrWhiteSpace(targetDbPath)) targetDbPath = defaultDbPath;

            // The default database path wins whenever it exists, and LibraryPath is overwritten to
            // point at it even if the JSON named another file.
            if (File.Exists(defaultDbPath))
            {
                MappingConfig.LibraryPath = defaultDbPath;
                LoadLibrary(defaultDbPath);
            }
            else if (!string.IsNullOrWhiteSpace(targetDbPath) && File.Exists(targetDbPath))
            {
                // A configured library elsewhere is copied to the default path and the config is
                // rewritten, so the next load takes the first branch. If neither file exists, the
                // library keeps its previous contents.
                LoadLibrary(targetDbPath);
                if (!string.Equals(targetDbPath, defaultDbPath, StringComparison.OrdinalIgnoreCase))
                {
                    SaveLibrary(defaultDbPath);
                    MappingConfig.LibraryPath = defaultDbPath;
                    // The config goes to the standard rules path, not to jsonPath, so a legacy or
                    // custom rules file is left as it was.
                    SaveMappingRules(TechRuntimeFiles.BqMappingRulesPath);
                }
            }
        }

        public void SaveMappingRules(string savePath)
        {
            TechRuntimeFiles.EnsureConfigDirectoryExists();
            // Compact JSON of the whole config, including any rewritten LibraryPath, replaces the
            // file's contents.
            var options = new JsonSerializerOptions { WriteIndented = false };
            string json = JsonSerializer.Serialize(MappingConfig, options);
            File.WriteAllText(savePath, json);
        }

        private double ParseDouble(string s)
        {
            // Parsed with the current culture. Null, empty or malformed text yields 0, so a bad
            // column silently becomes zero.
            if (double.TryParse(s, out var d)) return d;
            return 0;
        }

        /// <summary>
        /// 根据条件码查找对应的具体参数
        /// </summary>
        public ConditionParams GetConditionByCode(string code)
        {
            // Both an empty code and an unknown code return a fresh default ConditionParams, so
            // callers cannot tell a missing code from a blank one.
            if (string.IsNullOrEmpty(code)) return new ConditionParams();

            // Normalised the same way the text loader builds keys, so " a1 " finds A1.
            string cleanCode = code.Trim().ToUpper();

            // 1. 尝试在 38.695 数据库里查找
            if (_database.ContainsKey(cleanCode))
            {
                // ★ 关键：必须返回克隆体，否则修改参数的地方会影响到全局 !!
                return _database[cleanCode].Clone();
            }

            // 2. 如果没找到，返回一个空参数 (防止空引用)
            return new ConditionParams();
        }


        public List<string> GetAvailableMaterials() {
            // Names come back in config order, with duplicates kept.
            if (MappingConfig?.Materials == null) return new List<string>();
            return MappingConfig.Materials.Select(m => m.MaterialName).ToList(); }
        public List<double> GetAvailableHeights(string m) {
            // Heights are the distinct MaxHeight values of every grade across all process groups
            // of the first material with that name, sorted ascending. For example, grades 20, 10
            // and 20 give 10, 20.
            var mt = MappingConfig.Materials.FirstOrDefault(x => x.MaterialName == m);
            if (mt == null) return new List<double>();
            return mt.ProcessGroups.SelectMany(g => g.ThicknessGrades).Select(g => g.MaxHeight).Distinct().OrderBy(h => h).ToList();
        }
        /// <summary>
        /// The list is fixed at zero to four skims, whatever material and height are passed.
        /// </summary>
        public List<int> GetAvailableSkimCounts(string m, double h) { return new List<int> { 0, 1, 2, 3, 4 }; }

        public TechResult SearchTech(string material, double height, int skimCount)
        {
            var res = new TechResult { Success = false };
            var mat = MappingConfig.Materials.FirstOrDefault(m => m.MaterialName == material);
            if (mat == null) return res;
            string mode = CurrentWorkModeName ?? "默认";

            // A skim count of 2 means three cuts (the main cut plus two skims), so it matches
            // CutCount 3.
            int targetCutCount = skimCount + 1;

            // 1. 精确匹配刀数和工艺模式
            var pg = mat.ProcessGroups.FirstOrDefault(p => p.AlgorithmName == mode && p.CutCount == targetCutCount);

            // 2. 降级匹配 (找不到精确刀数时，尝试找默认)
            if (pg == null) pg = mat.ProcessGroups.FirstOrDefault(p => p.AlgorithmName == "默认" && p.CutCount == targetCutCount);

            // The fallback relaxes only the mode, never the cut count.
            if (pg == null) { res.Message = $"未找到匹配的工艺组: {mode}, {targetCutCount}刀"; return res; }

            // 3. 匹配厚度分级
            var tg = pg.ThicknessGrades.OrderBy(g => g.MaxHeight).FirstOrDefault(g => g.MaxHeight >= height);
            // The chosen grade is the smallest MaxHeight at or above the height; above every
            // grade, the largest is used. With grades 10, 20 and 40, a height of 15 picks 20 and a
            // height of 50 picks 40.
            if (tg == null && pg.ThicknessGrades.Any()) tg = pg.ThicknessGrades.OrderBy(g => g.MaxHeight).Last();
            if (tg == null) { res.Message = "未找到匹配的厚度分级"; return res; }

            // 4. 构建结果
            // 只有当步骤存在时才处理
            if (tg.Steps.Count == 0) return res;

            // A grade with no steps has already returned with Success false and an empty message.
            var entry = new TechEntry { Factory = "BQ", Material = material, Height = height, SkimCount = skimCount, Passes = new List<TechPassData>() };

            // 添加引线 (Step 0 -> 引线)
            var leadStep = tg.Steps.FirstOrDefault(s => s.StepIndex == 0);
            // Step 0 feeds two passes: the lead pass 0 with its offset forced to 0, and the main
            // pass 1 keeping the step's own offset. Without a step 0 neither pass is added, but
            // skim passes still are.
            if (leadStep != null)
            {
                var p0 = CreatePassData(0, leadStep);
                p0.Offset = 0;
                entry.Passes.Add(p0);

                // 主割使用与引线相同的步骤
                entry.Passes.Add(CreatePassData(1, leadStep));
            }

            // 添加中间步骤 (无论 0 还是 N，都直接根据 StepIndex 查找并添加)
            for (int i = 1; i <= skimCount; i++)
            {
                // Skim i comes from step i and becomes pass i+1. A missing step index is skipped,
                // so steps 0 and 2 with two skims give passes 0, 1 and 3.
                var step = tg.Steps.FirstOrDefault(s => s.StepIndex == i);
                if (step != null)
                {
                    // UI 显示：第 i+1 刀 (主割是1，修一是2...)
                    entry.Passes.Add(CreatePassData(i + 1, step));
                }
            }

            // Success is set once a grade had steps, however many passes were actually added.
            res.Success = true;
            res.Message = $"成功检索 {material} ({height}mm)";

            string[] names = { "引线", "主割", "修一", "修二", "修三", "修四" };
            foreach (var p in entry.Passes)
            {
                res.Passes.Add(new PassUiModel
                {
                    PassIndex = p.PassIndex,
                    PassName = (p.PassIndex < names.Length) ? names[p.PassIndex] : $"刀{p.PassIndex}",
                    CodeName = p.RawCode,
                    Offset = p.Offset,
                    Params = p.Details,
                    IsCodeEditable = false
                });
            }

            return res;
        }

        private TechPassData CreatePassData(int passIndex, BqCutStep step)
        {
            // Details comes from GetConditionByCode, so it is a clone and edits on a pass never
            // reach the library. An unknown code gives empty parameters, while RawCode keeps the
            // step's code untrimmed.
            ConditionParams details = GetConditionByCode(step.ConditionCode);
            return new TechPassData
            {
                PassIndex = passIndex,
                RawCode = step.ConditionCode,
                Offset = step.Offset,
                Details = details
            };
        }
    }
}

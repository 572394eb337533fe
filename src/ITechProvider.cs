/*
 * Defines how the program queries a machining-condition library, and an HB provider that supports
 * only lookup by condition code. HBTechProvider.LoadLibrary fills a private code-to-parameters
 * table, either from a .dat file through TechDatabaseStore or from a whitespace-separated text
 * table. GetConditionByCode reads that table, so LoadLibrary must run first. This provider's
 * material, height, skim and search queries return empty lists or a failed TechResult.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalneDex
{
    /// <summary>
    /// 统一的工艺库接口
    /// </summary>
    public interface ITechProvider
    {
        string ProviderName { get; }

        // 标记该引擎是否自动选择参数
        bool SupportsAutoSelection { get; }

        void LoadLibrary(string filePath);

        // --- GUI 联动接口 ---
        List<string> GetAvailableMaterials();
        List<double> GetAvailableHeights(string material);
        List<int> GetAvailableSkimCounts(string material, double height);
        /// <summary>
        /// 核心搜索方法：根据 GUI 参数，获取工艺表
        /// </summary>
        TechResult SearchTech(string material, double height, int skim);

        // 按条件码获取物理参数
        ConditionParams GetConditionByCode(string code);
    }

    /// <summary>
    /// 华宝条件Sxxx物理参数
    /// </summary>
    public class ConditionParams
    {
        //华宝条件码例如"S436"
        public string ConditionCode;

        public int ON;
        public double OFF;
        public int IP;
        public int SV;
        public int OV;
        public int AON;
        public double AOFF;
        public int WT;
        public int WF;
        public int WA;
        public int NUM;
        public double F;
        public int M;
        // BQ 库的附加列，与 BQTechProvider 文本列顺序一致
        public double GP;
        public double V;
        public double SW;
        public double FT;
        public double LFT;
        public double LOFF;
        public double LNUM;
        public double HP;
        public double FP;
        public double IP_S;
        //克隆物理参数
        public ConditionParams Clone() 
        { 
            // The fields are numbers and one string, so the shallow copy lets callers edit the
            // result without changing the loaded table.
            return (ConditionParams)MemberwiseClone(); 
        }
    }

    /// <summary>
    /// 工艺搜索后的统一返回结果
    /// </summary>
    public class TechResult
    {
        public bool Success;
        public string Message;
        /// <summary>
        /// Starts empty, so Passes is not null unless it is reassigned.
        /// </summary>
        public List<PassUiModel> Passes = new List<PassUiModel>();
    }

    /// <summary>
    /// 加载旧版华宝库工艺实现
    /// </summary>
    public class HBTechProvider : ITechProvider
    {
        public string ProviderName => "HB-Wire";
        //不支持自动查库导入数据
        public bool SupportsAutoSelection => false;

        //所有条件码所在的dictionary
        private Dictionary<string, ConditionParams> _database = new Dictionary<string, ConditionParams>();


        /// <summary>
        /// Clears the table first, so a missing file or a null .dat load leaves it empty rather
        /// than holding the previous library.
        /// </summary>
        public void LoadLibrary(string filePath)
        {
            _database.Clear();
            if (!File.Exists(filePath)) return;

            // 如果是 .dat 文件
            if (string.Equals(Path.GetExtension(filePath), ".dat", StringComparison.OrdinalIgnoreCase))
            {
                var entries = TechDatabaseStore.LoadCompressedDataByPath(filePath);
                if (entries == null)
                {
                    return;
                }

                _database = TechDatabaseStore.BuildConditionLookup(entries, "HB");
                return;
            }


            try
            {
                var lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    // Skips blank lines and the two header forms; a data row needs at least 14
                    // columns split on spaces or tabs.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("放电条件") || line.StartsWith("ON")) continue;

                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 14) continue;

                    // Codes are stored in uppercase so lookups match regardless of case; a
                    // repeated code keeps the later row.
                    string code = parts[0].Trim().ToUpper();
                    ConditionParams cp = new ConditionParams { ConditionCode = code };

                    int v;
                    // ON and OFF stay 0 on bad text, but the other columns use Parse. One
                    // malformed value throws, and the catch ends the load with only the rows read
                    // so far. Integer fields are truncated, so "3.7" becomes 3.
                    if (int.TryParse(parts[1], out v)) cp.ON = v;
                    double vd;
                    if (double.TryParse(parts[2], out vd)) cp.OFF = vd;
                    cp.IP = (int)double.Parse(parts[3]);
                    cp.SV = (int)double.Parse(parts[4]);
                    cp.OV = (int)double.Parse(parts[5]);
                    cp.AON = (int)double.Parse(parts[6]);
                    cp.AOFF = double.Parse(parts[7]);
                    cp.WT = (int)double.Parse(parts[8]);
                    cp.WF = (int)double.Parse(parts[9]);
                    cp.WA = (int)double.Parse(parts[10]);
                    cp.NUM = (int)double.Parse(parts[11]);
                    cp.F = double.Parse(parts[12]);
                    cp.M = (int)double.Parse(parts[13]);

                    _database[code] = cp;
                }
            }
            catch { }
        }

        /// <summary>
        /// Trims and uppercases the code to match the stored keys. A null, empty or unknown code
        /// returns a fresh ConditionParams with default values instead of null.
        /// </summary>
        public ConditionParams GetConditionByCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return new ConditionParams();
            string upperCode = code.Trim().ToUpper();
            if (_database.ContainsKey(upperCode))
            {
                return _database[upperCode].Clone();
            }
            return new ConditionParams();
        }

        // 华宝库不支持自动查库联动
        public List<string> GetAvailableMaterials() => new List<string>();
        public List<double> GetAvailableHeights(string m) => new List<double>();
        public List<int> GetAvailableSkimCounts(string m, double h) => new List<int>();
        /// <summary>
        /// Always reports failure with a message and an empty pass list.
        /// </summary>
        public TechResult SearchTech(string m, double h, int s) => new TechResult { Success = false, Message = "HB 工艺提供器暂不支持此查询。", Passes = new List<PassUiModel>() };
    }
}

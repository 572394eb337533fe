/*
 * One process recipe: the vendor and source code prefix, material, guide state, height, wire
 * diameter and skim count it covers, and its per-pass data. TechDatabaseStore saves lists of these
 * as the .dat library.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 工艺库中的一条工艺（材料/导丝状态/厚度/丝径 → 各刀条件），也是 .dat 库的存储单元
    /// </summary>
    public class TechEntry
    {
        public string Name { get; set; } = "";
        // 所属厂家，"HB" 或 "BQ"
        public string Factory { get; set; } = "";
        public bool IsDie { get; set; }
        // 厂家库中的原始编码前缀
        public string SourceCode { get; set; } = "";
        public string Material { get; set; } = "";
        public WireGuideState GuideState { get; set; }
        public double Height { get; set; }
        public double WireDia { get; set; }
        public int SkimCount { get; set; }
        public List<TechPassData> Passes { get; set; } = new List<TechPassData>();
    }
}

/*
 * Holds a BQ mapping tree. Each material has process groups, each group has a cut count and
 * thickness grades, and each grade, bounded by a minimum and maximum height, lists its cut steps
 * with an offset and a condition code. Every list starts empty, and a new group defaults to the
 * algorithm name 默认 and three cuts.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// BQ 映射配置（材料 → 工艺组 → 厚度档位 → 切割步）
    /// </summary>
    public class BqMappingConfig
    {
        /// <summary>BQ 库路径</summary>
        public string LibraryPath { get; set; } = "";

        /// <summary>材料规则列表</summary>
        public List<BqMaterialRule> Materials { get; set; } = new();
    }

    /// <summary>
    /// 材料规则
    /// </summary>
    public class BqMaterialRule
    {
        /// <summary>材料名称</summary>
        public string MaterialName { get; set; } = "";

        /// <summary>工艺组列表</summary>
        public List<BqProcessGroup> ProcessGroups { get; set; } = new();

        public BqMaterialRule()
        {
        }

        /// <summary>
        /// Sets only the name; the process group list keeps its empty initializer.
        /// </summary>
        public BqMaterialRule(string name)
        {
            MaterialName = name;
        }
    }

    /// <summary>
    /// 工艺组
    /// </summary>
    public class BqProcessGroup
    {
        /// <summary>算法名称</summary>
        public string AlgorithmName { get; set; } = "默认";

        /// <summary>切割次数</summary>
        public int CutCount { get; set; } = 3;

        /// <summary>厚度档位列表</summary>
        public List<BqThicknessGrade> ThicknessGrades { get; set; } = new();
    }

    /// <summary>
    /// 单个厚度档位
    /// </summary>
    public class BqThicknessGrade
    {
        /// <summary>厚度下限</summary>
        public double MinHeight { get; set; }

        /// <summary>厚度上限</summary>
        public double MaxHeight { get; set; }

        /// <summary>各刀切割步</summary>
        public List<BqCutStep> Steps { get; set; } = new();
    }

    /// <summary>
    /// 单次切割步
    /// </summary>
    public class BqCutStep
    {
        /// <summary>步序号</summary>
        public int StepIndex { get; set; }

        /// <summary>偏移量</summary>
        public double Offset { get; set; }

        /// <summary>工艺条件编码</summary>
        public string ConditionCode { get; set; } = "";
    }
}

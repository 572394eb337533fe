/*
 * Holds one threading-hole row: sequence, part, position, diameter and kind as text, pre-drill
 * flag, NC order and remark. String properties start empty rather than null, and binding defaults
 * to "Single" with one bound entity.
 */
using System;

namespace CalneDex
{
    /// <summary>
    /// 点穿孔（穿丝孔）数据记录模型
    /// </summary>
    public sealed class ThreadingHoleRecord
    {
        public int Seq { get; set; }
        public int PartId { get; set; }
        public string PartType { get; set; } = "";
        public double HoleX { get; set; }
        public double HoleY { get; set; }
        public string HoleDia { get; set; } = "";
        public string HoleKind { get; set; } = "";
        public bool NeedPreDrill { get; set; }
        public string BindingMode { get; set; } = "Single";
        public int BoundEntityCount { get; set; } = 1;
        public int NcOrder { get; set; }
        public string Remark { get; set; } = "";
    }
}

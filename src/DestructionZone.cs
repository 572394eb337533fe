/*
 * One candidate zone: its boundary, the indices of its virtual-edge segments, an interior seed
 * point, its area and an optional start hole.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 局部无芯候选区域：轮廓被虚拟边切下的较小一块。
    /// </summary>
    public class DestructionZone
    {
        public int Index { get; set; }
        public CamPolyline? Boundary { get; set; }
        public List<int> VirtualEdgeSegmentIndices { get; set; } = new List<int>();
        public CamVector2 SeedPoint { get; set; }
        public double Area { get; set; }
        public CamVector2? StartHole { get; set; }
    }
}

/*
 * Collects stage-three preview output: parallel segment, bottom-path and top-path lists, the
 * bottom and top thread points, and counts of stage-two island and combined-contour segments.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 四轴无芯第三阶段预览：Segments、BottomPaths 与 TopPaths 按下标一一对应。
    /// </summary>
    public sealed class FourAxisNoCoreStage3Preview
    {
        /// <summary>
        /// Get-only, so callers fill these lists in place; adding to one list without the other two
        /// breaks the index pairing.
        /// </summary>
        public List<FourAxisNoCoreStage3Segment> Segments { get; } = new List<FourAxisNoCoreStage3Segment>();
        public List<CamPolyline> BottomPaths { get; } = new List<CamPolyline>();
        public List<CamPolyline> TopPaths { get; } = new List<CamPolyline>();
        public CamVector2 BottomThreadPoint { get; set; }
        public CamVector2 TopThreadPoint { get; set; }
        public int Stage2IslandSegmentCount { get; set; }
        public int CombinedContourSegmentCount { get; set; }
    }
}

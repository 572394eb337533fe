/*
 * Describes one stage-three segment: its source, paired bottom and top paths, per-side containment
 * boundaries, offset distances and connector entry anchors.
 */
namespace CalneDex
{
    /// <summary>
    /// 四轴无芯第三阶段的一段上下成对路径。Stage1Index 为 -1 表示不属于第一阶段的组合轮廓序列。
    /// </summary>
    public sealed class FourAxisNoCoreStage3Segment
    {
        public FourAxisNoCoreStage3Source Source { get; set; }
        public CamPolyline BottomPath { get; set; } = new CamPolyline();
        public CamPolyline TopPath { get; set; } = new CamPolyline();
        /// <summary>
        /// The boundaries and anchors are nullable, unlike the two paths, which start as empty
        /// polylines rather than null.
        /// </summary>
        public CamPolyline? BottomContainmentBoundary { get; set; }
        public CamPolyline? TopContainmentBoundary { get; set; }
        public double BottomOffsetDistance { get; set; }
        public double TopOffsetDistance { get; set; }
        public int Stage1Index { get; set; } = -1;
        public CamVector2? BottomConnectorEntryAnchor { get; set; }
        public CamVector2? TopConnectorEntryAnchor { get; set; }
    }
}

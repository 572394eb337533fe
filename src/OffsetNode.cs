/*
 * A tree node: one optional offset contour and the nodes nested under it.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 无芯偏移树的一层：一个偏移轮廓及其内侧的下一层轮廓。
    /// </summary>
    public class OffsetNode
    {
        public CamPolyline? Contour { get; set; }
        public List<OffsetNode> Children { get; } = new List<OffsetNode>();
    }
}

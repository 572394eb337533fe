namespace CalneDex
{
    /// <summary>
    /// 路径上的机床事件（如 M00 暂停）
    /// </summary>
    public class MachineEvent
    {
        public CamVector2 Position { get; set; }
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// -1 when the event is tied to no vertex.
        /// </summary>
        public int VertexIndex { get; set; } = -1;
        public MachineEventReason Reason { get; set; }
        public PathAnchor Anchor { get; set; }
    }
}

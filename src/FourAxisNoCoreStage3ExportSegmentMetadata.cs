namespace CalneDex
{
    /// <summary>
    /// 四轴无芯第三阶段导出时每段路径的说明，Index 与零件 Paths 的下标一一对应。
    /// SourceKind names where the segment came from (CombinedContour, Finish, ThreadingLead, Route,
    /// Connector); NcSemantic how NC output treats it (Cutting, LeadTransition, RouteTransition,
    /// ConnectorTransition).
    /// </summary>
    public class FourAxisNoCoreStage3ExportSegmentMetadata
    {
        public int Index { get; set; }
        public string SourceKind { get; set; } = string.Empty;
        public string NcSemantic { get; set; } = string.Empty;
        public bool IsCutting { get; set; }
        public bool IsLeadOrTransition { get; set; }
        public bool RequiresRuntimeSyncMap { get; set; }
        public bool PreferOpenLoopSyncMap { get; set; }

        public FourAxisNoCoreStage3ExportSegmentMetadata Clone() => (FourAxisNoCoreStage3ExportSegmentMetadata)MemberwiseClone();
    }
}

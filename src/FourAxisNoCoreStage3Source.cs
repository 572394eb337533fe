/*
 * Lists the five origins a stage-three segment can have, from combined contour to connector.
 */
namespace CalneDex
{
    /// <summary>
    /// 四轴无芯第三阶段每段路径的来源，名称与 FourAxisNoCoreStage3ExportSegmentMetadata.SourceKind 一致。
    /// </summary>
    public enum FourAxisNoCoreStage3Source
    {
        CombinedContour,
        Finish,
        ThreadingLead,
        Route,
        Connector
    }
}

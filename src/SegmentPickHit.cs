namespace CalneDex
{
    /// <summary>
    /// 线段拾取结果：图元、段序号、吸附点与全局参数（段序号加段内比例）。
    /// </summary>
    public readonly record struct SegmentPickHit(CamPolyline Source, int SegmentIndex, CamVector2 Point, double GlobalParam);
}

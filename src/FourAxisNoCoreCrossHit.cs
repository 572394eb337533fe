namespace CalneDex
{
    /// <summary>
    /// 四轴无芯诊断中两条弦的交叉：各自的段号与弦号、交点，以及两条弦的端点。
    /// </summary>
    public readonly record struct FourAxisNoCoreCrossHit(
        int SegmentA,
        int ChordA,
        int SegmentB,
        int ChordB,
        CamVector2 Point,
        CamVector2 A1,
        CamVector2 A2,
        CamVector2 B1,
        CamVector2 B2);
}

/*
 * Defines inside-corner relief choices and a per-vertex record that holds an outer and an inner
 * corner strategy.
 */
namespace CalneDex
{
public enum ReliefStrategy
{
    /// <summary>
    /// None is 0, so a default CornerStrategyMeta has no inner relief.
    /// </summary>
    None = 0,
    DogBone = 1,
    CornerCube = 2,
    BisectorRelief = 3,
    TangentArchRelief = 4,
    // 该刀次不做内角处理
    Original = None
}

public struct CornerStrategyMeta
{
    public int VertexIndex;
    public bool IsOuter;
    public CornerStrategy ExtStrategy;
    public ReliefStrategy IntStrategy;
    public double Param;
    public int InsertedPointCount;
    public int OriginalVertexIndex;
    public bool WasSkipped;
}
}

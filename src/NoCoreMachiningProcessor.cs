using CalneDex;
using System.Numerics;

namespace CalneDex
{
/// <summary>
/// 去芯加工走刀模式
/// </summary>
public enum NoCorePattern
{
    /// <summary>
    /// Auto is 0 here and in NoCoreStartPoint, so both default to Auto.
    /// </summary>
    Auto,
    ContourParallel,
    Spiral,
    ZigZag
}

/// <summary>
/// 去芯清根初始起始端点计算规则
/// </summary>
public enum NoCoreStartPoint
{
    Auto,
    Centroid,
    UserPoint
}

/// <summary>
/// 去芯空腔清理层级连接与拼接模式
/// </summary>
public enum NoCoreStitchMode
{
    Line,
    SmallArc
}
}

/*
 * Declares the enumerations shared by the CAM code for part type, rotary and cylindrical setup,
 * wire guide state, object snapping and stay length. Several members are aliases that share
 * another member's value.
 */
namespace CalneDex
{
/// <summary>
/// 图元类型
/// </summary>
public enum PartType
{
    Punch,    // 凸模
    Die,      // 凹模
    // 局部无芯按起点落在孔内/外轮廓上取类型，与凹模/凸模同值
    Hole = Die,
    /// <summary>
    /// RectOuter has the same value as Punch, so a switch or comparison cannot tell the two apart.
    /// </summary>
    RectOuter = Punch
}

public enum RotaryPoseMode
{
    Disabled = 0,
    Indexing = 1,
    /// <summary>
    /// None equals Disabled (0), so a default-initialised field reads as both.
    /// </summary>
    None = Disabled
}

public enum CylindricalSetupMode
{
    TiltedFixtureLinearRotary = 0
}

public enum CylindricalPatternKind
{
    SingleHelix = 0,
    CrossHatch = 1,
    Horizontal = 2
}

public enum CylindricalPitchMode
{
    ByCount = 0,
    ByCircumferencePitch = 1,
    ByNormalPitch = 2
}

public enum CylindricalLinearAxis
{
    X = 0,
    Y = 1
}

public enum CylindricalOutputOrder
{
    GroupByDirection = 0,
    PairedByLine = 1
}

public enum WireGuideState
{
    Closed = 0,
    UpperOpen = 1,
    LowerOpen = 2,
    /// <summary>
    /// BothOpen is 3, the sum of UpperOpen (1) and LowerOpen (2), but the enum has no Flags
    /// attribute.
    /// </summary>
    BothOpen = 3
}

public enum CylindricalAnglePlanMode
{
    PerGrooveReset = 0,
    Cumulative = 1
}

/// <summary>
/// 对象捕捉类型
/// </summary>
public enum SnapType
{
    End,         // 端点
    Mid,         // 中点
    Center,      // 圆心
    Intersection,// 交点
    Quadrant,    // 象限点 (0,90,180,270)
    Nearest      // 最近点
}

/// <summary>
/// 停留长度计算方式
/// </summary>
public enum StayLengthMode
{
    AbsoluteMm,           // 绝对值 (如 50mm)
    EndSegmentPercent     // 末段百分比 (如 8.0%)
}
}

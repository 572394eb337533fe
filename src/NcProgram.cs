namespace CalneDex
{
/// <summary>
/// 机床事件类型
/// </summary>
public enum MachineEventReason
{
    /// <summary>
    /// Unknown is 0, the value of an unset reason.
    /// </summary>
    Unknown,
    OpenEndPause,
    AntiDrop,
    CustomStop,
    PassTransition,
    CornerDwell,
    TabHandlingPause
}

public enum SubroutineMode
{
    None,
    GeometryReuse
}

public enum SubroutineCallFormat
{
    FanucM98,
    MitsubishiGosub
}

public enum CustomStopMode
{
    Absolute,
    Percent
}

/// <summary>
/// NC 程序排序方式
/// </summary>
public enum NcSortingMode
{
    /// <summary>
    /// Numbered by position; reordering members changes their integer values.
    /// </summary>
    PerPartComplete,
    PassFirstGrouping,
    InterlacedThermal,
    TwoStageByPart,
    // 按零件完整加工的别名（分度、连割判断处沿用）
    Standard = PerPartComplete,
    SinglePart = PerPartComplete
}

/// <summary>
/// G代码后处理输出范围
/// </summary>
public enum NcPassOutputScope
{
    /// <summary>
    /// All is 0, so the default scope is full output.
    /// </summary>
    All,        // 全部输出
    RoughOnly,  // 仅粗割
    FinishOnly, // 仅精割
    Both = All  // 粗精都输出
}

/// <summary>
/// 粗精割 NC 输出结构
/// </summary>
public enum RoughFinishNcOutputMode
{
    /// <summary>单文件方案：粗割与精割输出到同一个 G 代码文件</summary>
    SingleFileWithRoughPause,
    /// <summary>双文件方案：粗割与精割分别输出到两个文件</summary>
    SplitRoughAndFinishFiles,
    SingleTraversal = SingleFileWithRoughPause,
    SeparateFiles = SplitRoughAndFinishFiles
}
}

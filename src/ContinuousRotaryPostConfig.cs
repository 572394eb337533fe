/*
 * Post settings for linear and rotary motion in one block; the profile wrap generator checks the
 * rotary axis and reads the pause, threading and end codes.
 */
namespace CalneDex;

/// <summary>
/// 连续旋转轴后处理设置：直线轴与旋转轴同段插补时使用的轴地址和程序代码。
/// Blank codes fall back to the generators' defaults.
/// </summary>
public sealed class ContinuousRotaryPostConfig
{
    public bool Enabled { get; set; }
    public bool AllowSameBlockLinearRotary { get; set; }
    public string LinearAxisAddress { get; set; } = "X";
    public string RadialAxisAddress { get; set; } = "Y";
    /// <summary>
    /// Must equal the job's rotary axis, compared trimmed and ignoring case, or profile wrap output
    /// is refused.
    /// </summary>
    public string RotaryAxisAddress { get; set; } = "W";
    public string ParentRotaryAxisAddress { get; set; } = "B";
    /// <summary>
    /// A name containing "BQ" selects the vendor program format.
    /// </summary>
    public string Factory { get; set; } = string.Empty;
    public string WorkOffset { get; set; } = string.Empty;
    public string EnterModeCode { get; set; } = string.Empty;
    public string ExitModeCode { get; set; } = string.Empty;
    public string PartStartCodes { get; set; } = string.Empty;
    public string ProgramEndCodes { get; set; } = string.Empty;
    public string ManualPauseCode { get; set; } = string.Empty;
    public string CutStartCode { get; set; } = string.Empty;
    /// <summary>
    /// When false, both threading and the final wire-stop block become the manual pause code.
    /// </summary>
    public bool SupportsAutoThreading { get; set; }
    public bool IncludeH1Definition { get; set; }
    public double H1Value { get; set; }
}

/*
 * Holds one groove's values as init-only data. PatternIndex, GroupIndex and LineIndex place it
 * within the job's patterns. The three radial values are positions on the job's radial axis. The
 * two tilt pairs give the angles at the groove's start and end.
 */
namespace CalneDex;

/// <summary>
/// 一条纹线：轴向 S0→S1，圆周展开 U0→U1 (mm)，旋转角 ThetaStart→ThetaEnd (deg，未取模)。
/// </summary>
public sealed class CylindricalWrapGroove
{
    public int PatternIndex { get; init; }
    public int GroupIndex { get; init; }
    public int LineIndex { get; init; }
    public double S0 { get; init; }
    public double S1 { get; init; }
    public double U0Raw { get; init; }
    public double U1Raw { get; init; }
    public double ThetaStartRawDeg { get; init; }
    public double ThetaEndRawDeg { get; init; }
    public double ThetaDeltaDeg { get; init; }
    public double StartRadial { get; init; }
    public double CutRadial { get; init; }
    public double SafeRadial { get; init; }
    public double WorkpieceTiltStartDeg { get; init; }
    public double WorkpieceTiltEndDeg { get; init; }
    /// <summary>
    /// Parent rotary angles are unwrapped like the theta values. The job uses the parent axis only
    /// on the table-table topology.
    /// </summary>
    public double ParentRotaryStartRawDeg { get; init; }
    public double ParentRotaryEndRawDeg { get; init; }
}

namespace CalneDex;

/// <summary>
/// 柱面缠绕参数：柱面直径 (mm)、固定进给、起始角与每圈间隔角 (deg)、重复圈数。
/// </summary>
public sealed class CylinderWrapParameters
{
    public double CylinderDiameter { get; set; }
    /// <summary>
    /// Feed written on every cutting block; 0 or less writes none.
    /// </summary>
    public double FixedSpeed { get; set; }
    public double StartDeg { get; set; }
    public double PitchDeg { get; set; }
    public int LoopCount { get; set; } = 1;
}

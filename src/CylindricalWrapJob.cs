namespace CalneDex;

/// <summary>
/// 圆柱纹线展开任务：圆柱尺寸、机床轴配置、割缝参数和图案列表。
/// The defaults give a valid single rotary axis job once the sizes and a pattern are set.
/// </summary>
public sealed class CylindricalWrapJob
{
    public double OuterDiameter { get; set; }
    /// <summary>
    /// Optional; when set it must stay below the outer diameter.
    /// </summary>
    public double? InnerDiameter { get; set; }
    public double Length { get; set; }
    public double StartLinear { get; set; }
    public CylindricalLinearAxis LinearAxis { get; set; } = CylindricalLinearAxis.X;
    public CylindricalLinearAxis RadialAxis { get; set; } = CylindricalLinearAxis.Y;
    /// <summary>
    /// Radial-axis coordinate of the cylinder centre in G54.
    /// </summary>
    public double RadialAxisCenterG54 { get; set; }
    public RotaryKinematicTopology KinematicTopology { get; set; }
    public string RotaryAxisAddress { get; set; } = "W";
    public double RotaryDirectionFactor { get; set; } = 1;
    public double RotaryZeroOffsetDeg { get; set; }
    public double? RotaryMinDeg { get; set; }
    public double? RotaryMaxDeg { get; set; }
    /// <summary>
    /// The parent axis only takes part on the table-table topology.
    /// </summary>
    public string ParentRotaryAxisAddress { get; set; } = "B";
    public double ParentRotaryDirectionFactor { get; set; } = 1;
    public double ParentRotaryZeroOffsetDeg { get; set; }
    public double? ParentRotaryMinDeg { get; set; }
    public double? ParentRotaryMaxDeg { get; set; }
    public double StartAngleDeg { get; set; }
    public double StartCircumferenceOffset { get; set; }
    public double SafeRadialPosition { get; set; }
    public double CutRadialPosition { get; set; }
    public double SlotWidth { get; set; }
    public double WireDiameter { get; set; }
    public double SparkGapPerSide { get; set; }
    public CylindricalFixtureSetup FixtureSetup { get; set; } = new();
    public CylindricalAnglePlanMode AnglePlanMode { get; set; }
    public CylindricalOutputOrder OutputOrder { get; set; }
    /// <summary>
    /// Get-only: patterns are added to this list.
    /// </summary>
    public List<CylindricalWrapPattern> Patterns { get; } = new();
}

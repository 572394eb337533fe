namespace CalneDex;

/// <summary>
/// 工件坐标系：名称、原点和旋转（图纸坐标）、输出的工件偏置 G54–G59，以及可选的起始对刀点。
/// </summary>
public sealed class CamCoordinateSystem
{
    public string Name { get; set; } = "默认坐标系";
    public CamVector2 Origin { get; set; }
    /// <summary>
    /// The system's X axis, counter-clockwise from the drawing's X axis.
    /// </summary>
    public double RotationDeg { get; set; }
    public string WorkOffset { get; set; } = "G54";
    /// <summary>
    /// Null until a start tool point is picked; in drawing coordinates.
    /// </summary>
    public CamVector2? StartToolPoint { get; set; }
}

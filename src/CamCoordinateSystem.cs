namespace CalneDex;

/// <summary>
/// 工件坐标系：原点（图纸坐标）和可选的起始对刀点。
/// </summary>
public sealed class CamCoordinateSystem
{
    public CamVector2 Origin { get; set; }
    /// <summary>
    /// Null until a start tool point is picked.
    /// </summary>
    public CamVector2? StartToolPoint { get; set; }
}

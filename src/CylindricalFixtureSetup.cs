/*
 * Defaults are Mode's zero value, a tilt of 0 degrees and a vertical wire.
 */
namespace CalneDex;

/// <summary>
/// 圆柱装夹：工件轴相对直线轴的倾角，电极丝是否竖直。
/// </summary>
public sealed class CylindricalFixtureSetup
{
    public CylindricalSetupMode Mode { get; set; }
    public double FixtureTiltDeg { get; set; }
    public bool WireVertical { get; set; } = true;
}

/*
 * Checks bulge arcs, where bulge is tan(sweep/4). From (10,0) to (0,10), a bulge of tan(π/8) gives
 * a counter-clockwise quarter arc about the origin with radius 10 and length 10·π/2 = 5π. Negating
 * the bulge mirrors the centre to (10,10) and gives a clockwise sweep of −π/2.
 */
namespace CalneDex.Tests;

public class GeometryTests
{
    [Fact]
    public void BulgeArcsTurnCounterClockwiseForPositiveBulge()
    {
        var start = new CamVector2(10, 0);
        var end = new CamVector2(0, 10);
        double quarter = Math.Tan(Math.PI / 8);

        ArcParams ccw = GeometryHelper.GetArcParams(start, end, quarter);
        Assert.Equal(0, ccw.Center.X, 4);
        Assert.Equal(0, ccw.Center.Y, 4);
        Assert.Equal(10, ccw.Radius, 4);
        Assert.Equal(Math.PI / 2, ccw.SweepAngle, 4);
        Assert.Equal(5 * Math.PI, GeometryHelper.GetSegmentLength(start, end, quarter), 3);
        Assert.Equal(quarter, GeometryHelper.BulgeForArc(ccw.Center, start, end, ccw: true), 4);

        ArcParams cw = GeometryHelper.GetArcParams(start, end, -quarter);
        Assert.Equal(10, cw.Center.X, 4);
        Assert.Equal(10, cw.Center.Y, 4);
        Assert.Equal(-Math.PI / 2, cw.SweepAngle, 4);
    }
}

using CalneDex.ScreenshotTools;

namespace CalneDex.Tests;

public class CylindricalWrapTests
{
    [Fact]
    public void PluginRecomputesImportedNcOnCylinderCoordinates()
    {
        List<string>? replaced = null;
        var host = new MachiningModuleHost((nc, resetHistory, _) => { Assert.True(resetHistory); replaced = nc; });
        var plugin = new CylindricalWrapPlugin();
        plugin.Apply(host);
        Assert.Null(replaced);

        // A circumference of 360 mm gives 1 degree per mm of Y.
        host.LastImportedNc.AddRange(new[] { "G90G92X0Y0;", "G01X10Y5;", "G02X20Y5I5J0;", "M02;" });
        host.ElementHost.CylinderDiameter = 360 / Math.PI;
        host.ElementHost.FixedSpeed = 3;
        host.ElementHost.StartDeg = 10;
        host.ElementHost.PitchDeg = 90;
        host.ElementHost.LoopCount = 2;
        plugin.Apply(host);

        Assert.NotNull(replaced);
        Assert.Equal("G90G92X0W10.0000;", replaced![0]);
        Assert.Equal("G01X10W15.0000F3.0000;", replaced[1]);
        // The clockwise half circle becomes 36 chords, reaching Y = 10 (W = 20) half way.
        Assert.Equal("G01X15.0000W20.0000F3.0000;", replaced[2 + 17]);
        Assert.Equal("G01X20.0000W15.0000F3.0000;", replaced[2 + 35]);
        Assert.Equal("G90G00X0W100.0000;", replaced[38]);
        Assert.Equal("G01X10W105.0000F3.0000;", replaced[39]);
        Assert.Equal(new[] { "M02;" }, replaced.Skip(76));
    }
}

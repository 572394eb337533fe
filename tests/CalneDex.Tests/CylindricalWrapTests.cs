/*
 * Tests the cylindrical wrap feature end to end: a groove job is planned and then written as
 * continuous rotary NC for a post configuration, bad jobs and mismatched posts are refused with
 * their messages, rotary poses are checked against the configured axis limits, and plain imported
 * NC is remapped onto cylinder coordinates, both by the plugin through a module host and directly
 * by CylinderModel.
 */
using CalneDex.Plugins;
using CalneDex.ScreenshotTools;

namespace CalneDex.Tests;

public class CylindricalWrapTests
{
    // Circumference 100 mm, 20 mm long from X5, four 45° helix grooves cut with the shortest turns.
    private static CylindricalWrapJob GrooveJob()
    {
        var job = new CylindricalWrapJob
        {
            OuterDiameter = 100 / Math.PI, Length = 20, StartLinear = 5,
            SafeRadialPosition = -2, CutRadialPosition = 0.3,
            SlotWidth = 0.5, WireDiameter = 0.2, SparkGapPerSide = 0.02,
            AnglePlanMode = CylindricalAnglePlanMode.Cumulative
        };
        job.Patterns.Add(new CylindricalWrapPattern { Kind = CylindricalPatternKind.SingleHelix, PitchMode = CylindricalPitchMode.ByCount, Count = 4, HelixAngleDeg = 45 });
        return job;
    }

    /// <summary>
    /// The post uses no RotaryAxisAddress of its own, so the job's W axis is the one written; one
    /// test sets it to A to force a mismatch.
    /// </summary>
    private static ContinuousRotaryPostConfig Post() => new() { Enabled = true, AllowSameBlockLinearRotary = true, Factory = "BQ", CutStartCode = "C001", SupportsAutoThreading = true };

    [Fact]
    public void GrooveJobIsPlannedAndWrittenAsContinuousRotaryNc()
    {
        var job = GrooveJob();
        Assert.True(CylindricalWrapPlanner.TryBuildPlan(job, out var plan, out var error), error);
        var pattern = Assert.Single(plan.Summary.Patterns);
        // An outer diameter of 100/π gives a circumference of exactly 100, so four lines sit 25
        // apart and a 45° helix has a lead of 100.
        Assert.Equal(100, plan.Summary.Circumference, 9);
        Assert.Equal((4, 25.0, 100.0, 72.0), (pattern.LinesPerGroup, Math.Round(pattern.ActualCircumferencePitch, 9), Math.Round(pattern.Lead, 9), Math.Round(pattern.ThetaDeltaAbsDeg, 9)));
        // 20 mm of travel at 45° turns 72°; after each cut the nearest start is the next line back.
        Assert.Equal(new[] { 0, 3, 2, 1 }, plan.Grooves.Select(g => g.LineIndex));
        // Each groove starts at its line index times 90°, so the order 0, 3, 2, 1 gives 0, 270,
        // 180, 90.
        Assert.Equal(new[] { 0.0, 270, 180, 90 }, plan.Grooves.Select(g => Math.Round(g.ThetaStartRawDeg, 9)));
        Assert.Single(plan.Warnings);

        Assert.True(CylindricalWrapNcGenerator.TryGenerate(job, Post(), out var nc, out error), error);
        var lines = nc.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Y is the radial position minus the radius of about 15.9155: safe -2 gives -17.9155 and
        // cut 0.3 gives -15.6155. X runs from StartLinear 5 to 5 + 20.
        Assert.Equal(new[] { "N0001;", "T84 T86 G54G90G92X5.0000Y-17.9155W0.0000;", "C001;", "G01Y-15.6155;", "G01X25.0000W-72.0000;", "G01Y-17.9155;", "M05G00X5.0000Y-17.9155W-90.0000;" }, lines.Take(7));
        // Written angles keep decreasing: each groove starts 90° further back (-90, -180, -270)
        // and turns another -72°.
        Assert.Equal(new[] { "G01X25.0000W-72.0000;", "G01X25.0000W-162.0000;", "G01X25.0000W-252.0000;", "G01X25.0000W-342.0000;" }, lines.Where(l => l.StartsWith("G01X")));
        Assert.Equal("T85 T87 M02;", lines[^1]);
    }

    [Fact]
    public void GrooveJobIsRefusedForBadInput()
    {
        var job = GrooveJob();
        job.OuterDiameter = 0;
        Assert.False(CylindricalWrapPlanner.TryBuildPlan(job, out _, out var error));
        Assert.Equal("外径必须大于 0。", error);

        job = GrooveJob();
        job.SlotWidth = 0.2;
        Assert.False(CylindricalWrapNcGenerator.TryGenerate(job, Post(), out var nc, out error));
        // The minimum kerf is the wire diameter plus the spark gap on both sides, 0.2 + 2 × 0.02 =
        // 0.24, so a 0.2 slot is refused and no NC is returned.
        Assert.Contains("小于最小割缝 0.2400", error);
        Assert.Empty(nc);

        job = GrooveJob();
        var post = Post();
        post.RotaryAxisAddress = "A";
        Assert.False(CylindricalWrapNcGenerator.TryGenerate(job, post, out _, out error));
        Assert.Contains("与任务轴 W 不一致", error);

        // Limits are checked on the written angles, which accumulate from 0 to -342°.
        job.RotaryMinDeg = -180;
        job.RotaryMaxDeg = 180;
        Assert.False(CylindricalWrapNcGenerator.TryGenerate(job, Post(), out _, out error));
        // The third groove runs from -180 to -252, the first written angle outside -180..180,
        // while the full range 0 to -342 fits inside -360..0.
        Assert.StartsWith("旋转角度 -252.0000->-180.0000 超出配置的轴限位", error);
        job.RotaryMinDeg = -360;
        job.RotaryMaxDeg = 0;
        Assert.True(CylindricalWrapNcGenerator.TryGenerate(job, Post(), out _, out error), error);
    }

    [Fact]
    public void RotaryPoseIsValidatedAgainstTheAxisLimits()
    {
        var config = new RotaryIndexingConfig();
        config.Axis1.MinDeg = -90;
        config.Axis1.MaxDeg = 90;
        config.Axis1.ZeroOffsetDeg = 30;
        config.Axis1.PositiveDirection = RotaryDirection.Negative;
        // The machine angle is -pose + 30.
        Assert.True(RotaryIndexing.TryValidatePose(config, new RotaryPose { Axis1Deg = 100 }, 0, out _));
        // With the -pose + 30 mapping, -80 becomes 110 and is out of range; part index 2 is
        // reported as part 3.
        Assert.False(RotaryIndexing.TryValidatePose(config, new RotaryPose { Axis1Deg = -80 }, 2, out var error));
        Assert.Contains("零件 3 的 W 轴角度 110.0000 超出配置限位", error);
        // A 0..360 axis wraps: 370 is output as 10.
        config.Axis1 = new RotaryAxisConfig { MinDeg = 0, MaxDeg = 360 };
        Assert.True(RotaryIndexing.TryValidatePose(config, new RotaryPose { Axis1Deg = 370 }, 0, out _));
    }

    [Fact]
    public void PluginRecomputesImportedNcOnCylinderCoordinates()
    {
        List<string>? replaced = null;
        var host = new MachiningModuleHost((nc, resetHistory, _) => { Assert.True(resetHistory); replaced = nc; });
        var plugin = new CylindricalWrapPlugin();
        plugin.Apply(host);
        // With no imported NC yet, Apply leaves the program untouched and the callback is never
        // called.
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
        // The W angle is StartDeg plus Y in degrees, so Y5 becomes W15.
        Assert.Equal("G90G92X0W10.0000;", replaced![0]);
        Assert.Equal("G01X10W15.0000F3.0000;", replaced[1]);
        // The clockwise half circle becomes 36 chords, reaching Y = 10 (W = 20) half way.
        Assert.Equal("G01X15.0000W20.0000F3.0000;", replaced[2 + 17]);
        Assert.Equal("G01X20.0000W15.0000F3.0000;", replaced[2 + 35]);
        // The second loop begins at StartDeg + PitchDeg = 100 and repeats the 38 mapped blocks, so
        // M02 follows at index 76.
        Assert.Equal("G90G00X0W100.0000;", replaced[38]);
        Assert.Equal("G01X10W105.0000F3.0000;", replaced[39]);
        Assert.Equal(new[] { "M02;" }, replaced.Skip(76));
    }

    [Fact]
    public void FullCircleGivenOnlyByCentreIsCutAsChords()
    {
        // Circumference 360 mm: 1 degree per mm of Y. A full G02 circle of radius 5 around (5, 0).
        var nc = new CylinderModel().GetSyncNc(new List<string> { "G92X0Y0;", "G02I5J0;" }, 360 / Math.PI, 0, 0, 0, 1);

        Assert.Equal(1 + 72, nc.Count);
        Assert.All(nc.Skip(1), block => Assert.StartsWith("G01X", block));
        // The 72 chords reach the far side of the circle, X10, half way round, and the last chord
        // closes back on the start.
        Assert.Equal("G01X10.0000W0.0000;", nc[1 + 35]);
        Assert.Equal("G01X0.0000W0.0000;", nc[^1]);
    }
}

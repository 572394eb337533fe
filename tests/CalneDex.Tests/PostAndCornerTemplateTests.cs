/*
 * Saves a post configuration and a corner-strategy template as JSON, loads them back, and uses the
 * loaded copies. The post config rewrites NC text through PostProcessor.Apply. The template picks
 * a zone by angle or pass through AngleStrategyEvaluator, and AngleStrategyPostBridge turns that
 * choice into corner-control lines.
 */
using System.Globalization;
using System.Numerics;

namespace CalneDex.Tests;

/// <summary>
/// The NC output's post step: a saved post configuration and a saved corner-strategy template,
/// loaded again and used as NcGenerator.GenerateIsoGCode uses them.
/// </summary>
public class PostAndCornerTemplateTests
{
    /// <summary>
    /// Each call gets its own new temp directory, so the tests never share files.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("cdx-post").FullName, name);

    [Fact]
    public void SavedPostConfigIsLoadedAndAppliedToNcText()
    {
        string path = TempFile("post.json");
        var cfg = new PostConfig
        {
            HeaderLines = { "%", "G21" },
            FooterLines = { "M30" },
            CommandMap = { ["G00"] = "G0", ["G01"] = "G1" },
            EnableLineNumbers = true,
            LineNumberStart = 5,
            LineNumberStep = 5,
            LineNumberFormat = "N{0}",
        };
        cfg.RotaryIndexing.Axis2.Address = "A";
        PostConfigIO.SaveJson(cfg, path);
        PostConfig loaded = PostConfigIO.LoadJson(path);

        // Trace: the header lines take N5 and N10, then "G00 X0 Y0" becomes "N15 G0 X0 Y0". The
        // blank line stays blank and takes no number. "  G01  X5;" loses its leading spaces but
        // keeps the inner ones. In "G01; G011" only the whole word G01 is mapped, and the footer
        // ends at N30. Both CRLF and LF input breaks are split.
        string nc = PostProcessor.Apply("G00 X0 Y0\r\n\r\n  G01  X5;\nG01; G011", loaded);

        Assert.Equal(new[] { "N5 %", "N10 G21", "N15 G0 X0 Y0", "", "N20 G1  X5;", "N25 G1; G011", "N30 M30" },
            nc.Split(Environment.NewLine));
        // The rotary axes keep their address and their Vector3 direction through the file.
        Assert.Equal("A", loaded.RotaryIndexing.Axis2.Address);
        Assert.Equal(Vector3.UnitX, loaded.RotaryIndexing.Axis2.DirectionAtZero);
        Assert.Equal(Vector3.UnitZ, loaded.RotaryIndexing.Axis1.DirectionAtZero);
        // No file gives defaults; no config or blank text passes through.
        Assert.Equal("DefaultISO", PostConfigIO.LoadJson(path + ".none").Name);
        Assert.Equal("G01", PostProcessor.Apply("G01", null!));
        Assert.Equal(" ", PostProcessor.Apply(" ", loaded));
    }

    [Fact]
    public void SavedCornerTemplatePicksZonesAndEmitsTheCornerBlock()
    {
        // Invariant culture makes parameters print with a dot, as in P0.250.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string path = TempFile("corner.json");
        var template = new AngleStrategyConfig
        {
            Zones =
            {
                new AngleZoneRule { Name = "Sharp", MaxAngleDeg = 60, OuterStrategy = CornerStrategy.CircularLoop, OuterParam = 0.25, InnerStrategy = ReliefStrategy.DogBone, InnerParam = 0.1 },
                new AngleZoneRule { Name = "Mid", MinAngleDeg = 60, MaxAngleDeg = 120, OuterStrategy = CornerStrategy.LinearDwell, InnerEnabled = false },
            },
            PassOverrides = { new AnglePassOverride { PassIndex = 2, OuterStrategy = CornerStrategy.TrueDwell, InnerEnabled = false } },
            DefaultOuterStrategy = CornerStrategy.FishTailLoop,
            DefaultOuterParam = 0.5,
        };
        AngleStrategyIO.SaveJson(template, path);
        // Strategies are saved by name, not by number.
        Assert.Contains("\"CircularLoop\"", File.ReadAllText(path));
        AngleStrategyConfig loaded = AngleStrategyIO.LoadJson(path);

        string Zone(double angle, int pass = -1) => AngleStrategyEvaluator.Select(angle, loaded, pass).Source;
        // 60 is both Sharp's maximum and Mid's minimum and resolves to Sharp. 150 and NaN match no
        // zone and fall to the default. Pass 2 takes its override before any zone; pass 1 has none
        // and uses the zone.
        Assert.Equal(new[] { "Sharp", "Sharp", "Mid", "Default", "Default", "PassOverride:2", "Sharp" },
            new[] { Zone(30), Zone(60), Zone(90), Zone(150), Zone(double.NaN), Zone(30, 2), Zone(30, 1) });

        var post = new PostConfig();
        // Only CircularLoop has a machine code. It prints as a command with the parameter to three
        // decimals, while the unmapped DogBone prints as a comment.
        post.CornerControl.ExtStrategyCodes[CornerStrategy.CircularLoop] = "R1";
        Assert.Equal(new[] { "CC EXT R1 P0.250;", "(INT DogBone Q=0.100)" },
            AngleStrategyPostBridge.EmitCornerControl(AngleStrategyEvaluator.Select(30, loaded), post));
        // The NC generator's block comes from the template defaults.
        Assert.Equal(new[] { "(EXT FishTailLoop P=0.500)", "(INT None Q=0.000)" },
            AngleStrategyPostBridge.EmitCornerControl(AngleStrategyEvaluator.SelectDefault(loaded), post));
        // Mid has its inner side disabled, so only the outer line comes out.
        Assert.Equal(new[] { "(EXT LinearDwell P=0.000)" },
            AngleStrategyPostBridge.EmitCornerControl(AngleStrategyEvaluator.Select(90, loaded), post));
        post.CornerControl.EmitAsCommentIfUnknown = false;
        // With comments off, strategies that have no code give no lines.
        Assert.Empty(AngleStrategyPostBridge.EmitCornerControl(AngleStrategyEvaluator.SelectDefault(loaded), post));
        Assert.Empty(AngleStrategyPostBridge.EmitCornerControl(AngleStrategyEvaluator.Select(30, null!), new PostConfig()));
    }
}

using netDxf.Header;

namespace CalneDex.Tests;

/// <summary>
/// DXF import checks that run without WPF: version detection, the guarded full parse and the
/// planarity check. Drawings are written by the tests.
/// </summary>
public class DxfImportTests
{
    private static string WriteDxf(string version, params string[] entities)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("cdx-dxf").FullName, "part.dxf");
        var lines = new List<string> { "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", version, "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES" };
        foreach (var e in entities)
            lines.AddRange(e.Split(' '));
        lines.AddRange(new[] { "0", "ENDSEC", "0", "EOF" });
        File.WriteAllLines(path, lines);
        return path;
    }

    private const string Line = "0 LINE 8 0 10 0 20 0 30 0 11 10 21 0 31 0";
    private const string RaisedLine = "0 LINE 8 0 10 0 20 0 30 5 11 10 21 0 31 0";
    private const string Circle = "0 CIRCLE 8 0 10 5 20 5 30 0 40 2";
    private const string Ellipse = "0 ELLIPSE 8 0 10 0 20 0 30 0 11 4 21 0 31 0 40 0.5 41 0 42 6.283185307";

    [Fact]
    public void VersionDecidesBetweenDirectImportAndConversion()
    {
        string modern = WriteDxf("AC1024", Line);
        var ok = DxfCompatibilityResolver.ResolveForImport(modern, missingConverterResolver: () => null);
        Assert.True(ok.Success);
        Assert.Equal(modern, ok.ImportPath);
        Assert.Equal(DxfVersion.AutoCad2010, ok.Version);

        // No converter at the configured path: a pre-2000 file is refused with the reason.
        string legacy = WriteDxf("AC1009", Line);
        var old = DxfCompatibilityResolver.ResolveForImport(legacy, Path.Combine(Path.GetTempPath(), "missing", "ODAFileConverter.exe"), () => null);
        Assert.False(old.Success);
        Assert.Equal(DxfVersion.AutoCad12, old.Version);
        Assert.Contains("ODAFileConverter", old.Message);

        Assert.False(DxfCompatibilityResolver.ResolveForImport(Path.Combine(Path.GetTempPath(), "none.dxf")).Success);
    }

    [Fact]
    public void LegacyFileIsConvertedByAConverterThatWritesMuchOutput()
    {
        // The converter prints more than a pipe holds on both streams, then writes its DXF; a
        // reader that waits for the exit first would leave it blocked until the timeout.
        string converter = Path.Combine(Directory.CreateTempSubdirectory("cdx-oda").FullName, "ODAFileConverter.exe");
        File.WriteAllText(converter, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\nhead -c 200000 /dev/zero | tr '\\0' x >&2\ncp \"$1\"/* \"$2\"/\n");
        File.SetUnixFileMode(converter, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var result = DxfCompatibilityResolver.ResolveForImport(WriteDxf("AC1009", Line), converter, () => null);
        Assert.True(result.Success, result.Message);
        Assert.True(result.Converted);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void ParseGuardLoadsTheDrawingAndReportsOldVersionsByMessage()
    {
        var doc = DxfParseGuard.LoadWithTimeout(WriteDxf("AC1015", Line, Circle));
        Assert.Single(doc.Entities.Lines);
        Assert.Equal(2, doc.Entities.Circles.Single().Radius);

        // DxfLoader falls back to the lite parser on this message.
        var ex = Assert.ThrowsAny<Exception>(() => DxfParseGuard.LoadWithTimeout(WriteDxf("AC1009", Line)));
        string all = ex is AggregateException ae ? string.Join(" ", ae.Flatten().InnerExceptions.Select(i => i.Message)) : ex.Message;
        Assert.Contains("DXF file version not supported", all);
    }

    [Fact]
    public void PlanarityFlagsRaisedEntitiesOnBothParsePaths()
    {
        // Only lite-supported entities: the lite parser answers.
        var lite = DxfPlanarityChecker.Analyze(WriteDxf("AC1015", Line, RaisedLine, Circle));
        // An ellipse is beyond the lite parser, so the full parse answers.
        var full = DxfPlanarityChecker.Analyze(WriteDxf("AC1015", Line, RaisedLine, Circle, Ellipse));

        foreach (var report in new[] { lite, full })
        {
            Assert.True(report.HasNonPlanar);
            Assert.Equal(1, report.NonPlanarEntities);
            Assert.Equal(5, report.MaxAbsZ);
            Assert.Equal("LINE#2 (|Z|=5)", Assert.Single(report.SampleEntities));
        }
        Assert.Equal(3, lite.TotalEntities);

        Assert.False(DxfPlanarityChecker.Analyze(WriteDxf("AC1015", Line, Circle)).HasNonPlanar);
    }
}

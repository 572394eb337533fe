namespace CalneDex.Tests;

/// <summary>
/// The WPF-free parts of the technology and machining parameters: the HB library written by the
/// import, and the lines of an angle template.
/// </summary>
public class TechParamsTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cdx-techparams").FullName;

    [Fact]
    public void ImportedHbLibraryIsWrittenSoBothReadersLoadItBack()
    {
        string vendor = Path.Combine(_dir, "vendor.txt");
        File.WriteAllLines(vendor, new[]
        {
            "E103200 12 10 15 40 8 4 8 10 12 8 0 2.0 0 0.13 0.10",
            "E103201 11 8.5 17 45 8 5 8 10 12 8 0 3.5 0 0.13 0.10",
            "E103202 4 6 8 30 6 2 6 9 10 6 0 8.0 0 0.13 0.10",
        });
        var entries = VendorDbLoader.LoadFileToEntries(vendor);

        string lib = Path.Combine(_dir, "HB_TechLib.txt");
        TechDatabaseStore.SaveHbTextLibraryByPath(lib, entries);

        // Each pass keeps its own offset, read from the H column of its pass index.
        var back = Assert.Single(VendorDbLoader.LoadFileToEntries(lib));
        Assert.Equal(new[] { "E103200", "E103201", "E103202" }, back.Passes.Select(p => p.RawCode));
        Assert.Equal(new[] { 0, 0.13, 0.10 }, back.Passes.Select(p => p.Offset));
        Assert.Equal((11, 8.5, 17, 3.5), (back.Passes[1].Details!.ON, back.Passes[1].Details!.OFF, back.Passes[1].Details!.IP, back.Passes[1].Details!.F));

        // The header row is skipped by the HB provider rather than ending the load.
        var hb = new HBTechProvider();
        hb.LoadLibrary(lib);
        Assert.Equal((4, 8.0, 30), (hb.GetConditionByCode("E103202").ON, hb.GetConditionByCode("E103202").F, hb.GetConditionByCode("E103202").SV));
    }

    [Fact]
    public void MachiningLineAngleRunsFromStartToEndAndModalValuesKnowWhetherTheyWereSet()
    {
        var line = new MachiningLineInfo { XxSend = 1, YySend = 1, XxRec = 0, YyRec = 0 };
        Assert.Equal(225, line.AbsAngleDeg, 9);
        Assert.Equal(0, new MachiningLineInfo { XxSend = 2, YySend = 3, XxRec = 2, YyRec = 3 }.AbsAngleDeg);

        // A modal value of 0 that was set differs from one never set.
        Assert.False(line.HasModalU);
        line.ModalU = 0;
        Assert.True(line.HasModalU);
        Assert.False(line.HasModalV);
    }

    [Fact]
    public void PassTableGivesOffsetsFromTheMainCutAndConditionsByPassIndex()
    {
        PassUiModel Row(int index, double offset, string code) =>
            new() { PassIndex = index, Offset = offset, Params = new ConditionParams { ConditionCode = code } };

        // HB: the lead-in row (pass 0) has no offset; the generator's pass 0 is the main cut.
        var hb = PassUiModel.ToJobConfigTables(new[] { Row(2, 0.10, "C2"), Row(0, 0, "C0"), Row(1, 0.13, "C1") });
        Assert.Equal(new[] { 0.13, 0.10 }, hb.Offsets);
        Assert.Equal(new[] { "C0", "C1", "C2" }, hb.PassDetails.Select(p => p.ConditionCode));

        // BQ has no lead-in row: the main cut stays in slot 1 and the lead-in takes its condition.
        var bq = PassUiModel.ToJobConfigTables(new[] { Row(1, 0.15, "B1"), Row(2, 0.05, "B2") });
        Assert.Equal(new[] { 0.15, 0.05 }, bq.Offsets);
        Assert.Equal(new[] { "B1", "B1", "B2" }, bq.PassDetails.Select(p => p.ConditionCode));
    }
}

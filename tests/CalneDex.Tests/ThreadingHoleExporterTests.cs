using System.Text;

namespace CalneDex.Tests;

public class ThreadingHoleExporterTests
{
    [Fact]
    public void ExportsCsvAndTextListBesideTheNcFile()
    {
        string dir = Directory.CreateTempSubdirectory("cdx-holes").FullName;
        string nc = Path.Combine(dir, "part.nc");
        var records = new List<ThreadingHoleRecord>
        {
            new() { Seq = 1, PartId = 3, PartType = "Die", HoleX = 1.23456, HoleY = -2, HoleDia = "0.3", HoleKind = "Drilled", Remark = "a\"b,c" },
            new() { Seq = 2, PartId = 4, PartType = "Punch", HoleX = 10, HoleY = 20, HoleKind = "Virtual", NeedPreDrill = true },
        };

        ThreadingHoleExporter.ExportCsv(nc, records);
        ThreadingHoleExporter.ExportTxt(nc, records);

        string[] csv = File.ReadAllLines(Path.Combine(dir, "part_holes.csv"), Encoding.UTF8);
        Assert.Equal(3, csv.Length);
        Assert.Equal("1,3,Die,1.2346,-2.0000,0.3,Drilled,No,Single,1,0,\"a\"\"b,c\"", csv[1]);
        Assert.EndsWith(",Virtual,Yes,Single,1,0,", csv[2]);
        string txt = File.ReadAllText(Path.Combine(dir, "part_holes.txt"));
        Assert.Contains("⚠", txt);
        Assert.Contains("凹模", txt);
        Assert.Contains("     1.235", txt);

        ThreadingHoleExporter.ExportCsv(Path.Combine(dir, "empty.nc"), new List<ThreadingHoleRecord>());
        Assert.False(File.Exists(Path.Combine(dir, "empty_holes.csv")));
    }
}

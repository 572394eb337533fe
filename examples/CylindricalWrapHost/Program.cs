/*
 * Recalculates a flat NC program for a cylinder from the command line. The file's non-blank lines
 * and the numeric arguments go into a MachiningModuleHost, CylindricalWrapPlugin runs on it, and
 * the NC that the host callback receives is printed. Exit code 2 means bad usage, 1 an
 * out-of-range parameter or no result.
 */
using System.Globalization;
using CalneDex.Plugins;
using CalneDex.ScreenshotTools;

// Usage: CylindricalWrapHost <file.nc> <diameter> [fixedSpeed] [startDeg] [pitchDeg] [loopCount]
if (args.Length < 2 || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double diameter))
{
    Console.Error.WriteLine("usage: CylindricalWrapHost <file.nc> <diameter> [fixedSpeed] [startDeg] [pitchDeg] [loopCount]");
    return 2;
}

double Arg(int index, double fallback) =>
    args.Length > index ? double.Parse(args[index], CultureInfo.InvariantCulture) : fallback;

List<string>? received = null;
var host = new MachiningModuleHost((nc, resetHistory, message) =>
{
    received = nc;
    Console.Error.WriteLine(message);
});
host.LastImportedNc.AddRange(File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0));
host.ElementHost.CylinderDiameter = diameter;
host.ElementHost.FixedSpeed = Arg(2, 0);
host.ElementHost.StartDeg = Arg(3, 0);
host.ElementHost.PitchDeg = Arg(4, 0);
// The cast truncates toward zero, so "2.7" gives two loops.
host.ElementHost.LoopCount = (int)Arg(5, 1);

try
{
    new CylindricalWrapPlugin().Apply(host);
}
catch (ArgumentOutOfRangeException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

if (received == null)
{
    Console.Error.WriteLine("NC 文件为空，没有可重算的程序。");
    return 1;
}

foreach (string block in received) Console.WriteLine(block);
return 0;

using System.Globalization;
using System.Text.RegularExpressions;

namespace CalneDex;

/// <summary>
/// 柱面坐标重算：平面 NC 的 Y 沿圆周展开，换算为旋转轴 W 的角度，X 保持为轴向坐标。
/// The program is read in absolute coordinates. Each loop repeats it PitchDeg further round the
/// cylinder; the program end is written once, after the last loop.
/// </summary>
public sealed class CylinderModel
{
    private const string RotaryAxis = "W";
    // An XY arc is no arc in X-W, so arcs are cut as G01 chords of at most 5 degrees of sweep.
    private const double MaxChordSweepRad = Math.PI / 36;
    private static readonly Regex Word = new(@"([A-Za-z])\s*([-+]?(?:\d+\.?\d*|\.\d+))");
    private static readonly Regex YWord = new(@"[Yy]\s*[-+]?(?:\d+\.?\d*|\.\d+)");
    private static readonly Regex SetPositionWord = new(@"[Gg]0*92(?!\d)");
    private static readonly Regex FeedWord = new(@"[Ff]\s*[-+]?(?:\d+\.?\d*|\.\d+)");
    private static readonly CultureInfo NcCulture = CultureInfo.InvariantCulture;

    public List<string> GetSyncNc(List<string> nc, double cylinderDiameter, double fixedSpeed, double startDeg, double pitchDeg, int loopCount)
    {
        if (!double.IsFinite(cylinderDiameter) || cylinderDiameter <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cylinderDiameter), "柱面直径必须大于 0。");
        }

        double degPerMm = 360.0 / (Math.PI * cylinderDiameter);
        string feed = fixedSpeed > 0 ? "F" + Format(fixedSpeed) : string.Empty;
        var result = new List<string>();
        var programEnd = new List<string>();
        for (int loop = 0; loop < Math.Max(1, loopCount); loop++)
        {
            double phase = startDeg + loop * pitchDeg;
            double Angle(double y) => phase + y * degPerMm;
            int motion = 0;
            double x = 0, y = 0;
            foreach (string block in nc)
            {
                string text = block.Trim();
                // Comments and variable definitions such as "H001 = 0.2;" pass through unchanged.
                if (text.Length == 0 || text.StartsWith('(') || text.Contains('='))
                {
                    result.Add(block);
                    continue;
                }

                bool setPosition = false, ends = false;
                double? nx = null, ny = null, i = null, j = null;
                foreach (Match m in Word.Matches(text))
                {
                    double value = double.Parse(m.Groups[2].Value, NcCulture);
                    switch (char.ToUpperInvariant(m.Groups[1].Value[0]))
                    {
                        case 'G' when value == 92: setPosition = true; break;
                        case 'G' when value is 0 or 1 or 2 or 3: motion = (int)value; break;
                        case 'M' when value is 2 or 30: ends = true; break;
                        case 'X': nx = value; break;
                        case 'Y': ny = value; break;
                        case 'I': i = value; break;
                        case 'J': j = value; break;
                    }
                }

                if (ends)
                {
                    if (loop == 0) programEnd.Add(block);
                    continue;
                }
                // A full circle may carry only I/J; it still has to be cut as chords.
                bool arc = !setPosition && motion is 2 or 3 && (i.HasValue || j.HasValue);
                if (!nx.HasValue && !ny.HasValue && !arc)
                {
                    result.Add(block);
                    continue;
                }

                double ex = nx ?? x, ey = ny ?? y;
                if (arc)
                {
                    double cx = x + (i ?? 0), cy = y + (j ?? 0);
                    double r = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    double a0 = Math.Atan2(y - cy, x - cx);
                    double sweep = Math.Atan2(ey - cy, ex - cx) - a0;
                    // G03 runs counter-clockwise; an end equal to the start is a full circle.
                    if (motion == 3 && sweep <= 0) sweep += 2 * Math.PI;
                    if (motion == 2 && sweep >= 0) sweep -= 2 * Math.PI;
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / MaxChordSweepRad));
                    for (int k = 1; k <= steps; k++)
                    {
                        double a = a0 + sweep * k / steps;
                        double px = k == steps ? ex : cx + r * Math.Cos(a);
                        double py = k == steps ? ey : cy + r * Math.Sin(a);
                        result.Add($"G01X{Format(px)}{RotaryAxis}{Format(Angle(py))}{feed};");
                    }
                }
                else
                {
                    string converted = ny.HasValue ? YWord.Replace(text, RotaryAxis + Format(Angle(ey)), 1) : text;
                    // A later loop cannot declare its start again; it moves there instead.
                    if (setPosition && loop > 0) converted = SetPositionWord.Replace(converted, "G00", 1);
                    if (!setPosition && motion != 0 && feed.Length > 0)
                    {
                        // The fixed speed takes the place of the block's own feed; a block has one F.
                        if (FeedWord.IsMatch(converted)) converted = FeedWord.Replace(converted, feed, 1);
                        else converted = converted.EndsWith(';') ? converted[..^1] + feed + ";" : converted + feed;
                    }
                    result.Add(converted);
                }
                x = ex;
                y = ey;
            }
        }
        result.AddRange(programEnd);
        return result;
    }

    private static string Format(double value) => CylindricalWrapNcGenerator.Format(value);
}

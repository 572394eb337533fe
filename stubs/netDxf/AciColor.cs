// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf;

/// <summary>
/// An entity or layer colour: an AutoCAD Color Index (group 62; 0 = ByBlock, 256 = ByLayer) and,
/// when the file gives one, a true colour (group 420, 0xRRGGBB).
/// </summary>
public sealed class AciColor
{
    internal static readonly AciColor ByLayer = new(256);

    // Value levels of the five shades in each 10-index hue group of the standard palette.
    private static readonly int[] ShadeValues = [255, 204, 153, 127, 76];
    private static readonly int[] Grays = [51, 80, 105, 130, 190, 255];

    internal AciColor(short index, int? trueColor = null)
    {
        Index = index;
        TrueColor = trueColor;
    }

    internal short Index { get; }
    internal int? TrueColor { get; }

    public bool IsByLayer => Index == 256 && TrueColor == null;

    public System.Drawing.Color ToColor()
    {
        if (TrueColor is int rgb)
            return System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        switch (Index)
        {
            case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
            case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
            case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
            case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
            case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
            case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
            case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
            case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
        }
        if (Index >= 250 && Index <= 255)
            return System.Drawing.Color.FromArgb(Grays[Index - 250], Grays[Index - 250], Grays[Index - 250]);
        if (Index < 10 || Index > 249)
            return System.Drawing.Color.FromArgb(255, 255, 255); // 7, and ByBlock/ByLayer with no owner colour

        // 10..249: hue in 15° steps per group of ten; even indexes are full colours, odd ones
        // half-saturated, and each pair is one step darker.
        double hue = (Index / 10 - 1) * 15.0 / 60.0;
        double v = ShadeValues[Index % 10 / 2];
        double c = Index % 2 == 0 ? v : v * 0.5;
        double x = c * (1 - Math.Abs(hue % 2 - 1));
        double m = v - c;
        (double r, double g, double b) = (int)hue switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        return System.Drawing.Color.FromArgb((int)(r + m), (int)(g + m), (int)(b + m));
    }
}

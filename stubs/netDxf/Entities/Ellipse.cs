// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>
/// ELLIPSE: centre (10/20/30) and major axis end relative to it (11/21/31) in world coordinates,
/// minor/major ratio (40), start/end parameter in radians (41/42).
/// </summary>
public sealed class Ellipse : EntityObject
{
    internal Vector3 Center { get; set; }
    internal Vector3 MajorAxis { get; set; }
    internal double Ratio { get; set; } = 1;
    internal double StartParameter { get; set; }
    internal double EndParameter { get; set; } = 2 * Math.PI;
    internal Vector3 Normal { get; set; } = Vector3.UnitZ;

    /// <summary>
    /// Straight-segment approximation with precision segments over the parameter range; a full
    /// ellipse gives a closed polyline of precision vertices.
    /// </summary>
    public Polyline2D ToPolyline2D(int precision)
    {
        if (precision < 2) precision = 2;
        double start = StartParameter, sweep = EndParameter - StartParameter;
        if (sweep <= 0) sweep += 2 * Math.PI;
        bool closed = Math.Abs(sweep - 2 * Math.PI) < 1e-9;
        var minor = Normal.Normalized().Cross(MajorAxis).Scale(Ratio);

        var points = new List<Vector3>();
        int count = closed ? precision : precision + 1;
        for (int i = 0; i < count; i++)
        {
            double t = start + sweep * i / precision;
            points.Add(Center.Add(MajorAxis.Scale(Math.Cos(t))).Add(minor.Scale(Math.Sin(t))));
        }
        var pl = Polyline2D.FromWorldPoints(points, closed, Normal);
        CopyAttributesTo(pl);
        return pl;
    }
}

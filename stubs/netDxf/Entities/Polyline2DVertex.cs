// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>A vertex of a 2D polyline; Bulge (42) is tan(sweep/4) of the arc to the next vertex.</summary>
public sealed class Polyline2DVertex
{
    public Polyline2DVertex(double x, double y, double bulge)
    {
        Position = new Vector2(x, y);
        Bulge = bulge;
    }

    public Vector2 Position { get; }
    public double Bulge { get; }
}

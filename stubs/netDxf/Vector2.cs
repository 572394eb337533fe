// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf;

/// <summary>A 2D point, e.g. a Polyline2D vertex in the polyline's object coordinate system.</summary>
public readonly struct Vector2
{
    public Vector2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

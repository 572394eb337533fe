// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>
/// A planar polyline with bulges: LWPOLYLINE, or a 2D POLYLINE with its VERTEX list. Vertices are
/// in the object coordinate system of Normal, at height Elevation.
/// </summary>
public sealed class Polyline2D : EntityObject
{
    public List<Polyline2DVertex> Vertexes { get; } = new();
    public bool IsClosed { get; set; }
    public double Elevation { get; internal set; }
    public Vector3 Normal { get; internal set; } = Vector3.UnitZ;

    /// <summary>Builds the polyline through world points, put into the OCS of normal.</summary>
    internal static Polyline2D FromWorldPoints(IReadOnlyList<Vector3> points, bool closed, Vector3 normal)
    {
        var pl = new Polyline2D { IsClosed = closed, Normal = normal };
        foreach (var p in points)
        {
            var o = p.ToOcs(normal);
            pl.Vertexes.Add(new Polyline2DVertex(o.X, o.Y, 0));
            pl.Elevation = o.Z;
        }
        return pl;
    }
}

// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf;

/// <summary>A 3D point or direction (DXF group codes x0/x1… 20/30 of one point).</summary>
public readonly struct Vector3
{
    internal static readonly Vector3 UnitZ = new(0, 0, 1);

    public Vector3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    internal Vector3 Add(Vector3 v) => new(X + v.X, Y + v.Y, Z + v.Z);

    internal Vector3 Scale(double k) => new(X * k, Y * k, Z * k);

    internal double Dot(Vector3 v) => X * v.X + Y * v.Y + Z * v.Z;

    internal Vector3 Cross(Vector3 v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    internal Vector3 Normalized()
    {
        double len = Math.Sqrt(Dot(this));
        return len > 0 ? Scale(1.0 / len) : UnitZ;
    }

    /// <summary>
    /// World point to the object coordinate system of the given extrusion normal (DXF arbitrary
    /// axis algorithm), as planar entities such as LWPOLYLINE store their vertices.
    /// </summary>
    internal Vector3 ToOcs(Vector3 normal)
    {
        var (ax, ay, n) = OcsAxes(normal);
        return new Vector3(Dot(ax), Dot(ay), Dot(n));
    }

    /// <summary>Object coordinates of the given extrusion normal back to world coordinates.</summary>
    internal Vector3 ToWorld(Vector3 normal)
    {
        var (ax, ay, n) = OcsAxes(normal);
        return ax.Scale(X).Add(ay.Scale(Y)).Add(n.Scale(Z));
    }

    private static (Vector3 Ax, Vector3 Ay, Vector3 N) OcsAxes(Vector3 normal)
    {
        var n = normal.Normalized();
        var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3(0, 1, 0) : UnitZ).Cross(n).Normalized();
        return (ax, n.Cross(ax).Normalized(), n);
    }
}

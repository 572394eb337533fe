// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>
/// CIRCLE: centre in world coordinates (10/20/30 hold it in object coordinates of Normal) and
/// radius (40).
/// </summary>
public sealed class Circle : EntityObject
{
    public Vector3 Center { get; internal set; }
    public double Radius { get; internal set; }
    public Vector3 Normal { get; internal set; } = Vector3.UnitZ;
}

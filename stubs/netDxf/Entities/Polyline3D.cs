// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>A POLYLINE with the 3D flag (70 bit 8): straight segments through world points.</summary>
public sealed class Polyline3D : EntityObject
{
    public List<Vector3> Vertexes { get; } = new();
    public bool IsClosed { get; internal set; }
}

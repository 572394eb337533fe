// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>LINE: start (10/20/30) and end (11/21/31) in world coordinates.</summary>
public sealed class Line : EntityObject
{
    public Vector3 StartPoint { get; internal set; }
    public Vector3 EndPoint { get; internal set; }
    public Vector3 Normal { get; internal set; } = Vector3.UnitZ;
}

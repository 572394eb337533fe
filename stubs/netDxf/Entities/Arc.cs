// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>ARC: a circle's data plus start (50) and end (51) angles in degrees, counterclockwise.</summary>
public sealed class Arc : EntityObject
{
    public Vector3 Center { get; internal set; }
    public double Radius { get; internal set; }
    public double StartAngle { get; internal set; }
    public double EndAngle { get; internal set; }
    public Vector3 Normal { get; internal set; } = Vector3.UnitZ;
}

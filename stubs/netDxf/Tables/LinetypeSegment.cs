// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Tables;

/// <summary>One pattern element of a linetype: a dash (&gt; 0), a gap (&lt; 0) or a dot (0).</summary>
public sealed class LinetypeSegment
{
    internal LinetypeSegment(double length)
    {
        Length = length;
    }

    public double Length { get; }
}

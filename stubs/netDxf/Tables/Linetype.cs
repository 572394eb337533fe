// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Tables;

/// <summary>An LTYPE table entry, or the ByLayer/ByBlock pseudo linetypes an entity may name.</summary>
public sealed class Linetype
{
    internal const string ByLayerName = "ByLayer";
    internal const string ByBlockName = "ByBlock";
    internal const string ContinuousName = "Continuous";

    internal Linetype(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool IsByLayer => string.Equals(Name, ByLayerName, StringComparison.OrdinalIgnoreCase);

    public bool IsByBlock => string.Equals(Name, ByBlockName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Pattern elements in file order (group 49).</summary>
    public List<LinetypeSegment> Segments { get; } = new();
}

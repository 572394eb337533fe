// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Tables;

/// <summary>A LAYER table entry: the colour and linetype its ByLayer entities take.</summary>
public sealed class Layer
{
    internal const string DefaultName = "0";

    internal Layer(string name, Linetype linetype)
    {
        Name = name;
        Linetype = linetype;
    }

    internal string Name { get; }

    public AciColor Color { get; internal set; } = new(7);

    public Linetype Linetype { get; internal set; }
}

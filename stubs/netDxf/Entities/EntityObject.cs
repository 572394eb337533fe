// Stand-in for the netDxf library, written from its callers and the DXF format.
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf.Entities;

/// <summary>Attributes every entity carries: layer (8), linetype (6), colour (62/420), visibility (60).</summary>
public abstract class EntityObject
{
    // What an entity created in code takes: layer "0", colour and linetype ByLayer.
    private static readonly Layer DefaultLayer = new(Layer.DefaultName, new Linetype(Linetype.ContinuousName));
    private static readonly Linetype DefaultLinetype = new(Linetype.ByLayerName);

    public AciColor Color { get; set; } = AciColor.ByLayer;

    public Layer Layer { get; set; } = DefaultLayer;

    public Linetype Linetype { get; internal set; } = DefaultLinetype;

    public bool IsVisible { get; internal set; } = true;

    internal Layout Owner { get; set; } = Layout.Model;

    internal void CopyAttributesTo(EntityObject target)
    {
        target.Color = Color;
        target.Layer = Layer;
        target.Linetype = Linetype;
        target.IsVisible = IsVisible;
        target.Owner = Owner;
    }
}

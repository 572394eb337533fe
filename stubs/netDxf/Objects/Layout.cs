// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Objects;

/// <summary>
/// The layout an entity is drawn in (group 410, or 67 = 1 for paper space). Only model-space
/// entities are listed by DrawingEntities; paper-space ones (title blocks, viewports) are not
/// part of the drawing's geometry.
/// </summary>
public sealed class Layout
{
    internal const string ModelName = "Model";
    internal static readonly Layout Model = new(ModelName);

    internal Layout(string name)
    {
        Name = name;
    }

    internal string Name { get; }

    internal bool IsPaperSpace => !string.Equals(Name, ModelName, StringComparison.OrdinalIgnoreCase);
}

// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>TEXT entity type; callers only name it, so the reader does not collect texts.</summary>
public sealed class Text : EntityObject
{
}

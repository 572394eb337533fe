// Stand-in for the netDxf library, written from its callers and the DXF format.
using netDxf.Entities;

namespace netDxf.Collections;

/// <summary>The document's entities, listed by kind for the model-space layout.</summary>
public sealed class DrawingEntities
{
    private readonly List<EntityObject> items = new();

    internal IReadOnlyList<EntityObject> All => items;

    public IEnumerable<Line> Lines => InModel<Line>();
    public IEnumerable<Arc> Arcs => InModel<Arc>();
    public IEnumerable<Circle> Circles => InModel<Circle>();
    public IEnumerable<Ellipse> Ellipses => InModel<Ellipse>();
    public IEnumerable<Spline> Splines => InModel<Spline>();
    public IEnumerable<Polyline2D> Polylines2D => InModel<Polyline2D>();
    public IEnumerable<Polyline3D> Polylines3D => InModel<Polyline3D>();

    public void Add(EntityObject entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        items.Add(entity);
    }

    private IEnumerable<T> InModel<T>() where T : EntityObject =>
        items.OfType<T>().Where(e => !e.Owner.IsPaperSpace);
}

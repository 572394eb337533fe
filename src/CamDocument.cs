using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace CalneDex;

/// <summary>
/// One open drawing (a document tab): its entities, its working state (Runtime), its per-contour
/// operations keyed by entity id, its coordinate systems and its own undo history.
/// </summary>
public sealed class CamDocument : INotifyPropertyChanged
{
    private string _name;

    // Entity ids are keyed by polyline reference: an equal copy is another entity.
    private readonly Dictionary<CamPolyline, Guid> _entityIds = new Dictionary<CamPolyline, Guid>(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Guid, CamOperation> _operations = new Dictionary<Guid, CamOperation>();

    public CamDocument(string name)
    {
        _name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Shown as the tab header, so a rename notifies the binding.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }

    public CamDocumentRuntime Runtime { get; } = new CamDocumentRuntime();

    /// <summary>
    /// The drawing: every loaded or drawn entity, in drawing order.
    /// </summary>
    public List<CamPolyline> Entities { get; } = new List<CamPolyline>();

    /// <summary>
    /// Each document keeps its own list of systems; the active one is among them.
    /// </summary>
    public ObservableCollection<CamCoordinateSystem> CoordinateSystems { get; } = new ObservableCollection<CamCoordinateSystem>();

    public CamCoordinateSystem ActiveCoordinateSystem { get; set; } = new CamCoordinateSystem();

    /// <summary>
    /// Kept equal to the active coordinate system's origin when that origin is picked.
    /// </summary>
    public CamVector2 WcsToMcsOffset { get; set; }

    /// <summary>
    /// Undo and redo history of this document, newest last.
    /// </summary>
    public List<CamDocumentSnapshot> UndoHistory { get; } = new List<CamDocumentSnapshot>();

    public List<CamDocumentSnapshot> RedoHistory { get; } = new List<CamDocumentSnapshot>();

    public Guid EnsureEntityId(CamPolyline entity)
    {
        if (!_entityIds.TryGetValue(entity, out Guid id))
        {
            id = Guid.NewGuid();
            _entityIds[entity] = id;
        }
        return id;
    }

    public bool TryGetEntityId(CamPolyline entity, out Guid id) => _entityIds.TryGetValue(entity, out id);

    /// <summary>
    /// Gives every listed entity an id and forgets the ids, and the operations, of entities no
    /// longer in the list.
    /// </summary>
    public void SyncEntityIds(IEnumerable<CamPolyline> entities)
    {
        var keep = new HashSet<CamPolyline>(entities, ReferenceEqualityComparer.Instance);
        foreach (var gone in _entityIds.Keys.Where(e => !keep.Contains(e)).ToList())
        {
            _operations.Remove(_entityIds[gone]);
            _entityIds.Remove(gone);
        }
        foreach (var entity in keep)
            EnsureEntityId(entity);
    }

    /// <summary>
    /// Puts newEntity in oldEntity's slot of the drawing. The id moves with it, so the contour
    /// keeps its operation.
    /// </summary>
    public void ReplaceEntity(CamPolyline oldEntity, CamPolyline newEntity)
    {
        int index = Entities.IndexOf(oldEntity);
        if (index >= 0)
            Entities[index] = newEntity;
        else
            Entities.Add(newEntity);

        if (_entityIds.TryGetValue(oldEntity, out Guid id))
        {
            _entityIds.Remove(oldEntity);
            _entityIds[newEntity] = id;
        }
    }

    public void MarkAllOperationsDirty()
    {
        foreach (var operation in _operations.Values)
            operation.MarkDirty();
    }

    public CamOperation GetOrCreateOperation(Guid entityId, Func<CamOperation> create)
    {
        if (!_operations.TryGetValue(entityId, out CamOperation? operation))
        {
            operation = create();
            _operations[entityId] = operation;
        }
        return operation;
    }

    public bool TryGetOperation(Guid entityId, out CamOperation operation)
    {
        bool found = _operations.TryGetValue(entityId, out CamOperation? existing);
        operation = existing!;
        return found;
    }

    /// <summary>
    /// Copies the drawing and the toolpaths. Entities are cloned, because edits change them in
    /// place; parts are kept and tied back to the restored entities by index.
    /// </summary>
    public CamDocumentSnapshot CaptureSnapshot()
    {
        var snapshot = new CamDocumentSnapshot();
        var indexOf = new Dictionary<CamPolyline, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < Entities.Count; i++)
        {
            indexOf[Entities[i]] = i;
            snapshot.Entities.Add(CloneEntity(Entities[i]));
            bool hasId = _entityIds.TryGetValue(Entities[i], out Guid id);
            snapshot.EntityIds.Add(hasId ? id : (Guid?)null);
            if (hasId && _operations.TryGetValue(id, out CamOperation? operation))
                snapshot.Operations[id] = operation;
        }

        int IndexOf(CamPolyline? entity) => entity != null && indexOf.TryGetValue(entity, out int i) ? i : -1;
        foreach (var part in Runtime.GeneratedParts)
            snapshot.Parts.Add((part, IndexOf(part.SourceBottom), IndexOf(part.SourceTop), IndexOf(part.TaperSourceEntity)));
        foreach (var kv in Runtime.EntityPartMap)
        {
            int entityIndex = IndexOf(kv.Key);
            if (entityIndex >= 0)
                snapshot.EntityPartMap.Add((entityIndex, kv.Value));
        }
        foreach (var selected in Runtime.SelectedEntities)
        {
            int entityIndex = IndexOf(selected);
            if (entityIndex >= 0)
                snapshot.SelectedIndices.Add(entityIndex);
        }
        return snapshot;
    }

    /// <summary>
    /// Makes the snapshot's entities and parts the document's. The snapshot is used up.
    /// </summary>
    public void RestoreSnapshot(CamDocumentSnapshot snapshot)
    {
        CamPolyline? At(int index) => index >= 0 && index < snapshot.Entities.Count ? snapshot.Entities[index] : null;

        Entities.Clear();
        Entities.AddRange(snapshot.Entities);
        _entityIds.Clear();
        for (int i = 0; i < snapshot.Entities.Count; i++)
        {
            if (snapshot.EntityIds[i] is Guid id)
                _entityIds[snapshot.Entities[i]] = id;
        }
        // Operations follow the restored ids: ones dropped since come back, others go.
        _operations.Clear();
        foreach (var kv in snapshot.Operations)
            _operations[kv.Key] = kv.Value;

        Runtime.GeneratedParts.Clear();
        foreach (var (part, bottom, top, taperSource) in snapshot.Parts)
        {
            if (bottom >= 0) part.SourceBottom = At(bottom)!;
            if (top >= 0) part.SourceTop = At(top)!;
            if (taperSource >= 0) part.TaperSourceEntity = At(taperSource)!;
            Runtime.GeneratedParts.Add(part);
        }
        Runtime.EntityPartMap.Clear();
        foreach (var (entityIndex, part) in snapshot.EntityPartMap)
            Runtime.EntityPartMap[At(entityIndex)!] = part;
        Runtime.SelectedEntities.Clear();
        Runtime.SelectedEntities.AddRange(snapshot.SelectedIndices.Select(i => At(i)!));
        MarkAllOperationsDirty();
    }

    // ClonePolyline copies the geometry, cut settings and events; the helper mark and the fit
    // baseline are carried over here too.
    private static CamPolyline CloneEntity(CamPolyline source)
    {
        var clone = GeometryHelper.ClonePolyline(source);
        clone.IsAuxiliaryGraphic = source.IsAuxiliaryGraphic;
        clone.FitBaseline = source.FitBaseline;
        return clone;
    }
}

/// <summary>
/// One undo step of a document, also the form the last session is saved in: cloned entities with
/// their ids and operations, the generated parts with the indices of their source entities (-1:
/// none or not in the drawing), the entity-part map and the selection.
/// </summary>
public sealed class CamDocumentSnapshot
{
    public List<CamPolyline> Entities { get; } = new List<CamPolyline>();

    public List<Guid?> EntityIds { get; } = new List<Guid?>();

    public Dictionary<Guid, CamOperation> Operations { get; } = new Dictionary<Guid, CamOperation>();

    public List<(CamPart Part, int SourceBottomIndex, int SourceTopIndex, int TaperSourceIndex)> Parts { get; } = new List<(CamPart, int, int, int)>();

    public List<(int EntityIndex, CamPart Part)> EntityPartMap { get; } = new List<(int, CamPart)>();

    public List<int> SelectedIndices { get; } = new List<int>();
}

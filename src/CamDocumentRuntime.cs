/*
 * Holds the mutable working state of one open CAM document as plain properties: selected
 * polylines, the map from 3D visuals back to polylines, generated and complete part lists,
 * entity-to-part lookups, simulation top/bottom pairings and heights, threading hole bindings and
 * sync-constraint pairs. None of these types has methods, so callers must keep the related maps
 * consistent with each other. PartGroup, ThreadingBindingRecord, SyncConstraintPairRecord and
 * ZModel are small data records stored in or alongside this state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CalneDex;

public sealed class CamDocumentRuntime
{
    internal MainWindow.FourAxisNoCorePeelPreview Last4AxisNoCorePeelPreview { get; set; }

    internal bool HasUnsavedChanges { get; set; }

    /// <summary>
    /// This and the next map start as null, unlike the collection properties below, which start as
    /// empty instances that readers can enumerate without a null check.
    /// </summary>
    public List<CamPart>? NestingBackupParts { get; set; }

    public Dictionary<CamPolyline, CamPart>? NestingBackupEntityMap { get; set; }

    public bool NestingPreviewActive { get; set; }

    public List<CamPolyline> SelectedEntities { get; set; } = new List<CamPolyline>();

    /// <summary>
    /// Keyed by the WPF Visual3D, so a hit-tested 3D visual can be resolved back to the polyline it
    /// draws.
    /// </summary>
    public Dictionary<Visual3D, CamPolyline> VisualMap { get; set; } = new Dictionary<Visual3D, CamPolyline>();

    public Dictionary<CamPolyline, List<CamPolyline>> UKeyChainMembers { get; set; } = new Dictionary<CamPolyline, List<CamPolyline>>();

    public List<CamPart> GeneratedParts { get; set; } = new List<CamPart>();

    public List<CamPart> AllParts { get; set; } = new List<CamPart>();

    public List<CamPolyline> JumpPaths { get; set; } = new List<CamPolyline>();

    public Dictionary<CamPolyline, CamPart> EntityPartMap { get; set; } = new Dictionary<CamPolyline, CamPart>();

    public Dictionary<CamPolyline, CamPolyline> SimTopMap { get; set; } = new Dictionary<CamPolyline, CamPolyline>();

    internal Dictionary<CamPolyline, MainWindow.RuntimeSyncMapContext> SimBottomToTopSyncMap { get; set; } = new Dictionary<CamPolyline, MainWindow.RuntimeSyncMapContext>();

    public Dictionary<CamPolyline, double> SimHeightMap { get; set; } = new Dictionary<CamPolyline, double>();

    public List<CamPart> FixedLayoutOrder { get; set; } = new List<CamPart>();

    public string CurrentDxfPath { get; set; } = "";

    public List<CamPolyline> LastResults { get; set; } = new List<CamPolyline>();

    /// <summary>
    /// Threading data is keyed by Guid rather than by object reference; here one hole id maps to
    /// the ids of every entity bound to it.
    /// </summary>
    public Dictionary<Guid, List<Guid>> ThreadingHoleEntityBindings { get; set; } = new Dictionary<Guid, List<Guid>>();

    /// <summary>
    /// Holds at most one preferred hole per entity, since dictionary keys are unique.
    /// </summary>
    public Dictionary<Guid, Guid> ThreadingEntityPreferredHole { get; set; } = new Dictionary<Guid, Guid>();

    public Dictionary<Guid, CamVector2> ThreadingHolePoints { get; set; } = new Dictionary<Guid, CamVector2>();

    /// <summary>
    /// Kept as a list, so it can hold repeated bindings of the same hole and entity.
    /// </summary>
    public List<ThreadingBindingRecord> ThreadingBindingHistory { get; set; } = new List<ThreadingBindingRecord>();

    public Dictionary<Guid, SyncConstraintPairRecord> SyncConstraintPairs { get; set; } = new Dictionary<Guid, SyncConstraintPairRecord>();
}

public sealed class PartGroup
{
    public CamPolyline? OuterProfile { get; set; }

    public Rect2D GroupBounds { get; set; }

    /// <summary>
    /// Get-only and assigned a fresh Guid per instance, so a group's identity can never be
    /// reassigned.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public List<CamPolyline> InnerCavities { get; set; } = new List<CamPolyline>();

    public List<CamPolyline> ThreadingHoles { get; set; } = new List<CamPolyline>();

    public List<CamPart> Parts { get; set; } = new List<CamPart>();
}

public sealed class ThreadingBindingRecord
{
    public Guid HoleId { get; set; }

    public Guid EntityId { get; set; }

    public bool IsExplicit { get; set; }

    /// <summary>
    /// Defaults to the UTC time at which the record object was created.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}

public sealed class SyncConstraintPairRecord
{
    public Guid BottomEntityId { get; set; }

    public Guid TopEntityId { get; set; }

    public List<SyncLink> Links { get; set; } = new List<SyncLink>();
}

public sealed class ZModel
{
    public double ProgramZ { get; set; }

    public double SubZThickness { get; set; }
}

/*
 * Caches the last toolpath result for one target entity together with the inputs that produced it,
 * plus optional pregenerated vertices, bulges and rotary settings. IsDirty starts true; MarkDirty
 * sets it and SetResult stores the part and flags and clears it, so callers regenerate while it is
 * true. ToolpathRequest bundles, as init-only values, the inputs for generating one toolpath.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CalneDex;

public sealed class CamOperation
{
    public Guid TargetEntityId { get; init; }

    public CamPart? CachedPart { get; private set; }

    public bool HasLastStartPoint { get; private set; }

    public bool LastIsHole { get; private set; }

    public bool LastIsOpen { get; private set; }

    public bool LastOpenReverse { get; private set; }

    public bool LastUseExplicitHoleLeadRouting { get; private set; }

    public bool LastHasAutoResolvedHoleStart { get; private set; }

    public IReadOnlyList<CamVector2>? PreGenVertices { get; set; }

    public IReadOnlyList<double>? PreGenBulges { get; set; }

    public IReadOnlyList<int>? PreGenLocalSkimSegments { get; set; }

    public RotaryPoseMode RotaryPoseMode { get; set; }

    public RotaryPose RotaryPose { get; set; }

    public RotaryIndexingPattern RotaryIndexingPattern { get; set; }

    public PartialNoCoreConfig PartialNoCoreConfig { get; set; }

    public Guid Id { get; } = Guid.NewGuid();

    public JobConfig Parameters { get; set; } = new JobConfig();

    public ObservableCollection<CustomStopPoint> CustomStops { get; } = new ObservableCollection<CustomStopPoint>();

    /// <summary>
    /// True on construction, so a new operation counts as needing generation before CachedPart
    /// holds anything.
    /// </summary>
    public bool IsDirty { get; private set; } = true;

    public CamVector2 LastStartPoint { get; private set; } = CamVector2.Zero;

    public void MarkDirty()
    {
        IsDirty = true;
    }

    /// <summary>
    /// Replaces Parameters with the passed config, so afterwards the stored parameters match the
    /// cached part; the two optional flags default to false, so a caller that omits them clears
    /// earlier true values.
    /// </summary>
    public void SetResult(CamPart part, JobConfig parameters, CamVector2 startPoint, bool isHole, bool isOpen, bool openReverse, bool useExplicitHoleLeadRouting = false, bool hasAutoResolvedHoleStart = false)
    {
        CachedPart = part;
        Parameters = parameters;
        LastStartPoint = startPoint;
        // Separates a real stored start point from the default Zero, which is also a valid
        // coordinate.
        HasLastStartPoint = true;
        LastIsHole = isHole;
        LastIsOpen = isOpen;
        LastOpenReverse = openReverse;
        LastUseExplicitHoleLeadRouting = useExplicitHoleLeadRouting;
        LastHasAutoResolvedHoleStart = hasAutoResolvedHoleStart;
        IsDirty = false;
    }
}

public sealed class ToolpathRequest
{
    /// <summary>
    /// Initialized with null!, so creators must set it in the object initializer.
    /// </summary>
    public CamPolyline Entity { get; init; } = null!;

    public CamPolyline? OperationOwnerEntity { get; init; }

    public CamVector2 StartPoint { get; init; }

    public CamVector2? PhysicalThreadingPoint { get; init; }

    public bool IsHole { get; init; }

    public bool UseExplicitHoleLeadRouting { get; init; }

    public bool HasAutoResolvedHoleStart { get; init; }

    public CamPolyline? RawTop { get; init; }

    public bool IsOpen { get; init; }

    public bool OpenReverse { get; init; }

    public bool OpenBaseLeft { get; init; }

    public JobConfig Config { get; init; } = new JobConfig();
}

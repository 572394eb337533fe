/*
 * Plain data types for wrapping 2D profiles onto a cylinder. A job holds the machine, rotary and
 * program-code settings and a list of passes. A plan holds the result: a summary of extents and
 * spacing figures, per-pass toolpaths, and the flat list of segments. No type here holds logic
 * except the arc test on a segment.
 */
namespace CalneDex;

public sealed class CylindricalProfileWrapJob
{
    public double RotaryOffset { get; set; }
    public double? RotaryMinDeg { get; set; }
    public double? RotaryMaxDeg { get; set; }
    public bool IncludeLineNumbers { get; set; }
    /// <summary>
    /// Passes is get-only and starts empty, so callers add passes to this list rather than assign a
    /// new one.
    /// </summary>
    public List<CylindricalProfileWrapPass> Passes { get; } = new();
    public string RotaryAxisAddress { get; set; } = "W";
    public double RotaryScale { get; set; } = 1;
    public double OuterDiameter { get; set; } = 30.6;
    public double MaxSpacingError { get; set; } = 0.01;
    public CamVector2 Origin { get; set; } = CamVector2.Zero;
    public string ProgramNumber { get; set; } = "N0001";
    public bool IncludeH1Definition { get; set; } = true;
    public double H1Value { get; set; } = 0.221;
    public int SequenceStart { get; set; } = 10;
    public int SequenceStep { get; set; } = 10;
    public string StartWireCode { get; set; } = "M20";
    public string CutStartCode { get; set; } = "C001";
    /// <summary>
    /// The default holds two blocks separated by an embedded newline, not a single inline code.
    /// </summary>
    public string StopWireCode { get; set; } = "T85 T87;\nM21";
    public string EndCode { get; set; } = "M02";
}

public sealed class CylindricalProfileWrapPass
{
    public CamPolyline Path { get; init; } = new();
    public CamPolyline SourceProfile { get; init; } = new();
    public int PartIndex { get; init; }
    public int PassIndex { get; init; }
    public CamVector2 ThreadingPoint { get; init; }
    public bool ThreadWireBefore { get; init; }
    public bool CutWireAfter { get; init; }
    public double Offset { get; init; }
    /// <summary>
    /// Unlike the job's CutStartCode, this property has no initializer, so it stays null unless set
    /// in an object initializer.
    /// </summary>
    public string CutStartCode { get; init; }
}

public sealed class CylindricalProfileWrapPlan
{
    public CylindricalProfileWrapSummary Summary { get; init; } = new();
    /// <summary>
    /// Both collections default to empty arrays, so a plan built without them still enumerates as
    /// empty.
    /// </summary>
    public IReadOnlyList<CylindricalProfileWrapToolpath> Toolpaths { get; init; } = Array.Empty<CylindricalProfileWrapToolpath>();
    public IReadOnlyList<CylindricalProfileWrapSegment> Segments { get; init; } = Array.Empty<CylindricalProfileWrapSegment>();
}

public sealed class CylindricalProfileWrapSummary
{
    public int ProfileCount { get; init; }
    public int ToolpathCount { get; init; }
    public int SegmentCount { get; init; }
    public double MinX { get; init; }
    public double MaxX { get; init; }
    public double MinY { get; init; }
    public double MaxY { get; init; }
    public double MinRotary { get; init; }
    public double MaxRotary { get; init; }
    public double MinPathX { get; init; }
    public double MaxPathX { get; init; }
    public double MinPathY { get; init; }
    public double MaxPathY { get; init; }
    public double MaxPassSpacing { get; init; }
    public double MaxEstimatedSpacingLoss { get; init; }
    /// <summary>
    /// SpacingRetention defaults to 1, while every other summary value defaults to 0.
    /// </summary>
    public double SpacingRetention { get; init; } = 1;
}

public sealed class CylindricalProfileWrapToolpath
{
    public int ProfileIndex { get; init; }
    public int PassIndex { get; init; }
    public CamVector2 Start { get; init; }
    public double StartRotary { get; init; }
    public IReadOnlyList<CylindricalProfileWrapSegment> Segments { get; init; } = Array.Empty<CylindricalProfileWrapSegment>();
    public bool ThreadWireBefore { get; init; }
    public bool CutWireAfter { get; init; }
    public string CutStartCode { get; init; }
}

public sealed class CylindricalProfileWrapSegment
{
    public int ProfileIndex { get; init; }
    public int SegmentIndex { get; init; }
    public CamVector2 Start { get; init; }
    public CamVector2 End { get; init; }
    public double Bulge { get; init; }
    public double RotaryStart { get; init; }
    public double RotaryEnd { get; init; }

    /// <summary>
    /// A bulge of 0.000002 counts as an arc, while 0.0000005 or exactly 0 counts as a straight
    /// segment.
    /// </summary>
    public bool IsArc => Math.Abs(Bulge) > 1e-6;
}

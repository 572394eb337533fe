/*
 * Plain settings and state types for rotary indexing: per-axis limits and geometry, a two-axis
 * pose, an indexing pattern, the overall two-axis configuration and an output context that ties
 * parts to poses. The Clone methods make member-wise copies, and because Vector3 is a struct the
 * copies share no vector state with the original. The context derives its enabled and process-mode
 * flags from its own collections when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace CalneDex;

public sealed class RotaryAxisConfig
{
    public string Address { get; set; } = "W";
    public double MinDeg { get; set; } = -360.0;
    public double MaxDeg { get; set; } = 360.0;
    public bool Unlimited { get; set; }
    public RotaryDirection PositiveDirection { get; set; } = RotaryDirection.Positive;
    public double ZeroOffsetDeg { get; set; }
    /// <summary>
    /// Both stay null on a bare RotaryAxisConfig; only the axis initializers in
    /// RotaryIndexingConfig give them values.
    /// </summary>
    public Vector3? PointAtZero { get; set; }
    public Vector3? DirectionAtZero { get; set; }

    public RotaryAxisConfig Clone()
    {
        return new RotaryAxisConfig
        {
            Address = Address,
            MinDeg = MinDeg,
            MaxDeg = MaxDeg,
            Unlimited = Unlimited,
            PositiveDirection = PositiveDirection,
            ZeroOffsetDeg = ZeroOffsetDeg,
            PointAtZero = PointAtZero,
            DirectionAtZero = DirectionAtZero
        };
    }
}

public sealed class RotaryPose
{
    public double Axis1Deg { get; set; }
    public double Axis2Deg { get; set; }

    /// <summary>
    /// TiltDeg and SpinDeg have no storage of their own, so setting TiltDeg changes Axis1Deg and
    /// the reverse.
    /// </summary>
    public double TiltDeg { get => Axis1Deg; set => Axis1Deg = value; }
    public double SpinDeg { get => Axis2Deg; set => Axis2Deg = value; }

    /// <summary>
    /// Any index other than 0 reads Axis2Deg, so 1, -1 and 5 all return the second axis.
    /// </summary>
    public double GetAxisDeg(int axisIndex) => axisIndex == 0 ? Axis1Deg : Axis2Deg;

    public RotaryPose Clone()
    {
        return new RotaryPose
        {
            Axis1Deg = Axis1Deg,
            Axis2Deg = Axis2Deg
        };
    }
}

public sealed class RotaryIndexingPattern
{
    public RotaryIndexingApplyMode ApplyMode { get; set; }
    public double StartAxis1Deg { get; set; }
    /// <summary>
    /// With these defaults a new pattern describes a single position (Count 1) with a 90 degree
    /// step.
    /// </summary>
    public double StepAxis1Deg { get; set; } = 90.0;
    public int Count { get; set; } = 1;
    public double Axis2Deg { get; set; }
    public RotaryIndexingProcessMode ProcessMode { get; set; }

    public RotaryIndexingPattern Clone()
    {
        return new RotaryIndexingPattern
        {
            ApplyMode = ApplyMode,
            StartAxis1Deg = StartAxis1Deg,
            StepAxis1Deg = StepAxis1Deg,
            Count = Count,
            Axis2Deg = Axis2Deg,
            ProcessMode = ProcessMode
        };
    }
}
public sealed class RotaryIndexingConfig
{
    /// <summary>
    /// These defaults differ from a bare RotaryAxisConfig: axis 1 is W through the origin along Z,
    /// and axis 2 is B through the origin along X.
    /// </summary>
    public RotaryAxisConfig Axis1 { get; set; } = new()
    {
        Address = "W",
        MinDeg = -360.0,
        MaxDeg = 360.0,
        PointAtZero = Vector3.Zero,
        DirectionAtZero = Vector3.UnitZ
    };

    public RotaryAxisConfig Axis2 { get; set; } = new()
    {
        Address = "B",
        MinDeg = -360.0,
        MaxDeg = 360.0,
        PointAtZero = Vector3.Zero,
        DirectionAtZero = Vector3.UnitX
    };

    public RotaryPoseMode Mode { get; set; }
    public RotaryKinematicTopology KinematicTopology { get; set; }
    public bool AllowAutoUnwindWhenWireCut { get; set; }

    /// <summary>
    /// Only this offset and UnwindLimitMarginDeg start non-null; the other nullable values stay
    /// null until set.
    /// </summary>
    public Vector3? Axis2ParentOffset { get; set; } = Vector3.Zero;
    public double? LowerGuidePlaneZ { get; set; }
    public double? UpperGuidePlaneZ { get; set; }
    public Vector3? WorkpieceMountOffset { get; set; }
    public double? WorkpieceMountAngleDeg { get; set; }
    public double? UnwindLimitMarginDeg { get; set; } = 10.0;
    public double WorkpieceOuterDiameter { get; set; } = 30.6;
    public bool WireVertical { get; set; } = true;
}

internal sealed class RotaryIndexingOutputContext
{
    /// <summary>
    /// Enabled turns true only once a pose has been added, so an empty dictionary means no rotary
    /// output.
    /// </summary>
    public bool Enabled => PosesByPartIndex.Count > 0;
    /// <summary>
    /// These flags scan Parts, not SourceParts, and a part with a null pattern counts toward
    /// neither mode.
    /// </summary>
    public bool HasKeepSlantWireProcess => Parts.Any(p => p.RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire);
    public bool HasKeepVerticalWireProcess => Parts.Any(p => p.RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire);
    public bool HasFixedStationKeepWireProcess => HasKeepSlantWireProcess || HasKeepVerticalWireProcess;

    public IReadOnlyList<CamPart> SourceParts { get; init; } = Array.Empty<CamPart>();
    public List<CamPart> Parts { get; init; } = new();
    public RotaryIndexingConfig Config { get; init; } = new();
    public Dictionary<int, RotaryPose> PosesByPartIndex { get; init; } = new();
    public Dictionary<int, int> SourcePartIndexByPartIndex { get; init; } = new();
}

using System.Numerics;

namespace CalneDex;

public enum RotaryIndexingProcessMode
{
    StandardCutAndRethread = 0,
    FixedStationKeepSlantWire = 1,
    FixedStationKeepVerticalWire = 2
}

public enum RotaryIndexingApplyMode
{
    SinglePose = 0,
    AngleArray = 1
}

/// <summary>
/// Kinds 1–3 share names with process modes 0–2, one value higher.
/// </summary>
internal enum RotaryIndexingTransitionKind
{
    None = 0,
    StandardCutAndRethread = 1,
    KeepSlantWireIndex = 2,
    KeepVerticalWireIndex = 3
}

/// <summary>
/// RotaryLinear, TableOnly and TiltSpin name the single-axis value as the planner, the indexing
/// and the rotary settings call it.
/// </summary>
public enum RotaryKinematicTopology
{
    SingleAxisTable = 0,
    TableTable = 1,
    RotaryLinear = SingleAxisTable,
    TableOnly = SingleAxisTable,
    TiltSpin = SingleAxisTable
}

/// <summary>
/// Casting to int gives the sign, +1 or -1.
/// </summary>
public enum RotaryDirection
{
    Positive = 1,
    Negative = -1
}

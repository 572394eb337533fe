namespace CalneDex;

/// <summary>
/// The pitches actually used after the line count was rounded, per pattern.
/// </summary>
public sealed class CylindricalWrapPatternSummary
{
    public int PatternIndex { get; init; }
    public CylindricalPatternKind Kind { get; init; }
    public int LinesPerGroup { get; init; }
    public double ActualCircumferencePitch { get; init; }
    public double ActualNormalPitch { get; init; }
    /// <summary>
    /// Axial travel per full turn (mm).
    /// </summary>
    public double Lead { get; init; }
    public double ThetaDeltaAbsDeg { get; init; }
}

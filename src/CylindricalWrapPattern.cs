namespace CalneDex;

/// <summary>
/// One groove pattern on the cylinder. Count is read in ByCount mode, PitchValue in the two pitch
/// modes.
/// </summary>
public sealed class CylindricalWrapPattern
{
    public CylindricalPatternKind Kind { get; set; }
    public CylindricalPitchMode PitchMode { get; set; }
    public int? Count { get; set; }
    public double PitchValue { get; set; }
    public double HelixAngleDeg { get; set; }
    public double AxialStartMargin { get; set; }
    public double AxialEndMargin { get; set; }
    public bool ReverseCutAlternateLines { get; set; }
}

/*
 * Plan-wide results: the circumference, the smallest kerf, the theta range, and one summary for
 * each pattern.
 */
namespace CalneDex;

public sealed class CylindricalWrapSummary
{
    public double Circumference { get; init; }
    public double MinimumKerf { get; init; }
    public double MinThetaDeg { get; init; }
    public double MaxThetaDeg { get; init; }
    public IReadOnlyList<CylindricalWrapPatternSummary> Patterns { get; init; } = Array.Empty<CylindricalWrapPatternSummary>();
}

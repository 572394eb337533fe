namespace CalneDex;

public sealed class CylindricalWrapPlan
{
    public CylindricalWrapSummary Summary { get; init; } = new();
    /// <summary>
    /// In cutting order. Empty by default, so a failed plan has no null lists.
    /// </summary>
    public IReadOnlyList<CylindricalWrapGroove> Grooves { get; init; } = Array.Empty<CylindricalWrapGroove>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

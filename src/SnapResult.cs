/*
 * Holds a snap point and its type; IsValid is false for None, which marks that no snap was found.
 */
namespace CalneDex
{
public struct SnapResult
{
    public CamVector2 Position;
    public SnapType Type;
    public bool IsValid;

    public SnapResult(CamVector2 position, SnapType type)
    {
        Position = position;
        Type = type;
        IsValid = true;
    }

    public static readonly SnapResult None = new SnapResult { IsValid = false };
}
}

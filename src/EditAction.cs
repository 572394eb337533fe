/*
 * The edit operations. None is zero, so it is the default.
 */
namespace CalneDex
{
    public enum EditAction
    {
        None = 0,
        Move,
        Rotate,
        Scale,
        Mirror,
        AddGear
    }
}

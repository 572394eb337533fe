/*
 * Which coordinate system point, if any, a pick currently sets.
 */
namespace CalneDex
{
    public enum CoordinatePickMode
    {
        None = 0,
        Origin,
        StartToolPoint
    }
}

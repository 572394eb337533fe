namespace CalneDex
{
    public enum CoordinatePickMode
    {
    }
}

namespace CalneDex
{
    /// <summary>Scale by a factor about the centre, or offset the contour by a distance.</summary>
    public enum ScaleEditMode
    {
        Factor = 0,
        Offset
    }
}

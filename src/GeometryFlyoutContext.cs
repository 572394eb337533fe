namespace CalneDex
{
    /// <summary>
    /// Source and target of a piece copy; num is the source's vertex count.
    /// </summary>
    internal struct GeometryFlyoutContext
    {
        public CamPolyline source;
        public CamPolyline target;
        public int num;
    }
}

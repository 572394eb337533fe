namespace CalneDex
{
    /// <summary>
    /// The vertex a clean-up step removed (-1 for none) and the polyline left without it.
    /// </summary>
    internal struct OffsetCleanResult
    {
        public int removeIdx;
        public CamPolyline cleaned;
    }
}

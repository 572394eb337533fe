namespace CalneDex
{
    /// <summary>
    /// The run of contour edges a local offset repair replaces: EdgeCount edges from vertex
    /// StartIndex.
    /// </summary>
    public struct OffsetRepairRoute
    {
        public int StartIndex { get; set; }
        public int EdgeCount { get; set; }
    }
}

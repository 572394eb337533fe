namespace CalneDex
{
    /// <summary>
    /// Where a pause or event sits on a path; None (the default) has no anchor domain.
    /// </summary>
    public struct PathAnchor
    {
        public PathAnchorDomain Domain { get; set; }
        /// <summary>The path vertex the anchor sits on, when known.</summary>
        public int? VertexHint { get; set; }

        public static PathAnchor None => default;
    }
}

namespace CalneDex
{
    /// <summary>
    /// A zone boundary vertex that lies on the contour, with its contour parameter and point.
    /// </summary>
    public readonly struct SharedContourCandidate
    {
        public SharedContourCandidate(double contourParam, CamVector2 contourPoint, int boundaryVertexIndex)
        {
            ContourParam = contourParam;
            ContourPoint = contourPoint;
            BoundaryVertexIndex = boundaryVertexIndex;
        }

        public double ContourParam { get; }
        public CamVector2 ContourPoint { get; }
        public int BoundaryVertexIndex { get; }
    }
}

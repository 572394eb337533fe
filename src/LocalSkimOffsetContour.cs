namespace CalneDex
{
    /// <summary>
    /// The offset contour of one local skim pass and the source contour it was offset from;
    /// source parameters are carried over to the offset through the source points.
    /// </summary>
    public sealed class LocalSkimOffsetContour
    {
        public LocalSkimOffsetContour(CamPolyline source, CamPolyline contour, double signedOffset)
        {
            Source = source;
            Contour = contour;
            SignedOffset = signedOffset;
        }

        public CamPolyline Source { get; }
        public CamPolyline Contour { get; }
        public double SignedOffset { get; }
    }
}

namespace CalneDex
{
    /// <summary>
    /// A run of consecutive source segments with the same local skim mark, as source parameters
    /// (EndParam may pass the vertex count on a closed contour).
    /// </summary>
    public sealed class LocalSkimSegmentGroup
    {
        public LocalSkimSegmentGroup(double startParam, double endParam, bool isSkim)
        {
            StartParam = startParam;
            EndParam = endParam;
            IsSkim = isSkim;
        }

        public double StartParam { get; }
        public double EndParam { get; }
        public bool IsSkim { get; }
    }
}

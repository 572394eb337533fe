namespace CalneDex
{
    /// <summary>
    /// One simulation step range on the bottom path, in global vertex parameters (segment i runs
    /// from i to i + 1). A range never spans two bottom segments.
    /// </summary>
    public readonly struct SimulationStepRange
    {
        public SimulationStepRange(double bottomStartParam, double bottomEndParam)
        {
            BottomStartParam = bottomStartParam;
            BottomEndParam = bottomEndParam;
        }

        public double BottomStartParam { get; }

        public double BottomEndParam { get; }

        /// <summary>
        /// The segment holding the range start; the 1e-6 guard keeps a start such as 1.9999999
        /// from a mapped parameter on segment 2, as the range builder does.
        /// </summary>
        public int BottomSegmentIndex => Math.Max(0, (int)Math.Floor(BottomStartParam + 1e-6));
    }
}

namespace CalneDex
{
    /// <summary>
    /// Where a simulated path comes from in the rotary output: the source part and pass, and the
    /// posed part (its pose) it was cut at. Completed cuts are redrawn from it at every new pose.
    /// </summary>
    public sealed class RotarySimCutPathRef
    {
        public RotarySimCutPathRef(int sourcePartIndex, int passIndex, int rotaryPartIndex)
        {
            SourcePartIndex = sourcePartIndex;
            PassIndex = passIndex;
            RotaryPartIndex = rotaryPartIndex;
        }

        public int SourcePartIndex { get; }

        public int PassIndex { get; }

        public int RotaryPartIndex { get; }
    }
}

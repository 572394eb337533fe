namespace CalneDex
{
    public readonly struct SegmentPickHit
    {
    }
}

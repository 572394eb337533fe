namespace CalneDex
{
    public sealed class LocalSkimSegmentGroup
    {
    }
}

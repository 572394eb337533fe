namespace CalneDex
{
    public sealed class LocalSkimOffsetContour
    {
    }
}

namespace CalneDex
{
    public readonly struct LocalSkimEntryContext
    {
    }
}

namespace CalneDex
{
    public sealed class PartialNoCorePhase1Context
    {
    }
}

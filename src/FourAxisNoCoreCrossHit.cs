namespace CalneDex
{
    public readonly struct FourAxisNoCoreCrossHit
    {
    }
}

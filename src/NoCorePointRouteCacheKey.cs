namespace CalneDex
{
    public readonly struct NoCorePointRouteCacheKey
    {
    }
}

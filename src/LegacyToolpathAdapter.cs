namespace CalneDex
{
    public sealed class LegacyToolpathAdapter
    {
    }
}

namespace CalneDex
{
    public sealed class FourAxisNoCoreInputPreparation
    {
    }
}

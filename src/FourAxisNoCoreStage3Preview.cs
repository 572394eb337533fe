namespace CalneDex
{
    public sealed class FourAxisNoCoreStage3Preview
    {
    }
}

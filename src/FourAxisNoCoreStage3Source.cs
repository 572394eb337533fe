namespace CalneDex
{
    public enum FourAxisNoCoreStage3Source
    {
    }
}

namespace CalneDex
{
    public enum ScaleEditMode
    {
    }
}

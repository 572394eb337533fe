namespace CalneDex
{
    public enum EditAction
    {
    }
}

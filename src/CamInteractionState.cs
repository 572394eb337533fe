namespace CalneDex
{
    public enum CamInteractionState
    {
    }
}

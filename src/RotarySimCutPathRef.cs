namespace CalneDex
{
    public sealed class RotarySimCutPathRef
    {
    }
}

namespace CalneDex
{
    public readonly struct SimulationStepRange
    {
    }
}

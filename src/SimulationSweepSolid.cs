namespace CalneDex
{
    public readonly struct SimulationSweepSolid
    {
    }
}

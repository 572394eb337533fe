namespace CalneDex
{
    public enum SimulationAdvanceResult
    {
    }
}

namespace CalneDex
{
    /// <summary>
    /// What one simulation advance did.
    /// </summary>
    public enum SimulationAdvanceResult
    {
        /// <summary>A single step ran and more remain: the session stays open for the next step.</summary>
        Busy,
        /// <summary>A continuous run's call ran a step range and more remain: the run yields to the UI and calls again.</summary>
        NoPath,
        /// <summary>Every path has been run.</summary>
        Finished
    }
}

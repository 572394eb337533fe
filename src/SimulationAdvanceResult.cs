namespace CalneDex
{
    /// <summary>
    /// What one simulation advance did.
    /// </summary>
    public enum SimulationAdvanceResult
    {
        /// <summary>A segment was run and more remain.</summary>
        Busy,
        /// <summary>The current path had nothing to run; the session moved on to the next path.</summary>
        NoPath,
        /// <summary>Every path has been run.</summary>
        Finished
    }
}

namespace WireEdmAlgo
{
    /// <summary>
    /// The machining rule type MainWindow's architecture snapshot refers to; nothing in this
    /// program fills it yet.
    /// </summary>
    public sealed class MachiningRule
    {
    }
}

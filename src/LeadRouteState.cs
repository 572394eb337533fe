namespace CalneDex
{
    public readonly struct LeadRouteState
    {
    }
}

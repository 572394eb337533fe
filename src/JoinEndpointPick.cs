namespace CalneDex
{
    public struct JoinEndpointPick
    {
    }
}

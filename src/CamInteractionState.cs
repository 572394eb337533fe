namespace CalneDex
{
    /// <summary>
    /// What a viewport click currently means. Idle and Normal name the same resting state: the
    /// window code checks either one for "no pick pending".
    /// </summary>
    public enum CamInteractionState
    {
        Normal = 0,
        Idle = Normal,
        Measuring,
        WaitingForStartPoint,
        WaitingForDirection,
        WaitingForCustomLeadCutIn,
        WaitingForCustomLeadThread,
        WaitingForUKeySlantB,
        WaitingForUKeySlantT
    }
}

namespace CalneDex
{
    /// <summary>
    /// What phase 1 of partial coreless cutting needs from the part being generated: the zones,
    /// the start the user picked and the threading point inside a single start zone, if any.
    /// </summary>
    public sealed class PartialNoCorePhase1Context
    {
        public PartialNoCorePhase1Context(CamPolyline entity, PartialNoCoreConfig config, CamVector2 startPoint, CamVector2? threadingHolePoint)
        {
            Entity = entity;
            Config = config;
            StartPoint = startPoint;
            ThreadingHolePoint = threadingHolePoint;
        }

        public CamPolyline Entity { get; }
        public PartialNoCoreConfig Config { get; }
        public CamVector2 StartPoint { get; }
        public CamVector2? ThreadingHolePoint { get; }
    }
}

namespace CalneDex
{
    /// <summary>An open polyline's end vertex found under the cursor.</summary>
    public readonly struct JoinEndpointPick
    {
        public JoinEndpointPick(CamPolyline entity, CamVector2 point)
        {
            Entity = entity;
            Point = point;
        }

        public CamPolyline Entity { get; }

        public CamVector2 Point { get; }
    }
}

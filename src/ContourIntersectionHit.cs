namespace CalneDex
{
    /// <summary>
    /// Where a line meets a contour: the global parameter on the contour and the point there.
    /// </summary>
    public readonly struct ContourIntersectionHit
    {
        public ContourIntersectionHit(double param, CamVector2 point)
        {
            Param = param;
            Point = point;
        }

        public double Param { get; }
        public CamVector2 Point { get; }
    }
}

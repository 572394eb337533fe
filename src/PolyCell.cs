namespace CalneDex
{
    /// <summary>
    /// Square search cell for the point farthest inside a contour: Dist is the signed distance from
    /// Center to the contour, Max the best distance any point of the cell can reach.
    /// </summary>
    public struct PolyCell
    {
        public CamVector2 Center;
        public double Half;
        public double Dist;
        public double Max;
    }
}

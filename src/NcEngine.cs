/*
 * Declares the corner-handling strategy choices and plain arc geometry fields. Original and Smooth
 * are aliases of None, so all three share the value zero.
 */
namespace CalneDex
{
    public enum CornerStrategy
    {
        None,
        CircularLoop,
        LinearDwell,
        TriangularLoop,
        BisectorOvercut,
        ReverseArcLoop,
        TrueDwell,
        FishTailLoop,
        // 该刀次不做外角处理
        Original = None,
        Smooth = None
    }

    public struct ArcParams
    {
        public CamVector2 Center;
        public double Radius;
        public double StartAngle;
        public double SweepAngle;
    }
}

namespace CalneDex
{
    /// <summary>
    /// 上下异形同步线：底面与顶面轮廓上按比例对应的一对点。
    /// A NaN point means only the ratio pins the link.
    /// </summary>
    public class SyncLink
    {
        public double BottomRatio { get; set; }
        public double TopRatio { get; set; }
        public CamVector2 BottomPoint { get; set; }
        public CamVector2 TopPoint { get; set; }
        public bool IsSelected { get; set; }
    }
}

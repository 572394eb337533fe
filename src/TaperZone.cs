/*
 * Holds one zone's taper angle in degrees. Clone returns a shallow memberwise copy.
 */
namespace CalneDex
{
    /// <summary>
    /// 变锥度区段：按锥度源轮廓的边序号对应，一边一区。
    /// </summary>
    public class TaperZone
    {
        public double TaperAngleDeg { get; set; }

        public TaperZone Clone() => (TaperZone)MemberwiseClone();
    }
}

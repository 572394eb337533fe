namespace CalneDex
{
    /// <summary>
    /// 变锥度区段：锥度源图元上按边序号对应的一段锥度角。
    /// </summary>
    public class TaperZone
    {
        public double TaperAngleDeg { get; set; }

        public TaperZone Clone() => (TaperZone)MemberwiseClone();
    }
}

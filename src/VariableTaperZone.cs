namespace CalneDex
{
    /// <summary>
    /// 变锥度区段：变锥源轮廓的第 FromZ 到第 ToZ 条边使用锥度 Angle（度）。UserConfig.VariableTaperZones 按 "FromZ-ToZ:Angle" 逐段保存。
    /// </summary>
    public class VariableTaperZone
    {
        public double FromZ { get; set; }
        public double ToZ { get; set; }
        public double Angle { get; set; }
    }
}

namespace CalneDex
{
    /// <summary>
    /// 变锥度 Z 区段：从 FromZ 到 ToZ 使用锥度 Angle（度）。UserConfig.VariableTaperZones 按 "FromZ-ToZ:Angle" 逐段保存。
    /// </summary>
    public class VariableTaperZone
    {
        public double FromZ { get; set; }
        public double ToZ { get; set; }
        public double Angle { get; set; }
    }
}

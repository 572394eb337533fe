namespace CalneDex
{
    /// <summary>
    /// 变锥区段：所选闭合轮廓的边号 FromZ 到 ToZ（含）使用锥度 Angle（度），NcGenerator 按锥度源轮廓的边取区段。UserConfig.VariableTaperZones 按 "FromZ-ToZ:Angle" 逐段保存。
    /// </summary>
    public class VariableTaperZone
    {
        public double FromZ { get; set; }
        public double ToZ { get; set; }
        public double Angle { get; set; }
    }
}

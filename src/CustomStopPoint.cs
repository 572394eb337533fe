namespace CalneDex
{
    /// <summary>
    /// 用户在主割上加的停点：Value 按 Mode 为绝对路程（mm）或主割总长的百分比。
    /// </summary>
    public class CustomStopPoint
    {
        public CustomStopMode Mode { get; set; }
        public double Value { get; set; }
    }
}

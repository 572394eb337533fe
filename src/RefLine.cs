namespace CalneDex
{
    /// <summary>
    /// 参考线（引入/引出线），按 Label 区分，如 "L_in_bottom"、"L_out_top"。
    /// </summary>
    public class RefLine
    {
        public CamVector2 Start { get; set; }
        public CamVector2 End { get; set; }
        public string Label { get; set; } = "";
    }
}

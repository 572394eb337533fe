/*
 * One pass of a recipe. Export skips it unless RawCode is non-blank and Details is set.
 */
namespace CalneDex
{
    /// <summary>
    /// 工艺中的单刀数据：刀序、条件码、物理参数和偏移量
    /// </summary>
    public class TechPassData
    {
        public int PassIndex { get; set; }
        public string RawCode { get; set; } = "";
        public ConditionParams? Details { get; set; }
        public double Offset { get; set; }
    }
}

/*
 * Holds the no-core job settings and the peel top boundary, each starting as a new empty object.
 */
namespace CalneDex
{
    /// <summary>
    /// 四轴无芯生成的输入：无芯参数（步距、精修余量、割缝）与剥离用的顶面边界。
    /// </summary>
    public sealed class FourAxisNoCoreInputPreparation
    {
        public JobConfig NoCoreConfig { get; set; } = new JobConfig();
        public CamPolyline PeelTopBoundary { get; set; } = new CamPolyline();
    }
}

using System.Windows;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// 上一次四轴无芯剥离预览，按文档保存在 CamDocumentRuntime 中。
    /// </summary>
    internal sealed class FourAxisNoCorePeelPreview
    {
        /// <summary>
        /// The stage-3 bottom/top paths of the last generated part; the simulation draws them.
        /// </summary>
        public FourAxisNoCoreStage3Preview? Stage3Preview { get; set; }
    }

    /// <summary>
    /// 上下轮廓间按同步线建立的参数映射：源轮廓与目标轮廓各自的轮廓段起止顶点序号。
    /// </summary>
    internal sealed class RuntimeSyncMapContext
    {
        public int SourceCs { get; set; }
        public int SourceCe { get; set; }
        public int TargetCs { get; set; }
        public int TargetCe { get; set; }
        /// <summary>
        /// 同步点（源参数, 目标参数），按源参数升序、目标参数不减；少于两个时按 Cs..Ce 两段线性对应。
        /// </summary>
        public List<(double Source, double Target)> Anchors { get; } = new List<(double Source, double Target)>();
    }
}

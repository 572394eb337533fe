using System.Collections.Generic;
using System.Windows;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// 上一次四轴无芯剥离预览，按文档保存在 CamDocumentRuntime 中。
    /// </summary>
    internal sealed class FourAxisNoCorePeelPreview
    {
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
        /// Sync anchors as parameter pairs, ascending in source parameter; the target parameters
        /// are unwrapped so they ascend too (on a closed target they may pass its vertex count).
        /// </summary>
        public List<(double Source, double Target)> Anchors { get; } = new List<(double Source, double Target)>();
        public bool IsClosed { get; set; }
    }
}

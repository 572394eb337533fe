using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 角部控制（P/Q）指令映射配置。
    /// </summary>
    public sealed class PostCornerControlMapping
    {
        /// <summary>
        /// Maps corner and relief strategies to controller code text; EmitAsCommentIfUnknown
        /// controls how strategies with no entry are output.
        /// </summary>
        public Dictionary<CornerStrategy, string> ExtStrategyCodes { get; set; } = new Dictionary<CornerStrategy, string>();
        public Dictionary<ReliefStrategy, string> IntStrategyCodes { get; set; } = new Dictionary<ReliefStrategy, string>();

        public string ExtParamFormat { get; set; } = "P{0:F3}";
        public string IntParamFormat { get; set; } = "Q{0:F3}";

        public string CommandPrefix { get; set; } = "CC";
        public bool EmitAsCommentIfUnknown { get; set; } = true;
    }

    /// <summary>
    /// 后处理器配置：将内部指令类型映射到
    /// 控制器实际支持的 G 代码与参数格式。
    /// </summary>
    public sealed class PostConfig
    {
        /// <summary>配置名称（如 "FANUC_0i-TD" / "Mitsubishi_M800" / "Siemens_840D"）。</summary>
        public string Name { get; set; } = "DefaultISO";

        /// <summary>程序头部固定输出指令（如 "N{0}G21"）。</summary>
        public List<string> HeaderLines { get; set; } = new List<string>();

        /// <summary>程序尾部固定输出指令（如 "M30"）。</summary>
        public List<string> FooterLines { get; set; } = new List<string>();

        /// <summary>内部指令类型 -> 控制器 G 代码/M 代码 的映射。
        /// 例如 {"GoTo": "G90 G00", "LinePath": "G90 G01", "ArcPathCW": "G90 G02"}。</summary>
        public Dictionary<string, string> CommandMap { get; set; } = new Dictionary<string, string>();

        /// <summary>自动行号起始值。</summary>
        public int LineNumberStart { get; set; } = 10;

        /// <summary>行号递增步长。</summary>
        public int LineNumberStep { get; set; } = 10;

        /// <summary>行号前缀格式（如 "N{0:D4}"）。</summary>
        public string LineNumberFormat { get; set; } = "N{0:D4}";

        /// <summary>注释前后缀，以 ISO 标准的 "(" 和 ")" 为例。</summary>
        public string CommentPrefix { get; set; } = "(";
        /// <summary>
        /// Wraps comment text; both parts must match the controller's comment syntax, or comment
        /// lines may be read as motion.
        /// </summary>
        public string CommentSuffix { get; set; } = ")";

        /// <summary>是否允许输出行号。</summary>
        public bool EnableLineNumbers { get; set; } = false;

        /// <summary>角部控制（P/Q）映射配置。</summary>
        public PostCornerControlMapping CornerControl { get; set; } = new PostCornerControlMapping();

        /// <summary>子程序起始编号。</summary>
        public int SubroutineStartNumber { get; set; } = 100;

        /// <summary>子程序输出模式。</summary>
        public SubroutineMode SubroutineMode { get; set; }

        /// <summary>子程序调用格式。</summary>
        public SubroutineCallFormat SubroutineCallFormat { get; set; }

        /// <summary>4 轴分度配置。</summary>
        public RotaryIndexingConfig RotaryIndexing { get; set; } = new RotaryIndexingConfig();
    }
}

using CalneDex;
using System.Numerics;

namespace CalneDex
{
    /// <summary>
    /// 停顿模式：开口断点停顿 vs 任意路程停顿
    /// </summary>
    public enum OpenStopMode
    {
        /// <summary>
        /// None is 0, so an unset stop mode means no pause.
        /// </summary>
        None,          // 不停顿
        EndPause,      // 开口走到头，执行定距停顿
        CustomPoint    // 在绝对路程处停顿
    }

    /// <summary>
    /// 开口偏置侧
    /// </summary>
    public enum OpenOffsetSide
    {
        /// <summary>
        /// Left is 0 and the default side.
        /// </summary>
        Left,   // 左侧
        Right   // 右侧
    }

    /// <summary>
    /// 辅助线（鸽子腿）模式
    /// </summary>
    public enum OpenLeadMode
    {
        TangentExtension,  // 沿出口切线延长
        NormalExtension,   // 沿出口法线延长
        ArcEntry,          // 进刀圆弧 (R04)
        CustomDraw,        // 完全自定义绘制
        Default = NormalExtension,        // 界面默认模式 1
        AntiCollision = TangentExtension  // 沿切线撤出避让
    }

    /// <summary>
    /// 开口精修清理方式
    /// </summary>
    public enum OpenSkimMode
    {
        /// <summary>
        /// Reciprocating is 0, the default skim mode.
        /// </summary>
        Reciprocating, // 往复清理
        OneWay         // 单程单向精修
    }

}

using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 排样引擎标准契约
    /// </summary>
    public interface INestingEngine
    {
        /// <summary>
        /// 执行排样
        /// </summary>
        /// <param name="items">待排样图元列表</param>
        /// <param name="config">排样配置（材料尺寸、间距等）</param>
        /// <returns>排样后的图元列表（坐标已更新）</returns>
        NestingResult Nest(IList<NestingItem> items, NestingConfig config);
    }
}

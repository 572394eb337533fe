namespace CalneDex
{
    /// <summary>
    /// 无芯网格路径缓存键：起点与终点按缓存格量化后的整数坐标。
    /// </summary>
    public readonly record struct NoCorePointRouteCacheKey(long FromX, long FromY, long ToX, long ToY)
    {
        /// <summary>
        /// The key of the same route walked the other way: from and to swap.
        /// </summary>
        public NoCorePointRouteCacheKey Reverse() => new NoCorePointRouteCacheKey(ToX, ToY, FromX, FromY);
    }
}

/*
 * The defaults give a fresh stop and empty text, so neither property starts null.
 */
namespace CalneDex
{
    /// <summary>
    /// 停点列表中的一行：Stop 是工序里的停点本身（删除按引用），DisplayText 为显示的主割路程。
    /// </summary>
    public class CustomStopUiItem
    {
        public CustomStopPoint Stop { get; set; } = new CustomStopPoint();
        public string DisplayText { get; set; } = "";
    }
}

namespace CalneDex
{
    public class CustomStopUiItem
    {
    }
}

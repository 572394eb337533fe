namespace CalneDex
{
    public class MachiningLineInfo
    {
    }
}

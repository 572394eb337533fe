namespace CalneDex
{
    public partial class NcGenerator
    {
    }
}

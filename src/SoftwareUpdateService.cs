namespace CalneDex
{
    public static class SoftwareUpdateService
    {
    }
}

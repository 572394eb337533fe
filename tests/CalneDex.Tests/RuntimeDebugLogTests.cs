namespace CalneDex.Tests;

public class RuntimeDebugLogTests
{
    [Fact]
    public void OnlyTheFirstResetOfTheProcessClearsTheLog()
    {
        // App and main window both reset at start; the lines written between them must stay.
        // The log lies under the test output directory (AppContext.BaseDirectory).
        RuntimeDebugLog.ResetOnStartup();
        RuntimeDebugLog.WriteLine("[License] checked");
        RuntimeDebugLog.ResetOnStartup();

        Assert.Contains("[License] checked", File.ReadAllText(RuntimeDebugLog.LogPath));
    }
}

using System.Windows.Controls;

namespace CalneDex.Plugins;

/// <summary>
/// What a machining module plug-in is handed: its parameter panel and values, the last imported
/// NC program, and the way back to the current program. The window that owns the current NC
/// program supplies the replace action, so history and display stay with it.
/// </summary>
public sealed class MachiningModuleHost
{
    private readonly Action<List<string>, bool, string> _replaceCurrentNc;

    public MachiningModuleHost(Action<List<string>, bool, string> replaceCurrentNc)
    {
        _replaceCurrentNc = replaceCurrentNc;
    }

    public UserControl ParameterPanel { get; init; }

    /// <summary>
    /// One NC block per entry, as imported.
    /// </summary>
    public List<string> LastImportedNc { get; } = new();

    public CylinderModel CylinderModel { get; } = new();

    /// <summary>
    /// The values the parameter panel edits.
    /// </summary>
    public CylinderWrapParameters ElementHost { get; } = new();

    public void ReplaceCurrentNc(List<string> nc, bool resetHistory, string message)
        => _replaceCurrentNc(nc, resetHistory, message);
}

/*
 * Contract a machining module plug-in implements: an identifier, a display name, two panel
 * builders that take the host, and Apply.
 */
using System.Windows.Controls;

namespace CalneDex.Plugins;

/// <summary>
/// 加工模块插件：宿主显示它的参数面板，执行时调用 Apply。
/// </summary>
public interface IMachiningModulePlugin
{
    string ModuleId { get; }
    string DisplayName { get; }
    UserControl CreateParameterPanel(MachiningModuleHost host);
    UserControl BuildParameterPanel(MachiningModuleHost host);
    void Apply(MachiningModuleHost host);
}

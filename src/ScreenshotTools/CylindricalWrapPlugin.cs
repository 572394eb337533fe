/*
 * Plugs cylindrical wrapping into the module host: Apply recomputes the host's last imported NC
 * through CylinderModel.GetSyncNc using values held by ElementHost, then replaces the current NC
 * with the result.
 */
using System.Windows.Controls;
using CalneDex.Plugins;
using System.Windows;
using System.Windows.Automation.Peers;

namespace CalneDex.ScreenshotTools;

public sealed class CylindricalWrapPlugin : IMachiningModulePlugin
{
    public string ModuleId => "CylindricalWrap";
    public string DisplayName => "柱面缠绕";

    /// <summary>
    /// Both panel methods return the host's existing ParameterPanel, so no new control is built and
    /// every call yields the same instance.
    /// </summary>
    public UserControl CreateParameterPanel(MachiningModuleHost host) => host.ParameterPanel;

    public UserControl BuildParameterPanel(MachiningModuleHost host) => host.ParameterPanel;

    public void Apply(MachiningModuleHost host)
    {
        // With nothing imported, Apply returns without touching the current NC.
        if (host.LastImportedNc.Count == 0)
            return;

        var newNc = host.CylinderModel.GetSyncNc(
            host.LastImportedNc,
            host.ElementHost.CylinderDiameter,
            host.ElementHost.FixedSpeed,
            host.ElementHost.StartDeg,
            host.ElementHost.PitchDeg,
            host.ElementHost.LoopCount);
        host.ReplaceCurrentNc(newNc, resetHistory: true, "[柱面缠绕] 已按柱面坐标重算当前 NC。");
    }
}

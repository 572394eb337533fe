/*
 * Declares which rule page to focus and a request carrying that kind plus optional height, wire
 * diameter and material values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalneDex;

public partial class MainWindow : Window
{
    private enum ConfigureRulePageFocus
    {
        MaterialGear,
        ElectrodeCore
    }

    private sealed class RulePageFocusRequest
    {
        public ConfigureRulePageFocus Kind;
        /// <summary>
        /// NaN marks an unset height and never equals anything, itself included, so test it with
        /// double.IsNaN; WireDia uses int.MinValue the same way.
        /// </summary>
        public double Height = double.NaN;
        public int WireDia = int.MinValue;
        public string? Material;
    }
}

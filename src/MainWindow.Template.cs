/*
 * Holds shared template-import state: a cache of UserControls keyed in two levels, two sets of
 * phase strings and a lock object, with the outer cache keys and both sets comparing strings
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the outer dictionary gets OrdinalIgnoreCase here; each inner dictionary uses whatever
    /// comparer it is created with.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, UserControl>> _importTemplatePhaseCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _usedTemplateImportPhases = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _usedTemplateImportPhaseNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// readonly keeps every lock taken on this field on one and the same object.
    /// </summary>
    private readonly object _templateImportParamLock = new();
}

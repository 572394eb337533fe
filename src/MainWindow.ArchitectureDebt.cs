/*
 * Holds two private data shapes for an instance inspection: a snapshot of boolean findings plus
 * the toolbar layout and machining rule, and items whose predicate reads such a snapshot.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace CalneDex;

public partial class MainWindow : Window
{
    private sealed class InstanceArchitectureSnapshot
    {
        public bool HasToolbarStackRegion;
        public bool HasToolbarSeparatorLogic;
        public bool HasButtonsWithoutName;
        public bool HasBorderSkimTab;
        public bool HasCurrentArchitecture;
        public bool HasFileOperationReference;
        public bool HasCombinedPunchParams;
        public bool HasClipboardCall;
        public bool HasDirectToolCenter;
        public WorkspaceToolbarLayout? ToolbarLayout;
        public WireEdmAlgo.MachiningRule? MachiningRule;
    }

    private sealed class InstanceInspectionItem
    {
        public string? Category;
        public string? FileLabel;
        public string? FileName;
        public string? ActualExpression;
        public bool Required;
        /// <summary>
        /// Evaluated against one InstanceArchitectureSnapshot to give the item's actual result; it
        /// is null until assigned, and invoking it while null throws.
        /// </summary>
        public Func<InstanceArchitectureSnapshot, bool>? ActualPredicate;
    }
}

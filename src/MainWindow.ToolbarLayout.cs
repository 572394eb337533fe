/*
 * Defines the two toolbar layouts and a profile holding the size, inset, corner radii, padding and
 * maximum panel height that go with one layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Simple is 0 and Full is 1, so default(WorkspaceToolbarLayout) and an unset Layout field are
    /// Simple.
    /// </summary>
    public enum WorkspaceToolbarLayout
    {
        Simple,
        Full
    }

    private sealed class WorkspaceToolbarProfile
    {
        public WorkspaceToolbarLayout Layout;
        public double Width;
        public double Height;
        public double Inset;
        public double RadiusX;
        public double RadiusY;
        public double RadiusOuter;
        public double RadiusEnd;
        public Thickness Padding;
        public double MaximumPanelHeight;
    }
}

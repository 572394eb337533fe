// Stand-in for HelixToolkit.Wpf's viewport control, written from CalneDex's calls: a plain WPF
// Viewport3D behind a camera property. It has no mouse orbit, pan or zoom of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class HelixViewport3D : ContentControl
{
    public HelixViewport3D()
    {
        Viewport = new Viewport3D
        {
            Camera = new PerspectiveCamera(new Point3D(0, 0, 100), new Vector3D(0, 0, -100), new Vector3D(0, 1, 0), 45)
        };
        // As in the real control's template, Background is drawn behind the scene and the whole
        // area takes the mouse: a bare Viewport3D is hit only where a model is, so clicks on empty
        // space would never reach the control's mouse events.
        var host = new Border { Child = Viewport };
        host.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Content = host;
        Background = Brushes.Transparent;
    }

    public Viewport3D Viewport { get; }

    public ProjectionCamera Camera
    {
        get => (ProjectionCamera)Viewport.Camera;
        set
        {
            Viewport.Camera = value;
            CameraChanged?.Invoke(this, new RoutedEventArgs());
        }
    }

    public event RoutedEventHandler? CameraChanged;
}

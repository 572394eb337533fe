// Stand-in for HelixToolkit.Wpf's viewport control, written from CalneDex's calls: a plain WPF
// Viewport3D behind a camera property. It has no mouse orbit, pan or zoom of its own.
using System.Windows;
using System.Windows.Controls;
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
        Content = Viewport;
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

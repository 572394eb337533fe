// Stand-in for HelixToolkit.Wpf's viewport control, written from CalneDex's calls: a plain WPF
// Viewport3D behind a camera property. It has no mouse orbit, pan or zoom of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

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
        // Line thickness is in pixels, so the lines follow a new view size or camera scale.
        Viewport.SizeChanged += (_, _) => QueueLinesRefresh();
        WatchCamera(null, Viewport.Camera);
    }

    public Viewport3D Viewport { get; }

    public ProjectionCamera Camera
    {
        get => (ProjectionCamera)Viewport.Camera;
        set
        {
            WatchCamera(Viewport.Camera, value);
            Viewport.Camera = value;
            CameraChanged?.Invoke(this, new RoutedEventArgs());
            QueueLinesRefresh();
        }
    }

    public event RoutedEventHandler? CameraChanged;

    private bool _linesRefreshQueued;

    // A zoom changes the camera in place (Width, Position).
    private void WatchCamera(Camera? oldCamera, Camera? newCamera)
    {
        if (oldCamera is { IsFrozen: false }) oldCamera.Changed -= OnCameraChanged;
        if (newCamera is { IsFrozen: false }) newCamera.Changed += OnCameraChanged;
    }

    private void OnCameraChanged(object? sender, EventArgs e) => QueueLinesRefresh();

    // One redraw for all the camera and size changes of one step.
    private void QueueLinesRefresh()
    {
        if (_linesRefreshQueued) return;
        _linesRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _linesRefreshQueued = false;
            RefreshLines(Viewport);
        }), DispatcherPriority.Render);
    }

    private static void RefreshLines(DependencyObject node)
    {
        if (node is LinesVisual3D lines) lines.Refresh();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            RefreshLines(VisualTreeHelper.GetChild(node, i));
    }
}

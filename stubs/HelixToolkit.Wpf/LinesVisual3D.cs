// Stand-in for HelixToolkit.Wpf's line visual, written from CalneDex's calls: each pair of points
// is drawn as a flat ribbon in its XY plane, Thickness wide in screen pixels as in the real control
// (under an orthographic camera; elsewhere in hundredths of a world unit).
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class LinesVisual3D : ModelVisual3D
{
    private Color _color = Colors.Black;
    private double _thickness = 1;
    private Point3DCollection _points = new();

    public LinesVisual3D()
    {
        _points.Changed += OnPointsChanged;
    }

    public Color Color { get => _color; set { _color = value; Rebuild(); } }
    public double Thickness { get => _thickness; set { _thickness = value; Rebuild(); } }

    // The real Points is a dependency property, so adding to or clearing the collection in place
    // redraws the lines too.
    public Point3DCollection Points
    {
        get => _points;
        set
        {
            if (!_points.IsFrozen) _points.Changed -= OnPointsChanged;
            _points = value ?? new Point3DCollection();
            if (!_points.IsFrozen) _points.Changed += OnPointsChanged;
            Rebuild();
        }
    }

    private void OnPointsChanged(object? sender, EventArgs e) => Rebuild();

    // HelixViewport3D redraws the lines when the camera scale or the view size changes.
    internal void Refresh() => Rebuild();

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        Rebuild();
    }

    // World units per screen pixel: the camera width over the view width.
    private double GetPixelSize()
    {
        DependencyObject? node = VisualTreeHelper.GetParent(this);
        while (node is Visual3D)
            node = VisualTreeHelper.GetParent(node);
        return node is Viewport3DVisual { Camera: OrthographicCamera camera } view && view.Viewport.Width > 0
            ? camera.Width / view.Viewport.Width
            : 0.01;
    }

    private void Rebuild()
    {
        var mesh = new MeshGeometry3D();
        double half = _thickness * GetPixelSize() / 2;
        for (int i = 0; i + 1 < _points.Count; i += 2)
        {
            Point3D a = _points[i], b = _points[i + 1];
            var side = new Vector3D(a.Y - b.Y, b.X - a.X, 0);
            if (side.Length < 1e-12)
                continue;
            side *= half / side.Length;
            int n = mesh.Positions.Count;
            mesh.Positions.Add(a - side);
            mesh.Positions.Add(a + side);
            mesh.Positions.Add(b + side);
            mesh.Positions.Add(b - side);
            foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
                mesh.TriangleIndices.Add(n + k);
        }
        var material = new EmissiveMaterial(new SolidColorBrush(_color));
        Content = new GeometryModel3D(mesh, material) { BackMaterial = material };
    }
}

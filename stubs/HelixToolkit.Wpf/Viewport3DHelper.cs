// Stand-in for HelixToolkit.Wpf's viewport helpers, written from CalneDex's calls: the mapping
// between viewport pixels and world points for a perspective or orthographic camera.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class Ray3D
{
    public Ray3D(Point3D origin, Vector3D direction)
    {
        Origin = origin;
        Direction = direction;
    }

    public Point3D Origin { get; }
    public Vector3D Direction { get; }
}

public static class Viewport3DHelper
{
    public static Ray3D? Point2DtoRay3D(Viewport3D viewport, Point pointIn2D)
    {
        if (!TryGetFrame(viewport, out var camera, out var x, out var y, out var z, out double aspect))
            return null;

        double nx = 2 * pointIn2D.X / viewport.ActualWidth - 1;
        double ny = 1 - 2 * pointIn2D.Y / viewport.ActualHeight;
        if (camera is OrthographicCamera ortho)
        {
            double halfWidth = ortho.Width / 2;
            Point3D origin = camera.Position + x * (nx * halfWidth) + y * (ny * halfWidth / aspect);
            return new Ray3D(origin, -z);
        }

        double tanHalf = Math.Tan(((PerspectiveCamera)camera).FieldOfView * Math.PI / 360);
        Vector3D direction = x * (nx * tanHalf) + y * (ny * tanHalf / aspect) - z;
        direction.Normalize();
        return new Ray3D(camera.Position, direction);
    }

    public static Point Point3DtoPoint2D(Viewport3D viewport, Point3D point)
    {
        if (!TryGetFrame(viewport, out var camera, out var x, out var y, out var z, out double aspect))
            return new Point(double.NaN, double.NaN);

        Vector3D v = point - camera.Position;
        double cx = Vector3D.DotProduct(v, x), cy = Vector3D.DotProduct(v, y), depth = -Vector3D.DotProduct(v, z);
        double halfWidth = camera is OrthographicCamera ortho
            ? ortho.Width / 2
            : depth * Math.Tan(((PerspectiveCamera)camera).FieldOfView * Math.PI / 360);
        double nx = cx / halfWidth, ny = cy / (halfWidth / aspect);
        return new Point((nx + 1) * viewport.ActualWidth / 2, (1 - ny) * viewport.ActualHeight / 2);
    }

    // Camera frame: x to the right, y up, z pointing back out of the screen.
    private static bool TryGetFrame(Viewport3D viewport, out ProjectionCamera camera, out Vector3D x, out Vector3D y, out Vector3D z, out double aspect)
    {
        camera = viewport.Camera as ProjectionCamera ?? new PerspectiveCamera();
        x = y = z = default;
        aspect = viewport.ActualHeight > 0 ? viewport.ActualWidth / viewport.ActualHeight : 0;
        if (viewport.Camera is not (PerspectiveCamera or OrthographicCamera) || aspect <= 0)
            return false;

        z = -camera.LookDirection;
        z.Normalize();
        x = Vector3D.CrossProduct(camera.UpDirection, z);
        x.Normalize();
        y = Vector3D.CrossProduct(z, x);
        return true;
    }
}

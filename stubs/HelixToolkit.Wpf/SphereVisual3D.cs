// Stand-in for HelixToolkit.Wpf's sphere visual; CalneDex only places it in the scene.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class SphereVisual3D : ModelVisual3D
{
    public Point3D Center { get; set; }
    public double Radius { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

// Stand-in for HelixToolkit.Wpf's sphere visual; CalneDex only places it in the scene.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class SphereVisual3D : ModelVisual3D
{
}

// Stand-in for HelixToolkit.Wpf's screen-facing text label; it keeps the label's values but draws
// nothing.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class BillboardTextVisual3D : ModelVisual3D
{
    public string Text { get; set; } = "";
    public Point3D Position { get; set; }
    public double FontSize { get; set; }
    public Brush? Foreground { get; set; }
    public Brush? Background { get; set; }
}

// Stand-in for the netDxf library, written from its callers and the DXF format.
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf;

/// <summary>
/// Writes ASCII DXF: HEADER ($ACADVER, $HANDSEED), TABLES (LTYPE, LAYER), ENTITIES, EOF, with
/// handles and subclass markers so CAD programs of AutoCAD 2000 and later open it.
/// </summary>
internal sealed class DxfWriter
{
    private readonly StringBuilder body = new();
    private int handle = 0x10;

    public static void Write(DxfDocument doc, string file)
    {
        if (!DxfDocument.IsSupported(doc.Version))
            throw DxfDocument.VersionNotSupported(doc.Version.ToString());

        var w = new DxfWriter();
        // TABLES holds only LTYPE and LAYER, and no CLASSES, BLOCKS or OBJECTS section is written.
        // The header gets just $ACADVER and $HANDSEED, whereas netDxf writes all of these parts of
        // a drawing.
        w.WriteTables(doc);
        w.Section("ENTITIES");
        foreach (var e in doc.Entities.All)
            w.WriteEntity(e);
        w.Pair(0, "ENDSEC");
        w.Pair(0, "EOF");

        var header = new DxfWriter();
        header.Section("HEADER");
        header.Pair(9, "$ACADVER");
        header.Pair(1, "AC" + (int)doc.Version);
        header.Pair(9, "$HANDSEED");
        header.Pair(5, w.handle.ToString("X"));
        header.Pair(0, "ENDSEC");
        File.WriteAllText(file, header.body.ToString() + w.body, new UTF8Encoding(false));
    }

    private void Pair(int code, string value) => body.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");

    private void Pair(int code, double value) => Pair(code, value.ToString("0.0###############", CultureInfo.InvariantCulture));

    private void Pair(int code, int value) => Pair(code, value.ToString(CultureInfo.InvariantCulture));

    private void Point(int code, Vector3 p)
    {
        Pair(code, p.X);
        Pair(code + 10, p.Y);
        Pair(code + 20, p.Z);
    }

    private void CirclePart(Vector3 center, double radius, Vector3 normal)
    {
        Point(10, center.ToOcs(normal));
        Pair(40, radius);
        Point(210, normal);
    }

    private void Section(string name)
    {
        Pair(0, "SECTION");
        Pair(2, name);
    }

    private void Start(string type, params string[] subclasses)
    {
        Pair(0, type);
        Pair(5, (handle++).ToString("X"));
        foreach (var s in subclasses)
            Pair(100, s);
    }

    private void Color(AciColor color)
    {
        Pair(62, (int)color.Index);
        if (color.TrueColor is int rgb) Pair(420, rgb);
    }

    private void WriteTables(DxfDocument doc)
    {
        var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        var linetypes = new Dictionary<string, Linetype>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { Linetype.ByBlockName, Linetype.ByLayerName, Linetype.ContinuousName })
            linetypes[name] = new Linetype(name);
        foreach (var e in doc.Entities.All)
        {
            layers.TryAdd(e.Layer.Name, e.Layer);
            linetypes.TryAdd(e.Linetype.Name, e.Linetype);
            linetypes.TryAdd(e.Layer.Linetype.Name, e.Layer.Linetype);
        }
        if (!layers.ContainsKey(Layer.DefaultName))
            layers[Layer.DefaultName] = new Layer(Layer.DefaultName, linetypes[Linetype.ContinuousName]);

        Section("TABLES");
        Table("LTYPE", linetypes.Count);
        foreach (var lt in linetypes.Values)
        {
            Start("LTYPE", "AcDbSymbolTableRecord", "AcDbLinetypeTableRecord");
            Pair(2, lt.Name);
            Pair(70, 0);
            Pair(3, "");
            Pair(72, 65);
            Pair(73, lt.Segments.Count);
            Pair(40, lt.Segments.Sum(s => Math.Abs(s.Length)));
            foreach (var s in lt.Segments)
            {
                Pair(49, s.Length);
                Pair(74, 0);
            }
        }
        Pair(0, "ENDTAB");
        Table("LAYER", layers.Count);
        foreach (var layer in layers.Values)
        {
            Start("LAYER", "AcDbSymbolTableRecord", "AcDbLayerTableRecord");
            Pair(2, layer.Name);
            Pair(70, 0);
            Color(layer.Color);
            Pair(6, layer.Linetype.Name);
        }
        Pair(0, "ENDTAB");
        Pair(0, "ENDSEC");
    }

    private void Table(string name, int count)
    {
        Pair(0, "TABLE");
        Pair(2, name);
        Pair(5, (handle++).ToString("X"));
        Pair(100, "AcDbSymbolTable");
        Pair(70, count);
    }

    /// <summary>Entity type, handle and the attributes common to all entities, then its own subclass markers.</summary>
    private void Begin(EntityObject e, string type, params string[] subclasses)
    {
        Start(type, "AcDbEntity");
        if (e.Owner.IsPaperSpace)
        {
            Pair(67, 1);
            Pair(410, e.Owner.Name);
        }
        Pair(8, e.Layer.Name);
        if (!e.Linetype.IsByLayer) Pair(6, e.Linetype.Name);
        if (!e.Color.IsByLayer) Color(e.Color);
        if (!e.IsVisible) Pair(60, 1);
        foreach (var s in subclasses)
            Pair(100, s);
    }

    private void WriteEntity(EntityObject e)
    {
        switch (e)
        {
            case Line l:
                Begin(e, "LINE", "AcDbLine");
                Point(10, l.StartPoint);
                Point(11, l.EndPoint);
                Point(210, l.Normal);
                break;
            case Circle c:
                Begin(e, "CIRCLE", "AcDbCircle");
                CirclePart(c.Center, c.Radius, c.Normal);
                break;
            case Arc a:
                Begin(e, "ARC", "AcDbCircle");
                CirclePart(a.Center, a.Radius, a.Normal);
                Pair(100, "AcDbArc");
                Pair(50, a.StartAngle);
                Pair(51, a.EndAngle);
                break;
            case Ellipse el:
                Begin(e, "ELLIPSE", "AcDbEllipse");
                Point(10, el.Center);
                Point(11, el.MajorAxis);
                Point(210, el.Normal);
                Pair(40, el.Ratio);
                Pair(41, el.StartParameter);
                Pair(42, el.EndParameter);
                break;
            case Polyline2D pl:
                Begin(e, "LWPOLYLINE", "AcDbPolyline");
                Pair(90, pl.Vertexes.Count);
                Pair(70, pl.IsClosed ? 1 : 0);
                Pair(38, pl.Elevation);
                foreach (var v in pl.Vertexes)
                {
                    Pair(10, v.Position.X);
                    Pair(20, v.Position.Y);
                    if (v.Bulge != 0) Pair(42, v.Bulge);
                }
                Point(210, pl.Normal);
                break;
            case Polyline3D pl3:
                Begin(e, "POLYLINE", "AcDb3dPolyline");
                Pair(66, 1);
                Point(10, new Vector3(0, 0, 0));
                Pair(70, 8 | (pl3.IsClosed ? 1 : 0));
                foreach (var v in pl3.Vertexes)
                {
                    Begin(e, "VERTEX", "AcDbVertex", "AcDb3dPolylineVertex");
                    Point(10, v);
                    Pair(70, 32);
                }
                Begin(e, "SEQEND");
                break;
            case Spline s:
                Begin(e, "SPLINE", "AcDbSpline");
                Point(210, s.Normal);
                Pair(70, (s.IsClosed ? 1 : 0) | (s.Weights.Count > 0 ? 4 : 0));
                Pair(71, s.Degree);
                Pair(72, s.Knots.Count);
                Pair(73, s.ControlPoints.Count);
                Pair(74, s.FitPoints.Count);
                foreach (var k in s.Knots) Pair(40, k);
                foreach (var wgt in s.Weights) Pair(41, wgt);
                foreach (var p in s.ControlPoints) Point(10, p);
                foreach (var p in s.FitPoints) Point(11, p);
                break;
        }
    }
}

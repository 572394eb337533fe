// Stand-in for the netDxf library, written from its callers and the DXF format.
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf;

/// <summary>
/// Reads ASCII DXF: group-code/value line pairs, grouped into records that each start at a code 0.
/// HEADER gives the version and code page, TABLES the layers and linetypes, ENTITIES the geometry;
/// other sections and entity kinds are skipped.
/// </summary>
internal sealed class DxfReader
{
    private readonly Dictionary<string, Layer> layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Linetype> linetypes = new(StringComparer.OrdinalIgnoreCase);
    private Encoding nameEncoding;

    private sealed class Record
    {
        public string Type;
        public readonly List<(int Code, string Value)> Pairs = new();

        public string Str(int code) => Pairs.FirstOrDefault(p => p.Code == code).Value;

        public double Num(int code, double fallback = 0)
        {
            var s = Str(code);
            return s == null ? fallback : Parse(s);
        }

        public int Int(int code) => (int)Num(code);

        public Vector3 Point(int code, double zFallback = 0) => new(Num(code), Num(code + 10), Num(code + 20, zFallback));

        public Vector3 Normal => Point(210, 1);
    }

    public static DxfDocument Read(string file)
    {
        var bytes = File.ReadAllBytes(file);
        // Binary DXF is refused here, whereas netDxf also reads binary files.
        if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8))
            throw new NotSupportedException("Binary DXF is not supported; save the drawing as ASCII DXF.");
        // Latin-1 keeps every byte as one char; names are re-decoded once the code page is known.
        var records = Tokenize(Encoding.Latin1.GetString(bytes));
        return new DxfReader().ReadRecords(records);
    }

    private static List<Record> Tokenize(string text)
    {
        var lines = text.Split('\n');
        var records = new List<Record>();
        Record current = null;
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            var codeText = lines[i].Trim();
            if (codeText.Length == 0 && i + 2 >= lines.Length) break;
            if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new FormatException($"Invalid DXF group code '{codeText}' at line {i + 1}.");
            var value = lines[i + 1].Trim();
            if (code == 0 && value == "EOF")
                break;
            if (code == 0)
                records.Add(current = new Record { Type = value });
            else
                current?.Pairs.Add((code, value));
        }
        return records;
    }

    private static double Parse(string s)
    {
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            throw new FormatException($"Invalid DXF number '{s}'.");
        return v;
    }

    private DxfDocument ReadRecords(List<Record> records)
    {
        var version = DxfVersion.Unknown;
        string section = null;
        var entities = new List<Record>();
        foreach (var r in records)
        {
            if (r.Type == "SECTION")
            {
                section = r.Str(2);
                if (section == "HEADER") version = ReadHeader(r);
            }
            else if (r.Type == "ENDSEC") section = null;
            else if (section == "TABLES" && r.Type == "LTYPE") ReadLinetype(r);
            else if (section == "TABLES" && r.Type == "LAYER") ReadLayer(r);
            else if (section == "ENTITIES") entities.Add(r);
        }

        var doc = new DxfDocument(version);
        for (int i = 0; i < entities.Count; i++)
        {
            var r = entities[i];
            // Only these seven entity kinds are built. Every other kind, such as text, hatches or
            // block inserts, falls to null and is dropped, whereas netDxf reads those as entities
            // of their own.
            EntityObject e = r.Type switch
            {
                "LINE" => new Line { StartPoint = r.Point(10), EndPoint = r.Point(11), Normal = r.Normal },
                "CIRCLE" => new Circle { Center = r.Point(10).ToWorld(r.Normal), Radius = r.Num(40), Normal = r.Normal },
                "ARC" => new Arc { Center = r.Point(10).ToWorld(r.Normal), Radius = r.Num(40), StartAngle = r.Num(50), EndAngle = r.Num(51), Normal = r.Normal },
                "ELLIPSE" => new Ellipse
                {
                    Center = r.Point(10), MajorAxis = r.Point(11), Ratio = r.Num(40, 1),
                    StartParameter = r.Num(41), EndParameter = r.Num(42, 2 * Math.PI), Normal = r.Normal
                },
                "LWPOLYLINE" => ReadLwPolyline(r),
                "SPLINE" => ReadSpline(r),
                "POLYLINE" => ReadPolyline(r, entities, ref i),
                _ => null
            };
            if (e == null) continue;
            ReadAttributes(r, e);
            doc.Entities.Add(e);
        }
        return doc;
    }

    private DxfVersion ReadHeader(Record header)
    {
        string token = null, codePage = null;
        for (int i = 0; i + 1 < header.Pairs.Count; i++)
        {
            if (header.Pairs[i] is not (9, var name)) continue;
            if (name == "$ACADVER") token = header.Pairs[i + 1].Value;
            else if (name == "$DWGCODEPAGE") codePage = header.Pairs[i + 1].Value;
        }
        if (token == null)
            return DxfVersion.Unknown;
        if (!token.StartsWith("AC", StringComparison.OrdinalIgnoreCase) || !int.TryParse(token[2..], out int number)
            || !DxfDocument.IsSupported((DxfVersion)number))
            throw DxfDocument.VersionNotSupported(token);

        // From AutoCAD 2007 on, strings are UTF-8; before, they use the drawing's ANSI code page.
        if (number >= (int)DxfVersion.AutoCad2007)
            nameEncoding = Encoding.UTF8;
        else if (codePage != null && codePage.StartsWith("ANSI_", StringComparison.OrdinalIgnoreCase)
                 && int.TryParse(codePage[5..], out int cp))
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try { nameEncoding = Encoding.GetEncoding(cp); } catch (ArgumentException) { } catch (NotSupportedException) { }
        }
        return Enum.IsDefined((DxfVersion)number) ? (DxfVersion)number : DxfVersion.Unknown;
    }

    private string Name(string raw) => raw == null || nameEncoding == null ? raw : nameEncoding.GetString(Encoding.Latin1.GetBytes(raw));

    private Linetype GetLinetype(string name)
    {
        name = string.IsNullOrEmpty(name) ? Linetype.ByLayerName : name;
        if (!linetypes.TryGetValue(name, out var lt))
            linetypes[name] = lt = new Linetype(name);
        return lt;
    }

    private Layer GetLayer(string name)
    {
        name = string.IsNullOrEmpty(name) ? Layer.DefaultName : name;
        if (!layers.TryGetValue(name, out var layer))
            layers[name] = layer = new Layer(name, GetLinetype(Linetype.ContinuousName));
        return layer;
    }

    private void ReadLinetype(Record r)
    {
        var lt = GetLinetype(Name(r.Str(2)));
        lt.Segments.Clear();
        foreach (var (code, value) in r.Pairs)
            if (code == 49) lt.Segments.Add(new LinetypeSegment(Parse(value)));
    }

    private void ReadLayer(Record r)
    {
        var layer = GetLayer(Name(r.Str(2)));
        // A negative colour number only means the layer is switched off.
        layer.Color = new AciColor((short)Math.Abs(r.Int(62) is 0 ? 7 : r.Int(62)), TrueColor(r));
        layer.Linetype = GetLinetype(Name(r.Str(6)) ?? Linetype.ContinuousName);
    }

    private static int? TrueColor(Record r) => r.Str(420) is string s ? (int)Parse(s) & 0xFFFFFF : null;

    private void ReadAttributes(Record r, EntityObject e)
    {
        e.Layer = GetLayer(Name(r.Str(8)));
        e.Linetype = GetLinetype(Name(r.Str(6)));
        e.Color = new AciColor((short)(r.Str(62) == null ? 256 : r.Int(62)), TrueColor(r));
        e.IsVisible = r.Int(60) != 1;
        var layout = r.Str(410);
        if (r.Int(67) == 1 || (layout != null && !string.Equals(layout, Layout.ModelName, StringComparison.OrdinalIgnoreCase)))
            e.Owner = new Layout(Name(layout) ?? "Layout1");
    }

    private static Polyline2D ReadLwPolyline(Record r)
    {
        var pl = new Polyline2D { IsClosed = (r.Int(70) & 1) != 0, Elevation = r.Num(38), Normal = r.Normal };
        double x = 0, y = 0, bulge = 0;
        bool open = false;
        foreach (var (code, value) in r.Pairs)
        {
            if (code == 10)
            {
                if (open) pl.Vertexes.Add(new Polyline2DVertex(x, y, bulge));
                (x, y, bulge, open) = (Parse(value), 0, 0, true);
            }
            else if (code == 20) y = Parse(value);
            else if (code == 42) bulge = Parse(value);
        }
        if (open) pl.Vertexes.Add(new Polyline2DVertex(x, y, bulge));
        return pl;
    }

    private static Spline ReadSpline(Record r)
    {
        var s = new Spline { Degree = r.Int(71), IsClosed = (r.Int(70) & 1) != 0, Normal = r.Normal };
        for (int i = 0; i < r.Pairs.Count; i++)
        {
            var (code, value) = r.Pairs[i];
            if (code == 40) s.Knots.Add(Parse(value));
            else if (code == 41) s.Weights.Add(Parse(value));
            else if (code is 10 or 11)
                (code == 10 ? s.ControlPoints : s.FitPoints).Add(ReadCoordinates(r.Pairs, i));
        }
        return s;
    }

    /// <summary>One point of a repeated coordinate group: x at index i, then its y and z codes.</summary>
    private static Vector3 ReadCoordinates(List<(int Code, string Value)> pairs, int i)
    {
        int xCode = pairs[i].Code;
        double y = 0, z = 0;
        for (int j = i + 1; j < pairs.Count && j <= i + 2; j++)
        {
            if (pairs[j].Code == xCode + 10) y = Parse(pairs[j].Value);
            else if (pairs[j].Code == xCode + 20) z = Parse(pairs[j].Value);
        }
        return new Vector3(Parse(pairs[i].Value), y, z);
    }

    /// <summary>POLYLINE followed by its VERTEX records up to SEQEND; meshes are skipped.</summary>
    private static EntityObject ReadPolyline(Record r, List<Record> entities, ref int i)
    {
        int flags = r.Int(70);
        var vertices = new List<Record>();
        while (i + 1 < entities.Count && entities[i + 1].Type == "VERTEX")
            vertices.Add(entities[++i]);
        if (i + 1 < entities.Count && entities[i + 1].Type == "SEQEND") i++;
        // Spline frame control points (vertex flag 16) are not on the drawn curve.
        vertices.RemoveAll(v => (v.Int(70) & 16) != 0);
        bool closed = (flags & 1) != 0;

        // Polyface and polygon meshes return null and are dropped, whereas netDxf loads them as
        // PolyfaceMesh and PolygonMesh entities.
        if ((flags & (16 | 64)) != 0)
            return null;
        if ((flags & 8) != 0)
        {
            var pl3 = new Polyline3D { IsClosed = closed };
            pl3.Vertexes.AddRange(vertices.Select(v => v.Point(10)));
            return pl3;
        }
        var pl = new Polyline2D { IsClosed = closed, Elevation = r.Num(30), Normal = r.Normal };
        pl.Vertexes.AddRange(vertices.Select(v => new Polyline2DVertex(v.Num(10), v.Num(20), v.Num(42))));
        return pl;
    }
}

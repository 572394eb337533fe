/*
 * Turns a DXF file into CamPolylines. Load runs the compatibility check first, which may
 * substitute a converted copy. LoadResolved then parses through the timeout guard and falls back
 * to the lightweight ASCII parser when netDxf times out or rejects the version. Visible entities
 * from seven collections are converted in a fixed order, with colour resolved through the layer
 * and the linetype name and dash pattern attached. 2D polylines, circles and arcs whose normal Z
 * is negative are mirrored in X with their bulges negated.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using netDxf;
using netDxf.Entities;

namespace CalneDex;

/// <summary>
/// DXF 读取文件，转换为 WPF 路径集合
/// </summary>
public static class DxfLoader
{
    /// <summary>
    /// 解析 DXF 文件，读取所需实体
    /// </summary>
    /// <param name="filePath">磁盘 DXF 文件路径</param>
    /// <param name="odaFileConverterPath">设置中保存的 ODAFileConverter 路径，旧版 DXF 转换时优先使用</param>
    /// <returns></returns>
    public static List<CamPolyline> Load(string filePath, string? odaFileConverterPath = null)
    {
        // No missing-converter callback is passed, so only odaFileConverterPath is offered to the
        // resolver.
        var compat = DxfCompatibilityResolver.ResolveForImport(filePath, odaFileConverterPath);
        if (!compat.Success)
            throw new Exception(compat.Message);
        return LoadResolved(compat.ImportPath);
    }

    internal static List<CamPolyline> LoadResolved(string resolvedFilePath)
    {
        var list = new List<CamPolyline>();

        DxfDocument doc;
        try
        {
            doc = DxfParseGuard.LoadWithTimeout(resolvedFilePath);
        }
        catch (TimeoutException)
        {
            // After a timeout, any result from the lite parser is accepted.
            if (DxfAsciiLiteParser.TryLoadCamPolylines(resolvedFilePath, out var lite, out _))
                return lite;
            throw;
        }
        catch (Exception ex) when (IsDxfVersionUnsupported(ex))
        {
            // After a version rejection, only the stricter lite variant may stand in; otherwise
            // the netDxf error is rethrown.
            if (DxfAsciiLiteParser.TryLoadCamPolylinesIfFullySupported(resolvedFilePath, out var liteOnly, out _))
                return liteOnly;
            throw;
        }

        // 1. Polylines2D
        foreach (var e in doc.Entities.Polylines2D)
        {
            // Output order is 2D polylines, 3D polylines, splines, ellipses, lines, circles, arcs.
            // Other entity types are ignored.
            if (!e.IsVisible) continue;
            list.Add(ConvertPolyline2D(e));
        }

        // 2. Polylines3D
        foreach (var e in doc.Entities.Polylines3D)
        {
            if (!e.IsVisible) continue;
            list.Add(ConvertPolyline3D(e));
        }

        // 3. Splines
        foreach (var e in doc.Entities.Splines)
        {
            if (!e.IsVisible) continue;

            // Splines 转换为平滑折线，取 10 段精度
            var pl = e.ToPolyline2D(10);
            if (pl != null)
            {
                // Layer and colour are copied onto the generated polyline so that ExtractWpfColor
                // resolves ByLayer against the source entity's layer.
                pl.Layer = e.Layer;
                pl.Color = e.Color;
                list.Add(ConvertPolyline2D(pl));
            }
        }

        // 4. Ellipses
        foreach (var e in doc.Entities.Ellipses)
        {
            if (!e.IsVisible) continue;

            // 椭圆转换为多段线，取 10 段精度
            var pl = e.ToPolyline2D(10);
            if (pl != null)
            {
                pl.Layer = e.Layer;
                pl.Color = e.Color;
                list.Add(ConvertPolyline2D(pl));
            }
        }

        // 5. Lines
        foreach (var e in doc.Entities.Lines)
        {
            if (!e.IsVisible) continue;
            list.Add(ConvertLine(e));
        }

        // 6. Circles
        foreach (var e in doc.Entities.Circles)
        {
            if (!e.IsVisible) continue;
            list.Add(ConvertCircle(e));
        }

        // 7. Arcs
        foreach (var e in doc.Entities.Arcs)
        {
            if (!e.IsVisible) continue;
            list.Add(ConvertArc(e));
        }

        return list;
    }

    /// <summary>
    /// Also checks the inner exceptions of an AggregateException, which is how failures inside
    /// DxfParseGuard's background task reach this code.
    /// </summary>
    private static bool IsDxfVersionUnsupported(Exception ex)
    {
        if (ContainsDxfVersionUnsupportedMessage(ex.Message))
        {
            return true;
        }

        if (ex is AggregateException aggregateException)
        {
            foreach (var innerException in aggregateException.Flatten().InnerExceptions)
            {
                if (ContainsDxfVersionUnsupportedMessage(innerException.Message))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool ContainsDxfVersionUnsupportedMessage(string? message)
    {
        return !string.IsNullOrWhiteSpace(message)
               && message.IndexOf("DXF file version not supported", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Only a negative normal Z counts as flipped. Zero, positive or tilted-but-upward normals are
    /// treated as +Z.
    /// </summary>
    internal static double GetPlanarNormalSign(double normalZ) => normalZ < 0 ? -1 : 1;

    /// <summary>
    /// Example: vertex (3,4) with bulge 0.5 on a polyline with normal (0,0,-1) becomes (-3,4) with
    /// bulge -0.5.
    /// </summary>
    private static CamPolyline ConvertPolyline2D(Polyline2D source)
    {
        var pl = new CamPolyline();
        pl.IsClosed = source.IsClosed;
        pl.CadColor = ExtractWpfColor(source);

        double planeSign = GetPlanarNormalSign(source.Normal.Z);
        foreach (var vertex in source.Vertexes)
        {
            pl.AddVertex(planeSign * vertex.Position.X, vertex.Position.Y, planeSign * vertex.Bulge);
        }

        ExtractLinetype(source, pl);

        return pl;
    }

    /// <summary>
    /// Vertices lose their Z and get bulge 0, so only straight segments are produced.
    /// </summary>
    private static CamPolyline ConvertPolyline3D(Polyline3D source)
    {
        var pl = new CamPolyline
        {
            IsClosed = source.IsClosed,
            CadColor = ExtractWpfColor(source)
        };
        foreach (var vertex in source.Vertexes)
        {
            pl.AddVertex(vertex.X, vertex.Y, 0.0);
        }
        ExtractLinetype(source, pl);
        return pl;
    }

    /// <summary>
    /// ByLayer colours come from the entity's layer; otherwise the entity's own colour is
    /// converted. Alpha is forced to 255.
    /// </summary>
    private static Color ExtractWpfColor(EntityObject entity)
    {
        var aciColor = entity.Color;
        var drawingColor = aciColor.IsByLayer && entity.Layer != null
            ? entity.Layer.Color.ToColor()
            : aciColor.ToColor();

        return Color.FromArgb(255, drawingColor.R, drawingColor.G, drawingColor.B);
    }

    /// <summary>
    /// Fallback patterns looked up case-insensitively by linetype name. Positive values are dashes,
    /// negative values are gaps, and 0 is a dot.
    /// </summary>
    private static readonly Dictionary<string, double[]> BuiltinPatterns =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["DASHED"]     = [3.0, -1.0],
            ["HIDDEN"]     = [2.0, -1.0],
            ["CENTER"]     = [8.0, -1.5, 1.5, -1.5],
            ["CENTER2"]    = [4.0, -0.75, 0.75, -0.75],
            ["CENTERX2"]   = [16.0, -3.0, 3.0, -3.0],
            ["DASHDOT"]    = [3.0, -1.0, 0.0, -1.0],
            ["DASHDOT2"]   = [1.5, -0.5, 0.0, -0.5],
            ["DASHDOTX2"]  = [6.0, -2.0, 0.0, -2.0],
            ["DIVIDE"]     = [3.0, -1.0, 0.0, -1.0, 0.0, -1.0],
            ["DIVIDE2"]    = [1.5, -0.5, 0.0, -0.5, 0.0, -0.5],
            ["DIVIDEX2"]   = [6.0, -2.0, 0.0, -2.0, 0.0, -2.0],
            ["PHANTOM"]    = [8.0, -1.5, 1.5, -1.5, 1.5, -1.5],
            ["PHANTOM2"]   = [4.0, -0.75, 0.75, -0.75, 0.75, -0.75],
            ["PHANTOMX2"]  = [16.0, -3.0, 3.0, -3.0, 3.0, -3.0],
            ["DOT"]        = [0.0, -1.0],
            ["DOT2"]       = [0.0, -0.5],
            ["DOTX2"]      = [0.0, -2.0],
            ["BORDER"]     = [3.0, -1.0, 3.0, -1.0, 0.0, -1.0],
            ["BORDER2"]    = [1.5, -0.5, 1.5, -0.5, 0.0, -0.5],
            ["BORDERX2"]   = [6.0, -2.0, 6.0, -2.0, 0.0, -2.0],
        };

    /// <summary>
    /// A missing or ByBlock linetype sets nothing, and ByLayer is replaced by the layer's linetype.
    /// Unnamed and Continuous types also set nothing. Otherwise the file's segment lengths are
    /// used, then the built-in table. An unknown name without segments keeps the name with a null
    /// pattern.
    /// </summary>
    private static void ExtractLinetype(EntityObject entity, CamPolyline pl)
    {
        var linetype = entity.Linetype;
        if (linetype == null || linetype.IsByBlock)
            return;

        if (linetype.IsByLayer && entity.Layer != null)
            linetype = entity.Layer.Linetype;

        if (linetype == null)
            return;

        var name = linetype.Name?.Trim() ?? "";
        if (string.IsNullOrEmpty(name) || string.Equals(name, "Continuous", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase))
            return;

        pl.CadLinetype = name;

        if (linetype.Segments != null && linetype.Segments.Count > 0)
        {
            var pattern = new double[linetype.Segments.Count];
            for (int i = 0; i < linetype.Segments.Count; i++)
                pattern[i] = linetype.Segments[i].Length;
            pl.CadLinetypePattern = pattern;
        }
        else
        {
            pl.CadLinetypePattern = GetBuiltinPattern(name);
        }
    }

    private static double[]? GetBuiltinPattern(string name)
    {
        return BuiltinPatterns.TryGetValue(name, out var pattern) ? pattern : null;
    }

    private static CamPolyline ConvertLine(Line source)
    {
        var pl = new CamPolyline();
        pl.IsClosed = false;
        pl.CadColor = ExtractWpfColor(source);
        pl.AddVertex(source.StartPoint.X, source.StartPoint.Y, 0.0);
        pl.AddVertex(source.EndPoint.X, source.EndPoint.Y, 0.0);
        ExtractLinetype(source, pl);
        return pl;
    }

    /// <summary>
    /// Example: centre (5,0) with radius 2 gives the closed pair (3,0) and (7,0). Each vertex has
    /// bulge ±1, a half circle per segment.
    /// </summary>
    private static CamPolyline ConvertCircle(Circle source)
    {
        var pl = new CamPolyline();
        pl.IsClosed = true;
        pl.CadColor = ExtractWpfColor(source);

        double r = source.Radius;
        double cx = source.Center.X;
        double cy = source.Center.Y;
        // 圆以左右两个点表示，bulge 取法向符号（±1）
        double planeSign = GetPlanarNormalSign(source.Normal.Z);
        pl.AddVertex(cx - r, cy, planeSign);
        pl.AddVertex(cx + r, cy, planeSign);

        ExtractLinetype(source, pl);

        return pl;
    }

    private static CamPolyline ConvertArc(Arc source)
    {
        var pl = new CamPolyline();
        pl.IsClosed = false;
        pl.CadColor = ExtractWpfColor(source);

        double cx = source.Center.X;
        double cy = source.Center.Y;
        double r = source.Radius;
        double planeSign = GetPlanarNormalSign(source.Normal.Z);
        double sa = source.StartAngle * Math.PI / 180.0;
        double ea = source.EndAngle * Math.PI / 180.0;

        // Offsets from the centre are mirrored in X when the normal points down, while the centre
        // is used as given.
        double sx = cx + planeSign * (r * Math.Cos(sa));
        double sy = cy + (r * Math.Sin(sa));
        double ex = cx + planeSign * (r * Math.Cos(ea));
        double ey = cy + (r * Math.Sin(ea));

        // A negative sweep wraps by 2π. Start 270° and end 0° give a sweep of 90° and a bulge of
        // tan(22.5°) ≈ 0.4142. The end vertex keeps bulge 0.
        double sweep = ea - sa;
        if (sweep < 0) sweep += Math.PI * 2;

        double bulge = planeSign * Math.Tan(sweep / 4.0);

        pl.AddVertex(sx, sy, bulge);
        pl.AddVertex(ex, ey, 0.0);

        ExtractLinetype(source, pl);

        return pl;
    }
}

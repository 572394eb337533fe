/*
 * Reads an ASCII DXF as pairs of lines, a group code and then a value. It keeps the supported
 * entities of the ENTITIES section with their raw groups, and from them builds either CamPolylines
 * or a planarity report. TryReadEntities is the first step for both: it collects LiteEntity
 * records and attaches each VERTEX to the open POLYLINE until SEQEND. TryLoad then converts each
 * record with ToCamPolyline. TryAnalyze instead measures each record's Z and extrusion normal and
 * registers it with DxfPlanarityChecker. The IfFullySupported variants differ only in failing when
 * some entity type was skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CalneDex;

/// <summary>
/// 轻量 ASCII DXF 解析：只读 ENTITIES 段的 LINE / ARC / CIRCLE / LWPOLYLINE / POLYLINE(VERTEX)，
/// 在完整解析超时或版本不受支持时兜底。只取几何，不取颜色与线型。
/// </summary>
internal static class DxfAsciiLiteParser
{
    /// <summary>
    /// One entity as read. It keeps its type word and every non-zero group in file order. A
    /// POLYLINE also keeps its VERTEX records.
    /// </summary>
    private sealed class LiteEntity
    {
        public string Type = string.Empty;
        public readonly List<(int Code, string Value)> Groups = new();
        public readonly List<LiteEntity> Vertices = new();

        /// <summary>
        /// Returns the first group with this code that parses as an invariant-culture number. A
        /// missing or unparsable group gives the fallback, so an absent 230 read with fallback 1.0
        /// counts as a +Z normal. Because only the first match is returned, LWPOLYLINE vertices are
        /// read from Groups directly instead.
        /// </summary>
        public double Get(int code, double fallback = 0.0)
        {
            foreach (var g in Groups)
            {
                if (g.Code == code && double.TryParse(g.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    return v;
            }
            return fallback;
        }
    }

    public static bool TryLoadCamPolylines(string filePath, out List<CamPolyline> polylines, out string? message) =>
        TryLoad(filePath, requireFullSupport: false, out polylines, out message);

    public static bool TryLoadCamPolylinesIfFullySupported(string filePath, out List<CamPolyline> polylines, out string? message) =>
        TryLoad(filePath, requireFullSupport: true, out polylines, out message);

    public static bool TryAnalyzePlanarity(string filePath, double tolerance, out DxfPlanarityCheckReport report, out string? message) =>
        TryAnalyze(filePath, tolerance, requireFullSupport: false, out report, out message);

    public static bool TryAnalyzePlanarityIfFullySupported(string filePath, double tolerance, out DxfPlanarityCheckReport report, out string? message) =>
        TryAnalyze(filePath, tolerance, requireFullSupport: true, out report, out message);

    private static bool TryLoad(string filePath, bool requireFullSupport, out List<CamPolyline> polylines, out string? message)
    {
        polylines = new List<CamPolyline>();
        // When the read succeeds with skipped types, message keeps the list of those types for the
        // caller.
        if (!TryReadEntities(filePath, requireFullSupport, out var entities, out message))
            return false;

        foreach (var e in entities)
        {
            var pl = ToCamPolyline(e);
            if (pl != null && pl.NumberOfVertices > 0)
                polylines.Add(pl);
        }
        // Records that convert to null or to no vertices are dropped. The load fails when none
        // remain, and this overwrites any skipped-type message.
        if (polylines.Count == 0)
        {
            message = "DXF 中没有可读取的图元。";
            return false;
        }
        return true;
    }

    private static bool TryAnalyze(string filePath, double tolerance, bool requireFullSupport, out DxfPlanarityCheckReport report, out string? message)
    {
        report = new DxfPlanarityCheckReport { Tolerance = tolerance };
        if (!TryReadEntities(filePath, requireFullSupport, out var entities, out message))
            return false;

        // Named and counted per type, as DxfPlanarityChecker does for the full parse.
        var counters = new Dictionary<string, int>();
        foreach (var e in entities)
        {
            // Bit 8 of group 70 marks a 3D POLYLINE. No other type tests this bit.
            bool is3D = e.Type == "POLYLINE" && ((int)e.Get(70) & 8) != 0;
            string name = e.Type switch
            {
                "LWPOLYLINE" => "POLYLINE2D",
                "POLYLINE" => is3D ? "POLYLINE3D" : "POLYLINE2D",
                _ => e.Type
            };
            // Labels are numbered from 1 for each name, so the second LWPOLYLINE becomes
            // POLYLINE2D#2.
            counters[name] = counters.TryGetValue(name, out int n) ? n + 1 : 1;
            string label = $"{name}#{counters[name]}";

            double absZ;
            // The normal comes from groups 210/220/230. When they are absent it defaults to
            // (0,0,1).
            bool normalOnXy = DxfPlanarityChecker.IsNormalOnXy(new netDxf.Vector3(e.Get(210), e.Get(220), e.Get(230, 1.0)), tolerance);
            // A 3D polyline takes the largest |Z| of its vertices and always counts as having an
            // XY normal.
            if (is3D)
            {
                absZ = 0;
                foreach (var v in e.Vertices)
                    absZ = Math.Max(absZ, Math.Abs(v.Get(30)));
                normalOnXy = true;
            }
            else if (e.Type == "LINE")
                absZ = Math.Max(Math.Abs(e.Get(30)), Math.Abs(e.Get(31)));
            else if (e.Type == "LWPOLYLINE")
                absZ = Math.Abs(e.Get(38));
            else
                absZ = Math.Abs(e.Get(30));
            DxfPlanarityChecker.RegisterEntity(report, label, absZ, normalOnXy);
        }
        return true;
    }

    /// <summary>
    /// Reads the ENTITIES section. Unsupported entity types are skipped, or fail the read when full
    /// support is required, so no geometry is dropped silently on that path.
    /// </summary>
    private static bool TryReadEntities(string filePath, bool requireFullSupport, out List<LiteEntity> entities, out string? message)
    {
        entities = new List<LiteEntity>();
        message = null;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(filePath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            message = ex.Message;
            return false;
        }

        bool inEntities = false, sawEntities = false;
        var skipped = new SortedSet<string>(StringComparer.Ordinal);
        LiteEntity? current = null;
        LiteEntity? openPolyline = null;
        // Lines are consumed in pairs. An odd trailing line is ignored.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                // The message gives the 1-based number of the line that is not an integer code.
                message = $"第 {i + 1} 行不是组码，可能不是 ASCII DXF。";
                return false;
            }
            string value = lines[i + 1].Trim();
            if (code != 0)
            {
                // A group is dropped when no entity is open, which happens in headers, in skipped
                // entities and after SEQEND.
                current?.Groups.Add((code, value));
                // lines[i - 1] is the value of the previous pair, so this matches the pairs
                // 0/SECTION then 2/ENTITIES.
                if (!inEntities && code == 2 && i >= 2 && lines[i - 1].Trim() == "SECTION" && value == "ENTITIES")
                    inEntities = sawEntities = true;
                continue;
            }

            // Each 0 group ends the entity being read.
            current = null;
            if (!inEntities)
                continue;
            switch (value)
            {
                case "ENDSEC":
                    inEntities = false;
                    break;
                // A VERTEX with no open POLYLINE falls through to default and is reported as
                // skipped.
                case "VERTEX" when openPolyline != null:
                    current = new LiteEntity { Type = value };
                    openPolyline.Vertices.Add(current);
                    break;
                case "SEQEND":
                    openPolyline = null;
                    break;
                case "LINE":
                case "ARC":
                case "CIRCLE":
                case "LWPOLYLINE":
                case "POLYLINE":
                    current = new LiteEntity { Type = value };
                    entities.Add(current);
                    // Any other supported entity closes an open POLYLINE, so later VERTEX records
                    // are not attached to it.
                    openPolyline = value == "POLYLINE" ? current : null;
                    break;
                default:
                    // The sorted set lists each skipped type once, in ordinal order.
                    skipped.Add(value);
                    break;
            }
        }

        // This tests sawEntities, not inEntities, so an ENTITIES section without ENDSEC still
        // passes.
        if (!sawEntities)
        {
            message = "DXF 中没有 ENTITIES 段。";
            return false;
        }
        if (skipped.Count > 0)
        {
            message = "未支持的图元: " + string.Join(", ", skipped);
            if (requireFullSupport)
                return false;
        }
        return true;
    }

    private static CamPolyline? ToCamPolyline(LiteEntity e)
    {
        var pl = new CamPolyline();
        // Planar entities hold object coordinates; a -Z normal mirrors X and flips bulges.
        double sign = DxfLoader.GetPlanarNormalSign(e.Get(230, 1.0));
        switch (e.Type)
        {
            case "LINE":
                // LINE endpoints are not mirrored. Their Z values are dropped.
                pl.AddVertex(e.Get(10), e.Get(20), 0.0);
                pl.AddVertex(e.Get(11), e.Get(21), 0.0);
                return pl;
            case "CIRCLE":
            {
                // 与 DxfLoader 一致：左右两点、bulge 取法向符号
                double cx = sign * e.Get(10), cy = e.Get(20), r = e.Get(40);
                pl.IsClosed = true;
                pl.AddVertex(cx - r, cy, sign);
                pl.AddVertex(cx + r, cy, sign);
                return pl;
            }
            case "ARC":
            {
                double cx = sign * e.Get(10), cy = e.Get(20), r = e.Get(40);
                double sa = e.Get(50) * Math.PI / 180.0, ea = e.Get(51) * Math.PI / 180.0;
                // For example, a start of 350° and an end of 10° give −340°, wrapped to 20°, so
                // the bulge is tan(5°). Equal angles give a sweep of 0 and a bulge of 0.
                double sweep = ea - sa;
                if (sweep < 0) sweep += Math.PI * 2;
                pl.AddVertex(cx + sign * r * Math.Cos(sa), cy + r * Math.Sin(sa), sign * Math.Tan(sweep / 4.0));
                pl.AddVertex(cx + sign * r * Math.Cos(ea), cy + r * Math.Sin(ea), 0.0);
                return pl;
            }
            case "LWPOLYLINE":
            {
                pl.IsClosed = ((int)e.Get(70) & 1) != 0;
                // Each vertex starts at its 10 group; a 42 group after it is that vertex's bulge.
                double? x = null, y = null;
                double bulge = 0.0;
                foreach (var (code, value) in e.Groups)
                {
                    // An unparsable value is read as 0.
                    double v = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
                    if (code == 10)
                    {
                        if (x.HasValue) pl.AddVertex(sign * x.Value, y ?? 0.0, sign * bulge);
                        x = v; y = null; bulge = 0.0;
                    }
                    else if (code == 20) y = v;
                    else if (code == 42) bulge = v;
                }
                if (x.HasValue) pl.AddVertex(sign * x.Value, y ?? 0.0, sign * bulge);
                return pl;
            }
            case "POLYLINE":
            {
                // Bit 1 of the flags marks a closed polyline.
                int flags = (int)e.Get(70);
                pl.IsClosed = (flags & 1) != 0;
                bool is3D = (flags & 8) != 0;
                // 3D polyline vertices are world points and are not mirrored.
                foreach (var v in e.Vertices)
                    pl.AddVertex(is3D ? v.Get(10) : sign * v.Get(10), v.Get(20), is3D ? 0.0 : sign * v.Get(42));
                return pl;
            }
        }
        return null;
    }
}

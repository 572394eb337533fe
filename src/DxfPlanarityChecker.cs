/*
 * Checks whether a DXF drawing lies in the XY plane. It counts entities whose |Z| exceeds a
 * tolerance or whose normal is not ±Z. The strict lite parser is tried first; netDxf is used only
 * when it declines, with the non-strict lite analysis as the fallback on timeout. Only lines,
 * circles, arcs and 2D and 3D polylines are examined.
 */
using System;
using System.Collections.Generic;
using netDxf.Entities;

namespace CalneDex;

/// <summary>
/// The counters cover every entity checked, while SampleEntities holds at most five descriptions.
/// </summary>
internal sealed class DxfPlanarityCheckReport
{
    public int TotalEntities { get; set; }
    public int NonPlanarEntities { get; set; }
    public double MaxAbsZ { get; set; }
    public double Tolerance { get; set; }
    public List<string> SampleEntities { get; } = new();
    public bool HasNonPlanar => NonPlanarEntities > 0;
}

internal static class DxfPlanarityChecker
{
    private const double DefaultTolerance = 1e-6;
    private const int MaxSampleCount = 5;

    public static DxfPlanarityCheckReport Analyze(string filePath, double tolerance = DefaultTolerance)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("DXF 路径不能为空。", nameof(filePath));
        // A NaN, infinite, zero or negative tolerance becomes 1e-6.
        if (!double.IsFinite(tolerance) || tolerance <= 0) tolerance = DefaultTolerance;
        if (DxfAsciiLiteParser.TryAnalyzePlanarityIfFullySupported(filePath, tolerance, out var strictLite, out _))
            return strictLite;

        netDxf.DxfDocument doc;
        try
        {
            doc = DxfParseGuard.LoadWithTimeout(filePath);
        }
        catch (TimeoutException)
        {
            if (DxfAsciiLiteParser.TryAnalyzePlanarity(filePath, tolerance, out var lite, out _))
                return lite;
            throw;
        }
        var report = new DxfPlanarityCheckReport { Tolerance = tolerance };

        int lineIndex = 0;
        foreach (var e in doc.Entities.Lines)
        {
            lineIndex++;
            double absZ = Math.Max(Math.Abs(e.StartPoint.Z), Math.Abs(e.EndPoint.Z));
            RegisterEntity(report, $"LINE#{lineIndex}", absZ, IsNormalOnXy(e.Normal, tolerance));
        }

        int circleIndex = 0;
        foreach (var e in doc.Entities.Circles)
        {
            circleIndex++;
            RegisterEntity(report, $"CIRCLE#{circleIndex}", Math.Abs(e.Center.Z), IsNormalOnXy(e.Normal, tolerance));
        }

        int arcIndex = 0;
        foreach (var e in doc.Entities.Arcs)
        {
            arcIndex++;
            RegisterEntity(report, $"ARC#{arcIndex}", Math.Abs(e.Center.Z), IsNormalOnXy(e.Normal, tolerance));
        }

        int polylineIndex = 0;
        foreach (var pl in doc.Entities.Polylines2D)
        {
            polylineIndex++;
            // For 2D polylines, only the elevation and the normal are tested.
            RegisterEntity(report, $"POLYLINE2D#{polylineIndex}", Math.Abs(pl.Elevation), IsNormalOnXy(pl.Normal, tolerance));
        }

        int polyline3DIndex = 0;
        foreach (var pl in doc.Entities.Polylines3D)
        {
            polyline3DIndex++;
            double absZ = 0;
            foreach (var v in pl.Vertexes)
                absZ = Math.Max(absZ, Math.Abs(v.Z));
            // 3D polylines are judged by vertex Z alone; their normal check is passed as true.
            RegisterEntity(report, $"POLYLINE3D#{polyline3DIndex}", absZ, true);
        }

        return report;
    }

    /// <summary>
    /// Example: with tolerance 1e-6, absZ 0.002 and an XY normal counts as non-planar and adds
    /// "ARC#3 (|Z|=0.002)" while fewer than five samples exist. MaxAbsZ tracks the largest |Z| even
    /// for planar entities.
    /// </summary>
    internal static void RegisterEntity(DxfPlanarityCheckReport report, string entityName, double absZ, bool normalOnXy)
    {
        report.TotalEntities++;
        if (absZ > report.MaxAbsZ) report.MaxAbsZ = absZ;

        bool zIssue = absZ > report.Tolerance;
        bool normalIssue = !normalOnXy;
        if (!zIssue && !normalIssue) return;

        report.NonPlanarEntities++;
        if (report.SampleEntities.Count >= MaxSampleCount) return;

        if (zIssue && normalIssue)
            report.SampleEntities.Add($"{entityName} (|Z|={absZ:G6}, Normal!=XY)");
        else if (zIssue)
            report.SampleEntities.Add($"{entityName} (|Z|={absZ:G6})");
        else
            report.SampleEntities.Add($"{entityName} (Normal!=XY)");
    }

    /// <summary>
    /// Both +Z and -Z pass, so (0,0,-1) is planar, while (0,0.01,0.99995) fails at 1e-6. Non-finite
    /// components always fail.
    /// </summary>
    internal static bool IsNormalOnXy(netDxf.Vector3 normal, double tolerance)
    {
        if (!double.IsFinite(normal.X) || !double.IsFinite(normal.Y) || !double.IsFinite(normal.Z)) return false;
        return Math.Abs(normal.X) <= tolerance &&
               Math.Abs(normal.Y) <= tolerance &&
               Math.Abs(Math.Abs(normal.Z) - 1.0) <= tolerance;
    }
}

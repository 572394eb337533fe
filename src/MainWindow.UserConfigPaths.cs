/*
 * Chooses which user config file to write and which to read, picking between a default path and a
 * legacy path by probing the filesystem, and copies an existing file across so loads and saves use
 * the same location. GetUserConfigPathForLoad calls ResolveWritableUserConfigPath first, and that
 * probe may create directories. Both rely on the instance fields _userConfigPath and
 * _legacyUserConfigPath. Two geometry helpers follow: one clears the auxiliary flag on
 * session-loaded circles that nothing refers to, and one splices a replacement vertex run into a
 * polyline and validates the result.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using HelixToolkit.Wpf;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using Clipper2Lib;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prefers the default path and falls back to the legacy one. Each probe may create the
        /// target directory even when the probe itself then fails.
        /// </summary>
        private string ResolveWritableUserConfigPath()
        {
            if (CanWriteUserConfigPath(_userConfigPath))
            {
                return _userConfigPath;
            }

            if (CanWriteUserConfigPath(_legacyUserConfigPath))
            {
                return _legacyUserConfigPath;
            }

            // Neither is writable; keep the default path.
            return _userConfigPath;
        }

        /// <summary>
        /// Tests writability by actually opening or creating a file rather than by reading
        /// permissions. Any exception, including one from a null or malformed path, yields false.
        /// </summary>
        private static bool CanWriteUserConfigPath(string path)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                string directory = Path.GetDirectoryName(fullPath);
                // GetDirectoryName returns null for a root path, which leaves no directory to
                // probe.
                if (string.IsNullOrEmpty(directory))
                {
                    return false;
                }

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (File.Exists(fullPath))
                {
                    FileInfo fileInfo = new FileInfo(fullPath);
                    // Read-only files are rejected up front instead of relying on the ReadWrite
                    // open below to throw.
                    if (fileInfo.IsReadOnly)
                    {
                        return false;
                    }

                    // Opening with ReadWrite access proves write permission and that the file is
                    // not locked against us. The empty block closes the handle at once without
                    // changing the contents.
                    using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                    }

                    return true;
                }

                // If the file does not exist, try creating a temporary sibling to verify directory write permissions.
                string probePath = Path.Combine(directory, ".write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew with a GUID name cannot overwrite an existing file. Writing a byte
                // checks that writing is allowed, not only creation.
                using (FileStream stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.WriteByte(0);
                }

                // If Delete throws, the catch returns false and the probe file stays behind.
                File.Delete(probePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the file to read, matched to the path that will be written. Example: the default
        /// is writable and only the legacy file exists, so it is copied to the default path and the
        /// default is returned.
        /// </summary>
        private string GetUserConfigPathForLoad()
        {
            // ResolveWritableUserConfigPath returns the default field when the default is writable
            // and also when neither path is. OrdinalIgnoreCase suits case-insensitive Windows
            // paths.
            if (string.Equals(ResolveWritableUserConfigPath(), _userConfigPath, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(_userConfigPath))
                {
                    return _userConfigPath;
                }
                if (File.Exists(_legacyUserConfigPath))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(_userConfigPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        // Migrating the legacy file means later saves to the default path keep the
                        // user's existing settings.
                        File.Copy(_legacyUserConfigPath, _userConfigPath, true);
                        return _userConfigPath;
                    }
                    catch
                    {
                        // Keep using the legacy path if copying it to the default path is not possible.
                        return _legacyUserConfigPath;
                    }
                }

                // Neither file exists, so the caller receives a path that is not there yet.
                return _userConfigPath;
            }

            // The legacy path is the write target here, so an existing legacy file wins even if a
            // default file also exists.
            if (File.Exists(_legacyUserConfigPath))
            {
                return _legacyUserConfigPath;
            }

            // Only the default file exists, so it is copied to the legacy location to line up
            // reads with writes.
            if (File.Exists(_userConfigPath))
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(_legacyUserConfigPath));
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.Copy(_userConfigPath, _legacyUserConfigPath, true);
                    return _legacyUserConfigPath;
                }
                catch
                {
                    // If the copy fails, reads come from the default file while writes go to the
                    // legacy path.
                    return _userConfigPath;
                }
            }

            return _legacyUserConfigPath;
        }

        /// <summary>
        /// Clears IsAuxiliaryGraphic on a loaded circle when no lead or open auxiliary line is tied
        /// to it. Every circle is checked against every entity, so the cost is quadratic in the
        /// list size.
        /// </summary>
        private void RepairSessionLoadedAuxiliaryCircles(IList<CamPolyline> entities, string scope)
        {
            if (entities == null || entities.Count == 0)
            {
                return;
            }

            // This is a squared distance, so it matches points within 0.5 units.
            const double exactToleranceSq = 0.25;
            int circleCount = 0;

            foreach (var circle in entities)
            {
                // A full circle stored as a polyline is closed, has two vertices, and has bulge ±1
                // on each (two semicircles). Only that shape is considered.
                if (circle == null || circle.IsAuxiliaryGraphic == false || circle.IsClosed == false || circle.NumberOfVertices != 2)
                {
                    continue;
                }

                double b0 = circle.GetBulgeAt(0);
                double b1 = circle.GetBulgeAt(1);
                if (Math.Abs(Math.Abs(b0) - 1.0) >= 1e-4 || Math.Abs(Math.Abs(b1) - 1.0) >= 1e-4)
                {
                    continue;
                }

                circleCount++;
                // A circle whose center cannot be found keeps its flag.
                if (!TryGetHoleCenterFromEntity(circle, out CamVector2 center))
                {
                    continue;
                }

                double holeRadius = CamVector2.Distance(center, circle.GetPointAt(0));
                // The tolerance never drops below 0.5. Example: radius 2 with a product under 0.5
                // gives a tolerance of 0.5, so line endpoints within 2.5 of the center match.
                double clusterTol = Math.Max(0.5, holeRadius * DefaultGapMarkerTolerance);
                bool hasMatchingSemanticLine = false;

                foreach (var other in entities)
                {
                    if (other == null || object.ReferenceEquals(other, circle))
                    {
                        continue;
                    }

                    // An entity with a pre-drawn lead whose explicit threading hole sits on this
                    // center ties the circle to it.
                    if (other.HasPreDrawnLead && other.ExplicitThreadingHole.HasValue &&
                        CamVector2.DistanceSquared(other.ExplicitThreadingHole.Value, center) <= exactToleranceSq)
                    {
                        hasMatchingSemanticLine = true;
                        break;
                    }

                    if (other.IsAuxiliaryGraphic && other.IsClosed == false && other.NumberOfVertices >= 2)
                    {
                        if (other.ExplicitThreadingHole.HasValue &&
                            CamVector2.DistanceSquared(other.ExplicitThreadingHole.Value, center) <= exactToleranceSq)
                        {
                            hasMatchingSemanticLine = true;
                            break;
                        }

                        // Otherwise an open auxiliary line counts if either endpoint falls on or
                        // near the circle's rim.
                        CamVector2 otherStart = other.GetPointAt(0);
                        CamVector2 otherEnd = other.GetPointAt(other.NumberOfVertices - 1);
                        if (CamVector2.Distance(otherStart, center) <= (holeRadius + clusterTol) ||
                            CamVector2.Distance(otherEnd, center) <= (holeRadius + clusterTol))
                        {
                            hasMatchingSemanticLine = true;
                            break;
                        }
                    }
                }

                // Circles with a match are left unchanged.
                if (!hasMatchingSemanticLine)
                {
                    circle.IsAuxiliaryGraphic = false;
                }
            }
        }

        /// <summary>
        /// Replaces route.EdgeCount edges starting at vertex route.StartIndex with the replacement
        /// vertices. Returns null whenever the result is rejected.
        /// </summary>
        private static CamPolyline RebuildContourWithLocalReplacement(
            CamPolyline source,
            OffsetRepairRoute route,
            CamPolyline replacement)
        {
            int original = source.NumberOfVertices;
            // The route must leave at least one source edge untouched, and the replacement needs
            // at least one segment.
            if (replacement.NumberOfVertices < 2 || route.EdgeCount >= original - 1)
            {
                return null;
            }

            if (!source.IsClosed)
            {
                // Example: 10 vertices, start 2, EdgeCount 4 gives end 6. Vertices 0 and 1 are
                // kept, then the replacement, then 7 to 9. A three-vertex replacement yields 8
                // vertices.
                int end = route.StartIndex + route.EdgeCount;
                var output = GeometryHelper.ClonePolyline(source);
                output.Clear();
                output.LocalSkimSegmentIndices.Clear();
                output.IsClosed = false;
                for (int i = 0; i < route.StartIndex; i++)
                {
                    var p = source.GetPointAt(i);
                    output.AddVertex(p.X, p.Y, source.GetBulgeAt(i));
                }

                for (int j = 0; j < replacement.NumberOfVertices; j++)
                {
                    var p = replacement.GetPointAt(j);
                    // The last replacement vertex stands in for source vertex end, so it takes
                    // that vertex's bulge for the untouched segment that follows it.
                    double b = j == replacement.NumberOfVertices - 1 ? source.GetBulgeAt(end) : replacement.GetBulgeAt(j);
                    output.AddVertex(p.X, p.Y, b);
                }

                for (int i = end + 1; i < original; i++)
                {
                    var p = source.GetPointAt(i);
                    output.AddVertex(p.X, p.Y, source.GetBulgeAt(i));
                }

                // The result must have fewer vertices and keep both original endpoints to within
                // 1e-6.
                if (output.NumberOfVertices >= source.NumberOfVertices || output.NumberOfVertices < 2 ||
                    CamVector2.DistanceSquared(output.GetPointAt(0), source.GetPointAt(0)) > 1.0e-12f ||
                    CamVector2.DistanceSquared(output.GetPointAt(output.NumberOfVertices - 1), source.GetPointAt(original - 1)) > 1.0e-12f)
                {
                    return null;
                }

                for (int i = 0; i < output.NumberOfVertices; i++)
                {
                    var p = output.GetPointAt(i);
                    double b = output.GetBulgeAt(i);
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(b))
                    {
                        return null;
                    }
                }

                return output;
            }

            // A closed contour is rebuilt starting at the replacement and wrapping around.
            // Example: 8 vertices, start 6, EdgeCount 3 gives endIndex 1. The loop then appends
            // indices 2, 3, 4 and 5.
            int endIndex = (route.StartIndex + route.EdgeCount) % original;
            var rebuilt = GeometryHelper.ClonePolyline(source);
            rebuilt.Clear();
            rebuilt.LocalSkimSegmentIndices.Clear();
            rebuilt.IsClosed = true;
            for (int j = 0; j < replacement.NumberOfVertices; j++)
            {
                var p = replacement.GetPointAt(j);
                double b = j == replacement.NumberOfVertices - 1 ? source.GetBulgeAt(endIndex) : replacement.GetBulgeAt(j);
                rebuilt.AddVertex(p.X, p.Y, b);
            }

            for (int i = route.EdgeCount + 1; i < original; i++)
            {
                int idx = (route.StartIndex + i) % original;
                var p = source.GetPointAt(idx);
                rebuilt.AddVertex(p.X, p.Y, source.GetBulgeAt(idx));
            }

            // A closed contour needs at least three vertices to enclose any area.
            if (rebuilt.NumberOfVertices >= source.NumberOfVertices || rebuilt.NumberOfVertices < 3)
            {
                return null;
            }

            double oldArea = source.Area;
            double newArea = rebuilt.Area;
            // Rejects a degenerate or non-finite area. It also rejects a sign change of the signed
            // area, meaning reversed orientation, unless the source area was itself degenerate.
            if (!double.IsFinite(newArea) || Math.Abs(newArea) <= SimulationSweepAreaTolSq ||
                (Math.Abs(oldArea) > SimulationSweepAreaTolSq && Math.Sign(oldArea) != Math.Sign(newArea)))
            {
                return null;
            }

            // A final scan rejects any NaN or infinite coordinate or bulge.
            for (int i = 0; i < rebuilt.NumberOfVertices; i++)
            {
                var p = rebuilt.GetPointAt(i);
                double b = rebuilt.GetBulgeAt(i);
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(b))
                {
                    return null;
                }
            }

            return rebuilt;
        }
    }
}

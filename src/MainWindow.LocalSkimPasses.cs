/*
 * Builds the open local skim pass polylines and manages the M00 pause events on generated parts.
 * For a pass, the contour parameters of a segment group are mapped onto an offset contour, then
 * moved to where the entry and exit lines cross that contour. The section between them is
 * extracted, its end vertices are snapped to the exact crossing points, and it is given a
 * connector or entry lead at the front and an exit lead at the back. The lead helpers shift
 * ContourStartIndex and ContourEndIndex so those indices keep marking the contour part. The
 * refresh methods first strip the pauses they own, then rebuild them from NcGenerator's traversal
 * plan. The UI refresh runs sorting-mode entry reuse, return-to-threading-hole marking, transition
 * pauses and tab pauses in that order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Microsoft.Win32;
using IOPath = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using HelixToolkit.Wpf;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

#pragma warning disable CS0168
#pragma warning disable CS0219

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the contour parameter where the exit line (from exitLineStart toward the solve
        /// outer point) meets the contour near endParam. With preferNearExitLock the near-line
        /// lookup runs first and the directed-ray lookup is the fallback; otherwise the ray runs
        /// first. usedSource reports "near", "directed" or "none". directedParam and nearParam stay
        /// -1 when their lookup was not tried or found nothing. Returns false for a degenerate line
        /// or when neither lookup hits.
        /// </summary>
        private bool TryResolveMainExitAlignment(
    CamPolyline contour,
    double startParam,
    double endParam,
    CamVector2 exitLineStart,
    CamVector2 exitLineEnd,
    CamVector2? exitLineSolveOuter,
    bool preferNearExitLock,
    out double alignedEndParam,
    out CamVector2? exactEndPointOnContour,
    out double directedParam,
    out double nearParam,
    out string usedSource)
        {
            // The search range is the distance to an explicitly given solve outer point. Without
            // one, or when that distance is at most 1e-8, the lookups get null instead of a range.
            double? GetSolveRange(CamVector2 start, CamVector2? solveOuter)
            {
                if (!solveOuter.HasValue)
                {
                    return null;
                }

                var range = CamVector2.Distance(start, solveOuter.Value);
                return range > 1e-8 ? range : null;
            }

            // Every out value is set before the first return, so callers can read them on failure;
            // alignedEndParam then stays equal to endParam.
            alignedEndParam = endParam;
            exactEndPointOnContour = null;
            directedParam = -1.0;
            nearParam = -1.0;
            usedSource = "none";
            // The direction falls back to exitLineEnd, but the range below only uses
            // exitLineSolveOuter, so a missing solve outer point gives a direction and no range.
            var solveOuter = exitLineSolveOuter ?? exitLineEnd;
            var exitLineDir = solveOuter - exitLineStart;
            if (exitLineDir.LengthSquared() <= 1e-8)
            {
                return false;
            }

            var exitLineDirNorm = CamVector2.Normalize(exitLineDir);
            var solveMaxRange = GetSolveRange(exitLineStart, exitLineSolveOuter);
            // On a closed contour, an end below the start means the section wraps. Adding one lap
            // keeps the search target after the start: with 10 vertices, start 8.5 and end 1.2
            // become a target of 11.2.
            var searchEndParam = endParam;
            if (contour.IsClosed && searchEndParam < startParam)
            {
                searchEndParam += contour.NumberOfVertices;
            }

            ContourIntersectionHit? resolvedIntersection = null;

            if (preferNearExitLock)
            {
                ContourIntersectionHit nearHit;
                nearParam = TryGetIntersectionHitNearLine(
                    contour, exitLineStart, solveOuter, searchEndParam, solveMaxRange, out nearHit)
                    ? nearHit.Param
                    : -1.0;
                if (nearParam >= 0.0)
                {
                    alignedEndParam = nearParam;
                    usedSource = "near";
                    resolvedIntersection = nearHit;
                }
                else
                {
                    ContourIntersectionHit directedHit;
                    directedParam = TryGetIntersectionHitNearRay(
                        contour, exitLineStart, exitLineDirNorm, searchEndParam, solveMaxRange, out directedHit)
                        ? directedHit.Param
                        : -1.0;
                    if (directedParam >= 0.0)
                    {
                        alignedEndParam = directedParam;
                        usedSource = "directed";
                        resolvedIntersection = directedHit;
                    }
                }
            }
            else
            {
                ContourIntersectionHit directedHit;
                directedParam = TryGetIntersectionHitNearRay(
                    contour, exitLineStart, exitLineDirNorm, searchEndParam, solveMaxRange, out directedHit)
                    ? directedHit.Param
                    : -1.0;
                if (directedParam >= 0.0)
                {
                    alignedEndParam = directedParam;
                    usedSource = "directed";
                    resolvedIntersection = directedHit;
                }
                else
                {
                    ContourIntersectionHit nearHit;
                    nearParam = TryGetIntersectionHitNearLine(
                        contour, exitLineStart, solveOuter, searchEndParam, solveMaxRange, out nearHit)
                        ? nearHit.Param
                        : -1.0;
                    if (nearParam >= 0.0)
                    {
                        alignedEndParam = nearParam;
                        usedSource = "near";
                        resolvedIntersection = nearHit;
                    }
                }
            }

            // Neither lookup found a crossing, so alignedEndParam keeps endParam and the caller
            // keeps its unaligned end.
            if (!resolvedIntersection.HasValue)
            {
                return false;
            }

            // A hit may be reported in another lap of the closed contour. Rounding the lap
            // difference moves it to the lap nearest the search target: with 10 vertices, target
            // 11.2 and hit 1.3 give round(0.99)=1, so 11.3.
            if (contour.IsClosed)
            {
                var nv = contour.NumberOfVertices;
                var cycleShift = Math.Round((searchEndParam - alignedEndParam) / nv);
                alignedEndParam += cycleShift * nv;
                // If the end still lands before the start, beyond the tolerance, one more lap is
                // added so the section has positive length.
                if (alignedEndParam < startParam - ExitLenConstraintTolerance)
                {
                    alignedEndParam += nv;
                }
            }

            exactEndPointOnContour = resolvedIntersection.Value.Point;
            return true;
        }

    }
}





namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one open skim pass for a segment group. Group parameters are mapped onto the
        /// offset contour. The start is aligned to the entry line or the entry context, and the end
        /// to the exit line, with an optional forced end. The section is then extracted, snapped,
        /// optionally reversed and tagged, and leads are added. Returns null when extraction fails
        /// or the result is shorter than two vertices or 1e-6 in length. resolvedEndParam reports
        /// the end actually used.
        /// </summary>
        private CamPolyline BuildLocalSkimPassPath(
            LocalSkimOffsetContour offsetContour,
            LocalSkimSegmentGroup group,
            int logicalIndex,
            bool reverse,
            bool compLeft,
            CamVector2? previousEnd,
            LocalSkimEntryContext? entryContext,
            bool suppressPause,
            out double resolvedEndParam,
            CamVector2? entryLineStart = null,
            CamVector2? entryLineEnd = null,
            CamVector2? exitLineStart = null,
            CamVector2? exitLineEnd = null,
            bool appendExitLead = true,
            double? forcedEndParam = null)
        {
            // Defaults to the group's own end parameter; it is replaced only by a forced end or an
            // aligned exit crossing.
            resolvedEndParam = group.EndParam;
            var contour = offsetContour.Contour;
            var actualStart = ResolveLocalSkimOffsetSectionParam(offsetContour, group.StartParam, isStart: true);
            var actualEnd = ResolveLocalSkimOffsetSectionParam(offsetContour, group.EndParam, isStart: false);
            // Wraps the end past the start on closed contours so the section runs forward. A
            // near-zero span also counts, which turns a full loop into one whole lap.
            if (contour.IsClosed && actualEnd < actualStart + ExitLenConstraintTolerance)
            {
                actualEnd += contour.NumberOfVertices;
            }

            CamVector2? exactEntryPoint = null;
            // An explicit entry line takes priority. Only if it is missing or finds no crossing is
            // the line from the entry context's outer point to its source entry point tried. That
            // hit is accepted only if it lies no more than 0.25 before the mapped start and
            // strictly before the end less the tolerance.
            if (entryLineStart.HasValue &&
                entryLineEnd.HasValue &&
                TryResolveLocalSkimBoundaryAlignment(
                    contour,
                    actualStart,
                    entryLineStart.Value,
                    entryLineEnd.Value,
                    out var alignedEntryParam,
                    out exactEntryPoint))
            {
                actualStart = alignedEntryParam;
            }
            else if (entryContext.HasValue &&
                     entryContext.Value.EntryOuterPoint.HasValue &&
                     TryGetIntersectionHitNearLine(
                         contour,
                         entryContext.Value.EntryOuterPoint.Value,
                         entryContext.Value.SourceEntryPoint,
                         actualStart,
                         out var nearEntryHit) &&
                     nearEntryHit.Param >= actualStart - 0.25 &&
                     nearEntryHit.Param < actualEnd - ExitLenConstraintTolerance)
            {
                actualStart = nearEntryHit.Param;
                exactEntryPoint = nearEntryHit.Point;
            }

            // The start may have moved forward during alignment, so the wrap check runs again
            // against the new start.
            if (contour.IsClosed && actualEnd < actualStart + ExitLenConstraintTolerance)
            {
                actualEnd += contour.NumberOfVertices;
            }

            CamVector2? exactEndPoint = null;
            // A forced end replaces the group end and is remapped and wrapped the same way. In
            // both branches the exit line is then tried with its own end as the solve outer point,
            // which limits the range to the exit line's length, and with the directed ray first.
            if (forcedEndParam.HasValue)
            {
                resolvedEndParam = forcedEndParam.Value;
                actualEnd = ResolveLocalSkimOffsetSectionParam(offsetContour, resolvedEndParam, isStart: false);
                if (contour.IsClosed && actualEnd < actualStart + ExitLenConstraintTolerance)
                {
                    actualEnd += contour.NumberOfVertices;
                }

                if (exitLineStart.HasValue &&
                    exitLineEnd.HasValue &&
                    TryResolveMainExitAlignment(
                        contour,
                        actualStart,
                        actualEnd,
                        exitLineStart.Value,
                        exitLineEnd.Value,
                        exitLineEnd,
                        false,
                        out var alignedEndParam,
                        out exactEndPoint,
                        out _,
                        out _,
                        out _))
                {
                    resolvedEndParam = alignedEndParam;
                    actualEnd = alignedEndParam;
                }
            }
            else
            {
                if (exitLineStart.HasValue &&
                    exitLineEnd.HasValue &&
                    TryResolveMainExitAlignment(
                        contour,
                        actualStart,
                        actualEnd,
                        exitLineStart.Value,
                        exitLineEnd.Value,
                        exitLineEnd,
                        false,
                        out var alignedEndParam,
                        out exactEndPoint,
                        out _,
                        out _,
                        out _))
                {
                    resolvedEndParam = alignedEndParam;
                    actualEnd = alignedEndParam;
                }
            }

            // Extraction of the offset section can fail, for example on an unusable parameter
            // span, and the whole pass is then dropped.
            if (!TryExtractLocalSkimOffsetSection(
                    offsetContour,
                    actualStart,
                    actualEnd,
                    out var pass))
            {
                return null;
            }

            // Snapping the first and last vertices to the crossing points makes the pass meet the
            // entry and exit lines exactly. This happens before reversal, so it is tied to the
            // forward direction of the contour.
            if (exactEntryPoint.HasValue && pass.NumberOfVertices > 0)
            {
                pass.SetPointAt(0, exactEntryPoint.Value);
            }

            if (exactEndPoint.HasValue && pass.NumberOfVertices > 0)
            {
                pass.SetPointAt(pass.NumberOfVertices - 1, exactEndPoint.Value);
            }

            // Checked after snapping, because moving the end vertices can collapse a short section
            // to zero length.
            if (pass.NumberOfVertices < 2 || pass.Length <= 1e-6)
            {
                return null;
            }

            // After reversal the entry crossing becomes the last vertex and the exit crossing the
            // first.
            if (reverse)
            {
                pass.Reverse();
            }

            // The pass is reset to a lead-free state: the contour span covers every vertex, pauses
            // are off, and segment indices are cleared. The prepend and append helpers below then
            // shift these indices.
            pass.OpenLogicalIndex = logicalIndex;
            pass.OpenCompIsLeft = compLeft;
            pass.OpenUseLeadCondition = false;
            pass.SuppressPause = suppressPause;
            pass.OpenPauseAtEnd = false;
            pass.OpenPauseIndex = -1;
            pass.OpenPauseAnchor = PathAnchor.None;
            pass.ContourStartIndex = 0;
            pass.ContourEndIndex = Math.Max(0, pass.NumberOfVertices - 1);
            pass.LocalSkimSegmentIndices.Clear();

            // A known end of the previous pass takes priority: the pass is joined to it by a
            // single connector point, and the entry lead is not used.
            if (previousEnd.HasValue)
            {
                pass = PrependLocalSkimConnector(pass, previousEnd.Value);
            }
            else if (entryContext.HasValue)
            {
                pass = PrependLocalSkimEntryLead(pass, entryContext.Value);
            }

            // The exit lead is added only to forward passes, because a reversed pass ends at what
            // was the entry side.
            if (appendExitLead && !reverse && exitLineStart.HasValue && exitLineEnd.HasValue)
            {
                pass = AppendLocalSkimExitLead(pass, exitLineEnd.Value);
            }

            return pass.NumberOfVertices >= 2 ? pass : null;
        }
        /// <summary>
        /// Moves targetParam to where the given line crosses the contour. The near-line lookup is
        /// tried first and the directed ray second, with no range limit. On a closed contour the
        /// hit is only moved to the lap nearest the target; no extra lap is added. Returns false
        /// for a degenerate line or no hit, leaving alignedParam equal to targetParam.
        /// </summary>
        private bool TryResolveLocalSkimBoundaryAlignment(
    CamPolyline contour,
    double targetParam,
    CamVector2 lineStart,
    CamVector2 lineEnd,
    out double alignedParam,
    out CamVector2? exactPoint)
        {
            alignedParam = targetParam;
            exactPoint = null;
            var lineDir = lineEnd - lineStart;
            if (lineDir.LengthSquared() <= 1e-8)
            {
                return false;
            }

            var lineDirNorm = CamVector2.Normalize(lineDir);
            ContourIntersectionHit? resolvedIntersection = null;
            if (TryGetIntersectionHitNearLine(contour, lineStart, lineEnd, targetParam, out var nearHit))
            {
                resolvedIntersection = nearHit;
            }
            else if (TryGetIntersectionHitNearRay(contour, lineStart, lineDirNorm, targetParam, out var directedHit))
            {
                resolvedIntersection = directedHit;
            }

            if (!resolvedIntersection.HasValue)
            {
                return false;
            }

            alignedParam = resolvedIntersection.Value.Param;
            if (contour.IsClosed)
            {
                var nv = contour.NumberOfVertices;
                // For example, with 12 vertices, target 13.0 and hit 0.8 give round(1.02)=1, so
                // the aligned parameter is 12.8.
                var cycleShift = Math.Round((targetParam - alignedParam) / nv);
                alignedParam += cycleShift * nv;
            }

            exactPoint = resolvedIntersection.Value.Point;
            return true;
        }
        /// <summary>
        /// Returns a new polyline with the entry lead points placed before the pass. A stored
        /// EntryLeadPrefix is used as is; otherwise the lead is built as physical start, outer
        /// point, then source entry point, with consecutive duplicates dropped. Lead vertices are
        /// added with zero bulge, so the lead is made of straight segments.
        /// </summary>
        private static CamPolyline PrependLocalSkimEntryLead(CamPolyline pass, LocalSkimEntryContext entryContext)
        {
            if (pass.NumberOfVertices == 0)
            {
                return pass;
            }

            var passStart = pass.GetPointAt(0);
            var prefix = entryContext.EntryLeadPrefix != null && entryContext.EntryLeadPrefix.Count > 0
                ? new List<CamVector2>(entryContext.EntryLeadPrefix)
                : new List<CamVector2>(3);
            if (prefix.Count == 0)
            {
                AddDistinctLocalSkimLeadPoint(prefix, entryContext.PhysicalStart);
                if (entryContext.EntryOuterPoint.HasValue)
                {
                    AddDistinctLocalSkimLeadPoint(prefix, entryContext.EntryOuterPoint.Value);
                }

                AddDistinctLocalSkimLeadPoint(prefix, entryContext.SourceEntryPoint);
            }

            // Trailing lead points that coincide with the pass start are removed, possibly
            // several, so the join does not create zero-length segments.
            while (prefix.Count > 0 && CamVector2.DistanceSquared(prefix[prefix.Count - 1], passStart) <= 1e-10f)
            {
                prefix.RemoveAt(prefix.Count - 1);
            }

            // If the whole lead collapsed onto the pass start, the pass is returned unchanged and
            // keeps its ControllerEntryOuterPoint.
            if (prefix.Count == 0)
            {
                return pass;
            }

            // Out-of-range contour indices fall back to the first and last vertex of the pass.
            var passStartIndex = pass.ContourStartIndex >= 0 && pass.ContourStartIndex < pass.NumberOfVertices
                ? pass.ContourStartIndex
                : 0;
            var passEndIndex = pass.ContourEndIndex >= 0 && pass.ContourEndIndex < pass.NumberOfVertices
                ? pass.ContourEndIndex
                : pass.NumberOfVertices - 1;

            var combined = CloneLocalSkimPassMetadata(pass);
            // The contour indices shift by the lead length: with 3 lead points and a pass spanning
            // 0..9, the combined path spans 3..12.
            combined.ContourStartIndex = prefix.Count + passStartIndex;
            foreach (var lead in prefix)
            {
                combined.AddVertex(lead.X, lead.Y, 0.0);
            }

            AppendLocalSkimPassVertices(combined, pass);
            combined.ContourEndIndex = Math.Min(combined.NumberOfVertices - 1, prefix.Count + passEndIndex);
            // Overrides the copied value with the context's outer point, which may be null.
            combined.ControllerEntryOuterPoint = entryContext.EntryOuterPoint;
            return combined;
        }
        /// <summary>
        /// Reads the lead vertices before ContourStartIndex back out as a point list, with
        /// consecutive duplicates dropped. Returns null when the path has no lead.
        /// </summary>
        private static IReadOnlyList<CamVector2>? ExtractLocalSkimEntryLeadPrefix(CamPolyline? path)
        {
            if (path == null || path.NumberOfVertices == 0 || path.ContourStartIndex <= 0)
            {
                return null;
            }

            var prefixCount = Math.Min(path.ContourStartIndex, path.NumberOfVertices);
            var prefix = new List<CamVector2>(prefixCount);
            for (var index = 0; index < prefixCount; index++)
            {
                AddDistinctLocalSkimLeadPoint(prefix, path.GetPointAt(index));
            }

            return prefix.Count > 0 ? prefix : null;
        }
        /// <summary>
        /// Returns a new polyline that starts at connectorStart, followed by the pass. The contour
        /// indices are shifted by one. A connector closer than about 1e-5 to the pass start
        /// (squared distance at most 1e-10) is skipped, and the original pass is returned.
        /// </summary>
        private static CamPolyline PrependLocalSkimConnector(CamPolyline pass, CamVector2 connectorStart)
        {
            if (pass.NumberOfVertices == 0)
            {
                return pass;
            }

            var passStart = pass.GetPointAt(0);
            if (CamVector2.DistanceSquared(connectorStart, passStart) <= 1e-10f)
            {
                return pass;
            }

            var passStartIndex = pass.ContourStartIndex >= 0 && pass.ContourStartIndex < pass.NumberOfVertices
                ? pass.ContourStartIndex
                : 0;
            var passEndIndex = pass.ContourEndIndex >= 0 && pass.ContourEndIndex < pass.NumberOfVertices
                ? pass.ContourEndIndex
                : pass.NumberOfVertices - 1;

            var combined = CloneLocalSkimPassMetadata(pass);
            combined.ContourStartIndex = 1 + passStartIndex;
            combined.AddVertex(connectorStart.X, connectorStart.Y, 0.0);
            AppendLocalSkimPassVertices(combined, pass);
            combined.ContourEndIndex = Math.Min(combined.NumberOfVertices - 1, 1 + passEndIndex);
            return combined;
        }
        /// <summary>
        /// Ends the pass at exitOuter, changing the pass in place rather than building a copy. If
        /// the contour end is already there, only the controller point is recorded. If vertices
        /// already follow the contour end, the last one is moved to exitOuter. Otherwise a new
        /// straight final segment is added. In every case ControllerExitOuterPoint is set to
        /// exitOuter.
        /// </summary>
        private static CamPolyline AppendLocalSkimExitLead(CamPolyline pass, CamVector2 exitOuter)
        {
            if (pass.NumberOfVertices == 0)
            {
                return pass;
            }

            var passEndIndex = pass.ContourEndIndex >= 0 && pass.ContourEndIndex < pass.NumberOfVertices
                ? pass.ContourEndIndex
                : pass.NumberOfVertices - 1;
            if (CamVector2.DistanceSquared(pass.GetPointAt(passEndIndex), exitOuter) <= 1e-10f)
            {
                pass.ControllerExitOuterPoint = exitOuter;
                return pass;
            }

            // Vertices after ContourEndIndex form an existing exit lead, so its tail is moved
            // instead of adding another vertex.
            if (pass.NumberOfVertices - 1 > passEndIndex)
            {
                var tailIndex = pass.NumberOfVertices - 1;
                if (CamVector2.DistanceSquared(pass.GetPointAt(tailIndex), exitOuter) > 1e-10f)
                {
                    pass.SetPointAt(tailIndex, exitOuter);
                    pass.SetBulgeAt(tailIndex, 0.0);
                    pass.SetJoinPairAt(tailIndex, exitOuter, exitOuter);
                }

                pass.ControllerExitOuterPoint = exitOuter;
                return pass;
            }

            // Zeroing the bulge at the contour end makes the new segment out to exitOuter a
            // straight line, not an arc.
            pass.SetBulgeAt(passEndIndex, 0.0);
            pass.AddVertex(exitOuter.X, exitOuter.Y, 0.0);
            pass.SetJoinPairAt(
                pass.NumberOfVertices - 1,
                exitOuter,
                exitOuter);
            pass.ControllerExitOuterPoint = exitOuter;
            return pass;
        }
        /// <summary>
        /// Starts an empty open polyline that carries over only the listed flags and controller
        /// points. Vertices, contour indices, events and segment indices start fresh, so callers
        /// must refill them.
        /// </summary>
        private static CamPolyline CloneLocalSkimPassMetadata(CamPolyline pass)
        {
            return new CamPolyline
            {
                IsClosed = false,
                OpenLogicalIndex = pass.OpenLogicalIndex,
                OpenCompIsLeft = pass.OpenCompIsLeft,
                OpenUseLeadCondition = pass.OpenUseLeadCondition,
                SuppressPause = pass.SuppressPause,
                OpenPauseAtEnd = pass.OpenPauseAtEnd,
                OpenPauseIndex = pass.OpenPauseIndex,
                OpenPauseAnchor = pass.OpenPauseAnchor,
                ControllerEntryOuterPoint = pass.ControllerEntryOuterPoint,
                ControllerExitOuterPoint = pass.ControllerExitOuterPoint
            };
        }
        /// <summary>
        /// An explicit ControllerEntryOuterPoint wins. Otherwise the vertex just before the contour
        /// start, the last lead point, is used. Returns null when the path has no lead.
        /// </summary>
        private static CamVector2? ResolveControllerEntryOuterPoint(CamPolyline? path)
        {
            if (path == null || path.NumberOfVertices == 0)
            {
                return null;
            }

            if (path.ControllerEntryOuterPoint.HasValue)
            {
                return path.ControllerEntryOuterPoint.Value;
            }

            var entryOuterIndex = path.ContourStartIndex > 0 ? path.ContourStartIndex - 1 : -1;
            if (entryOuterIndex < 0 || entryOuterIndex >= path.NumberOfVertices)
            {
                return null;
            }

            return path.GetPointAt(entryOuterIndex);
        }
        /// <summary>
        /// Picks the last non-empty main pass, from the top paths or the normal paths. If none of
        /// the main passes has vertices, the first non-empty path in the whole list is returned,
        /// which may be a later pass.
        /// </summary>
        private static CamPolyline? ResolveLocalSkimBaseExitPath(CamPart basePart, bool top)
        {
            var paths = top ? basePart.TopPaths : basePart.Paths;
            if (paths == null || paths.Count == 0)
            {
                return null;
            }

            var mainPassCount = NcGenerator.GetMainPassCount(basePart);
            for (var index = Math.Min(mainPassCount, paths.Count) - 1; index >= 0; index--)
            {
                var path = paths[index];
                if (path != null && path.NumberOfVertices > 0)
                {
                    return path;
                }
            }

            return paths.FirstOrDefault(path => path != null && path.NumberOfVertices > 0);
        }
        /// <summary>
        /// Gives the contour end vertex and the exit outer point, which is the explicit controller
        /// point or else the last vertex. Returns true only when they are more than 1e-4 apart,
        /// meaning a real exit line exists. On that false case both out values still hold the
        /// points.
        /// </summary>
        private static bool TryResolveControllerExitLine(
            CamPolyline? path,
            out CamVector2 contourEnd,
            out CamVector2 exitOuter)
        {
            contourEnd = CamVector2.Zero;
            exitOuter = CamVector2.Zero;
            if (path == null || path.NumberOfVertices == 0)
            {
                return false;
            }

            var contourEndIndex = path.ContourEndIndex >= 0 && path.ContourEndIndex < path.NumberOfVertices
                ? path.ContourEndIndex
                : path.NumberOfVertices - 1;
            contourEnd = path.GetPointAt(contourEndIndex);
            exitOuter = path.ControllerExitOuterPoint ?? path.GetPointAt(path.NumberOfVertices - 1);
            return CamVector2.DistanceSquared(contourEnd, exitOuter) > 1e-8f;
        }
        /// <summary>
        /// Copies every vertex with its bulge, but writes zero bulge on the last vertex because in
        /// an open target no segment follows it.
        /// </summary>
        private static void AppendLocalSkimPassVertices(CamPolyline target, CamPolyline pass)
        {
            for (var index = 0; index < pass.NumberOfVertices; index++)
            {
                var point = pass.GetPointAt(index);
                var bulge = index < pass.NumberOfVertices - 1
                    ? pass.GetBulgeAt(index)
                    : 0.0;
                target.AddVertex(point.X, point.Y, bulge);
            }
        }
        /// <summary>
        /// Compares only with the last point, so a point that repeats a non-adjacent earlier point
        /// is still added.
        /// </summary>
        private static void AddDistinctLocalSkimLeadPoint(List<CamVector2> points, CamVector2 point)
        {
            if (points.Count == 0 ||
                CamVector2.DistanceSquared(points[points.Count - 1], point) > 1e-10f)
            {
                points.Add(point);
            }
        }
        /// <summary>
        /// True when any editable segment has a bulge magnitude above 1e-6, i.e. at least one arc.
        /// </summary>
        private static bool HasArcSegment(CamPolyline source)
        {
            var segmentCount = GetEditableSegmentCount(source);
            for (var index = 0; index < segmentCount; index++)
            {
                if (Math.Abs(source.GetBulgeAt(index)) > 1e-6)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Open contours use the configured default side. On closed contours, Die parts count as
        /// left when counter-clockwise and all other types when clockwise.
        /// </summary>
        private static bool ResolveLocalSkimBaseLeft(CamPolyline source, JobConfig config)
        {
            if (!source.IsClosed)
            {
                return config.OpenDefaultSide == OpenOffsetSide.Left;
            }

            var isCounterClockwise = GeometryHelper.IsCounterClockwise(source);
            return config.Type == PartType.Die
                ? isCounterClockwise
                : !isCounterClockwise;
        }
        /// <summary>
        /// The input sign is ignored. The result is positive exactly when ResolveLocalSkimBaseLeft
        /// returns true for the same source and config, so the two stay consistent.
        /// </summary>
        private static double ResolveLocalSkimSignedOffset(CamPolyline source, JobConfig config, double offset)
        {
            var magnitude = Math.Abs(offset);
            if (!source.IsClosed)
            {
                return config.OpenDefaultSide == OpenOffsetSide.Left
                    ? magnitude
                    : -magnitude;
            }

            var isCounterClockwise = GeometryHelper.IsCounterClockwise(source);
            if (config.Type == PartType.Die)
            {
                return isCounterClockwise
                    ? magnitude
                    : -magnitude;
            }

            return isCounterClockwise
                ? -magnitude
                : magnitude;
        }
        /// <summary>
        /// The dedicated cutoff offset applies only to residual pass 0, when there is no finish cut
        /// and the value is set. Every other case indexes Offsets, so residualPassIndex must be
        /// within its range.
        /// </summary>
        private static double ResolveResidualCutoffPassOffset(JobConfig config, int residualPassIndex)
        {
            if (config.UseFinishCut || residualPassIndex != 0 || !config.ResidualCutoffOffset.HasValue)
            {
                return config.Offsets[residualPassIndex];
            }

            return config.ResidualCutoffOffset.Value;
        }
        /// <summary>
        /// Two configs match only if their JSON, using the cache serializer options, is identical
        /// character for character, so any serialized difference invalidates the cache.
        /// </summary>
        private static bool ToolpathCacheParametersMatch(JobConfig cached, JobConfig requested)
        {
            var cachedJson = JsonSerializer.Serialize(cached, ToolpathCacheConfigJsonOptions);
            var requestedJson = JsonSerializer.Serialize(requested, ToolpathCacheConfigJsonOptions);
            return string.Equals(cachedJson, requestedJson, StringComparison.Ordinal);
        }
        /// <summary>
        /// Requiring both the reason and the exact description lets the refresh methods remove only
        /// pauses they created and leave other events alone.
        /// </summary>
        private static bool IsTabHandlingPauseEvent(MachineEvent? ev)
        {
            return ev != null &&
                   ev.Reason == MachineEventReason.TabHandlingPause &&
                   string.Equals(ev.Description, TabHandlingPauseDescription, StringComparison.Ordinal);
        }
        /// <summary>
        /// The M00 code is compared case-insensitively, while the description must match exactly.
        /// </summary>
        private static bool IsRoughFinishTransitionPauseEvent(MachineEvent? ev)
        {
            return ev != null &&
                   ev.Reason == MachineEventReason.PassTransition &&
                   string.Equals(ev.Code, "M00", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ev.Description, RoughFinishTransitionPauseDescription, StringComparison.Ordinal);
        }
        /// <summary>
        /// Removes earlier transition pauses from every path, then adds one M00 at the first plan
        /// step where traversal moves from group 0 into a later group. This runs only for
        /// rough/finish sorting with all passes output in a single traversal.
        /// </summary>
        internal static void RefreshRoughFinishTransitionPauseEvents(IReadOnlyList<CamPart> parts, JobConfig config)
        {
            foreach (var part in parts)
            {
                if (part?.Paths == null)
                {
                    continue;
                }

                foreach (var path in part.Paths)
                {
                    // Iterating backwards keeps RemoveAt from shifting events that have not been
                    // checked yet.
                    for (var eventIndex = path.Events.Count - 1; eventIndex >= 0; eventIndex--)
                    {
                        if (IsRoughFinishTransitionPauseEvent(path.Events[eventIndex]))
                        {
                            path.Events.RemoveAt(eventIndex);
                        }
                    }
                }
            }

            if (parts.Count == 0 ||
                !IsRoughFinishSortingMode(config.NcSortingMode) ||
                config.NcPassOutputScope != NcPassOutputScope.All ||
                config.RoughFinishNcOutputMode != RoughFinishNcOutputMode.SingleTraversal)
            {
                return;
            }

            var traversalConfig = config.Clone();
            traversalConfig.NcPassOutputScope = NcPassOutputScope.All;
            var plan = NcGenerator.BuildTraversalPlan(parts, traversalConfig);
            // Only the first boundary gets a pause. For groups 0,0,1,1 along the plan, the pause
            // goes on the second step's pass, and the loop returns there.
            for (var index = 1; index < plan.Count; index++)
            {
                var previous = plan[index - 1];
                var current = plan[index];
                var previousGroup = GetRoughFinishTransitionGroup(parts, previous, traversalConfig.NcSortingMode);
                var currentGroup = GetRoughFinishTransitionGroup(parts, current, traversalConfig.NcSortingMode);
                if (previousGroup != 0 || currentGroup <= 0)
                {
                    continue;
                }

                AddRoughFinishTransitionPause(parts[previous.PartIndex].Paths[previous.PassIndex]);
                return;
            }
        }
        /// <summary>
        /// Removes earlier tab pauses, then adds an M00 on the last main pass before the finish
        /// pass of each punch part. Both the job config and the part config must enable tab pauses,
        /// and no-core parts are skipped. Nothing is added unless all passes are output and the
        /// sorting mode is not rough/finish.
        /// </summary>
        internal static void RefreshTabHandlingPauseEvents(IReadOnlyList<CamPart> parts, JobConfig config)
        {
            foreach (var part in parts)
            {
                if (part?.Paths == null)
                {
                    continue;
                }

                foreach (var path in part.Paths)
                {
                    for (var eventIndex = path.Events.Count - 1; eventIndex >= 0; eventIndex--)
                    {
                        if (IsTabHandlingPauseEvent(path.Events[eventIndex]))
                        {
                            path.Events.RemoveAt(eventIndex);
                        }
                    }
                }
            }

            if (parts.Count == 0 ||
                config == null ||
                !config.TabHandlingPauseEnabled ||
                config.NcPassOutputScope != NcPassOutputScope.All ||
                IsRoughFinishSortingMode(config.NcSortingMode))
            {
                return;
            }

            foreach (var part in parts)
            {
                if (part == null || part.Config?.Type != PartType.Punch || !part.Config.TabHandlingPauseEnabled || NcGenerator.IsNoCorePart(part))
                {
                    continue;
                }

                if (part.Paths == null)
                {
                    continue;
                }

                // The main pass count is used as the finish pass index, so at least one main pass
                // and a pass after it must exist.
                var finishPassIndex = NcGenerator.GetMainPassCount(part);
                if (finishPassIndex <= 0 || finishPassIndex >= part.Paths.Count)
                {
                    continue;
                }

                var preFinishPath = part.Paths[finishPassIndex - 1];
                if (preFinishPath == null || preFinishPath.SuppressPause || preFinishPath.NumberOfVertices == 0)
                {
                    continue;
                }

                // A closed path whose first and last points differ pauses at vertex 0, where its
                // closing segment ends. Otherwise the pause goes on the last vertex.
                var pauseVertexIndex = preFinishPath.IsClosed &&
                                       preFinishPath.NumberOfVertices > 1 &&
                                       CamVector2.DistanceSquared(
                                           preFinishPath.GetPointAt(0),
                                           preFinishPath.GetPointAt(preFinishPath.NumberOfVertices - 1)) > 1e-8f
                    ? 0
                    : preFinishPath.NumberOfVertices - 1;
                preFinishPath.Events.Add(new MachineEvent
                {
                    Position = preFinishPath.GetPointAt(pauseVertexIndex),
                    Code = "M00",
                    Description = TabHandlingPauseDescription,
                    VertexIndex = pauseVertexIndex,
                    Reason = MachineEventReason.TabHandlingPause,
                    Anchor = WithVertexHint(BuildPassEndAnchor(), pauseVertexIndex)
                });
            }
        }
        /// <summary>
        /// The sorting mode comes from the UI selection, or from the first part's config when
        /// nothing is selected. The order matters: entry reuse and return marking change the parts
        /// before the pause events are rebuilt.
        /// </summary>
        private void RefreshGeneratedRoughFinishTransitionPauseEvents()
        {
            if (_generatedParts == null || _generatedParts.Count == 0)
            {
                return;
            }

            var mode = CmbNcSortingMode?.SelectedIndex ?? -1;
            var config = (_generatedParts[0].Config ?? new JobConfig()).Clone();
            config.NcSortingMode = mode >= 0 ? NcSortingModeFromUiIndex(mode) : config.NcSortingMode;
            ApplyRoughFinishEntryPathReuseForSorting(_generatedParts, config.NcSortingMode);
            RefreshGeneratedReturnToThreadingHoleBeforeCut();
            RefreshRoughFinishTransitionPauseEvents(_generatedParts, config);
            RefreshTabHandlingPauseEvents(_generatedParts, config);
        }
        /// <summary>
        /// Writes the sorting mode into each part's config and applies the entry path reuse for the
        /// two rough/finish modes. No-core parts are always set to per-part complete, and parts in
        /// other modes are left as they are. Returns true if any reuse changed a part.
        /// </summary>
        internal static bool ApplyRoughFinishEntryPathReuseForSorting(IReadOnlyList<CamPart> parts, NcSortingMode mode)
        {
            if (parts == null || parts.Count == 0)
            {
                return false;
            }

            var modified = false;
            foreach (var part in parts)
            {
                if (part?.Config == null)
                {
                    continue;
                }

                if (NcGenerator.IsNoCorePart(part))
                {
                    part.Config.NcSortingMode = NcSortingMode.PerPartComplete;
                }
                else if (mode == NcSortingMode.PassFirstGrouping)
                {
                    part.Config.NcSortingMode = mode;
                    modified |= ApplyPassFirstFinishEntryPathReuse(part);
                }
                else if (mode == NcSortingMode.TwoStageByPart)
                {
                    part.Config.NcSortingMode = mode;
                    modified |= ApplyTwoStageEntryPathReuse(part);
                }
            }

            return modified;
        }
        /// <summary>
        /// Maps a plan step to its rough/finish group, where group 0 is the first stage. In
        /// two-stage mode, first-stage passes are group 0 and all other steps, including
        /// out-of-range part indices, are group 1. Other modes use the pass index.
        /// </summary>
        private static int GetRoughFinishTransitionGroup(
            IReadOnlyList<CamPart> parts,
            (int PartIndex, int PassIndex) step,
            NcSortingMode mode)
        {
            if (mode == NcSortingMode.TwoStageByPart)
            {
                return step.PartIndex >= 0 &&
                       step.PartIndex < parts.Count &&
                       NcGenerator.IsTwoStageFirstStagePass(parts[step.PartIndex], step.PassIndex)
                    ? 0
                    : 1;
            }

            // In pass-first grouping, when the die pre-cut check holds for pass 1, passes above 1
            // move down one group, so the pre-cut remainder (pass 1) and the pass after it form
            // one group, as in NcGenerator's pass-first groups.
            if (mode == NcSortingMode.PassFirstGrouping &&
                step.PartIndex >= 0 &&
                step.PartIndex < parts.Count &&
                NcGenerator.IsDiePreCutRemainingMainPass(parts[step.PartIndex], 1) &&
                step.PassIndex > 1)
            {
                return step.PassIndex - 1;
            }

            return step.PassIndex;
        }
        /// <summary>
        /// Does nothing if the path already has an M00 anchored at the pass end or on the chosen
        /// vertex, so the traversal never stops twice at the same place.
        /// </summary>
        private static void AddRoughFinishTransitionPause(CamPolyline? path)
        {
            if (path == null || path.SuppressPause || path.NumberOfVertices == 0)
            {
                return;
            }

            var pauseVertexIndex = path.IsClosed &&
                                   path.NumberOfVertices > 1 &&
                                   CamVector2.DistanceSquared(
                                       path.GetPointAt(0),
                                       path.GetPointAt(path.NumberOfVertices - 1)) > 1e-8f
                ? 0
                : path.NumberOfVertices - 1;
            foreach (var ev in path.Events)
            {
                if (string.Equals(ev.Code, "M00", StringComparison.OrdinalIgnoreCase) &&
                    (ev.Anchor.Domain == PathAnchorDomain.PassEnd || ev.VertexIndex == pauseVertexIndex))
                {
                    return;
                }
            }

            var transitionEvent = new MachineEvent
            {
                Position = path.GetPointAt(pauseVertexIndex),
                Code = "M00",
                Description = RoughFinishTransitionPauseDescription,
                VertexIndex = pauseVertexIndex,
                Reason = MachineEventReason.PassTransition,
                Anchor = WithVertexHint(BuildPassEndAnchor(), pauseVertexIndex)
            };
            path.Events.Add(transitionEvent);
        }
        /// <summary>
        /// Reads the config from the UI controls, not from the generated parts.
        /// </summary>
        private void RefreshGeneratedReturnToThreadingHoleBeforeCut()
        {
            ApplyReturnToThreadingHoleBeforeCut(_generatedParts, GetJobConfigFromUI());
        }
        /// <summary>
        /// Marks the pass of each part's last plan step that is followed by a cut-wire transition,
        /// or is the final step. The third argument is true for second-stage punch passes in
        /// two-stage sorting and for every sorting mode that is not rough/finish.
        /// </summary>
        private void ApplyReturnToThreadingHoleBeforeCut(IReadOnlyList<CamPart> parts, JobConfig config)
        {
            if (parts == null || parts.Count == 0 || config == null)
            {
                return;
            }

            if (!config.ReturnToThreadingHoleBeforeCut)
            {
                return;
            }

            var traversalConfig = config.Clone();
            traversalConfig.NcPassOutputScope = NcPassOutputScope.All;
            var plan = NcGenerator.BuildTraversalPlan(parts, traversalConfig);
            // Later plan steps overwrite earlier ones, so the dictionary holds the last step index
            // of each part.
            var lastStepByPart = new Dictionary<int, int>();
            for (var index = 0; index < plan.Count; index++)
            {
                lastStepByPart[plan[index].PartIndex] = index;
            }

            for (var index = 0; index < plan.Count; index++)
            {
                var isLastStepForPart = lastStepByPart.TryGetValue(plan[index].PartIndex, out var lastIndex) && index == lastIndex;
                // The final step counts as a transition on its own, which also keeps plan[index +
                // 1] from being read past the end.
                var isCutTransition = index == plan.Count - 1 ||
                                      NcGenerator.RequiresCutWireTransition(parts, traversalConfig, plan[index], plan[index + 1]);
                if (!isCutTransition || !isLastStepForPart)
                {
                    continue;
                }

                var part = parts[plan[index].PartIndex];
                if (IsSerialCutTransitionWithoutWire(parts, plan, index, traversalConfig))
                {
                    continue;
                }

                var skipCloseWire = traversalConfig.NcSortingMode == NcSortingMode.TwoStageByPart &&
                                    part.Config?.Type == PartType.Punch &&
                                    !NcGenerator.IsTwoStageFirstStagePass(part, plan[index].PassIndex);
                ApplyReturnBeforeCutToPass(
                    part,
                    plan[index].PassIndex,
                    skipCloseWire || !IsRoughFinishSortingMode(traversalConfig.NcSortingMode));
            }
        }
        /// <summary>
        /// True when per-part complete sorting allows serial punch cutting and the next step is
        /// pass 0 of a different part in the same serial cluster, joined by a connector of at least
        /// two vertices. In that case the part change needs no wire cut.
        /// </summary>
        private static bool IsSerialCutTransitionWithoutWire(
            IReadOnlyList<CamPart> parts,
            IReadOnlyList<(int PartIndex, int PassIndex)> plan,
            int index,
            JobConfig config)
        {
            if (index + 1 >= plan.Count ||
                !config.AllowSerialPunchCut ||
                config.NcSortingMode != NcSortingMode.PerPartComplete)
            {
                return false;
            }

            var current = plan[index];
            var next = plan[index + 1];
            if (current.PartIndex == next.PartIndex || next.PassIndex != 0)
            {
                return false;
            }

            var currentPart = parts[current.PartIndex];
            var nextPart = parts[next.PartIndex];
            return currentPart.SerialCutClusterId is { } currentCluster &&
                   nextPart.SerialCutClusterId is { } nextCluster &&
                   currentCluster == nextCluster &&
                   nextPart.SerialConnectorFromPrevious != null &&
                   nextPart.SerialConnectorFromPrevious.NumberOfVertices >= 2;
        }
    }
}

/*
 * Rebuilds the lead-in at the start of a part's first bottom and top wire paths so each one begins
 * at a threading point, steps to a die center reference, and then follows the original contour.
 * ApplyUKeyDieCenterReferenceThreadingLead picks the bottom and top points and calls
 * RebuildUKeyDieCenterReferenceLeadPath once per path. That method drops any matching or stale
 * lead vertices at the front, writes the new prefix, copies the rest of the contour, and remaps
 * vertex-based indices and events onto the new vertex list. Point equality throughout uses a
 * squared-distance tolerance of 1.0e-8, which is a distance of 1.0e-4.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using netDxf;
using HelixToolkit.Wpf;
using WireEdmAlgo;
using Point = System.Windows.Point;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using MessageBox = System.Windows.MessageBox;
using Microsoft.VisualBasic.FileIO;
using Path = System.IO.Path;

namespace CalneDex;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing unless the flag is set, both first paths exist and both center references are
    /// known. It replaces Paths[0] and TopPaths[0] and leaves every other path untouched.
    /// </summary>
    private static void ApplyUKeyDieCenterReferenceThreadingLead(CamPart part)
    {
        if (part?.UKeyDieCenterReference != true || part.Paths.Count == 0 || part.TopPaths is null || part.TopPaths.Count == 0 ||
            part.UKeyBottomCenterReference is null || part.UKeyTopCenterReference is null)
        {
            return;
        }

        // The bottom thread point B takes priority over the part's existing threading hole point.
        // If neither is set, the method returns before changing anything.
        CamVector2? threadPoint = part.UKeyBottomThreadPointB ?? part.ThreadingHolePoint;
        if (threadPoint is null)
        {
            return;
        }

        CamVector2? topThreadPoint = part.UKeyTopThreadPointT;
        // When there is no separate top thread point T, the top path threads at the same XY as the
        // bottom.
        CamVector2 top = topThreadPoint ?? threadPoint.Value;
        // The center step is dropped only when both bottom and top thread points sit on their
        // center references. Passing the same flag to both rebuilds gives both paths the same
        // prefix length: two vertices each, or one each when both coincide.
        bool bothThreadAtCenterReference =
            CamVector2.DistanceSquared(threadPoint.Value, part.UKeyBottomCenterReference.Value) <= 1.0e-8f &&
            CamVector2.DistanceSquared(top, part.UKeyTopCenterReference.Value) <= 1.0e-8f;
        part.Paths[0] = RebuildUKeyDieCenterReferenceLeadPath(
            part.Paths[0],
            threadPoint.Value,
            part.UKeyBottomCenterReference.Value,
            !bothThreadAtCenterReference);
        part.TopPaths[0] = RebuildUKeyDieCenterReferenceLeadPath(
            part.TopPaths[0],
            top,
            part.UKeyTopCenterReference.Value,
            !bothThreadAtCenterReference);
        // Stores the chosen bottom point, including when it came from UKeyBottomThreadPointB.
        part.ThreadingHolePoint = threadPoint.Value;
    }

    /// <summary>
    /// Returns a new open polyline and leaves source unchanged. The contour start, end and pause
    /// indices, skim segments and events are translated from source vertex numbers to rebuilt ones.
    /// </summary>
    private static CamPolyline RebuildUKeyDieCenterReferenceLeadPath(
        CamPolyline source,
        CamVector2 threadPoint,
        CamVector2 centerPoint,
        bool keepCoincidentCenterStep)
    {
        int skippedCount = 0;
        bool sawCenterCoincidentPrefixVertex = false;
        // Up to two leading vertices are treated as an existing lead: first one at the thread
        // point, then one at the center point.
        if (source.NumberOfVertices > skippedCount &&
            CamVector2.DistanceSquared(source.GetPointAt(skippedCount), threadPoint) <= 1.0e-8f)
        {
            skippedCount++;
        }

        if (source.NumberOfVertices > skippedCount &&
            CamVector2.DistanceSquared(source.GetPointAt(skippedCount), centerPoint) <= 1.0e-8f)
        {
            skippedCount++;
            sawCenterCoincidentPrefixVertex = true;
        }

        // If a center vertex was found and the contour starts later, every vertex before
        // ContourStartIndex is also dropped as an old lead. For example, with source [T, C, L,
        // S...] and ContourStartIndex 3, copying begins at index 3.
        int contourSkippedCount = skippedCount;
        if (sawCenterCoincidentPrefixVertex &&
            source.ContourStartIndex > contourSkippedCount &&
            source.ContourStartIndex < source.NumberOfVertices)
        {
            contourSkippedCount = source.ContourStartIndex;
        }
        else if (source.NumberOfVertices > contourSkippedCount &&
            CamVector2.DistanceSquared(source.GetPointAt(contourSkippedCount), threadPoint) <= 1.0e-8f)
        {
            // Without a center match, a further thread-point vertex is skipped. After that, any
            // remaining lead up to ContourStartIndex is skipped as well.
            contourSkippedCount++;
            if (source.ContourStartIndex > contourSkippedCount &&
                source.ContourStartIndex < source.NumberOfVertices)
            {
                contourSkippedCount = source.ContourStartIndex;
            }
        }

        // The rebuilt path is always open, because it starts with a lead. Flags and CAD attributes
        // are copied, and the sync point list is copied into a new list.
        var rebuilt = new CamPolyline
        {
            IsClosed = false,
            IsAuxiliaryGraphic = source.IsAuxiliaryGraphic,
            CadColor = source.CadColor,
            CadLinetype = source.CadLinetype,
            CadLinetypePattern = source.CadLinetypePattern,
            ContourDirIsCCW = source.ContourDirIsCCW,
            OpenCompIsLeft = source.OpenCompIsLeft,
            OpenPauseAtEnd = source.OpenPauseAtEnd,
            OpenPauseAnchor = source.OpenPauseAnchor,
            OpenLogicalIndex = source.OpenLogicalIndex,
            OpenUseLeadCondition = source.OpenUseLeadCondition,
            SuppressPause = source.SuppressPause,
            HasLocalNoCoreBody = source.HasLocalNoCoreBody,
            HasPreDrawnLead = source.HasPreDrawnLead,
            ExplicitThreadingHole = source.ExplicitThreadingHole,
            ExplicitCutInPoint = source.ExplicitCutInPoint,
            ControllerExitOuterPoint = source.ControllerExitOuterPoint,
            SyncOriginalVertexPoints = source.SyncOriginalVertexPoints?.ToList()
        };

        // The prefix is always the thread point, then the center point. The center point is added
        // when the flag requires it or when it lies apart from the thread point.
        AddUKeyDieCenterReferenceLeadVertex(rebuilt, threadPoint);
        if (keepCoincidentCenterStep || CamVector2.DistanceSquared(threadPoint, centerPoint) > 1.0e-8f)
        {
            AddUKeyDieCenterReferenceLeadVertex(rebuilt, centerPoint);
        }

        // sourceToRebuilt entries below contourSkippedCount stay 0 and are never read, because the
        // lookup only uses indices at or after the skip count.
        int prefixCount = rebuilt.NumberOfVertices;
        int[] sourceToRebuilt = new int[source.NumberOfVertices];
        for (int i = contourSkippedCount; i < source.NumberOfVertices; i++)
        {
            CamVector2 point = source.GetPointAt(i);
            // A source vertex that coincides with the last rebuilt vertex is merged into it
            // instead of being added as a zero-length segment. Its source index then maps to that
            // earlier vertex.
            if (rebuilt.NumberOfVertices > 0 &&
                CamVector2.DistanceSquared(rebuilt.GetPointAt(rebuilt.NumberOfVertices - 1), point) <= 1.0e-8f)
            {
                int previousIndex = rebuilt.NumberOfVertices - 1;
                sourceToRebuilt[i] = previousIndex;
                // The merged vertex takes on the source vertex's bulge and join pair, except when
                // it is the last vertex of an open source, which starts no segment.
                if (i < source.NumberOfVertices - 1 || source.IsClosed)
                {
                    rebuilt.SetBulgeAt(previousIndex, source.GetBulgeAt(i));
                    if (source.TryGetJoinPairAt(i, out CamVector2 joinStart, out CamVector2 joinEnd))
                    {
                        rebuilt.SetJoinPairAt(previousIndex, joinStart, joinEnd);
                    }
                }

                continue;
            }

            rebuilt.AddVertex(point.X, point.Y, source.GetBulgeAt(i));
            int vertexIndex = rebuilt.NumberOfVertices - 1;
            sourceToRebuilt[i] = vertexIndex;
            if (source.TryGetJoinPairAt(i, out CamVector2 oldJoinStart, out CamVector2 oldJoinEnd))
            {
                rebuilt.SetJoinPairAt(vertexIndex, oldJoinStart, oldJoinEnd);
            }
            else
            {
                // A vertex without a join pair gets a degenerate pair at its own point, as the
                // prefix vertices do.
                rebuilt.SetJoinPairAt(vertexIndex, point, point);
            }
        }

        // Indices inside the copied range use the exact map. Indices that fall in the dropped lead
        // or outside the source use the positional fallback.
        rebuilt.ContourStartIndex = LookupUKeyDieCenterReferenceLeadIndex(
            source.ContourStartIndex,
            contourSkippedCount,
            sourceToRebuilt,
            MapUKeyDieCenterReferenceLeadIndex(
            source.ContourStartIndex,
            source,
            contourSkippedCount,
            prefixCount,
            rebuilt.NumberOfVertices,
            threadPoint,
            centerPoint));
        rebuilt.ContourEndIndex = LookupUKeyDieCenterReferenceLeadIndex(
            source.ContourEndIndex,
            contourSkippedCount,
            sourceToRebuilt,
            MapUKeyDieCenterReferenceLeadIndex(
            source.ContourEndIndex,
            source,
            contourSkippedCount,
            prefixCount,
            rebuilt.NumberOfVertices,
            threadPoint,
            centerPoint));
        rebuilt.OpenPauseIndex = LookupUKeyDieCenterReferenceLeadIndex(
            source.OpenPauseIndex,
            contourSkippedCount,
            sourceToRebuilt,
            MapUKeyDieCenterReferenceLeadIndex(
            source.OpenPauseIndex,
            source,
            contourSkippedCount,
            prefixCount,
            rebuilt.NumberOfVertices,
            threadPoint,
            centerPoint));
        // The controller entry point becomes the thread point. ControllerExitOuterPoint is kept
        // from the source.
        rebuilt.ControllerEntryOuterPoint = threadPoint;

        foreach (int segmentIndex in source.LocalSkimSegmentIndices)
        {
            // Skim segments that belong to the dropped lead are discarded rather than remapped.
            if (segmentIndex >= contourSkippedCount)
            {
                rebuilt.LocalSkimSegmentIndices.Add(LookupUKeyDieCenterReferenceLeadIndex(
                    segmentIndex,
                    contourSkippedCount,
                    sourceToRebuilt,
                    prefixCount + segmentIndex - contourSkippedCount));
            }
        }

        foreach (MachineEvent machineEvent in source.Events)
        {
            int mappedIndex = LookupUKeyDieCenterReferenceLeadIndex(
                machineEvent.VertexIndex,
                contourSkippedCount,
                sourceToRebuilt,
                MapUKeyDieCenterReferenceLeadIndex(
                machineEvent.VertexIndex,
                source,
                contourSkippedCount,
                prefixCount,
                rebuilt.NumberOfVertices,
                threadPoint,
                centerPoint));
            // Events whose mapped index lies beyond the rebuilt vertices are left out.
            if (mappedIndex >= rebuilt.NumberOfVertices)
            {
                continue;
            }

            // The event position moves to its mapped vertex. It keeps its old position only when
            // the index is negative.
            rebuilt.Events.Add(new MachineEvent
            {
                Position = mappedIndex >= 0 ? rebuilt.GetPointAt(mappedIndex) : machineEvent.Position,
                Code = machineEvent.Code,
                Description = machineEvent.Description,
                VertexIndex = mappedIndex,
                Reason = machineEvent.Reason,
                Anchor = machineEvent.Anchor
            });
        }

        return rebuilt;
    }

    /// <summary>
    /// The exact map is used only for indices at or after skippedCount and inside the source.
    /// Anything else returns the caller's fallback.
    /// </summary>
    private static int LookupUKeyDieCenterReferenceLeadIndex(
        int sourceIndex,
        int skippedCount,
        int[] sourceToRebuilt,
        int fallbackIndex)
    {
        return sourceIndex >= skippedCount && sourceIndex < sourceToRebuilt.Length
            ? sourceToRebuilt[sourceIndex]
            : fallbackIndex;
    }

    /// <summary>
    /// A lead vertex is a straight, zero-bulge vertex with a degenerate join pair at the point
    /// itself.
    /// </summary>
    private static void AddUKeyDieCenterReferenceLeadVertex(CamPolyline path, CamVector2 point)
    {
        path.AddVertex(point.X, point.Y, 0d);
        int vertexIndex = path.NumberOfVertices - 1;
        path.SetJoinPairAt(vertexIndex, point, point);
    }

    /// <summary>
    /// Gives a rebuilt index for a source index by position alone, clamped to the last rebuilt
    /// vertex.
    /// </summary>
    private static int MapUKeyDieCenterReferenceLeadIndex(
        int sourceIndex,
        CamPolyline source,
        int skippedCount,
        int prefixCount,
        int rebuiltCount,
        CamVector2 threadPoint,
        CamVector2 centerPoint)
    {
        // A negative index stays -1, so unset indices remain unset.
        if (sourceIndex < 0 || rebuiltCount == 0)
        {
            return -1;
        }

        // A vertex from the dropped lead maps to the matching prefix vertex: a thread-point match
        // goes to 0 and a center match goes to the last prefix vertex.
        if (sourceIndex < skippedCount && sourceIndex < source.NumberOfVertices)
        {
            CamVector2 point = source.GetPointAt(sourceIndex);
            if (CamVector2.DistanceSquared(point, threadPoint) <= 1.0e-8f)
            {
                return 0;
            }

            if (CamVector2.DistanceSquared(point, centerPoint) <= 1.0e-8f)
            {
                return Math.Min(prefixCount - 1, rebuiltCount - 1);
            }

            // Any other dropped lead vertex maps to the first copied contour vertex. In the [T, C,
            // L, S...] example, L at index 2 maps to rebuilt index 2, which is S.
            return Math.Min(prefixCount, rebuiltCount - 1);
        }

        // Shifts by the prefix length. For example, with prefixCount 2 and skippedCount 3, source
        // index 5 maps to 4, clamped to the last rebuilt vertex.
        return Math.Min(prefixCount + sourceIndex - skippedCount, rebuiltCount - 1);
    }
}

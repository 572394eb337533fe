/*
 * Builds and checks the planar toolpaths for a four-axis no-core operation. Closed offsets that
 * have shrunk to a line or a point are turned into open two-point paths or repeated-point paths,
 * and combined contour passes are trimmed to their contour range. A stage-3 preview is then
 * extended with a threading lead at its front and with connectors between consecutive segments.
 * Segments, BottomPaths and TopPaths are edited together so that index i in each list refers to
 * the same segment. Diagnostics look for self-crossings, pairwise crossings, boundary escapes and
 * line-like paths, and every message passes through one logger that shares a capped counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mouse = System.Windows.Input.Mouse;
using Cursors = System.Windows.Input.Cursors;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using HelixToolkit.Wpf;
using Clipper2Lib;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maximum number of crossing-diagnostic messages written per instance; the message that
        /// reaches this count is followed by one suppression notice.
        /// </summary>
        private const int FourAxisNoCoreCrossDiagLogLimit = 18;
        /// <summary>
        /// Number of messages already written by Log4AxisNoCoreCrossDiag; every diagnostic method
        /// below draws on this one budget.
        /// </summary>
        private int _fourAxisNoCoreCrossDiagLogCount;
        /// <summary>
        /// Squared-length tolerance, so a vector shorter than about 1e-6 counts as degenerate; it
        /// guards the divisions and line definitions that use an axis.
        /// </summary>
        private const double SimulationSweepAreaTolSq = 1e-12;

        /// <summary>
        /// Detects a closed path whose vertices all lie close to a single segment and replaces it
        /// with an open two-vertex path between its two farthest vertices. It returns false when
        /// the path is open or has fewer than 2 vertices, when its diameter is too small, or when
        /// any vertex strays from that segment.
        /// </summary>
        private static bool TryConvertCollapsedCenterlineToOpenPath(CamPolyline path, double step, out CamPolyline openPath)
        {
            openPath = null;
            if (!path.IsClosed || path.NumberOfVertices < 2)
            {
                return false;
            }

            // O(n²) search for the farthest vertex pair. The strict comparison keeps the first
            // pair found at the maximum; for (0,0),(5,0),(2,0.001) it picks indices 0 and 1 with
            // diameterSq 25.
            int index0 = 0;
            int index1 = 0;
            double diameterSq = 0.0;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                CamVector2 point = path.GetPointAt(i);
                for (int j = i + 1; j < path.NumberOfVertices; j++)
                {
                    double distSq = CamVector2.DistanceSquared(point, path.GetPointAt(j));
                    if (distSq <= diameterSq)
                    {
                        continue;
                    }
                    diameterSq = distSq;
                    index0 = i;
                    index1 = j;
                }
            }

            // The diameter must exceed the larger of 0.01 and 1% of step. For step 2 the threshold
            // is 0.02 (0.0004 squared), and anything at or below it is left for the point-path
            // handling elsewhere.
            double diameterThreshold = Math.Max(0.01, step * 0.01);
            if (diameterSq <= (diameterThreshold * diameterThreshold))
            {
                return false;
            }

            CamVector2 start = path.GetPointAt(index0);
            CamVector2 end = path.GetPointAt(index1);
            CamVector2 axis = end - start;
            double axisLenSq = axis.LengthSquared();
            if (axisLenSq <= SimulationSweepAreaTolSq)
            {
                return false;
            }

            // Vertices may lie at most max(0.02, 2% of step) from the axis segment; with step 1
            // the limit is 0.02, or 0.0004 squared.
            double collinearTol = Math.Max(0.02, step * 0.02);
            double collinearTolSq = collinearTol * collinearTol;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                CamVector2 point = path.GetPointAt(i);
                // The projection parameter is clamped to [0,1], so vertices past either end are
                // measured to that endpoint. With start (0,0), end (5,0) and point (2,0.01), param
                // is 0.4, the projection is (2,0) and the squared distance 0.0001 passes with step
                // 1.
                double param = CamVector2.Dot(point - start, axis) / axisLenSq;
                param = Math.Clamp(param, 0.0, 1.0);
                CamVector2 projected = start + axis * (float)param;
                if (CamVector2.DistanceSquared(point, projected) > collinearTolSq)
                {
                    return false;
                }
            }

            // The open replacement keeps the source's SuppressPause. Each endpoint uses itself as
            // both join points, and the contour range spans both vertices.
            openPath = new CamPolyline
            {
                IsClosed = false,
                SuppressPause = path.SuppressPause
            };
            openPath.AddVertex(start.X, start.Y, 0.0);
            openPath.SetJoinPairAt(0, start, start);
            openPath.AddVertex(end.X, end.Y, 0.0);
            openPath.SetJoinPairAt(1, end, end);
            openPath.ContourStartIndex = 0;
            openPath.ContourEndIndex = 1;
            return true;
        }

        /// <summary>
        /// Builds a closed collapsed companion path for a closed source with at least 3 vertices.
        /// When the progressive builder yields at most one vertex, the result is rebuilt as a
        /// repeated-point path at that vertex, or at an interior anchor of the source if there is
        /// no vertex. That point path borrows its size and join pairs from referenceContour when
        /// one is given, and otherwise takes its size from the source.
        /// </summary>
        private bool TryBuild4AxisCollapsedOffsetPathWithReference(CamPolyline source, double step, CamPolyline referenceContour, out CamPolyline path)
        {
            path = null;
            if (!source.IsClosed || source.NumberOfVertices < 3)
            {
                return false;
            }

            // sourceTol has a floor of 1e-6, so a zero or negative step still passes a positive
            // tolerance, while collapseTol is only clamped at zero.
            double sourceTol = Math.Max(1e-6, step);
            double collapseTol = Math.Max(0.0, step);
            path = Build4AxisNoCoreProgressiveCollapsedCompanionPath(source, sourceTol, collapseTol, referenceContour);
            if (path.NumberOfVertices <= 1)
            {
                CamVector2 anchor = path.NumberOfVertices == 1
                    ? path.GetPointAt(0)
                    : Resolve4AxisNoCoreCollapsedInteriorAnchor(source, step);
                path = referenceContour != null
                    ? Build4AxisCollapsedPointPathWithReference(anchor, referenceContour)
                    : Build4AxisNoCoreCollapsedPointPath(anchor, source.NumberOfVertices, true);
            }

            // Every branch ends up closed, with pauses suppressed and a contour range over all
            // vertices. The out path is set even when the method returns false for having fewer
            // than 2 vertices.
            path.IsClosed = true;
            path.SuppressPause = true;
            path.ContourStartIndex = 0;
            path.ContourEndIndex = path.NumberOfVertices - 1;
            return path.NumberOfVertices >= 2;
        }

        /// <summary>
        /// Every vertex is the same point, and the count is max(2, reference vertex count), so a
        /// reference with 0 or 1 vertices still yields 2 vertices. Join pairs are copied index by
        /// index from the reference where it has them; otherwise the point itself is used.
        /// </summary>
        private static CamPolyline Build4AxisCollapsedPointPathWithReference(CamVector2 point, CamPolyline referenceContour)
        {
            int count = Math.Max(2, referenceContour.NumberOfVertices);
            var path = new CamPolyline { IsClosed = true, SuppressPause = true };
            for (int i = 0; i < count; i++)
            {
                path.AddVertex(point.X, point.Y, 0.0);
                if (i < referenceContour.NumberOfVertices &&
                    referenceContour.TryGetJoinPairAt(i, out CamVector2 frontJoin, out CamVector2 backJoin))
                {
                    path.SetJoinPairAt(i, frontJoin, backJoin);
                }
                else
                {
                    path.SetJoinPairAt(i, point, point);
                }
            }

            path.ContourStartIndex = 0;
            path.ContourEndIndex = count - 1;
            return path;
        }

        /// <summary>
        /// Copies the inclusive range ContourStartIndex..ContourEndIndex into a new closed
        /// polyline. Both indices are clamped to [0, last]; for 5 vertices with start -3 and end 10
        /// the range becomes 0..4. It returns null for a null or one-vertex pass, for a reversed
        /// range, or when the range holds a single vertex.
        /// </summary>
        private static CamPolyline ExtractContourSection(CamPolyline pass)
        {
            if (pass == null || pass.NumberOfVertices < 2)
            {
                return null;
            }

            int maxIndex = pass.NumberOfVertices - 1;
            int startIndex = Math.Max(0, Math.Min(pass.ContourStartIndex, maxIndex));
            int endIndex = Math.Max(0, Math.Min(pass.ContourEndIndex, maxIndex));
            if (endIndex < startIndex)
            {
                return null;
            }

            var contour = new CamPolyline
            {
                IsClosed = true,
                SuppressPause = true
            };

            for (int i = startIndex; i <= endIndex; i++)
            {
                CamVector2 point = pass.GetPointAt(i);
                // The last copied vertex gets bulge 0, so the edge that closes the new contour
                // back to its first vertex is straight rather than taking the source's next arc.
                double bulge = i < endIndex ? pass.GetBulgeAt(i) : 0.0;
                contour.AddVertex(point.X, point.Y, bulge);
                int newIndex = contour.NumberOfVertices - 1;
                // A vertex without a stored join pair uses the point itself for both join points.
                if (pass.TryGetJoinPairAt(i, out CamVector2 frontJoin, out CamVector2 backJoin))
                {
                    contour.SetJoinPairAt(newIndex, frontJoin, backJoin);
                }
                else
                {
                    contour.SetJoinPairAt(newIndex, point, point);
                }
            }

            if (contour.NumberOfVertices < 2)
            {
                return null;
            }

            contour.ContourStartIndex = 0;
            contour.ContourEndIndex = contour.NumberOfVertices - 1;
            return contour;
        }

        /// <summary>
        /// Normalizes a combined contour pass in three steps: the contour section if one can be
        /// extracted, otherwise an expanded single-point path when the range names one vertex, and
        /// otherwise a clone covering the whole pass. It returns null only for a null or empty
        /// pass.
        /// </summary>
        private static CamPolyline Normalize4AxisNoCoreCombinedContourPass(CamPolyline pass)
        {
            if (pass == null || pass.NumberOfVertices == 0)
            {
                return null;
            }

            CamPolyline section = ExtractContourSection(pass);
            if (section != null)
            {
                return section;
            }

            // This branch is reached only when the section failed. It handles a valid range with
            // start equal to end; for example, 4 vertices with start = end = 2 give 4 copies of
            // vertex 2 carrying the join pairs of vertices 0 to 3.
            int lastIndex = pass.NumberOfVertices - 1;
            if (pass.ContourStartIndex >= 0 &&
                pass.ContourStartIndex <= lastIndex &&
                pass.ContourEndIndex == pass.ContourStartIndex)
            {
                int singleIndex = pass.ContourStartIndex;
                CamVector2 singlePoint = pass.GetPointAt(singleIndex);
                int count = Math.Max(2, pass.NumberOfVertices);
                var expanded = new CamPolyline
                {
                    IsClosed = pass.IsClosed,
                    SuppressPause = true,
                    ContourDirIsCCW = pass.ContourDirIsCCW,
                    OpenCompIsLeft = pass.OpenCompIsLeft
                };
                for (int i = 0; i < count; i++)
                {
                    expanded.AddVertex(singlePoint.X, singlePoint.Y, 0.0);
                    // The clamp matters only for a one-vertex pass, whose second expanded vertex
                    // reuses the join pair of vertex 0.
                    int sourceIndex = Math.Min(i, lastIndex);
                    if (pass.TryGetJoinPairAt(sourceIndex, out CamVector2 frontJoin, out CamVector2 backJoin))
                    {
                        expanded.SetJoinPairAt(i, frontJoin, backJoin);
                    }
                    else
                    {
                        expanded.SetJoinPairAt(i, singlePoint, singlePoint);
                    }
                }

                expanded.ContourStartIndex = 0;
                expanded.ContourEndIndex = expanded.NumberOfVertices - 1;
                return expanded;
            }

            // Remaining cases, such as out-of-range or reversed indices, keep the whole pass as
            // the contour.
            CamPolyline fallback = GeometryHelper.ClonePolyline(pass);
            fallback.SuppressPause = true;
            fallback.ContourStartIndex = 0;
            fallback.ContourEndIndex = fallback.NumberOfVertices - 1;
            return fallback;
        }

        /// <summary>
        /// Prepends a ThreadingLead segment whose bottom and top paths run from the lead start on
        /// each side to the first vertex of the first bottom or top path. A center reference point
        /// may be inserted between them. Nothing is added when either side has no paths or an empty
        /// first path, or when both lead starts already coincide with their first vertices within
        /// 0.0001.
        /// </summary>
        private static void Add4AxisNoCoreStage3ThreadingLead(
            FourAxisNoCoreStage3Preview stage3,
            IReadOnlyList<RefLine> referenceLines,
            CamVector2? bottomCenterReference = null,
            CamVector2? topCenterReference = null)
        {
            if (stage3.BottomPaths.Count == 0 || stage3.TopPaths.Count == 0)
            {
                return;
            }

            CamPolyline firstBottom = stage3.BottomPaths[0];
            CamPolyline firstTop = stage3.TopPaths[0];
            if (firstBottom.NumberOfVertices == 0 || firstTop.NumberOfVertices == 0)
            {
                return;
            }

            CamVector2 firstBottomPoint = firstBottom.GetPointAt(0);
            CamVector2 firstTopPoint = firstTop.GetPointAt(0);
            RefLine bottomEntryLine = Find4AxisNoCoreReferenceLine(referenceLines, "L_in_bottom");
            RefLine topEntryLine = Find4AxisNoCoreReferenceLine(referenceLines, "L_in_top");
            // The lead start is whatever IntersectPolylineWithLine returns for the first path, its
            // first vertex, the thread point and the labelled entry line. The check below treats a
            // start equal to the first vertex as no lead.
            CamVector2 bottomLeadStart = IntersectPolylineWithLine(firstBottom, firstBottomPoint, stage3.BottomThreadPoint, bottomEntryLine);
            // Without an explicit center reference, the center falls back to the first vertex,
            // which disables the anchor on that side.
            CamVector2 bottomCenterPoint = bottomCenterReference ?? firstBottomPoint;
            CamVector2 topLeadStart = IntersectPolylineWithLine(firstTop, firstTopPoint, stage3.TopThreadPoint, topEntryLine);
            CamVector2 topCenterPoint = topCenterReference ?? firstTopPoint;
            if (CamVector2.DistanceSquared(bottomLeadStart, firstBottomPoint) <= 0.0001f * 0.0001f &&
                CamVector2.DistanceSquared(topLeadStart, firstTopPoint) <= 0.0001f * 0.0001f)
            {
                return;
            }

            var bottomLead = new CamPolyline { IsClosed = false, SuppressPause = true };
            var topLead = new CamPolyline { IsClosed = false, SuppressPause = true };
            // True when either side has a center distinct from both its lead start and its first
            // vertex. The anchor is then added on both sides, so the two leads always have the
            // same vertex count. If only the bottom center is distinct, the top lead gets a middle
            // vertex equal to its end.
            bool insertCenterAnchor =
                (CamVector2.DistanceSquared(bottomLeadStart, bottomCenterPoint) > 0.0001f * 0.0001f &&
                 CamVector2.DistanceSquared(bottomCenterPoint, firstBottomPoint) > 0.0001f * 0.0001f) ||
                (CamVector2.DistanceSquared(topLeadStart, topCenterPoint) > 0.0001f * 0.0001f &&
                 CamVector2.DistanceSquared(topCenterPoint, firstTopPoint) > 0.0001f * 0.0001f);
            bottomLead.AddVertex(bottomLeadStart.X, bottomLeadStart.Y, 0.0);
            if (insertCenterAnchor)
            {
                bottomLead.AddVertex(bottomCenterPoint.X, bottomCenterPoint.Y, 0.0);
            }
            bottomLead.AddVertex(firstBottomPoint.X, firstBottomPoint.Y, 0.0);
            topLead.AddVertex(topLeadStart.X, topLeadStart.Y, 0.0);
            if (insertCenterAnchor)
            {
                topLead.AddVertex(topCenterPoint.X, topCenterPoint.Y, 0.0);
            }
            topLead.AddVertex(firstTopPoint.X, firstTopPoint.Y, 0.0);
            // Each lead has at least 2 vertices, so the contour range is the whole lead.
            bottomLead.ContourStartIndex = 0;
            bottomLead.ContourEndIndex = Math.Max(0, bottomLead.NumberOfVertices - 1);
            topLead.ContourStartIndex = 0;
            topLead.ContourEndIndex = Math.Max(0, topLead.NumberOfVertices - 1);

            var segment = new FourAxisNoCoreStage3Segment
            {
                Source = FourAxisNoCoreStage3Source.ThreadingLead,
                BottomPath = bottomLead,
                TopPath = topLead
            };
            // Inserting at index 0 of all three lists keeps Segments[i], BottomPaths[i] and
            // TopPaths[i] aligned.
            stage3.Segments.Insert(0, segment);
            stage3.BottomPaths.Insert(0, bottomLead);
            stage3.TopPaths.Insert(0, topLead);
        }

        /// <summary>
        /// True when the point is within 0.001 of the line through the lead's endpoints and its
        /// projection parameter falls in [-0.001, 1.001], that is, on the segment with a small
        /// slack at each end. A lead whose squared length is 1e-8 or less always gives false.
        /// </summary>
        private static bool IsPointOn4AxisNoCoreReferenceLeadPrefix(CamVector2 point, RefLine referenceLead)
        {
            CamVector2 axis = referenceLead.End - referenceLead.Start;
            double axisLenSq = axis.LengthSquared();
            if (axisLenSq <= 0.00000001)
            {
                return false;
            }

            if (DistanceTo4AxisNoCoreStage3Line(point, referenceLead.Start, referenceLead.End) > 0.001)
            {
                return false;
            }

            double t = CamVector2.Dot(point - referenceLead.Start, axis) / axisLenSq;
            return t >= -0.001 && t <= 1.001;
        }

        /// <summary>
        /// Rebuilds the three lists, inserting a connector after each segment except the last
        /// whenever one can be made. Three segments give up to five entries. Fewer than 2 segments
        /// leave the preview untouched.
        /// </summary>
        private static void Add4AxisNoCoreStage3Connectors(FourAxisNoCoreStage3Preview stage3, IReadOnlyList<RefLine> referenceLines)
        {
            if (stage3.Segments.Count < 2)
            {
                return;
            }

            var rebuiltSegments = new List<FourAxisNoCoreStage3Segment>(stage3.Segments.Count * 2);
            var rebuiltBottomPaths = new List<CamPolyline>(stage3.BottomPaths.Count * 2);
            var rebuiltTopPaths = new List<CamPolyline>(stage3.TopPaths.Count * 2);

            // Adding through this helper keeps the rebuilt segment, bottom and top lists
            // index-aligned.
            void Append(FourAxisNoCoreStage3Segment segment)
            {
                rebuiltSegments.Add(segment);
                rebuiltBottomPaths.Add(segment.BottomPath);
                rebuiltTopPaths.Add(segment.TopPath);
            }

            for (int index = 0; index < stage3.Segments.Count; index++)
            {
                var currentSegment = stage3.Segments[index];
                Append(currentSegment);

                if (index + 1 < stage3.Segments.Count &&
                    TryCreate4AxisNoCoreStage3Connector(
                        currentSegment,
                        stage3.Segments[index + 1],
                        referenceLines,
                        stage3.BottomThreadPoint,
                        stage3.TopThreadPoint,
                        out FourAxisNoCoreStage3Segment connector))
                {
                    Append(connector);
                }
            }

            // Clear followed by AddRange replaces the contents of the existing list objects
            // instead of swapping in new lists.
            stage3.Segments.Clear();
            stage3.Segments.AddRange(rebuiltSegments);
            stage3.BottomPaths.Clear();
            stage3.BottomPaths.AddRange(rebuiltBottomPaths);
            stage3.TopPaths.Clear();
            stage3.TopPaths.AddRange(rebuiltTopPaths);
        }

        /// <summary>
        /// Builds the link from current to next on both sides. When next is a CombinedContour with
        /// no Stage1Index, the link runs from current's end through the thread point to next's
        /// start. Otherwise it runs from where current meets the entry line to where next meets it,
        /// preferring next's saved entry anchors.
        /// </summary>
        private static bool TryCreate4AxisNoCoreStage3Connector(
            FourAxisNoCoreStage3Segment current,
            FourAxisNoCoreStage3Segment next,
            IReadOnlyList<RefLine> referenceLines,
            CamVector2 bottomThreadPoint,
            CamVector2 topThreadPoint,
            out FourAxisNoCoreStage3Segment connector)
        {
            connector = null;
            RefLine bottomEntryLine = Find4AxisNoCoreReferenceLine(referenceLines, "L_in_bottom");
            RefLine topEntryLine = Find4AxisNoCoreReferenceLine(referenceLines, "L_in_top");
            // A negative Stage1Index marks a combined contour that is not tied to a stage-1 pass;
            // only that case routes through the thread points.
            bool returnThroughThreadPoints = next.Source == FourAxisNoCoreStage3Source.CombinedContour &&
                                             next.Stage1Index < 0;
            CamVector2 bottomStart = returnThroughThreadPoints
                ? Get4AxisNoCoreStage3PathEnd(current.BottomPath)
                : Resolve4AxisNoCoreStage3ConnectorPoint(current.BottomPath, bottomEntryLine, useEndFallback: true);
            CamVector2 bottomEnd = returnThroughThreadPoints
                ? Get4AxisNoCoreStage3PathStart(next.BottomPath)
                : Resolve4AxisNoCoreStage3ConnectorPoint(
                    next.BottomPath,
                    bottomEntryLine,
                    useEndFallback: false,
                    savedAnchor: next.BottomConnectorEntryAnchor);
            CamVector2 topStart = returnThroughThreadPoints
                ? Get4AxisNoCoreStage3PathEnd(current.TopPath)
                : Resolve4AxisNoCoreStage3ConnectorPoint(current.TopPath, topEntryLine, useEndFallback: true);
            CamVector2 topEnd = returnThroughThreadPoints
                ? Get4AxisNoCoreStage3PathStart(next.TopPath)
                : Resolve4AxisNoCoreStage3ConnectorPoint(
                    next.TopPath,
                    topEntryLine,
                    useEndFallback: false,
                    savedAnchor: next.TopConnectorEntryAnchor);
            // In thread-point mode a side is degenerate only if both of its legs are shorter than
            // 0.0001. Otherwise it is degenerate when start and end coincide. The connector is
            // dropped only when both sides are degenerate, so one degenerate side still gets a
            // path with coincident vertices.
            const float tol = 0.0001f;
            bool bottomDegenerate = returnThroughThreadPoints
                ? CamVector2.DistanceSquared(bottomStart, bottomThreadPoint) <= tol * tol &&
                  CamVector2.DistanceSquared(bottomThreadPoint, bottomEnd) <= tol * tol
                : CamVector2.DistanceSquared(bottomStart, bottomEnd) <= tol * tol;
            bool topDegenerate = returnThroughThreadPoints
                ? CamVector2.DistanceSquared(topStart, topThreadPoint) <= tol * tol &&
                  CamVector2.DistanceSquared(topThreadPoint, topEnd) <= tol * tol
                : CamVector2.DistanceSquared(topStart, topEnd) <= tol * tol;
            if (bottomDegenerate && topDegenerate)
            {
                return false;
            }

            var bottomPath = new CamPolyline { IsClosed = false, SuppressPause = true };
            var topPath = new CamPolyline { IsClosed = false, SuppressPause = true };
            bottomPath.AddVertex(bottomStart.X, bottomStart.Y, 0.0);
            if (returnThroughThreadPoints)
            {
                bottomPath.AddVertex(bottomThreadPoint.X, bottomThreadPoint.Y, 0.0);
            }
            bottomPath.AddVertex(bottomEnd.X, bottomEnd.Y, 0.0);
            topPath.AddVertex(topStart.X, topStart.Y, 0.0);
            if (returnThroughThreadPoints)
            {
                topPath.AddVertex(topThreadPoint.X, topThreadPoint.Y, 0.0);
            }
            topPath.AddVertex(topEnd.X, topEnd.Y, 0.0);
            bottomPath.ContourStartIndex = 0;
            bottomPath.ContourEndIndex = Math.Max(0, bottomPath.NumberOfVertices - 1);
            topPath.ContourStartIndex = 0;
            topPath.ContourEndIndex = Math.Max(0, topPath.NumberOfVertices - 1);

            // The connector takes next's containment boundaries, so containment diagnostics
            // measure it against the region it leads into.
            connector = new FourAxisNoCoreStage3Segment
            {
                Source = FourAxisNoCoreStage3Source.Connector,
                BottomPath = bottomPath,
                TopPath = topPath,
                BottomContainmentBoundary = next.BottomContainmentBoundary,
                TopContainmentBoundary = next.TopContainmentBoundary
            };
            return true;
        }

        /// <summary>
        /// The order of choice is the saved anchor, then the hit on the entry line nearest the
        /// fallback, then the fallback itself. The fallback is the path end for the exit side and
        /// the path start for the entry side. A missing line or a path with fewer than 2 vertices
        /// goes straight to the fallback.
        /// </summary>
        private static CamVector2 Resolve4AxisNoCoreStage3ConnectorPoint(
            CamPolyline path,
            RefLine entryLine,
            bool useEndFallback,
            CamVector2? savedAnchor = null)
        {
            if (savedAnchor.HasValue)
            {
                return savedAnchor.Value;
            }

            CamVector2 fallback = useEndFallback
                ? Get4AxisNoCoreStage3PathEnd(path)
                : Get4AxisNoCoreStage3PathStart(path);
            if (entryLine == null || path.NumberOfVertices < 2)
            {
                return fallback;
            }

            return TryFind4AxisNoCoreStage3PathHitOnLine(path, entryLine.Start, entryLine.End, fallback, out CamVector2 hit)
                ? hit
                : fallback;
        }

        /// <summary>
        /// Intersects every path segment, arcs included through their bulge, with the line and
        /// keeps the hit closest to preferPoint. The strict comparison means the first of equally
        /// close hits wins. hit stays Zero when nothing is found.
        /// </summary>
        private static bool TryFind4AxisNoCoreStage3PathHitOnLine(
            CamPolyline path,
            CamVector2 lineStart,
            CamVector2 lineEnd,
            CamVector2 preferPoint,
            out CamVector2 hit)
        {
            hit = CamVector2.Zero;
            CamVector2 axis = lineEnd - lineStart;
            if (axis.LengthSquared() <= SimulationSweepAreaTolSq)
            {
                return false;
            }

            // A closed path of n vertices has n segments, with the closing one reached by the
            // modulo below; an open path has n-1.
            int segmentCount = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            double bestDist = double.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < segmentCount; i++)
            {
                int nextIndex = (i + 1) % path.NumberOfVertices;
                IReadOnlyList<CamVector2> hits = GeometryHelper.GetSegmentLineIntersections(
                    path.GetPointAt(i),
                    path.GetPointAt(nextIndex),
                    path.GetBulgeAt(i),
                    lineStart,
                    lineEnd,
                    false,
                    0.0001);
                foreach (CamVector2 candidate in hits)
                {
                    double dist = CamVector2.DistanceSquared(candidate, preferPoint);
                    if (dist >= bestDist)
                    {
                        continue;
                    }
                    bestDist = dist;
                    hit = candidate;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns the first line whose label matches exactly and case-sensitively, or null for a
        /// null list or a missing label.
        /// </summary>
        private static RefLine Find4AxisNoCoreReferenceLine(IReadOnlyList<RefLine> referenceLines, string label)
        {
            return referenceLines == null
                ? null
                : referenceLines.FirstOrDefault(l => string.Equals(l.Label, label, StringComparison.Ordinal));
        }

        /// <summary>
        /// An empty path yields Zero rather than throwing.
        /// </summary>
        private static CamVector2 Get4AxisNoCoreStage3PathStart(CamPolyline path)
        {
            return path.NumberOfVertices > 0 ? path.GetPointAt(0) : CamVector2.Zero;
        }

        private static CamVector2 Get4AxisNoCoreStage3PathEnd(CamPolyline path)
        {
            if (path.NumberOfVertices == 0)
            {
                return CamVector2.Zero;
            }

            // A closed path ends where it starts, so its end is vertex 0.
            return path.IsClosed ? path.GetPointAt(0) : path.GetPointAt(path.NumberOfVertices - 1);
        }

        /// <summary>
        /// Returns comma-joined tags for each missing segment kind, or an empty string when both
        /// counts are nonzero.
        /// </summary>
        private static string Build4AxisNoCoreStage3MissingDiagnostics(FourAxisNoCoreStage3Preview stage3)
        {
            var missing = new List<string>();
            if (stage3.Stage2IslandSegmentCount == 0)
            {
                missing.Add("stage2_island_missing");
            }
            if (stage3.CombinedContourSegmentCount == 0)
            {
                missing.Add("combined_contour_missing");
            }

            return string.Join(",", missing);
        }

        /// <summary>
        /// Runs checks in a fixed order: a header line, self-crossings for every segment, crossings
        /// between pairs of cutting segments, then containment and line-like checks. Because all of
        /// them share the message cap, later checks are the first to be suppressed when earlier
        /// ones log heavily.
        /// </summary>
        private void Log4AxisNoCoreStage3CrossDiagnostics(
            FourAxisNoCoreInputPreparation prep,
            FourAxisNoCoreStage3Preview stage3)
        {
            Log4AxisNoCoreCrossDiag(
                $"[4ANoCoreCrossDiag] stage3-scan step={prep.NoCoreConfig.NoCoreStepOver:F4} " +
                $"segments={stage3.Segments.Count} stage2={stage3.Stage2IslandSegmentCount} combined={stage3.CombinedContourSegmentCount} " +
                $"threadB={FormatVec(stage3.BottomThreadPoint)} threadT={FormatVec(stage3.TopThreadPoint)}");

            for (int i = 0; i < stage3.Segments.Count; i++)
            {
                FourAxisNoCoreStage3Segment segment = stage3.Segments[i];
                Log4AxisNoCoreSelfCross(stage3, i, "bottom", segment.BottomPath);
                Log4AxisNoCoreSelfCross(stage3, i, "top", segment.TopPath);
            }

            for (int i = 0; i < stage3.Segments.Count; i++)
            {
                if (!Is4AxisNoCoreStage3Cutting(stage3.Segments[i].Source))
                {
                    continue;
                }

                // Each unordered pair of cutting segments is tested once, with j > i, on both
                // sides.
                for (int j = i + 1; j < stage3.Segments.Count; j++)
                {
                    if (!Is4AxisNoCoreStage3Cutting(stage3.Segments[j].Source))
                    {
                        continue;
                    }

                    Log4AxisNoCorePairCross(stage3, i, j, "bottom", stage3.Segments[i].BottomPath, stage3.Segments[j].BottomPath);
                    Log4AxisNoCorePairCross(stage3, i, j, "top", stage3.Segments[i].TopPath, stage3.Segments[j].TopPath);
                }
            }
            for (int i = 0; i < stage3.Segments.Count; i++)
            {
                FourAxisNoCoreStage3Segment segment = stage3.Segments[i];
                Log4AxisNoCoreStage3Containment(stage3, i, "bottom", segment.BottomPath, segment.BottomContainmentBoundary);
                Log4AxisNoCoreStage3Containment(stage3, i, "top", segment.TopPath, segment.TopContainmentBoundary);
                Log4AxisNoCoreLineLikeStage3Path(stage3, i, "bottom", segment.BottomPath);
                Log4AxisNoCoreLineLikeStage3Path(stage3, i, "top", segment.TopPath);
            }
        }

        private void Log4AxisNoCoreStage1CombinedDiagnostics(
            FourAxisNoCoreInputPreparation prep,
            FourAxisNoCoreStage3Preview stage3)
        {
            // Keeps stage-1-linked combined contours together with their original list positions
            // and sorts them by Stage1Index, so the log follows stage-1 order while still
            // reporting the real index.
            var combinedSegments = stage3.Segments
                .Select((segment, index) => (segment, index))
                .Where(x => x.segment.Source == FourAxisNoCoreStage3Source.CombinedContour &&
                            x.segment.Stage1Index >= 0)
                .OrderBy(x => x.segment.Stage1Index)
                .ToList();
            if (combinedSegments.Count == 0)
            {
                return;
            }

            Log4AxisNoCoreCrossDiag(
                $"[4ANoCoreStage1Diag] count={combinedSegments.Count} step={prep.NoCoreConfig.NoCoreStepOver:F4} " +
                $"finish={prep.NoCoreConfig.NoCoreFinishAllowance:F4} topBoundary={prep.PeelTopBoundary.NumberOfVertices}");
            foreach ((FourAxisNoCoreStage3Segment segment, int index) in combinedSegments)
            {
                // Both sides are tested against their own containment boundary with the same 0.02
                // value used by the stage-3 containment check. The out values are logged only when
                // the matching flag is true.
                bool topOut = TryFind4AxisNoCoreOutOfBoundarySample(
                    segment.TopContainmentBoundary,
                    segment.TopPath,
                    0.02,
                    out int topSeg,
                    out int topSample,
                    out CamVector2 topPt,
                    out double topDist);
                bool bottomOut = TryFind4AxisNoCoreOutOfBoundarySample(
                    segment.BottomContainmentBoundary,
                    segment.BottomPath,
                    0.02,
                    out int bottomSeg,
                    out int bottomSample,
                    out CamVector2 bottomPt,
                    out double bottomDist);
                Log4AxisNoCoreCrossDiag(
                    $"[4ANoCoreStage1Diag] idx={index} stage1={segment.Stage1Index} " +
                    $"bottomDist={segment.BottomOffsetDistance:F4} topDist={segment.TopOffsetDistance:F4} " +
                    $"bottomVerts={segment.BottomPath.NumberOfVertices}/{segment.BottomContainmentBoundary.NumberOfVertices} " +
                    $"topVerts={segment.TopPath.NumberOfVertices}/{segment.TopContainmentBoundary.NumberOfVertices} " +
                    $"topOut={topOut} bottomOut={bottomOut} " +
                    $"topStart={FormatVec(Get4AxisNoCoreStage3PathStart(segment.TopPath))} " +
                    $"topEnd={FormatVec(Get4AxisNoCoreStage3PathEnd(segment.TopPath))} " +
                    $"bottomAnchor={(segment.BottomConnectorEntryAnchor.HasValue ? FormatVec(segment.BottomConnectorEntryAnchor.Value) : "null")} " +
                    $"topAnchor={(segment.TopConnectorEntryAnchor.HasValue ? FormatVec(segment.TopConnectorEntryAnchor.Value) : "null")}");
                if (topOut)
                {
                    Log4AxisNoCoreCrossDiag(
                        $"[4ANoCoreStage1Diag] TOP_OUT idx={index} stage1={segment.Stage1Index} " +
                        $"seg={topSeg} sample={topSample} dist={topDist:F4} pt={FormatVec(topPt)}");
                }
                if (bottomOut)
                {
                    Log4AxisNoCoreCrossDiag(
                        $"[4ANoCoreStage1Diag] BOTTOM_OUT idx={index} stage1={segment.Stage1Index} " +
                        $"seg={bottomSeg} sample={bottomSample} dist={bottomDist:F4} pt={FormatVec(bottomPt)}");
                }
            }
        }

        private void Log4AxisNoCoreStage3Containment(
            FourAxisNoCoreStage3Preview stage3,
            int index,
            string side,
            CamPolyline path,
            CamPolyline boundary)
        {
            // Short-circuit order means the boundary search runs only for cutting segments that
            // have a boundary; at most one out-of-bound sample is logged per side.
            if (boundary == null ||
                !Is4AxisNoCoreStage3Cutting(stage3.Segments[index].Source) ||
                !TryFind4AxisNoCoreOutOfBoundarySample(
                    boundary,
                    path,
                    0.02,
                    out int segIdx,
                    out int sampleIdx,
                    out CamVector2 pt,
                    out double dist))
            {
                return;
            }

            Log4AxisNoCoreCrossDiag(
                $"[4ANoCoreCrossDiag] out-of-bound side={side} idx={index} src={stage3.Segments[index].Source} " +
                $"seg={segIdx} sample={sampleIdx} dist={dist:F4} pt={FormatVec(pt)} " +
                $"start={FormatVec(Get4AxisNoCoreStage3PathStart(path))} end={FormatVec(Get4AxisNoCoreStage3PathEnd(path))} " +
                $"verts={path.NumberOfVertices} boundaryVerts={boundary.NumberOfVertices}");
        }

        private void Log4AxisNoCoreLineLikeStage3Path(
            FourAxisNoCoreStage3Preview stage3,
            int index,
            string side,
            CamPolyline path)
        {
            // Nothing is logged unless TryGet4AxisNoCoreLineLikeEndpoints classifies the path and
            // supplies its endpoints and length.
            if (!TryGet4AxisNoCoreLineLikeEndpoints(path, out CamVector2 start, out CamVector2 end, out double length))
            {
                return;
            }

            Log4AxisNoCoreCrossDiag(
                $"[4ANoCoreCrossDiag] line-like side={side} idx={index} src={stage3.Segments[index].Source} " +
                $"verts={path.NumberOfVertices} closed={path.IsClosed} len={length:F4} start={FormatVec(start)} end={FormatVec(end)}");
        }

        private void Log4AxisNoCoreSelfCross(
            FourAxisNoCoreStage3Preview stage3,
            int index,
            string side,
            CamPolyline path)
        {
            // Passing the same path with samePath true skips adjacent chord pairs; only the first
            // crossing found is logged.
            if (TryFind4AxisNoCorePathIntersection(path, path, true, out FourAxisNoCoreCrossHit hit))
            {
                Log4AxisNoCoreCrossDiag(
                    $"[4ANoCoreCrossDiag] self-cross side={side} idx={index} src={stage3.Segments[index].Source} " +
                    $"segA={hit.SegmentA}:{hit.ChordA} segB={hit.SegmentB}:{hit.ChordB} hit={FormatVec(hit.Point)} " +
                    $"a={FormatVec(hit.A1)}->{FormatVec(hit.A2)} b={FormatVec(hit.B1)}->{FormatVec(hit.B2)}");
            }
        }

        private void Log4AxisNoCorePairCross(
            FourAxisNoCoreStage3Preview stage3,
            int firstIndex,
            int secondIndex,
            string side,
            CamPolyline first,
            CamPolyline second)
        {
            if (TryFind4AxisNoCorePathIntersection(first, second, false, out FourAxisNoCoreCrossHit hit))
            {
                Log4AxisNoCoreCrossDiag(
                    $"[4ANoCoreCrossDiag] pair-cross side={side} idxA={firstIndex} srcA={stage3.Segments[firstIndex].Source} " +
                    $"idxB={secondIndex} srcB={stage3.Segments[secondIndex].Source} " +
                    $"segA={hit.SegmentA}:{hit.ChordA} segB={hit.SegmentB}:{hit.ChordB} hit={FormatVec(hit.Point)} " +
                    $"a={FormatVec(hit.A1)}->{FormatVec(hit.A2)} b={FormatVec(hit.B1)}->{FormatVec(hit.B2)}");
            }
        }

        /// <summary>
        /// The count is checked before it is incremented. At 17 a call writes its message, reaches
        /// 18 and writes the suppression notice; every later call returns immediately.
        /// </summary>
        private void Log4AxisNoCoreCrossDiag(string message)
        {
            if (_fourAxisNoCoreCrossDiagLogCount >= FourAxisNoCoreCrossDiagLogLimit)
            {
                return;
            }

            _fourAxisNoCoreCrossDiagLogCount++;
            RuntimeDebugLog.WriteLine(message);
            if (_fourAxisNoCoreCrossDiagLogCount == FourAxisNoCoreCrossDiagLogLimit)
            {
                RuntimeDebugLog.WriteLine("[4ANoCoreCrossDiag] log limit reached; further crossing diagnostics suppressed.");
            }
        }

        /// <summary>
        /// Splits each path into diagnostic chords and returns the first pair that intersects, in
        /// chord order. For a single path the chord list is reused, only pairs with j &gt; i are
        /// tested, and pairs that Are4AxisNoCoreDiagAdjacent reports as adjacent are skipped.
        /// </summary>
        private static bool TryFind4AxisNoCorePathIntersection(
            CamPolyline first,
            CamPolyline second,
            bool samePath,
            out FourAxisNoCoreCrossHit hit)
        {
            hit = default;

            List<(int Segment, int Chord, CamVector2 Start, CamVector2 End)> firstChords = Build4AxisNoCoreDiagChords(first);
            List<(int Segment, int Chord, CamVector2 Start, CamVector2 End)> secondChords = samePath
                ? firstChords
                : Build4AxisNoCoreDiagChords(second);
            for (int i = 0; i < firstChords.Count; i++)
            {
                var a = firstChords[i];
                for (int j = samePath ? i + 1 : 0; j < secondChords.Count; j++)
                {
                    var b = secondChords[j];
                    if (samePath && Are4AxisNoCoreDiagAdjacent(first, a.Segment, b.Segment))
                    {
                        continue;
                    }

                    if (TrySegmentIntersection(a.Start, a.End, b.Start, b.End, out CamVector2 point, out _, out _))
                    {
                        // The hit records both segment and chord indices, the crossing point and
                        // both chords' endpoints for the log line.
                        hit = new FourAxisNoCoreCrossHit(a.Segment, a.Chord, b.Segment, b.Chord, point, a.Start, a.End, b.Start, b.End);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

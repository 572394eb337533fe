/*
 * Handles two interactive modes of the main window. The first lets the user mark single polyline
 * segments for local refinement. It also keeps a five-row punch and die pass table keyed by the
 * job settings, which is saved and restored when that mode ends. Each click or box selection
 * toggles indices in a polyline's LocalSkimSegmentIndices and marks that entity's operation dirty.
 * It then drops the generated part, so the part is rebuilt on the next generation. Box selection
 * is tested in screen space by sampling each segment and checking it against the rectangle. The
 * second mode sorts picked entities into closed targets, assembled open chains and hole centres
 * before running no-core generation, and sets up the candidate zones for partial no-core point
 * picking.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalneDex;

public partial class MainWindow
{
    // ─────────────────────────────────────────────────────────────────────────────
    // 局部精修模式
    // ─────────────────────────────────────────────────────────────────────────────
    private void RestoreLocalSkimPassTable()
    {
        // Returns without doing anything when the local table was never swapped in, so the saved
        // row fields are left as they are.
        if (!_isLocalSkimPassTableActive)
        {
            return;
        }

        // Pushes any text still being typed in a grid cell into its bound row, so the snapshot
        // taken below includes the last edit.
        if (Keyboard.FocusedElement is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // Keeps the saved lists in locals before the fields are cleared. The capture call must run
        // while the active flag and key are still set, because it returns early otherwise.
        List<PassUiModel>? savedPunchRows = _localSkimSavedPunchRows;
        List<PassUiModel>? savedDieRows = _localSkimSavedDieRows;
        CaptureLocalSkimRuntimeRows();
        _isLocalSkimPassTableActive = false;
        _localSkimActiveRowsKey = null;
        _localSkimSavedPunchRows = null;
        _localSkimSavedDieRows = null;

        // A null saved list leaves that table as it is now, instead of emptying it.
        if (savedPunchRows != null)
        {
            ReplacePassRows(_uiPassListPunch, savedPunchRows);
        }
        if (savedDieRows != null)
        {
            ReplacePassRows(_uiPassListDie, savedDieRows);
        }

        UpdateInterfaceLayout();
    }

    /// <summary>
    /// Copies clones of the first five punch and die rows into the runtime snapshot, tagged with
    /// the active key. Every operation is marked dirty so toolpaths are regenerated with the edited
    /// values. If the mode is inactive, the key is empty or either list has fewer than five rows,
    /// the previous snapshot is kept unchanged.
    /// </summary>
    private void CaptureLocalSkimRuntimeRows()
    {
        if (!_isLocalSkimPassTableActive
            || string.IsNullOrEmpty(_localSkimActiveRowsKey)
            || _uiPassListPunch == null
            || _uiPassListDie == null
            || _uiPassListPunch.Count < 5
            || _uiPassListDie.Count < 5)
        {
            return;
        }

        // The key records which job settings these rows belong to. TryGetLocalSkimRuntimeRows only
        // returns the rows when it matches.
        _localSkimRuntimeRowsKey = _localSkimActiveRowsKey;
        _localSkimRuntimePunchRows = _uiPassListPunch.Take(5).Select(CloneLocalSkimPassRow).ToList();
        _localSkimRuntimeDieRows = _uiPassListDie.Take(5).Select(CloneLocalSkimPassRow).ToList();
        ActiveDocument.MarkAllOperationsDirty();
    }

    private bool TryGetLocalSkimRuntimeRows(JobConfig baseConfig, out List<PassUiModel> punchRows, out List<PassUiModel> dieRows)
    {
        // The out lists are always set, so on a false return the caller receives empty lists
        // rather than null.
        punchRows = new List<PassUiModel>();
        dieRows = new List<PassUiModel>();
        // Ordinal comparison of the full key means any change in factory, material, guide state,
        // height or wire diameter hides the snapshot.
        if (!string.Equals(_localSkimRuntimeRowsKey, BuildLocalSkimRowsKey(baseConfig), StringComparison.Ordinal)
            || _localSkimRuntimePunchRows == null
            || _localSkimRuntimeDieRows == null
            || _localSkimRuntimePunchRows.Count < 5
            || _localSkimRuntimeDieRows.Count < 5)
        {
            return false;
        }

        // Clones again so a caller that edits the returned rows cannot change the stored snapshot.
        punchRows = _localSkimRuntimePunchRows.Take(5).Select(CloneLocalSkimPassRow).ToList();
        dieRows = _localSkimRuntimeDieRows.Take(5).Select(CloneLocalSkimPassRow).ToList();
        return true;
    }

    private static string BuildLocalSkimRowsKey(JobConfig config)
    {
        // Null text fields become empty. Doubles use the round-trip format with the invariant
        // culture, so the key does not depend on locale. For example, "A", null, "G", 1.5 and 0.2
        // give "A||G|1.5|0.2".
        return string.Join(
            "|",
            config.Factory ?? string.Empty,
            config.Material ?? string.Empty,
            config.GuideState ?? string.Empty,
            config.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            config.WireDia.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void ReplacePassRows(System.Collections.ObjectModel.ObservableCollection<PassUiModel> target, IEnumerable<PassUiModel> rows)
    {
        // Each row is cloned, so the displayed collection never shares row objects with the list
        // it was filled from.
        target.Clear();
        foreach (var row in rows)
        {
            target.Add(CloneLocalSkimPassRow(row));
        }
    }

    private static bool CanMarkLocalSkimSegments(CamPolyline? source)
    {
        // A segment needs at least two vertices, so shorter or null polylines are skipped by click
        // and box marking.
        return source != null && source.NumberOfVertices >= 2;
    }

    private bool TryResolveLocalSkimSegmentHit(CamVector2 worldPt, out SegmentPickHit hit)
    {
        // Finds the segment of any loaded polyline closest to the world point, within a capture
        // tolerance.
        hit = default;
        if (_loadedEntities == null || _loadedEntities.Count == 0)
        {
            return false;
        }

        // The tolerance has a floor of 0.2. For example, a capture radius of 0.5 times a lead
        // radius of 2 gives 1.0, while a product of 0.1 is raised to 0.2. Distances are compared
        // squared to avoid square roots.
        double tol = Math.Max(0.2, GetClickCaptureRadius() * _arcLeadDefaultRadius);
        double tolSq = tol * tol;
        double bestDistSq = double.MaxValue;
        SegmentPickHit bestHit = default;

        foreach (var polyline in _loadedEntities)
        {
            if (!CanMarkLocalSkimSegments(polyline))
            {
                continue;
            }

            int segmentCount = GetEditableSegmentCount(polyline);
            for (int i = 0; i < segmentCount; i++)
            {
                CamVector2 start = polyline.GetPointAt(i);
                // The modulo wraps the closing segment of a closed polyline back to vertex 0.
                CamVector2 end = polyline.GetPointAt((i + 1) % polyline.NumberOfVertices);
                double bulge = polyline.GetBulgeAt(i);
                double localParam = GeometryHelper.GetParamOnSegment(start, end, bulge, worldPt);
                // The projected parameter is clamped to 0..1, so the snap point stays on this
                // segment even when the click lies beyond one of its ends.
                double clampedLocal = Math.Max(0, Math.Min(1, localParam));
                CamVector2 snapPt = GeometryHelper.GetPointAtGlobalParam(polyline, i + clampedLocal);
                double distSq = CamVector2.DistanceSquared(worldPt, snapPt);
                // Because the comparison is strict, a later segment at exactly the same distance
                // does not replace the first one found.
                if (distSq > tolSq || distSq >= bestDistSq)
                {
                    continue;
                }

                bestDistSq = distSq;
                bestHit = new SegmentPickHit(polyline, i, snapPt, i + clampedLocal);
            }
        }

        // The best distance only stays at MaxValue when no segment came within the tolerance.
        if (bestDistSq == double.MaxValue)
        {
            return false;
        }

        hit = bestHit;
        return true;
    }

    private void HandleLocalSkimClick(Point mousePos)
    {
        if (!_isLocalSkimMode)
        {
            return;
        }

        System.Windows.Media.Media3D.Point3D? worldPosNullable = GetMouseWorldPosition(mousePos);
        if (!worldPosNullable.HasValue)
        {
            return;
        }

        // Only X and Y of the world hit are used, because segments are matched in the drawing
        // plane.
        var worldPos = new CamVector2(worldPosNullable.Value.X, worldPosNullable.Value.Y);
        if (!TryResolveLocalSkimSegmentHit(worldPos, out var hit))
        {
            WriteLog("\n[局部精修] 未命中可标记线段。");
            return;
        }

        // The undo state is pushed before the toggle, so undo brings back the previous marks.
        PushUndoState();
        bool isMarked = ToggleLocalSkimSegment(hit.Source, hit.SegmentIndex);
        // The generated part of this polyline is dropped so it cannot keep showing toolpaths that
        // ignore the new mark.
        InvalidateLocalSkimGeneratedParts(new[] { hit.Source });
        DrawResults();
        // The log shows the segment number counting from 1, while the stored index counts from 0.
        WriteLog(isMarked
            ? $"\n[局部精修] 已标记线段 #{hit.SegmentIndex + 1} 为 1修2。"
            : $"\n[局部精修] 已取消线段 #{hit.SegmentIndex + 1} 的局部精修。");
    }

    private void HandleLocalSkimBox(Rect selectionRect)
    {
        if (!_isLocalSkimMode)
        {
            return;
        }

        // Segments are grouped by polyline, so each source is invalidated once even when several
        // of its segments fall in the box.
        var targets = new Dictionary<CamPolyline, HashSet<int>>();
        foreach (var polyline in _loadedEntities)
        {
            if (!CanMarkLocalSkimSegments(polyline))
            {
                continue;
            }

            int segmentCount = GetEditableSegmentCount(polyline);
            for (int i = 0; i < segmentCount; i++)
            {
                if (!LocalSkimSourceSegmentIntersectsRect(polyline, i, selectionRect))
                {
                    continue;
                }

                if (!targets.TryGetValue(polyline, out var set))
                {
                    set = new HashSet<int>();
                    targets[polyline] = set;
                }
                set.Add(i);
            }
        }

        // Counts segments, not polylines. Nothing is changed and no undo state is pushed when the
        // box touches no markable segment.
        int changedCount = targets.Sum(kvp => kvp.Value.Count);
        if (changedCount == 0)
        {
            WriteLog("\n[局部精修] 框选范围内没有可标记线段。");
            return;
        }

        PushUndoState();
        // Every hit segment is flipped on its own, so a box over a mix of marked and unmarked
        // segments inverts each one instead of setting them all to the same state.
        foreach (var kvp in targets)
        {
            foreach (int segIdx in kvp.Value)
            {
                ToggleLocalSkimSegment(kvp.Key, segIdx);
            }
        }

        InvalidateLocalSkimGeneratedParts(targets.Keys);
        DrawResults();
        WriteLog($"\n[局部精修] 已切换 {changedCount} 段线的局部精修标记。");
    }

    private bool ToggleLocalSkimSegment(CamPolyline source, int segmentIndex)
    {
        // Indices that no longer fit the current vertex count are removed first, so the set
        // reflects the present geometry before toggling.
        PruneLocalSkimSegments(source);
        bool isMarked;
        if (source.LocalSkimSegmentIndices.Contains(segmentIndex))
        {
            source.LocalSkimSegmentIndices.Remove(segmentIndex);
            isMarked = false;
        }
        else
        {
            source.LocalSkimSegmentIndices.Add(segmentIndex);
            isMarked = true;
        }

        // Creates the operation if the entity has none yet, so the dirty flag always has somewhere
        // to be recorded. The method returns the new marked state.
        Guid entityId = ActiveDocument.EnsureEntityId(source);
        var operation = ActiveDocument.GetOrCreateOperation(
            entityId,
            () => new CamOperation { TargetEntityId = entityId });
        operation.MarkDirty();
        return isMarked;
    }

    private static void PruneLocalSkimSegments(CamPolyline source)
    {
        int segmentCount = GetEditableSegmentCount(source);
        // For a polyline with 3 editable segments, indices such as -1 or 3 are removed and indices
        // 0 to 2 are kept.
        source.LocalSkimSegmentIndices.RemoveWhere(i => i < 0 || i >= segmentCount);
    }

    private void InvalidateLocalSkimGeneratedParts(IEnumerable<CamPolyline> sources)
    {
        // A set is used because several sources can map to the same part.
        var removedParts = new HashSet<CamPart>();
        foreach (var source in sources.Distinct())
        {
            Guid entityId = ActiveDocument.EnsureEntityId(source);
            var operation = ActiveDocument.GetOrCreateOperation(
                entityId,
                () => new CamOperation { TargetEntityId = entityId });
            operation.MarkDirty();

            if (_entityPartMap.TryGetValue(source, out var part) && part != null)
            {
                removedParts.Add(part);
                // For a part built from two contours, the bottom contour's operation is also
                // marked dirty, because that part is dropped along with the top one.
                if (part.IsExplicit4Axis && part.SourceBottom != null)
                {
                    Guid bottomId = ActiveDocument.EnsureEntityId(part.SourceBottom);
                    var bottomOperation = ActiveDocument.GetOrCreateOperation(
                        bottomId,
                        () => new CamOperation { TargetEntityId = bottomId });
                    bottomOperation.MarkDirty();
                }
            }
        }

        // When no source had a part, the simulation data and part list are left as they are.
        if (removedParts.Count == 0)
        {
            return;
        }

        _generatedParts.RemoveAll(p => p != null && removedParts.Contains(p));

        // The keys are collected into a list first, because the dictionary cannot be changed while
        // it is being enumerated. Every entity mapped to a removed part is unmapped, not only the
        // sources passed in.
        var keysToRemove = _entityPartMap
            .Where(kvp => kvp.Value != null && removedParts.Contains(kvp.Value))
            .Select(kvp => kvp.Key)
            .ToList();
        foreach (var key in keysToRemove)
        {
            _entityPartMap.Remove(key);
        }

        RebuildSimulationData();
        // Falls back to one part wrapping all loaded entities with a default JobConfig. It uses an
        // empty list only when nothing is loaded.
        _allParts = _generatedParts.Count > 0
            ? new List<CamPart>(_generatedParts)
            : (_loadedEntities.Count > 0 ? new List<CamPart> { new(_loadedEntities, new JobConfig()) } : new List<CamPart>());
    }

    private bool LocalSkimSourceSegmentIntersectsRect(CamPolyline polyline, int segmentIndex, Rect rect)
    {
        // The test runs in viewport pixels, because the selection rectangle is given in screen
        // coordinates.
        var screenPoints = BuildLocalSkimSegmentScreenPoints(polyline, segmentIndex);
        return ScreenPathIntersectsRect(screenPoints, rect, consecutiveSegments: true);
    }

    /// <summary>
    /// Samples the segment and projects each sample to screen space. A straight segment gives two
    /// points, and an arc gives DisplayArcMinSteps plus one points.
    /// </summary>
    private List<Point> BuildLocalSkimSegmentScreenPoints(CamPolyline polyline, int segmentIndex)
    {
        var screenPoints = new List<Point>();
        int n = polyline.NumberOfVertices;
        if (n == 0)
        {
            return screenPoints;
        }

        // The last valid segment index is n-1 for a closed polyline and n-2 for an open one. For
        // example, an open polyline with 4 vertices and a requested index of 5 uses segment 2.
        int lastV = polyline.IsClosed ? n - 1 : n - 2;
        int clampedSeg = Math.Max(0, Math.Min(segmentIndex, lastV));
        // A bulge below 1e-5 in magnitude is treated as a straight line.
        bool isLine = Math.Abs(polyline.GetBulgeAt(clampedSeg)) < 1e-5;
        int steps = isLine ? 1 : DisplayArcMinSteps;
        for (int step = 0; step <= steps; step++)
        {
            double globalParam = clampedSeg + (double)step / steps;
            CamVector2 pt = GeometryHelper.GetPointAtGlobalParam(polyline, globalParam);
            screenPoints.Add(Viewport3DHelper.Point3DtoPoint2D(viewPort.Viewport, new System.Windows.Media.Media3D.Point3D(pt.X, pt.Y, 0)));
        }

        return screenPoints;
    }

    private static bool ScreenPathIntersectsRect(IReadOnlyList<Point> screenPoints, Rect rect, bool consecutiveSegments)
    {
        // Any sample inside the rectangle returns true at once. Otherwise a bounding box test
        // rejects paths that are clearly away before the edge by edge checks.
        if (screenPoints.Count == 0) return false;
        if (screenPoints.Count == 1) return rect.Contains(screenPoints[0]);

        bool anyPointInside = false;
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (var pt in screenPoints)
        {
            if (pt.X < minX) minX = pt.X;
            if (pt.Y < minY) minY = pt.Y;
            if (pt.X > maxX) maxX = pt.X;
            if (pt.Y > maxY) maxY = pt.Y;
            if (!anyPointInside && rect.Contains(pt))
            {
                anyPointInside = true;
            }
        }

        if (anyPointInside)
        {
            return true;
        }

        Rect bbox = new Rect(new Point(minX, minY), new Point(maxX, maxY));
        if (!rect.IntersectsWith(bbox))
        {
            return false;
        }

        // In this mode the points form a chain, and each pair of neighbouring points is tested as
        // one edge.
        if (consecutiveSegments)
        {
            for (int i = 0; i + 1 < screenPoints.Count; i++)
            {
                if (SegmentIntersectsRect(screenPoints[i], screenPoints[i + 1], rect))
                {
                    return true;
                }
            }
            return false;
        }

        // Otherwise the points are first tested as separate pairs (0-1, 2-3, …), then as the
        // consecutive chain.
        for (int i = 0; i + 1 < screenPoints.Count; i += 2)
        {
            if (SegmentIntersectsRect(screenPoints[i], screenPoints[i + 1], rect))
            {
                return true;
            }
        }

        for (int i = 0; i + 1 < screenPoints.Count; i++)
        {
            if (SegmentIntersectsRect(screenPoints[i], screenPoints[i + 1], rect))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SegmentIntersectsRect(Point a, Point b, Rect r)
    {
        // An endpoint inside the rectangle, or an overlap of the two bounding boxes, is checked
        // first. A segment with both ends outside that crosses the rectangle must cut at least one
        // of its four sides.
        if (r.Contains(a) || r.Contains(b)) return true;
        double segMinX = Math.Min(a.X, b.X);
        double segMaxX = Math.Max(a.X, b.X);
        double segMinY = Math.Min(a.Y, b.Y);
        double segMaxY = Math.Max(a.Y, b.Y);
        if (segMaxX < r.Left || segMinX > r.Right || segMaxY < r.Top || segMinY > r.Bottom) return false;

        var p1 = new Point(r.Left, r.Top);
        var p2 = new Point(r.Right, r.Top);
        var p3 = new Point(r.Right, r.Bottom);
        var p4 = new Point(r.Left, r.Bottom);

        return SegmentsIntersect(a, b, p1, p2) ||
               SegmentsIntersect(a, b, p2, p3) ||
               SegmentsIntersect(a, b, p3, p4) ||
               SegmentsIntersect(a, b, p4, p1);
    }

    private static bool SegmentsIntersect(Point a1, Point a2, Point b1, Point b2)
    {
        // Each cross product gives the side of one segment on which a point of the other segment
        // lies.
        double d1 = Cross(a1, a2, b1);
        double d2 = Cross(a1, a2, b2);
        double d3 = Cross(b1, b2, a1);
        double d4 = Cross(b1, b2, a2);

        // A proper crossing needs the points of each segment on opposite sides of the other. The
        // positive side must exceed ExitLenConstraintTolerance, while the negative side only needs
        // to be below -1e-9.
        if (((d1 > ExitLenConstraintTolerance && d2 < -1e-9) || (d1 < -1e-9 && d2 > ExitLenConstraintTolerance)) &&
            ((d3 > ExitLenConstraintTolerance && d4 < -1e-9) || (d3 < -1e-9 && d4 > ExitLenConstraintTolerance)))
        {
            return true;
        }

        // Touching and overlapping cases: a cross product near zero, together with a point lying
        // within the other segment's extent, counts as an intersection.
        if (Math.Abs(d1) <= ExitLenConstraintTolerance && IsPointOnSegment(b1, a1, a2)) return true;
        if (Math.Abs(d2) <= ExitLenConstraintTolerance && IsPointOnSegment(b2, a1, a2)) return true;
        if (Math.Abs(d3) <= ExitLenConstraintTolerance && IsPointOnSegment(a1, b1, b2)) return true;
        if (Math.Abs(d4) <= ExitLenConstraintTolerance && IsPointOnSegment(a2, b1, b2)) return true;
        return false;
    }

    private static double Cross(Point a, Point b, Point c)
    {
        // The z part of (b−a)×(c−a). For a=(0,0), b=(1,0) and c=(0,1) it gives 1·1 − 0·0 = 1. The
        // sign shows the side of line a→b that c is on, and zero means the three points are
        // collinear.
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    private static bool IsPointOnSegment(Point p, Point a, Point b)
    {
        // The bounding box is widened by the tolerance, so points at the segment ends or on an
        // axis-aligned segment are not lost to rounding.
        double minX = Math.Min(a.X, b.X) - ExitLenConstraintTolerance;
        double maxX = Math.Max(a.X, b.X) + ExitLenConstraintTolerance;
        double minY = Math.Min(a.Y, b.Y) - ExitLenConstraintTolerance;
        double maxY = Math.Max(a.Y, b.Y) + ExitLenConstraintTolerance;
        if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY) return false;
        return Math.Abs(Cross(a, b, p)) <= ExitLenConstraintTolerance;
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // 2D 无芯模式
    // ─────────────────────────────────────────────────────────────────────────────
    private void ExecuteNoCorePickGeneration(IEnumerable<CamPolyline> pickedEntities, string emptyMessage)
    {
        // Sorts the picked entities into closed targets, open pieces to be joined, and hole
        // centres that become manual start points. It then runs no-core generation on the closed
        // targets.
        double holeThreshold = GetCurrentMaxHoleDiameter();
        var closedTargetsRaw = new List<CamPolyline>();
        var openContoursRaw = new List<CamPolyline>();
        var manualStarts = new List<CamVector2>();
        int skippedGeneratedCount = 0;

        void AddManualStartIfMissing(CamVector2 center)
        {
            // Start points are deduplicated with CamVector2 equality, so the same hole picked
            // twice gives one start point.
            if (!manualStarts.Contains(center))
            {
                manualStarts.Add(center);
            }
        }

        // Null picks are skipped and repeated picks are handled once.
        foreach (var entity in pickedEntities.Where(e => e != null).Distinct())
        {
            var source = ResolveGenerationSelectionSource(entity);
            // An entity with no generation source can still be a threading hole, and then it only
            // adds a start point.
            if (source == null)
            {
                // 检查圆孔 → 设为 ManualStart
                if (IsThreadingHoleEntity(entity, holeThreshold) && TryGetHoleCenterFromEntity(entity, out var holeCenter))
                {
                    AddManualStartIfMissing(holeCenter);
                }
                continue;
            }

            // Entities that already have toolpaths, or are toolpaths themselves, are counted and
            // left out, so they are not generated twice.
            if (HasGeneratedPaths(source) || IsGeneratedPathEntity(source))
            {
                skippedGeneratedCount++;
                continue;
            }

            if (IsThreadingHoleEntity(source, holeThreshold))
            {
                // A hole whose centre cannot be found is dropped without a message.
                if (TryGetHoleCenterFromEntity(source, out var holeCenter))
                {
                    AddManualStartIfMissing(holeCenter);
                }
                continue;
            }

            if (source.IsClosed)
            {
                closedTargetsRaw.Add(source);
                continue;
            }

            // An open entity brings in its whole connected open chain, leaving out toolpath
            // entities. Chains shared by several picks are deduplicated later.
            var connected = GetConnectedOpenPolylines(source).Where(item => !IsGeneratedPathEntity(item));
            foreach (var chainMember in connected)
            {
                openContoursRaw.Add(chainMember);
            }
        }

        if (openContoursRaw.Count > 0)
        {
            var openContours = openContoursRaw.Distinct().ToList();
            // Open chains that join into closed contours become targets. Chains that cannot be
            // joined are only counted in the log.
            var assembled = BuildNoCoreShortcutOpenContourTargets(openContours, out int assembledCount, out int failedCount);
            closedTargetsRaw.AddRange(assembled);
            if (assembledCount > 0)
            {
                WriteLog($"\n[2D无芯] 已自动拼接 {assembledCount} 组开放图元为闭合轮廓。");
            }
            if (failedCount > 0)
            {
                WriteLog($"\n[2D无芯] 已跳过 {failedCount} 组无法拼成连续链的开放图元。");
            }
        }

        // Distinct removes a contour reached through more than one pick, for example two picks
        // that resolve to the same source.
        var closedTargets = closedTargetsRaw.Distinct().ToList();
        if (closedTargets.Count == 0)
        {
            // When every pick was skipped because it already had toolpaths, that reason is logged
            // instead of the caller's empty-selection message.
            if (skippedGeneratedCount > 0)
            {
                WriteLog("\n[2D无芯] 选中的图元已生成轨迹。如需重新生成，请先删除旧轨迹。");
            }
            else
            {
                WriteLog(emptyMessage);
            }
            return;
        }

        if (skippedGeneratedCount > 0)
        {
            WriteLog($"\n[2D无芯] 已跳过 {skippedGeneratedCount} 个已生成轨迹的图元。");
        }

        ExecuteNoCoreShortcutGenerationForTargets(closedTargets, manualStarts);

        if (_isNoCorePickMode)
        {
            Cursor = Cursors.Hand; // shortcut 会自动退出，需恢复
        }
    }

    private void StartPartialNoCoreMode()
    {
        // Starting the mode again while it is active exits it instead. Other drawing and pick
        // modes are closed first, so only one interaction mode is active at a time.
        if (_isPartialNoCoreMode) { ExitPartialNoCoreMode(true); return; }
        if (_isNoCorePickMode) ExitNoCorePickMode(false);
        if (_is4AxisNoCoreMode) Exit4AxisNoCoreMode(false);
        if (_isDrawLineMode) ExitDrawLineMode(false);
        if (_isDrawCircleMode) ExitDrawCircleMode(false);
        if (_isDrawPointMode) ExitDrawPointMode(false);
        if (_isTrimExtendPickMode) ExitTrimExtendMode(false);
        if (_isBreakSplitPickMode) ExitBreakSplitMode(false);
        if (_isDeletePickMode) ExitDeletePickMode(false);
        // Sync line edit and measuring are not closed automatically. Each one stops entry with a
        // warning.
        if (_isSyncLineEditMode)
        {
            MessageBox.Show("请先退出同步线编辑模式。", "局部无芯", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_isLocalSkimMode)
        {
            ExitLocalSkimMode(false);
        }
        if (_currentState == CamInteractionState.Measuring)
        {
            MessageBox.Show("请先退出测量模式。", "局部无芯", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A generation that is waiting for a direction or start point is cancelled before zone
        // picking starts.
        if (_currentState == CamInteractionState.WaitingForDirection ||
            _currentState == CamInteractionState.WaitingForStartPoint ||
            _isSelectingDirection || _isWaitingForStartPoint)
        {
            ExitGenerationInteractionState(true);
        }

        var entries = new List<(CamPolyline Target, List<CamPolyline> Owners, DestructionZone Zone, CamPolyline VirtualEdge)>();
        // A selected target limits the candidates to its zones. An unusable selection stops entry
        // with the resolve error. With nothing selected, the zones of all targets are collected.
        if (TryResolvePartialNoCoreTarget(out var resolvedTarget, out var resolvedOwners, out var resolveError))
        {
            entries.AddRange(BuildPartialNoCoreZoneEntriesForTarget(resolvedTarget!, resolvedOwners!));
        }
        else if (_selectedEntities != null && _selectedEntities.Count > 0)
        {
            WriteLog("\n[局部无芯] ⚠ " + resolveError);
            MessageBox.Show(
                resolveError ?? "请先选中一个闭合轮廓作为目标，或清空选择后进入连续点选模式。",
                "局部无芯",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        else
        {
            entries.AddRange(BuildPartialNoCoreZoneEntriesForAllTargets());
        }

        if (entries.Count == 0)
        {
            WriteLog("\n[局部无芯] ⚠ 未找到可点选的候选区域。请确认图中有闭合主轮廓，且白线两端落在主轮廓上。");
            MessageBox.Show(
                "未找到可点选的候选区域。\n请确认图中有闭合主轮廓，且白线两端落在主轮廓上。",
                "局部无芯",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The zone, target, owner group and virtual edge lists are parallel: index i in each one
        // describes the same candidate zone. The single target and owner fields take their values
        // from the first entry.
        _partialNoCoreTarget = entries[0].Target;
        _partialNoCoreTargetOwners = entries[0].Owners.ToList();
        _partialNoCoreZones = entries.Select(e => e.Zone).ToList();
        _partialNoCoreZoneTargets = entries.Select(e => e.Target).ToList();
        // Each owner list is copied, so later changes to the mode state do not affect the lists
        // built for the entries.
        _partialNoCoreZoneOwnerGroups = entries.Select(e => e.Owners.ToList()).ToList();
        _partialNoCoreZoneVirtualEdges = entries.Select(e => e.VirtualEdge).ToList();
        _partialNoCoreSelected = BuildInitialPartialNoCoreSelection();
        // The initial selection order is ascending zone index.
        _partialNoCoreSelectionOrder = _partialNoCoreSelected.OrderBy(i => i).ToList();
        // Zones without a virtual edge are left out, and an edge shared by several zones is kept
        // once.
        _partialNoCoreVirtualEdges = _partialNoCoreZoneVirtualEdges.Where(e => e != null).Cast<CamPolyline>().Distinct().ToList();
        _isPartialNoCoreMode = true;
        Cursor = Cursors.Hand;

        DrawResults();
        WriteLog($"\n[局部无芯] ✓ 已进入局部无芯点选模式，发现 {_partialNoCoreZones.Count} 个候选区域。");
        WriteLog("  • 左键点击候选区域会立即标识/取消并保存");
        WriteLog("  • 按 Esc 退出");
    }
}

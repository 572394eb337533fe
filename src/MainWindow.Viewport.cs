using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex;

public partial class MainWindow : Window
{
    // The drawing lies in the plane z = 0 and is seen from above: an orthographic camera looking
    // down -Z with +Y up, high enough to see parts of any workpiece height.
    private const double SceneCameraHeight = 5000.0;
    private const double SceneDefaultViewWidth = 200.0;
    private const double WheelZoomFactor = 1.2;

    private static readonly Color SceneEntityColor = Colors.White;
    private static readonly Color SceneSelectedEntityColor = Colors.OrangeRed;
    private static readonly Color SceneAuxiliaryEntityColor = Colors.Gray;
    private static readonly Color SceneGeneratedEntityColor = Colors.LightGreen;
    private static readonly Color SceneToolpathColor = Colors.DeepSkyBlue;
    private static readonly Color SceneTopToolpathColor = Colors.Magenta;
    private static readonly Color SceneJumpPathColor = Colors.Khaki;
    private static readonly Color SceneThreadingHoleMarkerColor = Colors.Red;
    private static readonly Color SceneLocalSkimColor = Colors.Gold;
    private static readonly Color ScenePartialNoCoreZoneColor = Colors.Gray;
    private static readonly Color ScenePartialNoCorePickedColor = Colors.Orange;
    private static readonly Color ScenePartialNoCoreEdgeColor = Colors.Cyan;
    private static readonly Color SceneSyncLineColor = Colors.LightSkyBlue;
    private static readonly Color SceneSelectedSyncLineColor = Colors.Yellow;

    /// <summary>
    /// The visuals DrawResults put into modelContainer; the next DrawResults removes exactly
    /// these, so visuals of the simulation and the measuring tools stay.
    /// </summary>
    private readonly List<Visual3D> _sceneVisuals = new List<Visual3D>();

    /// <summary>
    /// Upper contours and wire lines of the parts (Update3DPreview).
    /// </summary>
    private readonly LinesVisual3D _preview3DVisual = new LinesVisual3D { Color = SceneTopToolpathColor, Thickness = 1 };

    private void SetupViewport()
    {
        viewPort.Camera = new OrthographicCamera(
            new Point3D(0, 0, SceneCameraHeight),
            new Vector3D(0, 0, -SceneCameraHeight),
            new Vector3D(0, 1, 0),
            SceneDefaultViewWidth);
        if (!modelContainer.Children.Contains(_preview3DVisual))
            modelContainer.Children.Add(_preview3DVisual);
    }

    /// <summary>
    /// Redraws the scene of the active document: the drawing (one pickable visual per entity in
    /// _visualMap) with its local skim marks, the partial no-core zones and the sync lines while
    /// they are edited, the toolpaths of the generated parts (as the rotary preview or simulation
    /// shows them), the jump paths, the 4-axis no-core preview, the threading-hole markers and
    /// the nest sheet (RefreshNestSheetOverlay); then the gap and event markers and the screen
    /// overlays follow (QueueViewportOverlayRefresh).
    /// </summary>
    private void DrawResults()
    {
        foreach (var visual in _sceneVisuals)
            modelContainer.Children.Remove(visual);
        _sceneVisuals.Clear();
        _visualMap.Clear();

        foreach (var entity in _loadedEntities)
            AddSceneEntityVisual(entity, entity);

        // Segments marked for local skim (1修2) stand out on the drawing.
        var skimPoints = new Point3DCollection();
        foreach (var entity in _loadedEntities)
        {
            int segmentCount = entity.IsClosed ? entity.NumberOfVertices : entity.NumberOfVertices - 1;
            foreach (int segment in entity.LocalSkimSegmentIndices.Where(i => i >= 0 && i < segmentCount))
                AppendSceneSegment(skimPoints, entity, segment, 0.0);
        }
        AddSceneLines(skimPoints, SceneLocalSkimColor, 3.0);

        // Partial no-core pick mode: the candidate zones, the picked ones highlighted, and the
        // virtual edges that close them.
        if (_isPartialNoCoreMode)
        {
            var zonePoints = new Point3DCollection();
            var pickedPoints = new Point3DCollection();
            var edgePoints = new Point3DCollection();
            for (int i = 0; i < _partialNoCoreZones.Count; i++)
            {
                if (_partialNoCoreZones[i].Boundary is CamPolyline boundary)
                    AppendSceneSegments(_partialNoCoreSelected.Contains(i) ? pickedPoints : zonePoints, boundary, 0.0);
            }
            foreach (var edge in _partialNoCoreVirtualEdges)
                AppendSceneSegments(edgePoints, edge, 0.0);
            AddSceneLines(zonePoints, ScenePartialNoCoreZoneColor, 1.0);
            AddSceneLines(pickedPoints, ScenePartialNoCorePickedColor, 2.5);
            AddSceneLines(edgePoints, ScenePartialNoCoreEdgeColor, 1.5);
        }

        double markerArm = GetViewportUnitsPerPixel() > 0 ? GetViewportUnitsPerPixel() * 6.0 : 0.5;

        // Sync-line editing: the links of the part being edited, the selected one highlighted,
        // and the bottom point that waits for its top point.
        if (_isSyncLineEditMode && _syncLineEditPart is CamPart syncPart && syncPart.SourceBottom != null && syncPart.SourceTop != null)
        {
            var linkPoints = new Point3DCollection();
            var selectedLinkPoints = new Point3DCollection();
            foreach (var link in syncPart.UserSyncLines)
            {
                var bottom = ResolveSyncLinkPoint(syncPart.SourceBottom, link.BottomPoint, link.BottomRatio);
                var top = ResolveSyncLinkPoint(syncPart.SourceTop, link.TopPoint, link.TopRatio);
                var target = link.IsSelected ? selectedLinkPoints : linkPoints;
                target.Add(new Point3D(bottom.X, bottom.Y, 0.0));
                target.Add(new Point3D(top.X, top.Y, 0.0));
            }
            if (_pendingSyncBottomAnchor is CamVector2 anchor)
                AppendSceneCross(selectedLinkPoints, anchor, markerArm);
            AddSceneLines(linkPoints, SceneSyncLineColor, 1.5);
            AddSceneLines(selectedLinkPoints, SceneSelectedSyncLineColor, 2.5);
        }

        IReadOnlyList<CamPart> displayParts = ResolveSimulationRotaryDisplayParts()
            ?? ResolveRotaryPreviewPartsForDisplay(_generatedParts);
        var cutPoints = new Point3DCollection();
        var rotaryTopPoints = new Point3DCollection();
        var markerPoints = new Point3DCollection();
        bool showThreadingHoles = ChkShowThreadingHoleMarkers?.IsChecked == true;
        foreach (var part in displayParts)
        {
            if (part == null) continue;
            foreach (var path in part.Paths)
                AppendSceneShape(cutPoints, path);
            if (part.SerialConnectorFromPrevious != null)
                AppendSceneShape(cutPoints, part.SerialConnectorFromPrevious);

            // The upper contours of a posed part are drawn here in their rotary pose; unposed ones
            // are drawn by Update3DPreview.
            foreach (var top in part.TopPaths ?? new List<CamPolyline>())
            {
                if (_rotaryPreview3DPolylines.TryGetValue(top, out var topShape))
                    foreach (var point in topShape)
                        rotaryTopPoints.Add(point);
            }

            // A rotary preview shows moved copies of the source contours; each copy is pickable
            // and stands for its entity (ResolveDisplaySelectionTarget). A nesting preview's
            // placed outlines are drawn pickable too: each stands for its placed part.
            foreach (var source in new[] { part.SourceBottom, part.SourceTop })
            {
                if (source == null) continue;
                var target = ResolveDisplaySelectionTarget(source);
                if (!ReferenceEquals(target, source) || ActiveDocument.Runtime.NestingPreviewActive && !_loadedEntities.Contains(source))
                    AddSceneEntityVisual(source, target);
            }

            if (showThreadingHoles && part.Paths.Count > 0 && part.Paths[0].NumberOfVertices > 0)
                AppendSceneCross(markerPoints, part.ThreadingHolePoint ?? part.Paths[0].GetPointAt(0), markerArm);
        }
        AddSceneLines(cutPoints, SceneToolpathColor, 1.2);
        AddSceneLines(rotaryTopPoints, SceneTopToolpathColor, 1.2);
        AddSceneLines(markerPoints, SceneThreadingHoleMarkerColor, 1.5);

        // Jumps: the wire moves from where one part's last pass ends to where the next part's
        // first pass starts, except where a serial-cut connector joins the two.
        var jumpPoints = new Point3DCollection();
        CamPolyline? previousPath = null;
        foreach (var part in displayParts)
        {
            if (part == null || part.Paths.Count == 0) continue;
            var first = part.Paths[0];
            if (previousPath != null && part.SerialConnectorFromPrevious == null && first.NumberOfVertices > 0)
            {
                var from = previousPath.IsClosed ? previousPath.GetPointAt(0) : previousPath.GetPointAt(previousPath.NumberOfVertices - 1);
                var to = first.GetPointAt(0);
                jumpPoints.Add(new Point3D(from.X, from.Y, 0.0));
                jumpPoints.Add(new Point3D(to.X, to.Y, 0.0));
            }
            var last = part.Paths[^1];
            previousPath = last.NumberOfVertices > 0 ? last : previousPath;
        }
        AddSceneLines(jumpPoints, SceneJumpPathColor, 0.8);

        DropStale4AxisNoCorePeelPreview();
        var stage3 = _last4AxisNoCorePeelPreview?.Stage3Preview;
        if (stage3 != null)
        {
            var bottomPoints = new Point3DCollection();
            var topPoints = new Point3DCollection();
            foreach (var path in stage3.BottomPaths)
                AppendSceneSegments(bottomPoints, path, 0.0);
            foreach (var path in stage3.TopPaths)
                AppendSceneSegments(topPoints, path, 0.0);
            AddSceneLines(bottomPoints, SceneToolpathColor, 1.2);
            AddSceneLines(topPoints, SceneTopToolpathColor, 1.2);
        }

        RefreshNestSheetOverlay();
        QueueViewportOverlayRefresh();
    }

    /// <summary>
    /// Draws the 3D part: each pass's upper contour at the part height (its top path, or the
    /// pass itself for a straight wall) and the wire from the bottom to the top vertex where the
    /// two contours pair vertex by vertex, else at the pass start. Without parts, the active
    /// document's generated parts are shown.
    /// </summary>
    private void Update3DPreview(IReadOnlyList<CamPart>? parts = null)
    {
        parts ??= _generatedParts;
        var points = new Point3DCollection();
        foreach (var part in parts)
        {
            if (part == null || part.Height <= 0) continue;
            for (int i = 0; i < part.Paths.Count; i++)
            {
                var bottom = part.Paths[i];
                var top = part.TopPaths != null && i < part.TopPaths.Count
                    ? part.TopPaths[i]
                    : (Math.Abs(part.TaperAngle) < 1e-9 ? bottom : null);
                if (top == null || bottom.NumberOfVertices == 0 || top.NumberOfVertices == 0) continue;

                AppendSceneSegments(points, top, part.Height);
                int wires = bottom.NumberOfVertices == top.NumberOfVertices ? bottom.NumberOfVertices : 1;
                for (int v = 0; v < wires; v++)
                {
                    var b = bottom.GetPointAt(v);
                    var t = top.GetPointAt(v);
                    points.Add(new Point3D(b.X, b.Y, 0.0));
                    points.Add(new Point3D(t.X, t.Y, part.Height));
                }
            }
        }
        _preview3DVisual.Points = points;
        if (!modelContainer.Children.Contains(_preview3DVisual))
            modelContainer.Children.Add(_preview3DVisual);
    }

    /// <summary>
    /// Frames the drawing and the toolpaths of the active document in the view, from above.
    /// </summary>
    private void AutoFitView()
    {
        var points = new Point3DCollection();
        foreach (var entity in _loadedEntities)
            AppendSceneSegments(points, entity, 0.0);
        foreach (var part in _generatedParts)
        {
            foreach (var path in part?.Paths ?? new List<CamPolyline>())
                AppendSceneSegments(points, path, 0.0);
        }
        if (points.Count == 0) return;

        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        double aspect = viewPort.ActualWidth > 0 && viewPort.ActualHeight > 0
            ? viewPort.ActualWidth / viewPort.ActualHeight
            : 1.0;
        // 10% margin; the width covers the height too, seen through the view's aspect ratio.
        double width = Math.Max(Math.Max(maxX - minX, (maxY - minY) * aspect) * 1.1, 1.0);
        viewPort.Camera = new OrthographicCamera(
            new Point3D((minX + maxX) / 2, (minY + maxY) / 2, SceneCameraHeight),
            new Vector3D(0, 0, -SceneCameraHeight),
            new Vector3D(0, 1, 0),
            width);
        QueueViewportOverlayRefresh();
    }

    /// <summary>
    /// Wheel zoom about the point under the cursor: up zooms in, down zooms out.
    /// </summary>
    private void ViewPort_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (viewPort.Camera is not OrthographicCamera camera || e.Delta == 0) return;

        double factor = e.Delta > 0 ? 1.0 / WheelZoomFactor : WheelZoomFactor;
        double newWidth = Math.Clamp(camera.Width * factor, 1e-3, 1e7);
        factor = newWidth / camera.Width;
        Point3D? anchor = GetMouseWorldPosition(e.GetPosition(viewPort));
        camera.Width = newWidth;
        if (anchor.HasValue)
        {
            // The anchor keeps its screen position: the camera moves toward it by the same ratio.
            Point3D position = camera.Position;
            camera.Position = new Point3D(
                anchor.Value.X + (position.X - anchor.Value.X) * factor,
                anchor.Value.Y + (position.Y - anchor.Value.Y) * factor,
                position.Z);
        }
        QueueViewportOverlayRefresh();
        e.Handled = true;
    }

    private void AddSceneEntityVisual(CamPolyline displayed, CamPolyline entity)
    {
        var points = new Point3DCollection();
        AppendSceneShape(points, displayed);
        bool selected = _selectedEntities.Contains(entity);
        Color color = selected ? SceneSelectedEntityColor
            : entity.IsAuxiliaryGraphic ? SceneAuxiliaryEntityColor
            : _entityPartMap.ContainsKey(entity) ? SceneGeneratedEntityColor
            : entity.CadColor ?? SceneEntityColor;
        // A lone point is drawn as a short thick dash, as the transform preview redraws it.
        double thickness = displayed.NumberOfVertices == 1 ? 5.0 : selected ? 2.5 : 1.5;
        var visual = new LinesVisual3D { Points = points, Color = color, Thickness = thickness };
        modelContainer.Children.Add(visual);
        _sceneVisuals.Add(visual);
        _visualMap[visual] = displayed;
    }

    private void AddSceneLines(Point3DCollection points, Color color, double thickness)
    {
        if (points.Count == 0) return;
        var visual = new LinesVisual3D { Points = points, Color = color, Thickness = thickness };
        modelContainer.Children.Add(visual);
        _sceneVisuals.Add(visual);
    }

    /// <summary>
    /// A polyline as the rotary preview placed it in 3D (segment pairs) when it did, else flat.
    /// </summary>
    private void AppendSceneShape(Point3DCollection points, CamPolyline polyline)
    {
        if (_rotaryPreview3DPolylines.TryGetValue(polyline, out var shape))
        {
            foreach (var point in shape)
                points.Add(point);
        }
        else
        {
            AppendSceneSegments(points, polyline, 0.0);
        }
    }

    private static void AppendSceneCross(Point3DCollection points, CamVector2 center, double arm)
    {
        points.Add(new Point3D(center.X - arm, center.Y - arm, 0.0));
        points.Add(new Point3D(center.X + arm, center.Y + arm, 0.0));
        points.Add(new Point3D(center.X - arm, center.Y + arm, 0.0));
        points.Add(new Point3D(center.X + arm, center.Y - arm, 0.0));
    }

    /// <summary>
    /// Adds the polyline as pairs of segment end points at height z; arcs are split into chords
    /// (GetDisplayArcStepCount), a lone point becomes a short dash.
    /// </summary>
    private static void AppendSceneSegments(Point3DCollection points, CamPolyline polyline, double z)
    {
        int count = polyline.NumberOfVertices;
        if (count == 0) return;
        if (count == 1)
        {
            var p = polyline.GetPointAt(0);
            points.Add(new Point3D(p.X - 0.08, p.Y, z));
            points.Add(new Point3D(p.X + 0.08, p.Y, z));
            return;
        }

        int segments = polyline.IsClosed ? count : count - 1;
        for (int i = 0; i < segments; i++)
            AppendSceneSegment(points, polyline, i, z);
    }

    /// <summary>
    /// Segment i (from vertex i to i + 1) as pairs of end points at height z, an arc as chords.
    /// </summary>
    private static void AppendSceneSegment(Point3DCollection points, CamPolyline polyline, int i, double z)
    {
        var start = polyline.GetPointAt(i);
        var end = polyline.GetPointAt(i + 1);
        double bulge = polyline.GetBulgeAt(i);
        int steps = Math.Abs(bulge) < GeometryHelper.Epsilon
            ? 1
            : GetDisplayArcStepCount(GeometryHelper.GetArcParams(start, end, bulge).SweepAngle);
        var previous = new Point3D(start.X, start.Y, z);
        for (int step = 1; step <= steps; step++)
        {
            var q = step == steps ? end : GeometryHelper.GetPointAtGlobalParam(polyline, i + step / (double)steps);
            var current = new Point3D(q.X, q.Y, z);
            points.Add(previous);
            points.Add(current);
            previous = current;
        }
    }
}

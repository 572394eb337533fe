/*
 * Manages the document's work coordinate systems for the main window. It binds the system list and
 * edit fields, and it handles add, rename, delete, origin, rotation, work-offset and
 * start-tool-point actions. Changes to the active system go through ActivateCoordinateSystem or
 * OnActiveCoordinateSystemChanged, which refresh the fields, redraw and save the session.
 * _isBindingCoordinateUi makes the selection handlers ignore changes that code makes to the
 * combos. For NC output, BuildNcOutputParts deep-copies parts through WorldToCoord, and
 * ApplyActiveCoordinateSystemToJobConfig writes the offset code and the converted start point onto
 * the job config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 工件坐标系（G54–G59、原点、旋转、起始对刀点）
    // ==========================================

    private static readonly string[] CoordWorkOffsetCodes = { "G54", "G55", "G56", "G57", "G58", "G59" };

    /// <summary>
    /// This flag is set while code sets combo selections, so the SelectionChanged handlers return
    /// early instead of treating the change as a user edit.
    /// </summary>
    private bool _isBindingCoordinateUi;

    /// <summary>
    /// Changes the document's own collection before returning it. If the active system is missing
    /// from the list, it is inserted at the front, and an empty list gets one default system.
    /// Callers can therefore always index [0].
    /// </summary>
    private ObservableCollection<CamCoordinateSystem> GetDocumentCoordinateSystems()
    {
        var document = ActiveDocument;
        var systems = document.CoordinateSystems;
        if (document.ActiveCoordinateSystem != null && !systems.Contains(document.ActiveCoordinateSystem))
            systems.Insert(0, document.ActiveCoordinateSystem);
        if (systems.Count == 0) systems.Add(new CamCoordinateSystem());
        return systems;
    }

    private void BindCoordinateSystemUi()
    {
        _isBindingCoordinateUi = true;
        try
        {
            // The Items.Count check fills the six codes only once, so calling this method again
            // adds no duplicates.
            if (CmbCoordWorkOffset != null && CmbCoordWorkOffset.Items.Count == 0)
            {
                foreach (var code in CoordWorkOffsetCodes) CmbCoordWorkOffset.Items.Add(code);
            }

            var systems = GetDocumentCoordinateSystems();
            // Sets an active system only when none exists; systems[0] is safe because the list is
            // never empty here.
            ActiveDocument.ActiveCoordinateSystem ??= systems[0];
            if (CmbCoordSystem != null)
            {
                CmbCoordSystem.DisplayMemberPath = nameof(CamCoordinateSystem.Name);
                CmbCoordSystem.ItemsSource = systems;
                CmbCoordSystem.SelectedItem = ActiveDocument.ActiveCoordinateSystem;
            }
        }
        finally
        {
            // Cleared before UpdateCoordinateUiFromActive, which sets and restores the flag
            // itself.
            _isBindingCoordinateUi = false;
        }

        UpdateCoordinateUiFromActive();
    }

    private void UpdateCoordinateUiFromActive()
    {
        var active = ActiveDocument?.ActiveCoordinateSystem;
        // The previous value is restored rather than cleared, so a call made while the flag is
        // already set leaves it set.
        bool wasBinding = _isBindingCoordinateUi;
        _isBindingCoordinateUi = true;
        try
        {
            if (CmbCoordSystem != null && !ReferenceEquals(CmbCoordSystem.SelectedItem, active))
                CmbCoordSystem.SelectedItem = active;
            // Names may have changed; the combo shows the item text it took when it was added.
            CmbCoordSystem?.Items.Refresh();
            // With no active system, only the combo is updated, and the text fields keep their old
            // values.
            if (active == null) return;
            // "0.####" with the invariant culture gives at most four decimals with a dot
            // separator: 12.5 shows as "12.5" and 1.23456 as "1.2346".
            if (TxtCoordOriginX != null) TxtCoordOriginX.Text = active.Origin.X.ToString("0.####", CultureInfo.InvariantCulture);
            if (TxtCoordOriginY != null) TxtCoordOriginY.Text = active.Origin.Y.ToString("0.####", CultureInfo.InvariantCulture);
            if (TxtCoordRotation != null) TxtCoordRotation.Text = active.RotationDeg.ToString("0.####", CultureInfo.InvariantCulture);
            // NormalizeWorkOffset always returns one of the six codes, so " g55 " selects G55,
            // while a blank or unknown code selects G54 at index 0.
            if (CmbCoordWorkOffset != null)
                CmbCoordWorkOffset.SelectedIndex = Math.Max(0, Array.IndexOf(CoordWorkOffsetCodes, NormalizeWorkOffset(active.WorkOffset)));
            if (TxtCoordStartToolPoint != null)
            {
                TxtCoordStartToolPoint.Text = active.StartToolPoint is CamVector2 start
                    ? $"起始对刀点：({start.X:F3}, {start.Y:F3})"
                    : "起始对刀点：未设置";
            }
        }
        finally
        {
            _isBindingCoordinateUi = wasBinding;
        }
    }

    private static string NormalizeWorkOffset(string? code)
    {
        // Trimming and invariant upper-casing turn " g56" into "G56"; anything outside the six
        // codes becomes "G54".
        string value = (code ?? string.Empty).Trim().ToUpperInvariant();
        return CoordWorkOffsetCodes.Contains(value) ? value : "G54";
    }

    private void CmbCoordSystem_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections set by code and a cleared selection (null SelectedItem).
        if (_isBindingCoordinateUi || CmbCoordSystem.SelectedItem is not CamCoordinateSystem selected) return;
        ActivateCoordinateSystem(selected);
        WriteLog($"\n[坐标系] 当前坐标系：{selected.Name}");
    }

    private void ActivateCoordinateSystem(CamCoordinateSystem system)
    {
        ActiveDocument.ActiveCoordinateSystem = system;
        // The document offset follows the active origin, as the origin pick keeps it.
        ActiveDocument.WcsToMcsOffset = system.Origin;
        OnActiveCoordinateSystemChanged();
    }

    /// <summary>
    /// Runs in this order: edit fields first, then the axis triad, then the redraw, and finally the
    /// session save.
    /// </summary>
    private void OnActiveCoordinateSystemChanged()
    {
        UpdateCoordinateUiFromActive();
        UpdateCoordinateTriad();
        DrawResults();
        SaveLastSession();
    }

    private void BtnCoordAdd_Click(object sender, RoutedEventArgs e)
    {
        var systems = GetDocumentCoordinateSystems();
        // A new system takes the first work offset no other system uses yet.
        string offset = CoordWorkOffsetCodes.FirstOrDefault(code => systems.All(cs => NormalizeWorkOffset(cs.WorkOffset) != code)) ?? "G54";
        // The number is the list count plus one, not a separate counter, so three existing systems
        // give a new system numbered 4.
        var system = new CamCoordinateSystem { Name = $"坐标系 {systems.Count + 1}", WorkOffset = offset };
        systems.Add(system);
        ActivateCoordinateSystem(system);
        WriteLog($"\n[坐标系] 已新建 {system.Name}（{offset}）。");
    }

    private void BtnCoordRename_Click(object sender, RoutedEventArgs e)
    {
        var active = ActiveDocument.ActiveCoordinateSystem;
        if (active == null) return;
        string? name = PromptName("重命名坐标系", "坐标系名称：", active.Name);
        // A cancelled or blank answer keeps the current name.
        if (string.IsNullOrWhiteSpace(name)) return;
        active.Name = name.Trim();
        // This only refreshes the combo text and saves; the geometry is not redrawn, because a
        // name does not move anything.
        UpdateCoordinateUiFromActive();
        SaveLastSession();
    }

    private void BtnCoordDelete_Click(object sender, RoutedEventArgs e)
    {
        var systems = GetDocumentCoordinateSystems();
        var active = ActiveDocument.ActiveCoordinateSystem;
        if (active == null) return;
        // The last remaining system cannot be deleted.
        if (systems.Count <= 1)
        {
            MessageBox.Show("至少需要保留一个坐标系。", "坐标系");
            return;
        }

        if (MessageBox.Show($"删除坐标系“{active.Name}”？", "坐标系", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        systems.Remove(active);
        // After the removal, the first remaining system becomes active; the log still has the
        // deleted name because it is read from the local variable.
        ActivateCoordinateSystem(systems[0]);
        WriteLog($"\n[坐标系] 已删除 {active.Name}。");
    }

    private void CmbCoordWorkOffset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var active = ActiveDocument?.ActiveCoordinateSystem;
        int index = CmbCoordWorkOffset.SelectedIndex;
        // The index check also covers -1, which the combo reports when its selection is cleared.
        if (_isBindingCoordinateUi || active == null || index < 0 || index >= CoordWorkOffsetCodes.Length) return;
        active.WorkOffset = CoordWorkOffsetCodes[index];
        // Only saves, with no redraw: the offset code goes into NC output and does not move any
        // geometry.
        SaveLastSession();
    }

    private void BtnCoordOriginZero_Click(object sender, RoutedEventArgs e)
    {
        var active = ActiveDocument.ActiveCoordinateSystem;
        if (active == null) return;
        active.Origin = CamVector2.Zero;
        // The document offset is kept equal to the origin, as ActivateCoordinateSystem does.
        ActiveDocument.WcsToMcsOffset = active.Origin;
        OnActiveCoordinateSystemChanged();
        WriteLog("\n[坐标系] 原点已归零。");
    }

    private void BtnCoordOriginMouse_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveDocument.ActiveCoordinateSystem == null) return;
        // Only switches to pick mode and shows the cross cursor; the origin stays unchanged here.
        _coordPickMode = CoordinatePickMode.Origin;
        Cursor = Cursors.Cross;
        WriteLog("\n[坐标系] 请在图纸上点击新原点（Esc 取消）。");
    }

    private void BtnCoordApply_Click(object sender, RoutedEventArgs e)
    {
        var active = ActiveDocument.ActiveCoordinateSystem;
        if (active == null) return;
        // All three fields are parsed before anything is assigned, so one bad entry leaves the
        // origin and the rotation unchanged.
        if (!TryReadRotaryDouble(TxtCoordOriginX?.Text, out double x) ||
            !TryReadRotaryDouble(TxtCoordOriginY?.Text, out double y) ||
            !TryReadRotaryDouble(TxtCoordRotation?.Text, out double rotation))
        {
            MessageBox.Show("原点或旋转角无效。", "坐标系");
            return;
        }

        active.Origin = new CamVector2(x, y);
        active.RotationDeg = rotation;
        ActiveDocument.WcsToMcsOffset = active.Origin;
        OnActiveCoordinateSystemChanged();
        WriteLog($"\n[坐标系] 已应用：原点 ({x:F3}, {y:F3})，旋转 {rotation:F3}°");
    }

    private void BtnCoordStartToolPick_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveDocument.ActiveCoordinateSystem == null) return;
        _coordPickMode = CoordinatePickMode.StartToolPoint;
        Cursor = Cursors.Cross;
        WriteLog("\n[坐标系] 请在图纸上点击起始对刀点（Esc 取消）。");
    }

    private void BtnCoordStartToolClear_Click(object sender, RoutedEventArgs e)
    {
        var active = ActiveDocument.ActiveCoordinateSystem;
        if (active == null) return;
        // After this, ApplyActiveCoordinateSystemToJobConfig writes a null StartToolPoint onto the
        // config.
        active.StartToolPoint = null;
        OnActiveCoordinateSystemChanged();
        WriteLog("\n[坐标系] 已清除起始对刀点。");
    }

    // ---------- Transforms ----------

    private static bool HasCoordinateSystemTransform(CamCoordinateSystem? system)
    {
        // A system counts as transformed only if its origin is farther than about 1e-6 from zero
        // (squared distance above 1e-12) or its rotation exceeds 1e-9 degrees. The origin (0,0)
        // with rotation 0 gives false, and so does a null system.
        return system != null &&
               (CamVector2.DistanceSquared(system.Origin, CamVector2.Zero) > 1e-12f ||
                Math.Abs(system.RotationDeg) > 1e-9);
    }

    /// <summary>
    /// A point in the system's coordinates (as the NC output has it) back on the drawing.
    /// </summary>
    private static CamVector2 CoordToWorld(CamVector2 point, CamCoordinateSystem system)
    {
        // Rotates the point counterclockwise by RotationDeg and then adds the origin. For example,
        // origin (10,0), rotation 90 and point (1,0) give (10,1), apart from rounding in cos 90.
        double angle = system.RotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new CamVector2(
            system.Origin.X + (point.X * cos) - (point.Y * sin),
            system.Origin.Y + (point.X * sin) + (point.Y * cos));
    }

    private static CamVector2 WorldToCoord(CamVector2 point, CamCoordinateSystem system)
    {
        double angle = system.RotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double dx = point.X - system.Origin.X, dy = point.Y - system.Origin.Y;
        // This is the inverse of CoordToWorld: it subtracts the origin and then rotates by minus
        // the angle. For example, (10,1) with origin (10,0) and rotation 90 gives dx 0 and dy 1,
        // which becomes (1,0).
        return new CamVector2((dx * cos) + (dy * sin), (-dx * sin) + (dy * cos));
    }

    /// <summary>
    /// Copies of the parts in the system's coordinates, as the NC program writes them. A rotation
    /// and shift keep arcs, so bulges stay.
    /// </summary>
    private List<CamPart> BuildNcOutputParts(IReadOnlyList<CamPart> parts, CamCoordinateSystem system)
    {
        // The polyline transform and the point transform both use WorldToCoord, so vertices and
        // stored points end up in the same frame.
        return BuildTransformedOutputParts(
            parts,
            polyline => CloneAndTransformPolyline(polyline, point => WorldToCoord(point, system)),
            point => WorldToCoord(point, system));
    }

    /// <summary>
    /// The active system's work offset and start tool point (in its coordinates) on the config the
    /// NC program is written with.
    /// </summary>
    private void ApplyActiveCoordinateSystemToJobConfig(JobConfig config)
    {
        var system = ActiveDocument?.ActiveCoordinateSystem;
        if (config == null || system == null) return;
        // The config always gets one of the six codes, so a blank code on the system becomes G54.
        config.WorkOffset = NormalizeWorkOffset(system.WorkOffset);
        // The start point is stored in drawing coordinates, so it is converted into the system's
        // coordinates; if no point is set, the config gets null.
        config.StartToolPoint = system.StartToolPoint is CamVector2 start ? WorldToCoord(start, system) : null;
    }

    /// <summary>
    /// Deep copies of the parts: every polyline goes through polylineTransform, every point field
    /// through pointTransform; poses and patterns are cloned.
    /// </summary>
    private static List<CamPart> BuildTransformedOutputParts(
        IReadOnlyList<CamPart> parts,
        Func<CamPolyline, CamPolyline> polylineTransform,
        Func<CamVector2, CamVector2> pointTransform)
    {
        // These local helpers pass null through unchanged and transform only values that are
        // present.
        CamPolyline? Poly(CamPolyline? source) => source == null ? null : polylineTransform(source);
        CamVector2? Point(CamVector2? source) => source.HasValue ? pointTransform(source.Value) : null;

        var result = new List<CamPart>(parts.Count);
        foreach (var part in parts)
        {
            // The config is copied with JobConfig.Clone, and null TopPaths stay null. Null
            // UserSyncLines become an empty list; each link keeps its two ratios and gets its two
            // points transformed.
            var copy = new CamPart(
                part.Paths.Select(p => polylineTransform(p)).ToList(),
                part.Config?.Clone(),
                part.TopPaths?.Select(p => polylineTransform(p)).ToList())
            {
                // Scalar and enum members are copied as they are. The point members go through the
                // Point helper, so in the NC copy they are given in the target coordinates.
                TaperAngle = part.TaperAngle,
                UseTaperComp = part.UseTaperComp,
                TaperCompValue = part.TaperCompValue,
                Height = part.Height,
                SourceBottom = Poly(part.SourceBottom),
                SourceTop = Poly(part.SourceTop),
                IsExplicit4Axis = part.IsExplicit4Axis,
                UKeySlantThreading = part.UKeySlantThreading,
                UKeyBottomThreadPointB = Point(part.UKeyBottomThreadPointB),
                UKeyTopThreadPointT = Point(part.UKeyTopThreadPointT),
                UKeyDieCenterReference = part.UKeyDieCenterReference,
                UKeyBottomCenterReference = Point(part.UKeyBottomCenterReference),
                UKeyTopCenterReference = Point(part.UKeyTopCenterReference),
                IsFourAxisNoCore = part.IsFourAxisNoCore,
                FourAxisNoCoreBottomCenter = Point(part.FourAxisNoCoreBottomCenter),
                FourAxisNoCoreTopCenter = Point(part.FourAxisNoCoreTopCenter),
                FourAxisNoCoreCenterFromSlantThreading = part.FourAxisNoCoreCenterFromSlantThreading,
                FourAxisNoCoreCenterSource = part.FourAxisNoCoreCenterSource,
                FourAxisNoCoreStage3ExportSegments = part.FourAxisNoCoreStage3ExportSegments.Select(m => m.Clone()).ToList(),
                RotaryPoseMode = part.RotaryPoseMode,
                RotaryPose = part.RotaryPose?.Clone(),
                RotaryIndexingPattern = part.RotaryIndexingPattern?.Clone(),
                TaperZones = part.TaperZones?.Select(z => z.Clone()).ToList(),
                TaperSourceEntity = Poly(part.TaperSourceEntity),
                PartialNoCore = part.PartialNoCore?.Clone(),
                SourceTemplate = part.SourceTemplate,
                Group = part.Group,
                ThreadingHolePoint = Point(part.ThreadingHolePoint),
                ThreadingHoleEntityId = part.ThreadingHoleEntityId,
                SerialCutClusterId = part.SerialCutClusterId,
                SerialConnectorFromPrevious = Poly(part.SerialConnectorFromPrevious),
                SerialCutOrder = part.SerialCutOrder,
                AntiDropPassIndex = part.AntiDropPassIndex,
                UKeySmartFillEnabled = part.UKeySmartFillEnabled,
                UKeySyncMode = part.UKeySyncMode,
                UserSyncLines = part.UserSyncLines?.Select(link => new SyncLink
                {
                    BottomRatio = link.BottomRatio,
                    TopRatio = link.TopRatio,
                    BottomPoint = pointTransform(link.BottomPoint),
                    TopPoint = pointTransform(link.TopPoint),
                    IsSelected = link.IsSelected
                }).ToList() ?? new List<SyncLink>()
            };
            result.Add(copy);
        }

        return result;
    }

    /// <summary>
    /// A copy of the polyline with its vertices, join pairs, explicit points and event positions
    /// moved by transform; bulges are kept.
    /// </summary>
    private static CamPolyline CloneAndTransformPolyline(CamPolyline source, Func<CamVector2, CamVector2> transform)
    {
        // The polyline is cloned first, so the source keeps its drawing coordinates.
        var clone = GeometryHelper.ClonePolyline(source);
        // Each vertex is replaced through SetPointAt, and the bulge values are not touched.
        for (int i = 0; i < clone.NumberOfVertices; i++) clone.SetPointAt(i, transform(clone.GetPointAt(i)));
        for (int i = 0; i < clone.JoinPairCount; i++)
        {
            // A pair that TryGetJoinPairAt does not return is left as it was.
            if (clone.TryGetJoinPairAt(i, out var previous, out var next))
                clone.SetJoinPairAt(i, transform(previous), transform(next));
        }

        // Each optional marker point is transformed only when it is set; a null marker stays null.
        clone.ExplicitThreadingHole = clone.ExplicitThreadingHole is CamVector2 hole ? transform(hole) : null;
        clone.ExplicitCutInPoint = clone.ExplicitCutInPoint is CamVector2 cutIn ? transform(cutIn) : null;
        clone.ControllerEntryOuterPoint = clone.ControllerEntryOuterPoint is CamVector2 entry ? transform(entry) : null;
        clone.ControllerExitOuterPoint = clone.ControllerExitOuterPoint is CamVector2 exit ? transform(exit) : null;
        // If the source has no recorded original vertex points, the clone also keeps null.
        clone.SyncOriginalVertexPoints = clone.SyncOriginalVertexPoints?.Select(transform).ToList();
        foreach (var machineEvent in clone.Events) machineEvent.Position = transform(machineEvent.Position);

        return clone;
    }
}

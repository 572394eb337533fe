/*
 * Handles rotary-axis indexing poses for generated parts and drives the 3D wire-cut simulation.
 * The rotary handlers read and check angle text from the UI, work out which generated parts the
 * selection points to, and write or clear pose settings on both the part and the CamOperation of
 * each source entity. After that, simulation data, UI state, drawing, preview and session are
 * refreshed in turn. The simulate button switches a continuous loop on and off; each pass advances
 * one segment, and cancellation is shared through `_simCts`. Wire and path points are turned into
 * 3D by trying, in order, the cylindrical profile, wrap-pattern transitions, wrap grooves, the
 * rotary pose, and finally a plain 2D mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace CalneDex;

public partial class MainWindow
{
    // ==========================================
    // 模拟仿真 (Simulation)
    // ==========================================
    private void BtnRotaryClearPose_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same selection resolution as the pose summary, so clearing acts on the parts
        // that the summary describes.
        var targets = ResolveSelectedRotaryTargetParts();
        if (targets.Count == 0)
        {
            MessageBox.Show("请先选中已生成轨迹或对应源图元，再清除旋转轴姿态。", "旋转轴分度");
            return;
        }

        foreach (var part in targets)
        {
            part.RotaryPoseMode = RotaryPoseMode.Disabled;
            part.RotaryPose = null;
            part.RotaryIndexingPattern = null;
            // The reset is written both on the part and on the per-entity operation records, so
            // the two stores agree.
            foreach (var source in ResolvePartSourceEntities(part))
            {
                var entityId = ActiveDocument.EnsureEntityId(source);
                // Entities with no operation yet get a new one targeting their id, so each source
                // ends up with an explicit Disabled record.
                var operation = ActiveDocument.GetOrCreateOperation(entityId, () => new CamOperation
                {
                    TargetEntityId = entityId
                });
                operation.RotaryPoseMode = RotaryPoseMode.Disabled;
                operation.RotaryPose = null;
                operation.RotaryIndexingPattern = null;
            }
        }

        // Simulation data is rebuilt before the UI state, drawing and preview are refreshed, and
        // the session is saved last.
        RebuildSimulationData();
        RefreshRotaryIndexingUiState();
        DrawResults();
        Update3DPreview();
        SaveLastSession();
        WriteLog($"\n[旋转轴分度] 已清除 {targets.Count} 个零件的旋转轴姿态。");
    }

    /// <summary>
    /// Axis 1 is always read. Axis 2 is read only when topology index 1 is selected. On a parse
    /// failure the user sees a message and the method returns false, with `pose` left as a fresh
    /// empty RotaryPose.
    /// </summary>
    private bool TryReadRotaryPoseFromUi(out RotaryPose pose)
    {
        pose = new RotaryPose();
        if (!TryReadRotaryDouble(TxtRotaryPoseTilt?.Text, out double axis1))
        {
            MessageBox.Show("轴1姿态角无效。", "旋转轴分度");
            return false;
        }

        double axis2 = 0.0;
        if ((CmbRotaryTopology?.SelectedIndex ?? 0) == 1)
        {
            if (!TryReadRotaryDouble(TxtRotaryPoseSpin?.Text, out axis2))
            {
                MessageBox.Show("轴2姿态角无效。", "旋转轴分度");
                return false;
            }
        }

        pose.Axis1Deg = axis1;
        // Single-axis topology forces axis 2 to 0, even if the spin box holds a number.
        pose.Axis2Deg = (CmbRotaryTopology?.SelectedIndex ?? 0) == 1 ? axis2 : 0.0;
        return true;
    }

    private bool TryReadRotaryPatternFromUi(RotaryPose pose, out RotaryIndexingPattern pattern)
    {
        // Combo index 1 selects AngleArray, and process-mode indices 1 and 2 select the two
        // fixed-station modes; any other index falls to the defaults. Count starts at 1.
        pattern = new RotaryIndexingPattern
        {
            ApplyMode = (CmbRotaryApplyMode?.SelectedIndex ?? 0) == 1
                ? RotaryIndexingApplyMode.AngleArray
                : RotaryIndexingApplyMode.SinglePose,
            StartAxis1Deg = pose.Axis1Deg,
            Axis2Deg = pose.Axis2Deg,
            Count = 1,
            ProcessMode = (CmbRotaryProcessMode?.SelectedIndex ?? 0) switch
            {
                1 => RotaryIndexingProcessMode.FixedStationKeepSlantWire,
                2 => RotaryIndexingProcessMode.FixedStationKeepVerticalWire,
                _ => RotaryIndexingProcessMode.StandardCutAndRethread
            }
        };

        // Single-pose mode ignores the process-mode combo and the array boxes, and always uses
        // StandardCutAndRethread.
        if (pattern.ApplyMode != RotaryIndexingApplyMode.AngleArray)
        {
            pattern.ProcessMode = RotaryIndexingProcessMode.StandardCutAndRethread;
            return true;
        }

        if (!TryReadRotaryDouble(TxtRotaryArrayStart?.Text, out double start))
        {
            MessageBox.Show("分度起始角无效。", "旋转轴分度");
            return false;
        }

        if (!TryReadRotaryDouble(TxtRotaryArrayStep?.Text, out double step))
        {
            MessageBox.Show("分度步距无效。", "旋转轴分度");
            return false;
        }

        // The count is parsed first with RotaryUiCulture, then with the default culture, for
        // example "4" gives 4.
        if (!int.TryParse(TxtRotaryArrayCount?.Text, NumberStyles.Integer, RotaryUiCulture, out int count)
            && !int.TryParse(TxtRotaryArrayCount?.Text, out count))
        {
            MessageBox.Show("分度次数无效。", "旋转轴分度");
            return false;
        }

        // A count of zero or below is rejected, even when it parses.
        if (count < 1)
        {
            MessageBox.Show("分度次数必须大于等于 1。", "旋转轴分度");
            return false;
        }

        // The array start angle replaces the axis-1 angle taken from the pose. Axis 2 still comes
        // from the pose.
        pattern.StartAxis1Deg = start;
        pattern.StepAxis1Deg = step;
        pattern.Count = count;
        pattern.Axis2Deg = pose.Axis2Deg;
        return true;
    }

    /// <summary>
    /// Walks the selection in order. Each entity is first mapped through its display target into
    /// `_entityPartMap`; if that fails, a linear search looks for a generated part that holds the
    /// raw entity. The `seen` set keeps the result free of duplicates, so selecting both the bottom
    /// and the top of one part yields that part once.
    /// </summary>
    private List<CamPart> ResolveSelectedRotaryTargetParts()
    {
        var targets = new List<CamPart>();
        var seen = new HashSet<CamPart>();
        foreach (var raw in _selectedEntities)
        {
            if (raw == null) continue;
            var selected = ResolveDisplaySelectionTarget(raw);
            // A part already collected fails `seen.Add` and falls through to the containing
            // search, where the same set stops a second entry.
            if (_entityPartMap.TryGetValue(selected, out var part) && part != null && seen.Add(part))
            {
                targets.Add(part);
                continue;
            }

            // The fallback search uses the raw entity, not the resolved display target.
            var containing = _generatedParts.FirstOrDefault(p => IsEntityInPart(p, raw));
            if (containing != null && seen.Add(containing)) targets.Add(containing);
        }

        return targets;
    }

    /// <summary>
    /// Matches by reference against the source bottom and top, every bottom path, and the top paths
    /// when they exist.
    /// </summary>
    private static bool IsEntityInPart(CamPart part, CamPolyline entity)
    {
        return ReferenceEquals(part.SourceBottom, entity)
            || ReferenceEquals(part.SourceTop, entity)
            || part.Paths.Any(p => ReferenceEquals(p, entity))
            || (part.TopPaths != null && part.TopPaths.Any(p => ReferenceEquals(p, entity)));
    }

    /// <summary>
    /// Yields the bottom and top sources, then every map key whose value is this part. An entity
    /// that is both a source and a map key is yielded twice; the clear loop simply resets it again.
    /// </summary>
    private IEnumerable<CamPolyline> ResolvePartSourceEntities(CamPart part)
    {
        if (part.SourceBottom != null) yield return part.SourceBottom;
        if (part.SourceTop != null) yield return part.SourceTop;
        foreach (var pair in _entityPartMap)
        {
            if (ReferenceEquals(pair.Value, part))
                yield return pair.Key;
        }
    }

    private string GetSelectedRotaryPoseSummary()
    {
        var targets = ResolveSelectedRotaryTargetParts();
        if (targets.Count == 0) return "未选中已生成零件";

        // A part that is not in Indexing mode, or has no pose, shows as pending. Otherwise its
        // stored pattern is formatted, or a single-pose pattern built from its pose. Three parts
        // that all read "W10.0000" collapse to one distinct string and give "3 个零件：W10.0000".
        var distinct = targets.Select(p => p.RotaryPoseMode != RotaryPoseMode.Indexing || p.RotaryPose == null
            ? "未设置（待应用）"
            : FormatRotaryPatternForUi(p.RotaryIndexingPattern ?? PatternFromPose(p.RotaryPose))).Distinct().ToList();
        if (distinct.Count == 1) return $"{targets.Count} 个零件：{distinct[0]}";
        return $"{targets.Count} 个零件：多个姿态";
    }

    /// <summary>
    /// Keeps only the first character of the trimmed text, upper-cased: " b2 " gives "B". Blank
    /// input returns the fallback unchanged.
    /// </summary>
    private static string NormalizeRotaryAxisAddress(string? value, string fallback)
    {
        var raw = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return raw.Length == 0 ? fallback : raw.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Angles are printed with four decimals. In two-axis topology the spin axis is appended after
    /// " / ".
    /// </summary>
    private string FormatRotaryPoseForUi(RotaryPose pose)
    {
        var tilt = NormalizeRotaryAxisAddress(TxtRotaryTiltAddress?.Text, "W");
        if ((CmbRotaryTopology?.SelectedIndex ?? 0) != 1)
            return $"{tilt}{pose.Axis1Deg:F4}";

        var spin = NormalizeRotaryAxisAddress(TxtRotarySpinAddress?.Text, "W");
        return $"{tilt}{pose.Axis1Deg:F4} / {spin}{pose.Axis2Deg:F4}";
    }

    /// <summary>
    /// Single-pose patterns reuse the pose format. Arrays print start+step x count: start 0, step
    /// 90, count 4 gives "W0.0000+90.0000x4". Two-axis mode appends the spin angle, and the
    /// fixed-station modes append a tag.
    /// </summary>
    private string FormatRotaryPatternForUi(RotaryIndexingPattern pattern)
    {
        if (pattern.ApplyMode != RotaryIndexingApplyMode.AngleArray)
            return FormatRotaryPoseForUi(new RotaryPose { Axis1Deg = pattern.StartAxis1Deg, Axis2Deg = pattern.Axis2Deg });

        var tilt = NormalizeRotaryAxisAddress(TxtRotaryTiltAddress?.Text, "W");
        var text = $"{tilt}{pattern.StartAxis1Deg:F4}+{pattern.StepAxis1Deg:F4}x{pattern.Count}";
        if ((CmbRotaryTopology?.SelectedIndex ?? 0) == 1)
        {
            var spin = NormalizeRotaryAxisAddress(TxtRotarySpinAddress?.Text, "W");
            text += $" / {spin}{pattern.Axis2Deg:F4}";
        }
        if (pattern.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire)
            text += " [固定工位斜丝连续]";
        else if (pattern.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire)
            text += " [固定工位直丝连续]";
        return text;
    }

    /// <summary>
    /// Wraps a lone pose as a one-count single-pose pattern. ProcessMode keeps its default value.
    /// </summary>
    private static RotaryIndexingPattern PatternFromPose(RotaryPose pose)
    {
        return new RotaryIndexingPattern
        {
            ApplyMode = RotaryIndexingApplyMode.SinglePose,
            StartAxis1Deg = pose.Axis1Deg,
            Axis2Deg = pose.Axis2Deg,
            Count = 1
        };
    }

    /// <summary>
    /// Turns every second-axis control on or off together. Each control is null-checked before use.
    /// </summary>
    private void SetRotaryAxis2UiEnabled(bool enabled)
    {
        if (TxtRotarySpinAddress != null) TxtRotarySpinAddress.IsEnabled = enabled;
        if (CmbRotarySpinDirection != null) CmbRotarySpinDirection.IsEnabled = enabled;
        if (TxtRotarySpinMin != null) TxtRotarySpinMin.IsEnabled = enabled;
        if (TxtRotarySpinMax != null) TxtRotarySpinMax.IsEnabled = enabled;
        if (ChkRotaryAxis2Unlimited != null) ChkRotaryAxis2Unlimited.IsEnabled = enabled;
        if (TxtRotarySpinZero != null) TxtRotarySpinZero.IsEnabled = enabled;
        if (TxtRotarySpinPointX != null) TxtRotarySpinPointX.IsEnabled = enabled;
        if (TxtRotarySpinPointY != null) TxtRotarySpinPointY.IsEnabled = enabled;
        if (TxtRotarySpinPointZ != null) TxtRotarySpinPointZ.IsEnabled = enabled;
        if (TxtRotaryTiltToSpinX != null) TxtRotaryTiltToSpinX.IsEnabled = enabled;
        if (TxtRotaryTiltToSpinY != null) TxtRotaryTiltToSpinY.IsEnabled = enabled;
        if (TxtRotaryTiltToSpinZ != null) TxtRotaryTiltToSpinZ.IsEnabled = enabled;
        if (TxtRotaryMountX != null) TxtRotaryMountX.IsEnabled = enabled;
        if (TxtRotaryMountY != null) TxtRotaryMountY.IsEnabled = enabled;
        if (TxtRotaryMountZ != null) TxtRotaryMountZ.IsEnabled = enabled;
    }

    /// <summary>
    /// Tries RotaryUiCulture first and the current culture second; the first culture that parses
    /// wins.
    /// </summary>
    private static bool TryReadRotaryDouble(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, RotaryUiCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// The fallback replaces any text that neither culture parses.
    /// </summary>
    private static double ReadRotaryDouble(TextBox? box, double fallback)
    {
        return TryReadRotaryDouble(box?.Text, out var value) ? value : fallback;
    }

    /// <summary>
    /// Each component falls back on its own, so a bad Y box still keeps the parsed X and Z. Values
    /// are narrowed to float.
    /// </summary>
    private static Vector3 ReadRotaryVector3(TextBox? xBox, TextBox? yBox, TextBox? zBox, Vector3 fallback)
    {
        return new Vector3(
            (float)ReadRotaryDouble(xBox, fallback.X),
            (float)ReadRotaryDouble(yBox, fallback.Y),
            (float)ReadRotaryDouble(zBox, fallback.Z));
    }

    private static void SetRotaryText(TextBox? box, double value)
    {
        // "0.####" gives at most four decimals and drops trailing zeros: 12.5 gives "12.5" and 3.0
        // gives "3".
        if (box != null) box.Text = value.ToString("0.####", RotaryUiCulture);
    }

    private static void SetRotaryText(TextBox? box, string value)
    {
        if (box != null) box.Text = value;
    }

    private static void SetRotaryVector3(TextBox? xBox, TextBox? yBox, TextBox? zBox, Vector3 value)
    {
        SetRotaryText(xBox, value.X);
        SetRotaryText(yBox, value.Y);
        SetRotaryText(zBox, value.Z);
    }
    // 运行态字段经 ActiveDocument.Runtime 原样映射；
    // set 经 `??` 守卫，外部赋 null 时自动 new 空，把手仍 non-null。
    private Dictionary<CamPolyline, CamPolyline> _simTopMap
    {
        get => ActiveDocument.Runtime.SimTopMap;
        set => ActiveDocument.Runtime.SimTopMap = value ?? new Dictionary<CamPolyline, CamPolyline>();
    }
    private Dictionary<CamPolyline, RuntimeSyncMapContext> _simBottomToTopSyncMap
    {
        get => ActiveDocument.Runtime.SimBottomToTopSyncMap;
        set => ActiveDocument.Runtime.SimBottomToTopSyncMap = value ?? new Dictionary<CamPolyline, RuntimeSyncMapContext>();
    }
    private Dictionary<CamPolyline, double> _simHeightMap
    {
        get => ActiveDocument.Runtime.SimHeightMap;
        set => ActiveDocument.Runtime.SimHeightMap = value ?? new Dictionary<CamPolyline, double>();
    }

    /// <summary>
    /// The dictionary is created on first access and then reused.
    /// </summary>
    private Dictionary<CamPolyline, List<SimulationStepRange>> SimStepRanges
        => _simStepRanges ??= new Dictionary<CamPolyline, List<SimulationStepRange>>();

    /// <summary>
    /// An unchecked box turns the sweep display off. A missing or indeterminate box counts as on.
    /// </summary>
    private bool IsSimSweepDisplayEnabled
        => ChkShowSimSweep?.IsChecked != false;

    /// <summary>
    /// While the loop runs, the button pauses it. Otherwise any loop still finishing, with its
    /// finally block still running, is awaited first, so two loops never share the simulation
    /// flags.
    /// </summary>
    private async void BtnSimulate_Click(object sender, RoutedEventArgs e)
    {
        if (_simContinuousRunning)
        {
            PauseContinuousSimulation();
            return;
        }

        if (_simContinuousTask != null && !_simContinuousTask.IsCompleted)
            await _simContinuousTask;

        if (!TryEnsureSimulationSession())
            return;

        OpenSimulationSpeedPopup();
        // The new token source and the running flag are set before the buttons refresh, so the
        // buttons show the running state.
        _simCts = new CancellationTokenSource();
        _simContinuousRunning = true;
        UpdateSimulationButtons();
        _simContinuousTask = RunContinuousSimulationAsync(_simCts);
        await _simContinuousTask;
    }

    private void SimSweepVisibilityChanged(object sender, RoutedEventArgs e)
    {
        // The sweep visuals are made to exist before their visibility is synced. The active visual
        // is handled together with the history visuals.
        EnsureSimSweepVisualState();
        foreach (var visual in _simSweepHistoryVisuals.Append(_simSweepActiveVisual))
        {
            if (IsSimSweepDisplayEnabled && !modelContainer.Children.Contains(visual))
                modelContainer.Children.Add(visual);
            else if (!IsSimSweepDisplayEnabled && modelContainer.Children.Contains(visual))
                modelContainer.Children.Remove(visual);
        }

        // The wire is moved to the end again so it stays last in the child list, after the sweep
        // visuals just added.
        if (IsSimSweepDisplayEnabled)
            BringWireLineToFront();

        // The setting is saved only for user changes after loading, not while the config is being
        // applied or the UI is being set up.
        if (IsLoaded && !_isApplyingUserConfig && !_isInitializingUi) SaveUserConfig();
    }

    /// <summary>
    /// The loop yields and retries while the advance returns NoPath. Any other result ends the
    /// session, and only Finished logs the end message. On cancellation, `_simStopRequested`
    /// decides whether the log says stopped or paused.
    /// </summary>
    private async Task RunContinuousSimulationAsync(CancellationTokenSource cts)
    {
        var token = cts.Token;
        try
        {
            WriteLog("\n>>> 3D 加工仿真启动。");
            while (!token.IsCancellationRequested)
            {
                var result = await AdvanceSimSegmentAsync(token, inheritSpeed: true);
                if (result == SimulationAdvanceResult.NoPath)
                {
                    await Task.Yield();
                    continue;
                }

                FinishSimulationSession();
                if (result == SimulationAdvanceResult.Finished)
                    WriteLog("\n>>> 仿真结束。");
                break;
            }
        }
        catch (OperationCanceledException)
        {
            WriteLog(_simStopRequested ? "\n[停止] 模拟已停止。" : "\n[暂停] 模拟已暂停。");
        }
        catch (Exception ex)
        {
            WriteLog($"\n[错误] {ex.Message}");
        }
        finally
        {
            // Rotary display overrides from this run are dropped, and the scene is redrawn only
            // when any were set.
            if (_simRotaryDisplayOverrideParts != null || _simRotarySynchronizedTransitionPath != null)
            {
                _simRotaryDisplayOverrideParts = null;
                _simRotarySynchronizedTransitionPath = null;
                RefreshRotaryCompletedCutLineForCurrentPose();
                DrawResults();
                RestoreSimulationVisualsAfterSceneRedraw();
            }
            // The token source is cleared only if it still belongs to this run, so a newer run's
            // source is left alone.
            if (ReferenceEquals(_simCts, cts))
                _simCts = null;
            _simContinuousRunning = false;
            _simStopRequested = false;
            UpdateSimulationButtons();
        }
    }

    /// <summary>
    /// Branches in the same order as ToSimulationDisplayPoint3D. A cylindrical profile gives a
    /// vertical wire through the rotated contact point, reaching 0.8 × outer diameter each way: an
    /// outer diameter of 50 spans Z−40 to Z+40. Wrap transitions and grooves give a vertical wire
    /// of WireHeight centred at Z 0.
    /// </summary>
    private void UpdateWireVisual(
        CamVector2 bot,
        CamVector2 top,
        double h,
        CamPolyline path)
    {
        var cylindrical = _simCylindricalProfile;
        if (cylindrical != null && cylindrical.Paths.Contains(path))
        {
            var botModelUncut = MapCylindricalProfilePoint(cylindrical, bot);
            // The rotation is negated so the contact point follows the part's current rotation.
            var botModel = RotateCylindricalProfilePoint(botModelUncut, -cylindrical.CurrentRotationDeg);
            var halfLength = cylindrical.OuterDiameter * 0.8;
            var start = new Point3D(botModel.X, botModel.Y, botModel.Z - halfLength);
            var end = new Point3D(botModel.X, botModel.Y, botModel.Z + halfLength);
            _wireLine.Points = new Point3DCollection { start, end };
            BringWireLineToFront();
            return;
        }

        var wrapPattern = _simCylindricalWrapPattern;
        if (wrapPattern != null && wrapPattern.PhysicalSideTransitions.Contains(path))
        {
            var modelUncut = MapCylindricalWrapPhysicalSideTransitionPoint(wrapPattern, bot);
            var wireHalfLength = wrapPattern.WireHeight / 2.0;
            var start = new Point3D(modelUncut.X, modelUncut.Y, -wireHalfLength);
            var end = new Point3D(modelUncut.X, modelUncut.Y, wireHalfLength);
            _wireLine.Points = new Point3DCollection { start, end };
            BringWireLineToFront();
            return;
        }

        if (wrapPattern != null && wrapPattern.GroovesByPath.TryGetValue(path, out var groove))
        {
            var progress = ResolveCylindricalWrapPatternProgress(wrapPattern, path, bot);
            var modelUncut = MapCylindricalWrapPatternContact(wrapPattern, groove, path, bot, progress);
            var wireHalfLength = wrapPattern.WireHeight / 2.0;
            var start = new Point3D(modelUncut.X, modelUncut.Y, -wireHalfLength);
            var end = new Point3D(modelUncut.X, modelUncut.Y, wireHalfLength);
            _wireLine.Points = new Point3DCollection { start, end };
            BringWireLineToFront();
            return;
        }

        var bottomPoint3D = ToSimulationDisplayPoint3D(bot, path, bottomPlane: true, zOffset: 0.0, fallbackZ: 0.0);
        var topPoint3D = ToSimulationDisplayPoint3D(top, path, bottomPlane: false, zOffset: 0.0, fallbackZ: h);

        // The ordinary wire runs from the bottom to the top display point and is stretched past
        // both ends by 30 % of h along that direction: h = 10 adds 3 at each end.
        var vec = topPoint3D - bottomPoint3D;
        vec.Normalize();
        double extend = h * 0.3;
        bottomPoint3D -= vec * extend;
        topPoint3D += vec * extend;

        _wireLine.Points = new Point3DCollection { bottomPoint3D, topPoint3D };
        BringWireLineToFront();
    }

    /// <summary>
    /// The point passes through unchanged unless the coordinate transform is on and a coordinate
    /// system is present.
    /// </summary>
    private CamVector2 ToSimulationDisplayPoint(CamVector2 point)
    {
        if (!_simRotaryUsesCoordinateTransform || _simRotaryCoordinateSystem == null)
            return point;
        return CoordToWorld(point, _simRotaryCoordinateSystem);
    }

    /// <summary>
    /// The top plane adds WireHeight (or guide-plane Z) plus `zOffset`; the bottom plane adds only
    /// `zOffset`. The transition branch ignores the model Z, while the profile and groove branches
    /// add it. Without a special case, the 2D point is mapped and placed at `fallbackZ`.
    /// </summary>
    private Point3D ToSimulationDisplayPoint3D(CamVector2 point, CamPolyline path, bool bottomPlane, double zOffset, double fallbackZ)
    {
        var cylindrical = _simCylindricalProfile;
        if (cylindrical != null && cylindrical.Paths.Contains(path))
        {
            var modelPointUncut = MapCylindricalProfilePoint(cylindrical, point);
            var modelPoint = RotateCylindricalProfilePoint(modelPointUncut, -cylindrical.CurrentRotationDeg);
            var sideZ = bottomPlane ? zOffset : cylindrical.WireHeight + zOffset;
            return new Point3D(modelPoint.X, modelPoint.Y, modelPoint.Z + sideZ);
        }

        var wrapPattern = _simCylindricalWrapPattern;
        if (wrapPattern != null && wrapPattern.PhysicalSideTransitions.Contains(path))
        {
            var modelPointUncut = MapCylindricalWrapPhysicalSideTransitionPoint(wrapPattern, point);
            var sideZ = bottomPlane ? zOffset : wrapPattern.WireHeight + zOffset;
            return new Point3D(modelPointUncut.X, modelPointUncut.Y, sideZ);
        }

        if (wrapPattern != null && wrapPattern.GroovesByPath.TryGetValue(path, out var groove))
        {
            var progress = ResolveCylindricalWrapPatternProgress(wrapPattern, path, point);
            var modelPointUncut = MapCylindricalWrapPatternContact(wrapPattern, groove, path, point, progress);
            var sideZ = bottomPlane ? zOffset : wrapPattern.WireHeight + zOffset;
            return new Point3D(modelPointUncut.X, modelPointUncut.Y, modelPointUncut.Z + sideZ);
        }

        if (_simRotaryConfig != null && TryResolveSimulationRotaryDisplayPoseForPath(path, out var pose))
        {
            // While a rotary config is active, both guide-plane heights are assumed to be set.
            var planeZ = bottomPlane ? _simRotaryConfig.LowerGuidePlaneZ! : _simRotaryConfig.UpperGuidePlaneZ!;
            // `fallbackZ - zOffset` is passed as the display Z, and the offset is then added back
            // after the rotary transform.
            return TransformRotarySimulationPoint(point, planeZ.Value, pose, fallbackZ - zOffset, zOffset);
        }

        var mapped = ToSimulationDisplayPoint(point);
        return new Point3D(mapped.X, mapped.Y, fallbackZ);
    }

    private Point3D TransformRotarySimulationPoint(
        CamVector2 point,
        double planeZ,
        RotaryPose pose,
        double displayZ,
        double zOffset)
    {
        // The coordinate system is passed only when the simulation uses the coordinate transform;
        // otherwise null is passed.
        var transformed = TransformRotaryPreviewPoint(
            point,
            planeZ,
            displayZ,
            _simRotaryConfig!,
            pose,
            _simRotaryUsesCoordinateTransform ? _simRotaryCoordinateSystem : null);
        return zOffset == 0.0
            ? transformed
            : new Point3D(transformed.X, transformed.Y, transformed.Z + zOffset);
    }

    private void BringWireLineToFront()
    {
        // Removing and re-adding the wire moves it to the end of the child list, so it is always
        // the last visual.
        if (modelContainer == null) return;
        if (modelContainer.Children.Contains(_wireLine))
            modelContainer.Children.Remove(_wireLine);
        modelContainer.Children.Add(_wireLine);
    }

    /// <summary>
    /// A pair is exact only when the top path has vertices and both paths have the same simulation
    /// segment count.
    /// </summary>
    private static bool HasExactSimulationPair(CamPolyline bottomPath, CamPolyline? topPath)
    {
        if (topPath == null || topPath.NumberOfVertices == 0)
            return false;

        return GetSimulationSegmentCount(bottomPath) == GetSimulationSegmentCount(topPath);
    }

    private static int GetSimulationSegmentCount(CamPolyline path)
    {
        // Counts for four vertices: open gives 3, closed gives 4 (the closing segment included),
        // and closed with a post-contour tail gives 3.
        if (path.NumberOfVertices <= 1)
            return 0;
        if (HasSimulationPostContourTail(path))
            return path.NumberOfVertices - 1;
        return path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
    }

    private static bool HasSimulationPostContourTail(CamPolyline path)
    {
        // A tail means the contour closes at an index before the last vertex, and the vertices
        // after it run on past the contour.
        return path.IsClosed
            && path.ContourEndIndex >= 0
            && path.ContourEndIndex < path.NumberOfVertices - 1;
    }

    private static int ResolveSimulationStepCount(CamPolyline bottomPath, int bottomSegmentIndex, double simulationSegmentLength, bool delayed)
    {
        // At least 5 steps, and 4 per unit of length: a length of 2.3 gives ceil(9.2) = 10.
        int desiredSteps = Math.Max(5, (int)Math.Ceiling(simulationSegmentLength * 4.0));
        double bulge = bottomPath.GetBulgeAt(bottomSegmentIndex);
        if (Math.Abs(bulge) > 1e-6)
        {
            var p1 = bottomPath.GetPointAt(bottomSegmentIndex);
            // The modulo sends the closing segment of a closed path back to vertex 0.
            var p2 = bottomPath.GetPointAt((bottomSegmentIndex + 1) % bottomPath.NumberOfVertices);
            var arc = GeometryHelper.GetArcParams(p1, p2, bulge);
            // Arcs can raise the count to what their sweep angle needs. The result is then capped
            // by the continuous or the single-step limit.
            desiredSteps = Math.Max(desiredSteps, GetSimulationArcStepCount(arc.SweepAngle));
        }

        return delayed
            ? Math.Min(desiredSteps, ContinuousSimulationMaxStepsPerSegment)
            : Math.Min(desiredSteps, SingleStepSimulationMaxStepsPerSegment);
    }

    private static List<SimulationStepRange> BuildSimulationStepRanges(
        CamPolyline bottomPath,
        RuntimeSyncMapContext? topToBottom)
    {
        // With no top path, the top length of every range counts as 0.
        return BuildSimulationStepRangesForPair(bottomPath, topToBottom, null, null);
    }

    private static List<SimulationStepRange> BuildSimulationStepRangesForPair(
        CamPolyline bottomPath,
        RuntimeSyncMapContext? topToBottom,
        CamPolyline? topPath,
        RuntimeSyncMapContext? bottomToTop)
    {
        // Boundaries are the whole segment parameters 0..segmentCount, plus each top vertex mapped
        // into bottom parameter space, so a step never spans a top vertex.
        int segmentCount = GetSimulationSegmentCount(bottomPath);
        var boundaries = new List<double>(segmentCount + 4);

        for (int i = 0; i <= segmentCount; i++)
            boundaries.Add(i);

        if (topToBottom != null)
        {
            // The range of source parameters includes both SourceCs and SourceCe.
            for (int sourceParam = topToBottom.SourceCs; sourceParam <= topToBottom.SourceCe; sourceParam++)
            {
                if (IsRuntimeContourBoundaryParam(sourceParam, topToBottom.SourceCs, topToBottom.SourceCe))
                    continue;
                if (!TryMapRuntimeSyncParam(topToBottom, sourceParam, out double bottomParam, out bool skipped) || skipped)
                    continue;
                if (IsRuntimeContourBoundaryParam(bottomParam, topToBottom.TargetCs, topToBottom.TargetCe))
                    continue;
                // Mapped parameters at either end are skipped, because 0 and segmentCount are
                // already boundaries.
                if (bottomParam <= 1e-6 || bottomParam >= segmentCount - 1e-6)
                    continue;
                boundaries.Add(bottomParam);
            }
        }

        // Sorted, then merged within 1e-5. With 3 segments and mapped values 1.5 and 1.000004, the
        // list becomes 0, 1, 1.5, 2, 3.
        var ordered = boundaries
            .OrderBy(p => p)
            .Aggregate(new List<double>(), (acc, p) =>
            {
                if (acc.Count == 0 || Math.Abs(acc[acc.Count - 1] - p) > 1e-5)
                    acc.Add(p);
                return acc;
            });

        var ranges = new List<SimulationStepRange>(ordered.Count);
        for (int i = 0; i + 1 < ordered.Count; i++)
        {
            double start = ordered[i];
            double end = ordered[i + 1];
            if (end - start <= 1e-8)
                continue;

            // Lengths are measured along the bottom path between the two parameters.
            double bottomLength = Math.Abs(
                GeometryHelper.GetDistAtParam(bottomPath, end) -
                GeometryHelper.GetDistAtParam(bottomPath, start));
            double topLength = topPath == null ? 0.0 : ResolveSimTopRangeLength(
                bottomToTop,
                bottomPath,
                topPath!,
                Math.Max(0, (int)Math.Floor(start + 1e-6)),
                start,
                end,
                bottomLength);
            // A range is dropped only when the bottom and top lengths together are negligible.
            if (Math.Sqrt(bottomLength * bottomLength + topLength * topLength) <= 1e-6)
                continue;

            ranges.Add(new SimulationStepRange(start, end));
        }

        return ranges;
    }
}

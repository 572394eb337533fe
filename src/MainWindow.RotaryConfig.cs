/*
 * Converts rotary-indexing settings between the window's controls, a stored UserConfig and a
 * RotaryIndexingConfig, and uses that config to build the rotary preview. Applying a UserConfig
 * first builds a config and then pushes it into the controls. Before NC export, poses are copied
 * from document operations onto parts. For the preview, parts may be moved into the active
 * coordinate system and passed to RotaryIndexing.TryPrepareOutputParts, which is retried without
 * arcs on a tilted-arc error. Each resulting polyline then gets a 3D polyline stored in
 * _rotaryPreview3DPolylines, keyed by the display polyline instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using HelixToolkit.Wpf;
using Microsoft.Win32;

namespace CalneDex;

public partial class MainWindow
{
    /// <summary>
    /// Reads every control with a fallback, so a missing control or unparsable text never stops the
    /// build. A combo index of 1 selects TableTable or a Negative direction, and any other index,
    /// including a null control read as 0, gives TiltSpin or Positive. WireVertical is true unless
    /// the checkbox is explicitly unchecked, so a null IsChecked counts as vertical. The mount
    /// angle is forced to 0 for TableTable.
    /// </summary>
    private RotaryIndexingConfig BuildRotaryIndexingConfigFromUi()
    {
        // A null topology combo is read as index 0, which selects TiltSpin.
        bool isTableTable = (CmbRotaryTopology?.SelectedIndex ?? 0) == 1;

        // The upper guide plane falls back to the height text box and then to 40, so it follows
        // the current workpiece height when its own box is empty.
        var cfg = new RotaryIndexingConfig
        {
            Mode = IsRotaryIndexingEnabledFromUi() ? RotaryPoseMode.Indexing : RotaryPoseMode.None,
            KinematicTopology = isTableTable
                ? RotaryKinematicTopology.TableTable
                : RotaryKinematicTopology.TiltSpin,
            Axis1 = new RotaryAxisConfig
            {
                Address = NormalizeRotaryAxisAddress(TxtRotaryTiltAddress?.Text, "W"),
                MinDeg = ReadRotaryDouble(TxtRotaryTiltMin, -360.0),
                MaxDeg = ReadRotaryDouble(TxtRotaryTiltMax, 360.0),
                Unlimited = ChkRotarySpinUnlimited?.IsChecked == true,
                PositiveDirection = (CmbRotaryTiltDirection?.SelectedIndex ?? 0) == 1 ? RotaryDirection.Negative : RotaryDirection.Positive,
                ZeroOffsetDeg = ReadRotaryDouble(TxtRotaryTiltZero, 0.0),
                PointAtZero = ReadRotaryVector3(TxtRotaryTiltCenterX, TxtRotaryTiltCenterY, TxtRotaryTiltCenterZ, Vector3.Zero),
                DirectionAtZero = ReadRotaryVector3(TxtRotarySpinDirX, TxtRotarySpinDirY, TxtRotarySpinDirZ, Vector3.UnitZ)
            },
            Axis2 = new RotaryAxisConfig
            {
                Address = NormalizeRotaryAxisAddress(TxtRotarySpinAddress?.Text, "W"),
                MinDeg = ReadRotaryDouble(TxtRotarySpinMin, -360.0),
                MaxDeg = ReadRotaryDouble(TxtRotarySpinMax, 360.0),
                Unlimited = ChkRotaryAxis2Unlimited?.IsChecked == true,
                PositiveDirection = (CmbRotarySpinDirection?.SelectedIndex ?? 0) == 1 ? RotaryDirection.Negative : RotaryDirection.Positive,
                ZeroOffsetDeg = ReadRotaryDouble(TxtRotarySpinZero, 0.0),
                PointAtZero = ReadRotaryVector3(TxtRotarySpinPointX, TxtRotarySpinPointY, TxtRotarySpinPointZ, Vector3.Zero),
                DirectionAtZero = ReadRotaryVector3(TxtRotaryTiltToSpinX, TxtRotaryTiltToSpinY, TxtRotaryTiltToSpinZ, Vector3.UnitX)
            },
            AllowAutoUnwindWhenWireCut = false,
            UnwindLimitMarginDeg = RotaryUnwindLimitMarginDeg,
            Axis2ParentOffset = ReadRotaryVector3(TxtRotaryMountX, TxtRotaryMountY, TxtRotaryMountZ, Vector3.Zero),
            LowerGuidePlaneZ = ReadRotaryDouble(TxtRotaryLowerGuideZ, 0.0),
            UpperGuidePlaneZ = ReadRotaryDouble(TxtRotaryUpperGuideZ, ReadRotaryDouble(TxtHeight, 40.0)),
            WorkpieceMountOffset = Vector3.Zero,
            WorkpieceMountAngleDeg = isTableTable ? 0.0 : ReadRotaryDouble(TxtRotaryMountAngle, 0.0),
            WorkpieceOuterDiameter = ResolveRotaryCylinderDiameterFromUi(),
            WireVertical = ChkRotaryWireVertical?.IsChecked != false
        };
        return cfg;
    }

    /// <summary>
    /// In auto mode the diameter is measured from geometry. Otherwise the typed value is used, an
    /// unparsable entry falls back to the measured value, and Math.Max keeps the result at or above
    /// ExitLenHoleSafetyMargin. If that margin were 5, a typed 3 would become 5.
    /// </summary>
    private double ResolveRotaryCylinderDiameterFromUi()
    {
        return _rotaryCylinderDiameterAuto
            ? ResolveRotaryCylinderDiameterDefault()
            : Math.Max(
                ReadRotaryDouble(TxtRotaryCylinderDiameter, ResolveRotaryCylinderDiameterDefault()),
                ExitLenHoleSafetyMargin);
    }

    /// <summary>
    /// Takes twice the largest distance of any vertex from the axis line through the tilt center
    /// along the spin direction. Vertices come from the selected rotary targets, or from all
    /// generated parts when nothing is selected. For example, with center (0,0,0), axis UnitZ and a
    /// vertex at (3,4), the radial vector is (3,4,0) with length 5, so the diameter is 10.
    /// </summary>
    private double ResolveRotaryCylinderDiameterDefault()
    {
        var center = ReadRotaryVector3(TxtRotaryTiltCenterX, TxtRotaryTiltCenterY, TxtRotaryTiltCenterZ, Vector3.Zero);
        var axis = ReadRotaryVector3(TxtRotarySpinDirX, TxtRotarySpinDirY, TxtRotarySpinDirZ, Vector3.UnitZ);
        // Normalizing a zero vector gives NaN components, so a near-zero direction is replaced by
        // the Z axis before normalizing.
        if (axis.LengthSquared() < 1e-12f)
        {
            axis = Vector3.UnitZ;
        }
        axis = Vector3.Normalize(axis);

        var sourceParts = ResolveSelectedRotaryTargetParts();
        // With no selection and no generated parts the list is empty, maxRadius stays 0 and the
        // result is the safety margin.
        if (sourceParts.Count <= 0)
        {
            sourceParts = _generatedParts ?? new List<CamPart>();
        }

        var ncSourceParts = sourceParts;
        var coordinateSystem = ActiveDocument?.ActiveCoordinateSystem;
        // When the active coordinate system has a transform, the radius is measured on the
        // frame-transformed parts that BuildNcOutputParts produces, so it matches the geometry
        // sent to export.
        var outputParts = HasCoordinateSystemTransform(coordinateSystem)
            ? BuildNcOutputParts(ncSourceParts, coordinateSystem!)
            : ncSourceParts;
        var referenceZ = ReadRotaryDouble(TxtRotaryLowerGuideZ, 0.0);
        double maxRadius = 0.0;
        foreach (var part in outputParts)
        {
            foreach (var polyline in EnumerateRotaryCylinderSourcePolylines(part))
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var point = polyline.GetPointAt(i);
                    // Only X and Y of each vertex are used, and Z is pinned to the lower guide
                    // plane height. The math runs in float precision.
                    var pointLocal = new Vector3((float)point.X, (float)point.Y, (float)referenceZ);
                    var relative = pointLocal - center;
                    // Removing the component along the axis leaves the perpendicular offset, whose
                    // length is the distance from the axis line.
                    double axialDistance = Vector3.Dot(relative, axis);
                    var radialVector = relative - (axis * (float)axialDistance);
                    maxRadius = Math.Max(maxRadius, radialVector.Length());
                }
            }
        }

        return Math.Max(maxRadius * 2.0, ExitLenHoleSafetyMargin);
    }

    /// <summary>
    /// Uses the same field mapping as the UI builder, but takes stored values as they are.
    /// Direction vectors are not replaced when zero, the mount angle is kept for TableTable too,
    /// and WorkpieceOuterDiameter still comes from the current UI geometry when the stored auto
    /// flag is set.
    /// </summary>
    private RotaryIndexingConfig BuildRotaryIndexingConfigFromUserConfig(UserConfig config)
    {
        return new RotaryIndexingConfig
        {
            Mode = config.RotaryIndexingEnabled ? RotaryPoseMode.Indexing : RotaryPoseMode.None,
            KinematicTopology = config.RotaryTopologyIndex == 1
                ? RotaryKinematicTopology.TableTable
                : RotaryKinematicTopology.TiltSpin,
            Axis1 = new RotaryAxisConfig
            {
                Address = NormalizeRotaryAxisAddress(config.RotaryAddressTilt, "W"),
                MinDeg = config.RotaryTiltMinDeg,
                MaxDeg = config.RotaryTiltMaxDeg,
                Unlimited = config.RotarySpinUnlimited,
                PositiveDirection = config.RotaryTiltDirectionIndex == 1 ? RotaryDirection.Negative : RotaryDirection.Positive,
                ZeroOffsetDeg = config.RotaryTiltZeroOffsetDeg,
                PointAtZero = new Vector3((float)config.RotaryTiltCenterX, (float)config.RotaryTiltCenterY, (float)config.RotaryTiltCenterZ),
                DirectionAtZero = new Vector3((float)config.RotarySpinDirX, (float)config.RotarySpinDirY, (float)config.RotarySpinDirZ)
            },
            Axis2 = new RotaryAxisConfig
            {
                Address = NormalizeRotaryAxisAddress(config.RotaryAddressSpin, "W"),
                MinDeg = config.RotarySpinMinDeg,
                MaxDeg = config.RotarySpinMaxDeg,
                Unlimited = config.RotaryAxis2Unlimited,
                PositiveDirection = config.RotarySpinDirectionIndex == 1 ? RotaryDirection.Negative : RotaryDirection.Positive,
                ZeroOffsetDeg = config.RotarySpinZeroOffsetDeg,
                PointAtZero = new Vector3((float)config.RotarySpinPointX, (float)config.RotarySpinPointY, (float)config.RotarySpinPointZ),
                DirectionAtZero = new Vector3((float)config.RotaryTiltToSpinX, (float)config.RotaryTiltToSpinY, (float)config.RotaryTiltToSpinZ)
            },
            UnwindLimitMarginDeg = RotaryUnwindLimitMarginDeg,
            AllowAutoUnwindWhenWireCut = false,
            Axis2ParentOffset = new Vector3((float)config.RotaryMountOffsetX, (float)config.RotaryMountOffsetY, (float)config.RotaryMountOffsetZ),
            LowerGuidePlaneZ = config.RotaryLowerGuidePlaneZ,
            UpperGuidePlaneZ = config.RotaryUpperGuidePlaneZ,
            WorkpieceMountOffset = Vector3.Zero,
            WorkpieceMountAngleDeg = config.RotaryMountAngleDeg,
            WorkpieceOuterDiameter = config.RotaryIndexingCylinderDiameterAuto ? ResolveRotaryCylinderDiameterDefault() : Math.Max(config.RotaryIndexingCylinderDiameter, ExitLenHoleSafetyMargin),
            WireVertical = config.RotaryWireVertical
        };
    }

    /// <summary>
    /// The auto-diameter flag is stored before any control is filled. The function-mode combo shows
    /// 0 when the rotary page is disabled or indexing is on; otherwise it shows the wrap mode,
    /// clamped to 0..1, plus 1. For example, a stored wrap index of 5 clamps to 1 and selects entry
    /// 2.
    /// </summary>
    private void ApplyRotaryIndexingUserConfig(UserConfig config)
    {
        _rotaryCylinderDiameterAuto = config.RotaryIndexingCylinderDiameterAuto;
        if (CmbRotaryFunctionMode != null)
        {
            int wrapMode = Math.Clamp(config.CylindricalWrapModeIndex, 0, 1);
            CmbRotaryFunctionMode.SelectedIndex = config.RotaryAxisPageEnabled && !config.RotaryIndexingEnabled
                ? wrapMode + 1
                : 0;
        }
        // Routes through a full RotaryIndexingConfig so loading from settings fills the axis
        // controls exactly as ApplyRotaryIndexingConfigToUi does for any other config.
        ApplyRotaryIndexingConfigToUi(BuildRotaryIndexingConfigFromUserConfig(config));
        if (CmbRotaryApplyMode != null)
        {
            // Stored indices are clamped to the entries these combos are expected to hold: apply
            // mode 0..1 and process mode 0..2.
            CmbRotaryApplyMode.SelectedIndex = Math.Clamp(config.RotaryApplyModeIndex, 0, 1);
        }

        if (CmbRotaryProcessMode != null)
        {
            CmbRotaryProcessMode.SelectedIndex = Math.Clamp(config.RotaryProcessModeIndex, 0, 2);
        }

        SetRotaryText(TxtRotaryArrayStart, config.RotaryArrayStartDeg);
        SetRotaryText(TxtRotaryArrayStep, config.RotaryArrayStepDeg);
        // The array count shown is at least 1 and is formatted with RotaryUiCulture, so it parses
        // back the same way.
        SetRotaryText(TxtRotaryArrayCount, Math.Max(1, config.RotaryArrayCount).ToString(RotaryUiCulture));
        // Shows the measured default when auto is set, otherwise the stored diameter raised to the
        // safety margin, matching what the config builders use.
        SetRotaryText(TxtRotaryCylinderDiameter, config.RotaryIndexingCylinderDiameterAuto ? ResolveRotaryCylinderDiameterDefault() : Math.Max(config.RotaryIndexingCylinderDiameter, ExitLenHoleSafetyMargin));
    }

    /// <summary>
    /// Writes a config into the controls and skips any null control. Nullable fields get the same
    /// defaults that BuildRotaryIndexingConfigFromUi falls back to. It ends by refreshing the
    /// rotary UI state.
    /// </summary>
    private void ApplyRotaryIndexingConfigToUi(RotaryIndexingConfig cfg)
    {
        if (CmbRotaryTopology != null)
        {
            CmbRotaryTopology.SelectedIndex = cfg.KinematicTopology == RotaryKinematicTopology.TableTable ? 1 : 0;
        }

        SetRotaryText(TxtRotaryTiltAddress, cfg.Axis1.Address);
        SetRotaryText(TxtRotarySpinAddress, cfg.Axis2.Address);
        SetRotaryText(TxtRotaryTiltMin, cfg.Axis1.MinDeg);
        SetRotaryText(TxtRotaryTiltMax, cfg.Axis1.MaxDeg);
        SetRotaryText(TxtRotarySpinMin, cfg.Axis2.MinDeg);
        SetRotaryText(TxtRotarySpinMax, cfg.Axis2.MaxDeg);
        if (ChkRotarySpinUnlimited != null)
        {
            // Axis1.Unlimited goes to ChkRotarySpinUnlimited and Axis2.Unlimited to
            // ChkRotaryAxis2Unlimited, the same pairing the UI builder reads back, so a round trip
            // keeps each value.
            ChkRotarySpinUnlimited.IsChecked = cfg.Axis1.Unlimited;
        }

        if (ChkRotaryAxis2Unlimited != null)
        {
            ChkRotaryAxis2Unlimited.IsChecked = cfg.Axis2.Unlimited;
        }

        if (CmbRotaryTiltDirection != null)
        {
            CmbRotaryTiltDirection.SelectedIndex = cfg.Axis1.PositiveDirection == RotaryDirection.Negative ? 1 : 0;
        }

        if (CmbRotarySpinDirection != null)
        {
            CmbRotarySpinDirection.SelectedIndex = cfg.Axis2.PositiveDirection == RotaryDirection.Negative ? 1 : 0;
        }

        SetRotaryText(TxtRotaryTiltZero, cfg.Axis1.ZeroOffsetDeg);
        SetRotaryText(TxtRotarySpinZero, cfg.Axis2.ZeroOffsetDeg);
        SetRotaryVector3(TxtRotaryTiltCenterX, TxtRotaryTiltCenterY, TxtRotaryTiltCenterZ, cfg.Axis1.PointAtZero ?? Vector3.Zero);
        SetRotaryVector3(TxtRotarySpinPointX, TxtRotarySpinPointY, TxtRotarySpinPointZ, cfg.Axis2.PointAtZero ?? Vector3.Zero);
        // Axis1's direction goes into the SpinDir boxes and Axis2's into the TiltToSpin boxes,
        // matching the boxes BuildRotaryIndexingConfigFromUi reads for each axis.
        SetRotaryVector3(TxtRotarySpinDirX, TxtRotarySpinDirY, TxtRotarySpinDirZ, cfg.Axis1.DirectionAtZero ?? Vector3.UnitZ);
        SetRotaryVector3(TxtRotaryTiltToSpinX, TxtRotaryTiltToSpinY, TxtRotaryTiltToSpinZ, cfg.Axis2.DirectionAtZero ?? Vector3.UnitX);
        SetRotaryText(TxtRotaryLowerGuideZ, cfg.LowerGuidePlaneZ ?? 0.0);
        // A missing upper plane shows the current height text, or 40 if that is unreadable.
        SetRotaryText(TxtRotaryUpperGuideZ, cfg.UpperGuidePlaneZ ?? ReadRotaryDouble(TxtHeight, 40.0));
        SetRotaryVector3(TxtRotaryMountX, TxtRotaryMountY, TxtRotaryMountZ, cfg.Axis2ParentOffset ?? Vector3.Zero);
        SetRotaryText(TxtRotaryMountAngle, cfg.WorkpieceMountAngleDeg ?? 0.0);
        if (ChkRotaryWireVertical != null)
        {
            ChkRotaryWireVertical.IsChecked = cfg.WireVertical;
        }

        RefreshRotaryIndexingUiState();
    }

    /// <summary>
    /// For each part whose SourceBottom maps to a document operation, overwrites the part's pose
    /// mode, pose and indexing pattern with the operation's values through Clone(). Parts with no
    /// SourceBottom, no operation, or a pose they keep themselves are left as they are.
    /// ActiveDocument must be non-null whenever a part qualifies.
    /// </summary>
    private void ApplyRotaryPosesBeforeNcExport(IReadOnlyList<CamPart> parts)
    {
        foreach (var part in parts)
        {
            if (part?.SourceBottom == null || ShouldKeepRotaryPoseOnGeneratedPart(part))
            {
                continue;
            }

            Guid sourceEntityId = ActiveDocument!.EnsureEntityId(part.SourceBottom);
            if (ActiveDocument.TryGetOperation(sourceEntityId, out var operation) && operation != null)
            {
                part.RotaryPoseMode = operation.RotaryPoseMode;
                part.RotaryPose = operation.RotaryPose?.Clone();
                part.RotaryIndexingPattern = operation.RotaryIndexingPattern?.Clone();
            }
        }
    }

    /// <summary>
    /// Explicit 4-axis parts that have a top source keep the pose already on the part instead of
    /// taking the operation's.
    /// </summary>
    private static bool ShouldKeepRotaryPoseOnGeneratedPart(CamPart part)
    {
        return part.IsExplicit4Axis && part.SourceTop != null;
    }

    /// <summary>
    /// Returns sourceParts itself unless indexing mode is on, some processed part has an applied
    /// pose, and preparation succeeds with at least one part. Placeholder parts without a pose skip
    /// processing and are put back at their original positions. For originals [A,P,B] with P
    /// bypassed, the process list is [A,B] and the map is {0→0, 2→1}; if A yields A1,A2 and B
    /// yields B1, the result is [A1,A2,P,B1].
    /// </summary>
    private IReadOnlyList<CamPart> ResolveRotaryPreviewPartsForDisplay(IReadOnlyList<CamPart> sourceParts)
    {
        if (sourceParts == null || sourceParts.Count == 0)
        {
            return Array.Empty<CamPart>();
        }

        var originalSourceParts = sourceParts.ToList();
        var processSourceParts = new List<CamPart>(originalSourceParts.Count);
        // Maps each original index to its index in processSourceParts. Bypassed parts have no
        // entry.
        var sourceToProcessIndexByOriginalIndex = new Dictionary<int, int>();
        for (int sourceIndex = 0; sourceIndex < originalSourceParts.Count; sourceIndex++)
        {
            var sourcePart = originalSourceParts[sourceIndex];
            if (ShouldBypassRotaryPreview(sourcePart))
            {
                continue;
            }

            sourceToProcessIndexByOriginalIndex[sourceIndex] = processSourceParts.Count;
            processSourceParts.Add(sourcePart);
        }

        var config = BuildRotaryIndexingConfigFromUi();
        bool hasAppliedTaskPoses = HasAppliedRotaryIndexingPose(processSourceParts);
        if (config.Mode != RotaryPoseMode.Indexing || !hasAppliedTaskPoses)
        {
            return sourceParts;
        }

        var coordinateSystem = ActiveDocument?.ActiveCoordinateSystem;
        bool hasCoordinateSystem = HasCoordinateSystemTransform(coordinateSystem);
        // Preparation runs on the frame-transformed parts, and BuildRotaryPreviewWorldParts later
        // maps the results back for display.
        var displaySourceParts = hasCoordinateSystem
            ? BuildNcOutputParts(processSourceParts, coordinateSystem!)
            : processSourceParts;

        // The error text is discarded, so a failed preparation just shows the unrotated parts.
        if (!TryPrepareRotaryDisplayContext(displaySourceParts, config, out var context, out _)
            || !context.Enabled
            || context.Parts.Count == 0)
        {
            return sourceParts;
        }

        var displayParts = hasCoordinateSystem && coordinateSystem != null
            ? BuildRotaryPreviewWorldParts(context.Parts, coordinateSystem)
            : context.Parts;
        // Records the frame-transformed source parts and the coordinate system used for this
        // preview, which is null when there is no transform.
        _rotaryPreviewCoordinateSourceParts = displaySourceParts;
        _rotaryPreviewCoordinateSystem = hasCoordinateSystem ? coordinateSystem : null;
        RegisterRotaryPreviewSelectionTargets(displayParts, processSourceParts, context.SourcePartIndexByPartIndex);
        RegisterRotaryPreview3DPolylines(
            displayParts,
            displaySourceParts,
            config,
            context,
            hasCoordinateSystem ? coordinateSystem : null);

        // The view is refit only for non-planar previews or angle-array indexing.
        bool keepViewportFit = UsesNonPlanarRotaryPreview(config) || HasRotaryIndexingAngleArray(context.SourceParts);
        if (keepViewportFit)
        {
            AutoFitView();
        }

        // When nothing was bypassed, display parts are returned in context order without
        // regrouping.
        if (processSourceParts.Count == originalSourceParts.Count)
        {
            return displayParts;
        }

        // Groups display parts by the process index they came from, in the order they appear in
        // the context map. Entries with out-of-range display indices are dropped.
        var displayPartsBySourceIndex = new Dictionary<int, List<CamPart>>();
        foreach (var pair in context.SourcePartIndexByPartIndex)
        {
            int displayIndex = pair.Key;
            int processSourceIndex = pair.Value;
            if (displayIndex < 0
                || displayIndex >= displayParts.Count)
            {
                continue;
            }

            if (!displayPartsBySourceIndex.TryGetValue(processSourceIndex, out var partsForSource))
            {
                partsForSource = new List<CamPart>();
                displayPartsBySourceIndex[processSourceIndex] = partsForSource;
            }

            partsForSource.Add(displayParts[displayIndex]);
        }

        // The capacity counts one slot per original part plus any extra parts that expansion
        // added.
        var allDisplayParts = new List<CamPart>(originalSourceParts.Count + Math.Max(0, displayParts.Count - processSourceParts.Count));
        for (int sourceIndex = 0; sourceIndex < originalSourceParts.Count; sourceIndex++)
        {
            if (!sourceToProcessIndexByOriginalIndex.TryGetValue(sourceIndex, out int processSourceIndex))
            {
                allDisplayParts.Add(originalSourceParts[sourceIndex]);
                continue;
            }

            // A processed source with no display parts falls back to its original part, so no
            // source disappears from the preview.
            if (displayPartsBySourceIndex.TryGetValue(processSourceIndex, out var partsForSource))
            {
                allDisplayParts.AddRange(partsForSource);
            }
            else
            {
                allDisplayParts.Add(originalSourceParts[sourceIndex]);
            }
        }

        return allDisplayParts;
    }

    /// <summary>
    /// Placeholder parts are bypassed only while they carry no applied indexing pose.
    /// </summary>
    private bool ShouldBypassRotaryPreview(CamPart part)
    {
        return IsExplicitDefinitionPlaceholderPart(part)
            && !HasAppliedRotaryIndexingPose(part);
    }

    /// <summary>
    /// Both the Indexing mode and a non-null pose are needed; a mode without a pose counts as not
    /// applied.
    /// </summary>
    private static bool HasAppliedRotaryIndexingPose(CamPart? part)
    {
        return part?.RotaryPoseMode == RotaryPoseMode.Indexing
            && part.RotaryPose != null;
    }

    private static bool HasAppliedRotaryIndexingPose(IReadOnlyList<CamPart> parts)
    {
        return parts.Any(HasAppliedRotaryIndexingPose);
    }

    /// <summary>
    /// Tries normal preparation first. On failure it retries the display-only path, but only when
    /// the error text matches the tilted-arc case; any other error is returned as a failure.
    /// </summary>
    private bool TryPrepareRotaryDisplayContext(
        IReadOnlyList<CamPart> sourceParts,
        RotaryIndexingConfig config,
        out RotaryIndexingOutputContext context,
        out string error)
    {
        if (RotaryIndexing.TryPrepareOutputParts(sourceParts, config, out context, out error))
        {
            return true;
        }

        if (!IsRotaryTiltedArcOutputError(error))
        {
            return false;
        }

        return TryPrepareRotaryDisplayOnlyContext(sourceParts, config, out context, out error);
    }

    /// <summary>
    /// Prepares poses from copies whose bulges are zeroed, so every segment is a straight chord. It
    /// then rebuilds each output part by cloning the original, arc-bearing source part with that
    /// pose and a SinglePose pattern. Because context indices are used directly on sourceParts,
    /// BuildTransformedOutputParts must keep one output part per source, in the same order.
    /// </summary>
    private bool TryPrepareRotaryDisplayOnlyContext(
        IReadOnlyList<CamPart> sourceParts,
        RotaryIndexingConfig config,
        out RotaryIndexingOutputContext context,
        out string error)
    {
        var displaySourceParts = BuildTransformedOutputParts(
            sourceParts,
            source =>
            {
                // The identity point transform only copies the polyline, so setting bulges below
                // does not modify the source geometry.
                var polyline = CloneAndTransformPolyline(source, pt => pt);
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    polyline.SetBulgeAt(i, 0.0);
                }

                return polyline;
            },
            pt => pt);

        if (!RotaryIndexing.TryPrepareOutputParts(
                displaySourceParts,
                config,
                out context,
                out error))
        {
            return false;
        }

        var explicitParts = new List<CamPart>(context.Parts.Count);
        var posesByPartIndex = new Dictionary<int, RotaryPose>();
        var sourcePartIndexByPartIndex = new Dictionary<int, int>();
        var previewOnlyPattern = new RotaryIndexingPattern
        {
            ApplyMode = RotaryIndexingApplyMode.SinglePose
        };
        for (int i = 0; i < context.Parts.Count; i++)
        {
            // Every context part index must be present in both context maps; the dictionary
            // indexer throws KeyNotFoundException otherwise.
            int sourceIndex = context.SourcePartIndexByPartIndex[i];
            var pose = context.PosesByPartIndex[i];
            explicitParts.Add(CloneRotaryPoseSourcePart(sourceParts[sourceIndex], pose, previewOnlyPattern));
            posesByPartIndex[i] = pose.Clone();
            sourcePartIndexByPartIndex[i] = sourceIndex;
        }

        // The returned context points SourceParts at the unstripped input, so later lookups see
        // the original arcs.
        context = new RotaryIndexingOutputContext
        {
            SourceParts = sourceParts,
            Parts = explicitParts,
            Config = config,
            PosesByPartIndex = posesByPartIndex,
            SourcePartIndexByPartIndex = sourcePartIndexByPartIndex
        };
        return true;
    }

    private static bool IsRotaryTiltedArcOutputError(string? error)
    {
        // The tilted-arc fallback is detected only by this substring of the error text that
        // RotaryIndexing reports. If the message wording changes there, the display-only retry
        // silently stops happening.
        return !string.IsNullOrWhiteSpace(error)
            && error.IndexOf("倾斜圆弧轨迹", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Unpacks the prepared context's index and pose maps for the overload below.
    /// </summary>
    private void RegisterRotaryPreview3DPolylines(
        IReadOnlyList<CamPart> displayParts,
        IReadOnlyList<CamPart> sourceParts,
        RotaryIndexingConfig config,
        RotaryIndexingOutputContext context,
        CamCoordinateSystem? displayCoordinateSystem)
    {
        RegisterRotaryPreview3DPolylines(
            displayParts,
            sourceParts,
            config,
            context.SourcePartIndexByPartIndex,
            context.PosesByPartIndex,
            displayCoordinateSystem);
    }

    /// <summary>
    /// Registers 3D geometry for each display part that has an in-range source index and a pose.
    /// Other entries are skipped. Cylinder indexing counts as on when either the given source parts
    /// or the simulation context's source parts carry an angle array, and that turns off the
    /// workpiece cage.
    /// </summary>
    private void RegisterRotaryPreview3DPolylines(
        IReadOnlyList<CamPart> displayParts,
        IReadOnlyList<CamPart> sourceParts,
        RotaryIndexingConfig config,
        IReadOnlyDictionary<int, int> sourcePartIndexByPartIndex,
        IReadOnlyDictionary<int, RotaryPose> posesByPartIndex,
        CamCoordinateSystem? displayCoordinateSystem)
    {
        foreach (var pair in sourcePartIndexByPartIndex)
        {
            int displayIndex = pair.Key;
            int sourceIndex = pair.Value;
            if (displayIndex < 0
                || displayIndex >= displayParts.Count
                || sourceIndex < 0
                || sourceIndex >= sourceParts.Count
                || !posesByPartIndex.TryGetValue(displayIndex, out var pose))
            {
                continue;
            }

            var displayPart = displayParts[displayIndex];
            var sourcePart = sourceParts[sourceIndex];
            bool isCylinderIndexing = HasRotaryIndexingAngleArray(sourceParts)
                || HasRotaryIndexingAngleArray(_simRotaryOutputContext?.SourceParts);
            RegisterRotaryPreviewPart3DPolylines(
                displayPart,
                sourcePart,
                config,
                pose,
                displayCoordinateSystem,
                isCylinderIndexing);
        }
    }

    /// <summary>
    /// The cage is drawn only for a plain prism: not explicit 4-axis, not no-core, no top paths,
    /// zero taper and no taper zones. Its height comes from a positive height text, then the part's
    /// Height, then its Config.Height. Bottom geometry uses the lower guide plane at display Z 0,
    /// and top geometry uses the upper plane at the part height.
    /// </summary>
    private void RegisterRotaryPreviewPart3DPolylines(
        CamPart displayPart,
        CamPart sourcePart,
        RotaryIndexingConfig config,
        RotaryPose pose,
        CamCoordinateSystem? displayCoordinateSystem,
        bool isCylinderIndexing)
    {
        bool isConstantCylinderCageShape =
            !displayPart.IsExplicit4Axis
            && !displayPart.IsFourAxisNoCore
            && (displayPart.TopPaths == null || displayPart.TopPaths.Count == 0)
            && Math.Abs(displayPart.TaperAngle) < 1e-6
            && (displayPart.TaperZones == null || displayPart.TaperZones.Count == 0);
        // Parsed with the current culture; a zero, negative or unparsable value counts as absent.
        double currentHeightTextValue = double.TryParse(TxtHeight?.Text, out var parsedCurrentHeightText)
            && parsedCurrentHeightText > 0.0
                ? parsedCurrentHeightText
                : 0.0;
        double workpieceHeight = currentHeightTextValue > 1e-6
            ? currentHeightTextValue
            : displayPart.Height > 1e-6
                ? displayPart.Height
                : displayPart.Config.Height;
        bool includeWorkpieceCage = isConstantCylinderCageShape
            && workpieceHeight > 1e-6
            && !isCylinderIndexing;

        // Paths are paired by index, up to the shorter of the two lists.
        for (int j = 0; j < displayPart.Paths.Count && j < sourcePart.Paths.Count; j++)
        {
            RegisterRotaryPreview3DPolyline(
                displayPart.Paths[j],
                sourcePart.Paths[j],
                config,
                pose,
                config.LowerGuidePlaneZ!.Value,
                0.0,
                displayCoordinateSystem,
                includeWorkpieceCage,
                workpieceHeight);
        }

        if (displayPart.TopPaths != null && sourcePart.TopPaths != null)
        {
            for (int j = 0; j < displayPart.TopPaths.Count && j < sourcePart.TopPaths.Count; j++)
            {
                RegisterRotaryPreview3DPolyline(
                    displayPart.TopPaths[j],
                    sourcePart.TopPaths[j],
                    config,
                    pose,
                    config.UpperGuidePlaneZ!.Value,
                    displayPart.Height,
                    displayCoordinateSystem);
            }
        }

        // Only the bottom paths and SourceBottom carry the cage; top, taper and connector
        // polylines never do.
        RegisterRotaryPreview3DPolyline(displayPart.SourceBottom, sourcePart.SourceBottom, config, pose, config.LowerGuidePlaneZ!.Value, 0.0, displayCoordinateSystem, includeWorkpieceCage, workpieceHeight);
        RegisterRotaryPreview3DPolyline(displayPart.SourceTop, sourcePart.SourceTop, config, pose, config.UpperGuidePlaneZ!.Value, displayPart.Height, displayCoordinateSystem);
        RegisterRotaryPreview3DPolyline(displayPart.TaperSourceEntity, sourcePart.TaperSourceEntity, config, pose, config.LowerGuidePlaneZ!.Value, 0.0, displayCoordinateSystem);
        RegisterRotaryPreview3DPolyline(displayPart.SerialConnectorFromPrevious, sourcePart.SerialConnectorFromPrevious, config, pose, config.LowerGuidePlaneZ!.Value, 0.0, displayCoordinateSystem);
    }

    /// <summary>
    /// Stores the 3D polyline under the display polyline instance, so registering the same instance
    /// again replaces the earlier entry. Null polylines and sources with no vertices are skipped.
    /// The upper guide plane and workpiece height are passed only when the cage is included;
    /// otherwise they are null and 0.
    /// </summary>
    private void RegisterRotaryPreview3DPolyline(
        CamPolyline? displayPolyline,
        CamPolyline? sourcePolyline,
        RotaryIndexingConfig config,
        RotaryPose pose,
        double planeZ,
        double displayZ,
        CamCoordinateSystem? displayCoordinateSystem,
        bool includeWorkpieceCage = false,
        double workpieceHeight = 0.0)
    {
        if (displayPolyline == null || sourcePolyline == null || sourcePolyline.NumberOfVertices == 0)
        {
            return;
        }

        _rotaryPreview3DPolylines[displayPolyline] = BuildRotaryPreview3DPolyline(
            sourcePolyline,
            config,
            pose,
            planeZ,
            displayZ,
            displayCoordinateSystem,
            includeWorkpieceCage ? config.UpperGuidePlaneZ : null,
            includeWorkpieceCage ? workpieceHeight : 0.0);
    }
}

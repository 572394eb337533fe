/*
 * Expands a list of CAM parts into rotary-indexed output parts, one per rotary pose. Each copy's
 * geometry is placed on the lower or upper guide plane, rotated through the configured table axes,
 * and read back as XY. TryPrepareOutputParts runs the whole chain: it validates the configuration
 * and each part's pattern, expands pose sequences, and interleaves runs of parts that share an
 * angle array. It then checks axis limits and accumulated rotation, transforms each part, and
 * records every output part's pose and source index in a context. The G-code helpers read that
 * context by output index, comparing consecutive parts to decide whether a rotary rapid is written
 * and which transition applies. Angles take three forms: logical pose degrees, calculation angles
 * (direction sign only) for geometry, and machine angles (sign, zero offset, and wrapping on 0–360
 * axes) for output and limit checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace CalneDex
{
    internal static class RotaryIndexing
    {
        /// <summary>
        /// Tolerance in degrees for pose equality, limit slack and 360-span detection; it is also
        /// reused against part.TaperAngle in the vertical-wire check.
        /// </summary>
        private const double AngleTol = 1e-6;

        /// <summary>
        /// Returns false with a message at the first failing check and true otherwise. The context
        /// is assigned before any check, so callers always receive one.
        /// </summary>
        public static bool TryPrepareOutputParts(IReadOnlyList<CamPart> sourceParts,
            RotaryIndexingConfig config, out RotaryIndexingOutputContext context, out string error)
        {
            error = string.Empty;
            // Pass-through context: every early return, including failures, leaves a context whose
            // Parts is a new list holding the source parts unchanged.
            context = new RotaryIndexingOutputContext
            {
                SourceParts = sourceParts ?? Array.Empty<CamPart>(),
                Parts = sourceParts?.ToList() ?? new List<CamPart>(),
                Config = config ?? new RotaryIndexingConfig()
            };

            // Empty input, or any mode other than Indexing, needs no rotation, so the pass-through
            // context is the result.
            if (sourceParts == null || sourceParts.Count == 0) return true;
            if (config == null || config.Mode != RotaryPoseMode.Indexing) return true;
            if (!ValidateConfig(config, out error)) return false;

            // Must equal the number of poses ResolvePoseSequence yields; it is used only to size
            // the lists below.
            int expectedPartCount = sourceParts.Sum(GetPoseSequenceCount);
            var perPartPoses = new List<List<RotaryPose>>(sourceParts.Count);
            for (int i = 0; i < sourceParts.Count; i++)
            {
                var source = sourceParts[i];
                if (!TryValidatePattern(source, source.RotaryIndexingPattern, config, out error))
                {
                    // Pattern errors are prefixed with the 1-based source part number.
                    error = $"; 错误：旋转分度源零件 {i + 1}：{error}";
                    return false;
                }
                // ResolvePoseSequence is lazy, so it is materialised once here; perPartPoses is
                // indexed repeatedly in both loops below.
                perPartPoses.Add(ResolvePoseSequence(source, config).ToList());
            }

            var emittedSequence = new List<(int sourceIndex, RotaryPose pose)>(expectedPartCount);
            int sourceCursor = 0;
            while (sourceCursor < sourceParts.Count)
            {
                var sourcePattern = sourceParts[sourceCursor].RotaryIndexingPattern;
                int stepStart = sourceCursor;
                int stepEnd = sourceCursor + 1;
                // Adjacent parts join a run only when each is an AngleArray StandardCutAndRethread
                // part with the same pose count, and each pose matches the first part's within
                // AngleTol. Any other part forms a run of one.
                if (sourcePattern?.ApplyMode == RotaryIndexingApplyMode.AngleArray &&
                    sourcePattern.ProcessMode == RotaryIndexingProcessMode.StandardCutAndRethread)
                {
                    while (stepEnd < sourceParts.Count)
                    {
                        var nextPattern = sourceParts[stepEnd].RotaryIndexingPattern;
                        if (nextPattern == null ||
                            nextPattern.ApplyMode != RotaryIndexingApplyMode.AngleArray ||
                            nextPattern.ProcessMode != RotaryIndexingProcessMode.StandardCutAndRethread ||
                            perPartPoses[stepStart].Count != perPartPoses[stepEnd].Count) break;
                        bool samePoseSequence = perPartPoses[stepStart]
                            .Zip(perPartPoses[stepEnd], (a, b) => SamePose(config, a, b))
                            .All(same => same);
                        if (!samePoseSequence) break;
                        stepEnd++;
                    }
                }

                // Emission inside a run is pose-major. For parts P and Q with poses 0° and 90°,
                // the order is P@0, Q@0, P@90, Q@90, so the table rotates once per pose rather
                // than once per part.
                for (int poseIndex = 0; poseIndex < perPartPoses[stepStart].Count; poseIndex++)
                    for (int sourceIndex = stepStart; sourceIndex < stepEnd; sourceIndex++)
                        emittedSequence.Add((sourceIndex, perPartPoses[sourceIndex][poseIndex]));
                sourceCursor = stepEnd;
            }

            var outputParts = new List<CamPart>(expectedPartCount);
            var posesByOutputIndex = new Dictionary<int, RotaryPose>();
            var sourceByOutputIndex = new Dictionary<int, int>();
            // With two axes, the accumulated-rotation check follows axis 2; with one axis, it
            // follows axis 1.
            int guardAxisIndex = GetCumulativeGuardAxisIndex(config);
            var guardAxis = GetAxisConfig(config, guardAxisIndex);
            double cumulativeAngle = 0;
            RotaryPose previousPose = new RotaryPose();
            foreach (var emitted in emittedSequence)
            {
                int sourceIndex = emitted.sourceIndex;
                RotaryPose pose = emitted.pose;
                var source = sourceParts[sourceIndex];
                // Fixed-station parts and standard angle-array parts take their shape from their
                // source's first pose but still record the current pose for output. All copies of
                // such a part therefore share one rotated geometry.
                bool keepSlantControllerPose =
                    source.RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire ||
                    source.RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire ||
                    (source.RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.StandardCutAndRethread &&
                     source.RotaryIndexingPattern.ApplyMode == RotaryIndexingApplyMode.AngleArray);
                var controllerPose = perPartPoses[sourceIndex][0];
                // The limit message uses the output index, so it names the output part being
                // built.
                if (!ValidatePose(config, pose, outputParts.Count, out error))
                    return false;
                double guardAngle = pose.GetAxisDeg(guardAxisIndex);
                double previousGuardAngle = previousPose.GetAxisDeg(guardAxisIndex);
                // The first output part measures from zero. Later ones add the shortest signed
                // step from the previous pose: 350° followed by 10° gives NormalizeDeltaDeg(-340)
                // = 20. This makes cumulativeAngle track winding rather than absolute position.
                double displacement = outputParts.Count == 0
                    ? guardAngle
                    : NormalizeDeltaDeg(guardAngle - previousGuardAngle);
                cumulativeAngle += displacement;
                // Unlimited axes and 0–360 cyclic axes skip this check. Otherwise, coming within
                // the margin of either limit fails, unless auto unwind is allowed, in which case
                // processing simply continues.
                if (!AxisSkipsCumulativeGuard(guardAxis) &&
                    IsNearAxisLimit(config, guardAxis, cumulativeAngle) &&
                    !config.AllowAutoUnwindWhenWireCut)
                {
                    error = $"; 错误：旋转分度零件 {outputParts.Count + 1} 的累计 {guardAxis.Address} 轴角度 {cumulativeAngle:F4} 接近配置限位；需要确认剪丝回退。";
                    return false;
                }

                RotaryPose geometryPose = keepSlantControllerPose ? controllerPose : pose;
                // geometryPose decides the transformed shape; pose is only stored on the prepared
                // part.
                if (!TryTransformPart(source, config, geometryPose, pose, out var prepared, out error))
                {
                    error = $"; 错误：旋转分度零件 {outputParts.Count + 1}：{error}";
                    return false;
                }
                outputParts.Add(prepared);
                int outputIndex = outputParts.Count - 1;
                // Both maps are keyed by output index, which is how the G-code helpers find the
                // pose and source of the current and previous parts.
                posesByOutputIndex[outputIndex] = pose.Clone();
                sourceByOutputIndex[outputIndex] = sourceIndex;
                previousPose = pose;
            }

            // The context is replaced only after every part succeeds. A failure part-way returns
            // the pass-through context set at the start.
            context = new RotaryIndexingOutputContext
            {
                SourceParts = sourceParts,
                Parts = outputParts,
                Config = config,
                PosesByPartIndex = posesByOutputIndex,
                SourcePartIndexByPartIndex = sourceByOutputIndex
            };
            return true;
        }

        /// <summary>
        /// These wrappers let other classes reach the private checks with the same messages.
        /// </summary>
        internal static bool TryValidateConfig(RotaryIndexingConfig config, out string error)
            => ValidateConfig(config, out error);

        internal static bool TryValidatePose(RotaryIndexingConfig config, RotaryPose pose,
            int partIndex, out string error) => ValidatePose(config, pose, partIndex, out error);

        internal static bool TryValidatePattern(CamPart part, RotaryIndexingPattern pattern,
            RotaryIndexingConfig config, out string error)
        {
            error = string.Empty;
            // Only the two fixed-station modes need checks; a null pattern or a standard cut
            // always passes.
            if (pattern == null || pattern.ProcessMode == RotaryIndexingProcessMode.StandardCutAndRethread) return true;
            bool verticalWire = pattern.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire;
            bool slantWire = pattern.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire;
            if (!slantWire && !verticalWire)
            {
                error = "不支持当前旋转分度加工模式。";
                return false;
            }
            // Fixed-station work needs an angle array with at least two positions, because it
            // indexes without cutting the wire.
            if (pattern.ApplyMode != RotaryIndexingApplyMode.AngleArray || pattern.Count < 2)
            {
                error = "定点不断丝加工要求角度数组至少包含两个齿位。";
                return false;
            }
            // Only the single-axis TableOnly topology is accepted here.
            if (config.KinematicTopology != RotaryKinematicTopology.TableOnly)
            {
                error = "定点不断丝加工仅支持一个活动旋转轴。";
                return false;
            }
            if (verticalWire)
            {
                if (!config.WireVertical)
                {
                    error = "定点垂直丝加工要求启用电极丝垂直设置。";
                    return false;
                }
                // Every path needs at least two vertices. Anything carrying 4-axis, taper,
                // taper-zone or top-path data is rejected.
                if (part.Paths.Count == 0 || part.Paths.Any(path => path.NumberOfVertices < 2))
                {
                    error = "定点垂直丝加工要求有效的普通两轴轨迹。";
                    return false;
                }
                if (part.IsExplicit4Axis || part.IsFourAxisNoCore || part.Config.Use4Axis ||
                    part.Config.UseTaperComp || Math.Abs(part.TaperAngle) > AngleTol ||
                    (part.TaperZones?.Count > 0) || (part.TopPaths?.Count > 0))
                {
                    error = "定点垂直丝加工仅支持普通两轴轨迹。";
                    return false;
                }
            }
            else
            {
                // Slant wire needs 4-axis data (from the part flag or its config) with exactly one
                // top path for each bottom path.
                if ((!(part.IsExplicit4Axis || part.Config.Use4Axis) || part.TopPaths == null ||
                     part.TopPaths.Count != part.Paths.Count))
                {
                    error = "定点斜丝加工要求成对的显式四轴下层/上层轨迹。";
                    return false;
                }
                // The B and T thread points must both exist, with a squared distance above 1e-8
                // (about 1e-4 apart), so the wire is actually slanted.
                if (!part.UKeySlantThreading ||
                    !part.UKeyBottomThreadPointB.HasValue || !part.UKeyTopThreadPointT.HasValue ||
                    CamVector2.DistanceSquared(part.UKeyBottomThreadPointB.Value, part.UKeyTopThreadPointT.Value) <= 1e-8f)
                {
                    error = "定点斜丝加工要求非垂直的 U 键 B/T 穿丝点对。";
                    return false;
                }
            }
            // Checked last, so geometry errors are reported before the auto-unwind conflict.
            if (config.AllowAutoUnwindWhenWireCut)
            {
                error = "定点不断丝加工不能使用剪丝自动回退。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a start or change comment line and then a rapid line with the axis words. Nothing
        /// is written when no move is needed.
        /// </summary>
        public static void AppendIndexingMoveIfNeeded(StringBuilder sb,
            RotaryIndexingOutputContext context, int currentPartIndex, int previousPartIndex)
        {
            if (!TryResolveIndexingAxisWords(context, currentPartIndex, previousPartIndex, out string axisWords, out bool firstMove))
                return;
            sb.AppendLine(firstMove ? "(ROTARY INDEX START);" : "(ROTARY INDEX CHANGE);");
            sb.AppendLine($"M05G00{axisWords};");
        }

        /// <summary>
        /// Returns false when indexing is disabled, the current index has no pose, or the previous
        /// part is at the same pose. firstMove is true when previousPartIndex is negative or has no
        /// recorded pose.
        /// </summary>
        internal static bool TryResolveIndexingAxisWords(RotaryIndexingOutputContext context,
            int currentPartIndex, int previousPartIndex, out string axisWords, out bool firstMove)
        {
            axisWords = string.Empty;
            firstMove = false;
            if (!context.Enabled || !context.PosesByPartIndex.TryGetValue(currentPartIndex, out var current))
                return false;
            RotaryPose previous = null;
            firstMove = previousPartIndex < 0 ||
                        !context.PosesByPartIndex.TryGetValue(previousPartIndex, out previous);
            if (!firstMove && previous != null && SamePose(context.Config, previous, current))
                return false;
            axisWords = FormatActiveAxisWords(context.Config, current);
            return true;
        }

        /// <summary>
        /// Decision order: no context or no pose gives None; no previous pose gives a standard cut.
        /// An equal pose gives None. Otherwise it is a keep-wire index only when both parts come
        /// from the same source and share the same fixed-station mode. For example, two copies of
        /// one slant-wire source at 0° and 90° give KeepSlantWireIndex, while different sources
        /// always give StandardCutAndRethread.
        /// </summary>
        public static RotaryIndexingTransitionKind ResolveTransition(
            RotaryIndexingOutputContext context, int currentPartIndex, int previousPartIndex)
        {
            if (context == null || !context.Enabled ||
                !context.PosesByPartIndex.TryGetValue(currentPartIndex, out var current))
                return RotaryIndexingTransitionKind.None;
            if (previousPartIndex < 0 ||
                !context.PosesByPartIndex.TryGetValue(previousPartIndex, out var previous))
                return RotaryIndexingTransitionKind.StandardCutAndRethread;
            if (SamePose(context.Config, previous, current))
                return RotaryIndexingTransitionKind.None;

            bool sameSourcePart =
                context.SourcePartIndexByPartIndex.TryGetValue(currentPartIndex, out int currentSource) &&
                context.SourcePartIndexByPartIndex.TryGetValue(previousPartIndex, out int previousSource) &&
                currentSource == previousSource;
            // The mode is read from the output parts, which carry a clone of their source pattern.
            if (sameSourcePart &&
                context.Parts[previousPartIndex].RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire &&
                context.Parts[currentPartIndex].RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepSlantWire)
                return RotaryIndexingTransitionKind.KeepSlantWireIndex;
            if (sameSourcePart &&
                context.Parts[previousPartIndex].RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire &&
                context.Parts[currentPartIndex].RotaryIndexingPattern?.ProcessMode == RotaryIndexingProcessMode.FixedStationKeepVerticalWire)
                return RotaryIndexingTransitionKind.KeepVerticalWireIndex;
            return RotaryIndexingTransitionKind.StandardCutAndRethread;
        }

        /// <summary>
        /// Produces the same rapid line that AppendIndexingMoveIfNeeded writes.
        /// </summary>
        private static string FormatRotaryRapid(RotaryIndexingConfig config, RotaryPose pose)
            => "M05G00" + FormatActiveAxisWords(config, pose) + ";";

        /// <summary>
        /// Writes one word per active axis, axis 1 first, each with a machine-form angle to four
        /// decimals. Invariant culture keeps the decimal point a dot. Example: address "a",
        /// multiplier 1, offset 0, 0–360 axis, logical -90 → machine 270 → "A270.0000".
        /// </summary>
        internal static string FormatActiveAxisWords(RotaryIndexingConfig config, RotaryPose pose)
        {
            var sb = new StringBuilder();
            foreach (int axisIndex in GetActiveAxisIndices(config))
            {
                var axis = GetAxisConfig(config, axisIndex);
                // An invalid address falls back to W for axis 1 and B for axis 2.
                string address = SanitizeAxisAddress(axis.Address, axisIndex == 0 ? "W" : "B");
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"{address}{ToMachineOutputAngle(axis, pose.GetAxisDeg(axisIndex)):F4}"));
            }
            return sb.ToString();
        }

        private static string SanitizeAxisAddress(string value, string fallback)
        {
            // " c " becomes "C"; blank, "AB" or "1" returns the fallback.
            string text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
            return text.Length == 1 && char.IsLetter(text[0]) ? text : fallback;
        }

        private static bool ValidateConfig(RotaryIndexingConfig config, out string error)
        {
            error = string.Empty;
            // Only the one-axis and two-axis table topologies are supported.
            if (config.KinematicTopology != RotaryKinematicTopology.TableOnly &&
                config.KinematicTopology != RotaryKinematicTopology.TableTable)
            {
                error = "; 错误：不支持当前旋转分度拓扑。";
                return false;
            }
            if (!ValidateAxisConfig(config.Axis1, "轴 1", out error)) return false;
            if (IsDualAxis(config) && !ValidateAxisConfig(config.Axis2, "轴 2", out error)) return false;
            if (IsDualAxis(config))
            {
                // Addresses are compared trimmed and case-insensitive, so "a" and " A" count as
                // the same.
                if (string.Equals(config.Axis1.Address.Trim(), config.Axis2.Address.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "; 错误：旋转分度的轴地址不能相同。";
                    return false;
                }
                if (!config.Axis2ParentOffset.HasValue)
                {
                    error = "; 错误：双旋转轴分度拓扑要求配置轴 2 的父级偏移标定。";
                    return false;
                }
            }
            // These four calibrations are read with .Value throughout the transform code without
            // further checks, so they must be present here.
            if (!config.LowerGuidePlaneZ.HasValue || !config.UpperGuidePlaneZ.HasValue ||
                !config.WorkpieceMountOffset.HasValue || !config.WorkpieceMountAngleDeg.HasValue)
            {
                error = "; 错误：旋转分度要求配置导轮平面和工件装夹标定。";
                return false;
            }
            // Equal planes would lift bottom and top geometry to the same Z.
            if (Math.Abs(config.UpperGuidePlaneZ.Value - config.LowerGuidePlaneZ.Value) <= 1e-9)
            {
                error = "; 错误：旋转分度的上、下导轮平面不能相同。";
                return false;
            }
            return true;
        }

        private static bool ValidateAxisConfig(RotaryAxisConfig axis, string label, out string error)
        {
            error = string.Empty;
            if (!IsValidAxisAddress(axis.Address))
            {
                error = "; 错误：旋转分度" + label + "的地址必须是单个轴字母。";
                return false;
            }
            // Both the axis point and the direction at zero are needed to build the rotation.
            if (!axis.PointAtZero.HasValue || !axis.DirectionAtZero.HasValue)
            {
                error = "; 错误：旋转分度" + label + "需要配置轴点和方向标定。";
                return false;
            }
            if (axis.DirectionAtZero.Value.LengthSquared() <= 1e-12f)
            {
                error = "; 错误：旋转分度" + label + "的方向不能为零。";
                return false;
            }
            // An unlimited axis skips the limit ordering; equal min and max are accepted.
            if (!axis.Unlimited && axis.MinDeg > axis.MaxDeg)
            {
                error = "; 错误：旋转分度" + label + "的限位无效。";
                return false;
            }
            return true;
        }

        private static bool IsValidAxisAddress(string address)
        {
            // A null address is treated as empty and fails.
            var value = address?.Trim() ?? string.Empty;
            return value.Length == 1 && char.IsLetter(value[0]);
        }

        /// <summary>
        /// Each active axis is tested in machine output form, with AngleTol slack on both limits.
        /// On a 0–360 cyclic axis, the wrapped value lands inside the limits.
        /// </summary>
        private static bool ValidatePose(RotaryIndexingConfig config, RotaryPose pose,
            int partIndex, out string error)
        {
            error = string.Empty;
            foreach (int axisIndex in GetActiveAxisIndices(config))
            {
                var axis = GetAxisConfig(config, axisIndex);
                double machine = ToMachineOutputAngle(axis, pose.GetAxisDeg(axisIndex));
                if (!axis.Unlimited && (machine < axis.MinDeg - AngleTol || machine > axis.MaxDeg + AngleTol))
                {
                    error = $"; 错误：旋转分度零件 {partIndex + 1} 的 {axis.Address} 轴角度 {machine:F4} 超出配置限位。";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One transform is built from geometryPose. Bottom-side data goes on the lower guide plane
        /// and top-side data on the upper plane, and any polyline failure aborts with that
        /// polyline's message. outputPose is only stored.
        /// </summary>
        private static bool TryTransformPart(CamPart sourcePart, RotaryIndexingConfig config,
            RotaryPose geometryPose, RotaryPose outputPose, out CamPart preparedPart, out string error)
        {
            error = string.Empty;
            preparedPart = null;
            var transform = BuildTransform(config, geometryPose);
            if (!TryTransformPaths(sourcePart.Paths, transform, config.LowerGuidePlaneZ.Value,
                out var transformedPaths, out error))
                return false;

            List<CamPolyline> transformedTopPaths = null;
            if (sourcePart.TopPaths != null &&
                !TryTransformPaths(sourcePart.TopPaths, transform, config.UpperGuidePlaneZ.Value,
                    out transformedTopPaths, out error))
                return false;

            CamPolyline transformedTaperEntity = null;
            if (sourcePart.TaperSourceEntity != null &&
                !TryTransformPolyline(sourcePart.TaperSourceEntity, transform, config.LowerGuidePlaneZ.Value,
                    out transformedTaperEntity, out error))
                return false;
            CamPolyline transformedSourceBottom = null;
            if (sourcePart.SourceBottom != null && !TryTransformPolyline(sourcePart.SourceBottom, transform,
                config.LowerGuidePlaneZ.Value, out transformedSourceBottom, out error)) return false;
            CamPolyline transformedSourceTop = null;
            if (sourcePart.SourceTop != null && !TryTransformPolyline(sourcePart.SourceTop, transform,
                config.UpperGuidePlaneZ.Value, out transformedSourceTop, out error)) return false;
            CamPolyline transformedSerialConnector = null;
            if (sourcePart.SerialConnectorFromPrevious != null && !TryTransformPolyline(
                sourcePart.SerialConnectorFromPrevious, transform, config.LowerGuidePlaneZ.Value,
                out transformedSerialConnector, out error)) return false;

            // Flags and references are copied over, while coordinates are rebuilt from the
            // transformed geometry.
            preparedPart = new CamPart(transformedPaths, sourcePart.Config, transformedTopPaths)
            {
                IsExplicit4Axis = sourcePart.IsExplicit4Axis,
                AntiDropPassIndex = sourcePart.AntiDropPassIndex,
                UKeySmartFillEnabled = sourcePart.UKeySmartFillEnabled,
                UKeySyncMode = sourcePart.UKeySyncMode,
                UKeySlantThreading = sourcePart.UKeySlantThreading
            };
            preparedPart.UKeyBottomThreadPointB = TransformNullablePoint(transform,
                sourcePart.UKeyBottomThreadPointB, config.LowerGuidePlaneZ.Value);
            preparedPart.UKeyTopThreadPointT = TransformNullablePoint(transform,
                sourcePart.UKeyTopThreadPointT, config.UpperGuidePlaneZ.Value);
            // The die-center reference is copied as it is, while the bottom and top center
            // references are rotated.
            preparedPart.UKeyDieCenterReference = sourcePart.UKeyDieCenterReference;
            preparedPart.UKeyBottomCenterReference = TransformNullablePoint(transform,
                sourcePart.UKeyBottomCenterReference, config.LowerGuidePlaneZ.Value);
            preparedPart.UKeyTopCenterReference = TransformNullablePoint(transform,
                sourcePart.UKeyTopCenterReference, config.UpperGuidePlaneZ.Value);
            preparedPart.IsFourAxisNoCore = sourcePart.IsFourAxisNoCore;
            preparedPart.FourAxisNoCoreBottomCenter = TransformNullablePoint(transform,
                sourcePart.FourAxisNoCoreBottomCenter, config.LowerGuidePlaneZ.Value);
            preparedPart.FourAxisNoCoreTopCenter = TransformNullablePoint(transform,
                sourcePart.FourAxisNoCoreTopCenter, config.UpperGuidePlaneZ.Value);
            preparedPart.FourAxisNoCoreCenterSource = sourcePart.FourAxisNoCoreCenterSource;
            preparedPart.FourAxisNoCoreCenterFromSlantThreading = sourcePart.FourAxisNoCoreCenterFromSlantThreading;
            preparedPart.FourAxisNoCoreStage3ExportSegments = sourcePart.FourAxisNoCoreStage3ExportSegments
                .Select(m => m.Clone()).ToList();
            preparedPart.TaperZones = sourcePart.TaperZones?.Select(z => z.Clone()).ToList();
            preparedPart.TaperSourceEntity = transformedTaperEntity;
            preparedPart.PartialNoCore = sourcePart.PartialNoCore?.Clone();
            preparedPart.SourceTemplate = sourcePart.SourceTemplate;
            preparedPart.SourceBottom = transformedSourceBottom;
            preparedPart.SourceTop = transformedSourceTop;
            preparedPart.ThreadingHolePoint = TransformNullablePoint(transform,
                sourcePart.ThreadingHolePoint, config.LowerGuidePlaneZ.Value);
            preparedPart.ThreadingHoleEntityId = sourcePart.ThreadingHoleEntityId;
            preparedPart.SerialCutClusterId = sourcePart.SerialCutClusterId;
            preparedPart.SerialCutOrder = sourcePart.SerialCutOrder;
            preparedPart.SerialConnectorFromPrevious = transformedSerialConnector;
            preparedPart.Group = sourcePart.Group;
            // Output parts are marked as Indexing with their output pose, so ResolvePose on one
            // returns that pose.
            preparedPart.RotaryPoseMode = RotaryPoseMode.Indexing;
            preparedPart.RotaryPose = outputPose.Clone();
            preparedPart.RotaryIndexingPattern = sourcePart.RotaryIndexingPattern?.Clone();
            preparedPart.UserSyncLines = TransformSyncLinks(sourcePart.UserSyncLines, transform, config);
            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Ratios are kept; each link's bottom point is rotated on the lower plane and its top
        /// point on the upper plane.
        /// </summary>
        private static List<SyncLink> TransformSyncLinks(IReadOnlyList<SyncLink> source,
            RotaryTransform transform, RotaryIndexingConfig config)
        {
            var links = new List<SyncLink>(source.Count);
            foreach (var link in source)
                links.Add(new SyncLink
                {
                    BottomRatio = link.BottomRatio,
                    BottomPoint = TransformPoint2D(transform, link.BottomPoint, config.LowerGuidePlaneZ.Value),
                    TopRatio = link.TopRatio,
                    TopPoint = TransformPoint2D(transform, link.TopPoint, config.UpperGuidePlaneZ.Value),
                    IsSelected = link.IsSelected
                });
            return links;
        }

        private static bool TryTransformPaths(IReadOnlyList<CamPolyline> source,
            RotaryTransform transform, double planeZ, out List<CamPolyline> paths, out string error)
        {
            // Stops at the first failing polyline; paths then holds only the polylines already
            // converted.
            paths = new List<CamPolyline>(source.Count);
            error = string.Empty;
            foreach (var path in source)
            {
                if (!TryTransformPolyline(path, transform, planeZ, out var transformed, out error))
                    return false;
                paths.Add(transformed);
            }
            return true;
        }

        private static bool TryTransformPolyline(CamPolyline source, RotaryTransform transform, double planeZ,
            out CamPolyline transformed, out string error)
        {
            // Display, lead, pause and contour metadata are copied; every coordinate-bearing field
            // is rotated on planeZ.
            transformed = new CamPolyline
            {
                IsClosed = source.IsClosed,
                IsAuxiliaryGraphic = source.IsAuxiliaryGraphic,
                CadColor = source.CadColor,
                CadLinetype = source.CadLinetype,
                CadLinetypePattern = source.CadLinetypePattern?.ToArray(),
                ContourStartIndex = source.ContourStartIndex,
                ContourEndIndex = source.ContourEndIndex,
                ContourDirIsCCW = source.ContourDirIsCCW,
                OpenCompIsLeft = source.OpenCompIsLeft,
                OpenPauseAtEnd = source.OpenPauseAtEnd,
                OpenPauseIndex = source.OpenPauseIndex,
                OpenPauseAnchor = source.OpenPauseAnchor,
                OpenLogicalIndex = source.OpenLogicalIndex,
                OpenUseLeadCondition = source.OpenUseLeadCondition,
                SuppressPause = source.SuppressPause,
                HasPreDrawnLead = source.HasPreDrawnLead,
                ExplicitThreadingHole = TransformNullablePoint(transform, source.ExplicitThreadingHole, planeZ),
                ExplicitCutInPoint = TransformNullablePoint(transform, source.ExplicitCutInPoint, planeZ),
                ControllerEntryOuterPoint = TransformNullablePoint(transform, source.ControllerEntryOuterPoint, planeZ),
                ControllerExitOuterPoint = TransformNullablePoint(transform, source.ControllerExitOuterPoint, planeZ),
                HasLocalNoCoreBody = source.HasLocalNoCoreBody
            };
            error = string.Empty;
            // When the transform keeps the XY plane, bulges are copied unchanged. Otherwise any
            // arc vertex fails, because a tilted circle no longer projects to a circle in XY;
            // straight vertices pass with bulge 0.
            bool preserveArcShape = transform.PreservesXyArcShape;
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                double bulge = source.GetBulgeAt(i);
                if (!preserveArcShape && Math.Abs(bulge) > 1e-9)
                {
                    error = "当前版本不支持倾斜圆弧轨迹的旋转分度补偿。";
                    return false;
                }
                CamVector2 point = TransformPoint2D(transform, source.GetPointAt(i), planeZ);
                transformed.AddVertex(point.X, point.Y, preserveArcShape ? bulge : 0.0);
            }
            // Join pairs keep their slot index, with both points rotated.
            for (int i = 0; i < source.JoinPairCount; i++)
                if (source.TryGetJoinPairAt(i, out var companion, out var owner))
                    transformed.SetJoinPairAt(i, TransformPoint2D(transform, companion, planeZ),
                        TransformPoint2D(transform, owner, planeZ));
            // Events keep their code, vertex index and anchor; only the position moves.
            foreach (var machineEvent in source.Events)
                transformed.Events.Add(new MachineEvent
                {
                    Position = TransformPoint2D(transform, machineEvent.Position, planeZ),
                    Code = machineEvent.Code,
                    Description = machineEvent.Description,
                    VertexIndex = machineEvent.VertexIndex,
                    Reason = machineEvent.Reason,
                    Anchor = machineEvent.Anchor
                });
            if (source.SyncOriginalVertexPoints != null)
                transformed.SyncOriginalVertexPoints = source.SyncOriginalVertexPoints
                    .Select(pt => TransformPoint2D(transform, pt, planeZ)).ToList();
            // Segment indices are copied unchanged, since vertex order and count are preserved.
            foreach (int index in source.LocalSkimSegmentIndices) transformed.LocalSkimSegmentIndices.Add(index);
            return true;
        }

        private static CamVector2? TransformNullablePoint(RotaryTransform transform, CamVector2? point, double planeZ)
            => point.HasValue ? TransformPoint2D(transform, point.Value, planeZ) : null;

        /// <summary>
        /// The point is lifted to planeZ, rotated in 3D, and its Z dropped. Coordinates pass
        /// through float, so the result has single precision.
        /// </summary>
        private static CamVector2 TransformPoint2D(RotaryTransform transform, CamVector2 point, double planeZ)
        {
            var transformed = transform.Apply(new Vector3((float)point.X, (float)point.Y, (float)planeZ));
            return new CamVector2(transformed.X, transformed.Y);
        }

        /// <summary>
        /// A part not in Indexing mode, or with no pose, yields the zero pose.
        /// </summary>
        private static RotaryPose ResolvePose(CamPart part)
            => part.RotaryPoseMode != RotaryPoseMode.Indexing || part.RotaryPose == null
                ? new RotaryPose()
                : part.RotaryPose.Clone();

        /// <summary>
        /// Must agree with ResolvePoseSequence: one pose unless the part is an Indexing AngleArray
        /// part, then its Count with a minimum of one.
        /// </summary>
        private static int GetPoseSequenceCount(CamPart part)
            => part.RotaryPoseMode != RotaryPoseMode.Indexing ||
               part.RotaryIndexingPattern?.ApplyMode != RotaryIndexingApplyMode.AngleArray
                ? 1
                : Math.Max(1, part.RotaryIndexingPattern.Count);

        /// <summary>
        /// Non-indexing parts yield the zero pose, and non-array indexing parts yield their single
        /// stored pose. Arrays step axis 1 from its start angle: start 10, step 30, count 3 yields
        /// 10, 40, 70. Axis 2 stays fixed, or 0 with a single axis.
        /// </summary>
        internal static IEnumerable<RotaryPose> ResolvePoseSequence(CamPart part, RotaryIndexingConfig config)
        {
            if (part.RotaryPoseMode != RotaryPoseMode.Indexing)
            {
                yield return new RotaryPose();
                yield break;
            }
            var pattern = part.RotaryIndexingPattern;
            if (pattern?.ApplyMode != RotaryIndexingApplyMode.AngleArray)
            {
                yield return ResolvePose(part);
                yield break;
            }
            // A Count of zero or less still yields one pose at the start angle.
            int count = Math.Max(1, pattern.Count);
            for (int i = 0; i < count; i++)
                yield return new RotaryPose
                {
                    Axis1Deg = pattern.StartAxis1Deg + pattern.StepAxis1Deg * i,
                    Axis2Deg = IsDualAxis(config) ? pattern.Axis2Deg : 0
                };
        }

        /// <summary>
        /// Applies the same rotation used for part geometry to a single 3D point.
        /// </summary>
        internal static Vector3 TransformPoint(RotaryIndexingConfig config, RotaryPose pose, Vector3 point)
            => BuildTransform(config, pose).Apply(point);

        private static RotaryTransform BuildTransform(RotaryIndexingConfig config, RotaryPose pose)
        {
            // Calculation angles leave out ZeroOffsetDeg, so the offset changes output and limit
            // values but not the geometry.
            double theta1 = ToCalculationAngle(config.Axis1, pose.Axis1Deg) * Math.PI / 180.0;
            double theta2 = IsDualAxis(config)
                ? ToCalculationAngle(config.Axis2, pose.Axis2Deg) * Math.PI / 180.0
                : 0;
            double mountTheta = config.WorkpieceMountAngleDeg.Value * Math.PI / 180.0;
            var mountRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)mountTheta);
            var axis2Rotation = IsDualAxis(config)
                ? Quaternion.CreateFromAxisAngle(Vector3.Normalize(config.Axis2.DirectionAtZero.Value), (float)theta2)
                : Quaternion.Identity;
            var axis1Rotation = Quaternion.CreateFromAxisAngle(
                Vector3.Normalize(config.Axis1.DirectionAtZero.Value), (float)theta1);
            // The pivot is axis 1's point plus the mount offset, and with two axes also the parent
            // offset and axis 2's point. Every rotation turns about this one point.
            return new RotaryTransform(
                config.Axis1.PointAtZero.Value +
                (IsDualAxis(config)
                    ? config.Axis2ParentOffset.Value + config.Axis2.PointAtZero.Value
                    : Vector3.Zero) +
                config.WorkpieceMountOffset.Value,
                mountRotation,
                axis2Rotation,
                axis1Rotation,
                config.LowerGuidePlaneZ.Value,
                PreservesXyArcShape(config, theta1, theta2));
        }

        private readonly struct RotaryTransform
        {
            private readonly Vector3 _origin;
            private readonly Quaternion _mount;
            private readonly Quaternion _axis2;
            private readonly Quaternion _axis1;
            public RotaryTransform(Vector3 origin, Quaternion mount, Quaternion axis2,
                Quaternion axis1, double lowerGuidePlaneZ, bool preservesXyArcShape)
            {
                _origin = origin; _mount = mount; _axis2 = axis2; _axis1 = axis1;
                LowerGuidePlaneZ = lowerGuidePlaneZ; PreservesXyArcShape = preservesXyArcShape;
            }
            public double LowerGuidePlaneZ { get; }
            public bool PreservesXyArcShape { get; }
            /// <summary>
            /// Rotations apply in this order: the mount about Z, then axis 2, then axis 1, all
            /// about _origin. For example, one axis along Z at 90° with mount 0° moves
            /// origin+(1,0,0) to origin+(0,1,0).
            /// </summary>
            public Vector3 Apply(Vector3 point)
            {
                var local = point - _origin;
                local = Vector3.Transform(local, _mount);
                local = Vector3.Transform(local, _axis2);
                local = Vector3.Transform(local, _axis1);
                return _origin + local;
            }
        }

        private static double ToMachineAngle(RotaryAxisConfig axis, double logicalDeg)
            => (int)axis.PositiveDirection * logicalDeg + axis.ZeroOffsetDeg;

        private static double ToMachineOutputAngle(RotaryAxisConfig axis, double logicalDeg)
        {
            double machine = ToMachineAngle(axis, logicalDeg);
            // Only 0–360 cyclic axes are wrapped; other axes report the raw machine angle.
            return IsCyclic360Axis(axis) ? NormalizeToAxisCycle(axis, machine) : machine;
        }

        /// <summary>
        /// Axes that wrap or have no limits cannot wind up against a limit, so they skip the
        /// accumulated-rotation check.
        /// </summary>
        private static bool AxisSkipsCumulativeGuard(RotaryAxisConfig axis)
            => axis.Unlimited || IsCyclic360Axis(axis);

        private static bool IsCyclic360Axis(RotaryAxisConfig axis)
            => !axis.Unlimited && axis.MinDeg >= -AngleTol &&
               Math.Abs((axis.MaxDeg - axis.MinDeg) - 360.0) <= AngleTol;

        private static double NormalizeToAxisCycle(RotaryAxisConfig axis, double machineDeg)
        {
            double span = axis.MaxDeg - axis.MinDeg;
            // C# % keeps the sign of the dividend, so negative remainders are shifted up. With
            // 0–360, -30 gives 330 and 360 gives 0.
            double relative = (machineDeg - axis.MinDeg) % span;
            if (relative < 0) relative += span;
            double normalized = axis.MinDeg + relative;
            // A value within tolerance of the maximum folds to the minimum, so 360 and 0 print the
            // same.
            return Math.Abs(normalized - axis.MaxDeg) <= AngleTol ? axis.MinDeg : normalized;
        }
        private static double ToCalculationAngle(RotaryAxisConfig axis, double logicalDeg)
            => (int)axis.PositiveDirection * logicalDeg;

        private static bool SamePose(RotaryIndexingConfig config, RotaryPose a, RotaryPose b)
            => Math.Abs(a.Axis1Deg - b.Axis1Deg) <= AngleTol &&
               (!IsDualAxis(config) || Math.Abs(a.Axis2Deg - b.Axis2Deg) <= AngleTol);

        private static bool IsDualAxis(RotaryIndexingConfig config)
            => config.KinematicTopology == RotaryKinematicTopology.TableTable;

        private static IEnumerable<int> GetActiveAxisIndices(RotaryIndexingConfig config)
        {
            yield return 0;
            if (IsDualAxis(config)) yield return 1;
        }

        private static RotaryAxisConfig GetAxisConfig(RotaryIndexingConfig config, int axisIndex)
            => axisIndex == 0 ? config.Axis1 : config.Axis2;

        private static int GetCumulativeGuardAxisIndex(RotaryIndexingConfig config)
            => IsDualAxis(config) ? 1 : 0;

        private static bool PreservesXyArcShape(RotaryIndexingConfig config, double axis1Rad, double axis2Rad)
            => AxisRotationPreservesXy(config.Axis1, axis1Rad) &&
               (!IsDualAxis(config) || AxisRotationPreservesXy(config.Axis2, axis2Rad));

        private static bool AxisRotationPreservesXy(RotaryAxisConfig axis, double radians)
        {
            // A zero angle changes nothing. Otherwise only an axis parallel to Z in either
            // direction keeps the XY plane, and so keeps arcs.
            if (Math.Abs(radians) <= 1e-10) return true;
            var direction = Vector3.Normalize(axis.DirectionAtZero.Value);
            return Math.Abs(Math.Abs(direction.Z) - 1f) <= 1e-6f;
        }

        internal static double NormalizeDeltaDeg(double delta)
        {
            // The remainder keeps its sign, and the result is folded into [-180, 180]: 190 becomes
            // -170, -190 becomes 170, and 540 becomes 180.
            delta %= 360.0;
            if (delta > 180.0) delta -= 360.0;
            if (delta < -180.0) delta += 360.0;
            return delta;
        }

        private static bool IsNearAxisLimit(RotaryIndexingConfig config, RotaryAxisConfig axis, double cumulativeAngle)
        {
            // A null or negative margin counts as zero. With limits ±720 and margin 30, any
            // cumulative value at or beyond ±690 counts as near the limit.
            double margin = Math.Max(0.0, config.UnwindLimitMarginDeg ?? 0.0);
            return cumulativeAngle <= axis.MinDeg + margin || cumulativeAngle >= axis.MaxDeg - margin;
        }
    }
}

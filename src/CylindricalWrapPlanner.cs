/*
 * Turns a cylindrical wrap job into an ordered list of helical grooves with rotary and
 * parent-rotary targets, plus a summary and any warnings. TryBuildPlan is the entry point: it runs
 * ValidateJob first, then calls TryBuildPattern once per pattern, and each call appends to shared
 * groove, summary and warning lists. OrderGroovesForShortestTransitions then sequences those
 * grooves. The internal Resolve* and Project* helpers recompute a groove's physical side (phase 0
 * or 180) from its pattern and group index and map raw angles, radial values and axial positions
 * into machine coordinates for the job's topology. The ordering helpers carry a running machine
 * angle by ref so that each groove starts near where the previous one ended.
 */
namespace CalneDex;

/// <summary>
/// 异形槽展圆柱计划器。
/// 负责验证任务参数、计算真实周向间距、生成每条等距线的槽端点及旋转目标。
/// </summary>
public static class CylindricalWrapPlanner
{
    /// <summary>
    /// Tolerance for zero tests and for slack in comparisons, so that values equal up to
    /// floating-point noise are treated as equal.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static bool TryBuildPlan(
        CylindricalWrapJob job,
        out CylindricalWrapPlan plan,
        out string error)
    {
        // Both out values are assigned up front, so every failing return hands back an empty plan
        // and only the error text carries information.
        plan = new CylindricalWrapPlan();
        error = string.Empty;

        if (!ValidateJob(job, out error))
        {
            return false;
        }

        // Circumference of the outer diameter, in the same length unit as the job. For example, OD
        // 20 gives about 62.83, and every circumferential offset below is converted to degrees
        // against it.
        var meanCircumference = Math.PI * job.OuterDiameter;
        // Minimum kerf is the wire plus one spark gap on each side. For example, wire 0.2 and gap
        // 0.02 give 0.24.
        var minimumKerf = job.WireDiameter + 2 * job.SparkGapPerSide;
        // Epsilon lets a slot width equal to the kerf pass despite rounding; only a slot that is
        // truly narrower is rejected.
        if (job.SlotWidth + Epsilon < minimumKerf)
        {
            error = $"槽宽 {job.SlotWidth:F4} 小于最小割缝 {minimumKerf:F4}。";
            return false;
        }

        var grooves = new List<CylindricalWrapGroove>();
        var patternSummaries = new List<CylindricalWrapPatternSummary>();
        var warnings = new List<string>();

        // Patterns are built in list order into the shared lists. The first failing pattern
        // returns its error at once, and the partly filled lists are dropped with the empty plan.
        for (var patternIndex = 0; patternIndex < job.Patterns.Count; patternIndex++)
        {
            var pattern = job.Patterns[patternIndex];
            if (!TryBuildPattern(
                    job,
                    pattern,
                    patternIndex,
                    meanCircumference,
                    minimumKerf,
                    grooves,
                    patternSummaries,
                    warnings,
                    out error))
            {
                return false;
            }
        }

        double minTheta = 0;
        double maxTheta = 0;
        // With no grooves both bounds stay 0. Otherwise the infinities seed the scan, and both
        // ends of each groove are checked because reversed grooves have their start and end
        // swapped.
        if (grooves.Count > 0)
        {
            minTheta = double.PositiveInfinity;
            maxTheta = double.NegativeInfinity;
            foreach (var groove in grooves)
            {
                minTheta = Math.Min(minTheta, Math.Min(groove.ThetaStartRawDeg, groove.ThetaEndRawDeg));
                maxTheta = Math.Max(maxTheta, Math.Max(groove.ThetaStartRawDeg, groove.ThetaEndRawDeg));
            }
        }

        // The angle bounds are taken from the grooves before ordering; ordering only changes
        // sequence, not the set, so the bounds still hold for the output list.
        plan = new CylindricalWrapPlan
        {
            Summary = new CylindricalWrapSummary
            {
                Circumference = meanCircumference,
                MinimumKerf = minimumKerf,
                MinThetaDeg = minTheta,
                MaxThetaDeg = maxTheta,
                Patterns = patternSummaries
            },
            Grooves = OrderGroovesForShortestTransitions(job, grooves),
            Warnings = warnings
        };
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its own message. The null check
    /// comes first, and the FixtureSetup null check comes before any FixtureSetup member is read,
    /// because later checks dereference them.
    /// </summary>
    private static bool ValidateJob(CylindricalWrapJob job, out string error)
    {
        error = string.Empty;
        if (job == null)
        {
            error = "圆柱展开任务不能为空。";
            return false;
        }
        if (job.OuterDiameter <= 0)
        {
            error = "外径必须大于 0。";
            return false;
        }
        if (job.Length <= 0)
        {
            error = "长度必须大于 0。";
            return false;
        }
        // LinearAxis and RadialAxis are compared as values here; the rotary addresses are strings
        // and are compared further down against their ToString names.
        if (job.LinearAxis == job.RadialAxis)
        {
            error = "直线轴与径向轴不能相同。";
            return false;
        }
        if (job.KinematicTopology != RotaryKinematicTopology.RotaryLinear &&
            job.KinematicTopology != RotaryKinematicTopology.TableTable)
        {
            error = "不支持当前圆柱旋转轴拓扑。";
            return false;
        }
        if (!double.IsFinite(job.ParentRotaryDirectionFactor) ||
            Math.Abs(job.ParentRotaryDirectionFactor) <= Epsilon)
        {
            error = "父旋转轴方向系数必须是有限的非零值。";
            return false;
        }
        if (!double.IsFinite(job.ParentRotaryZeroOffsetDeg))
        {
            error = "父旋转轴零点偏移必须是有限值。";
            return false;
        }
        // Only table-table needs a parent axis. Its address is trimmed and compared without case
        // against the linear and radial axis names and the trimmed child rotary address.
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable)
        {
            if (string.IsNullOrWhiteSpace(job.ParentRotaryAxisAddress))
            {
                error = "双旋转轴拓扑必须设置父旋转轴地址。";
                return false;
            }

            var parent = job.ParentRotaryAxisAddress.Trim();
            if (string.Equals(parent, job.LinearAxis.ToString(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parent, job.RadialAxis.ToString(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parent, job.RotaryAxisAddress?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = "父旋转轴地址不能与直线轴、径向轴或子旋转轴相同。";
                return false;
            }
        }
        if (job.FixtureSetup == null)
        {
            error = "必须配置装夹方式。";
            return false;
        }
        if (job.FixtureSetup.Mode != CylindricalSetupMode.TiltedFixtureLinearRotary)
        {
            error = "不支持当前圆柱装夹方式。";
            return false;
        }
        if (!job.FixtureSetup.WireVertical)
        {
            error = "倾斜装夹的直线轴+旋转轴模式要求电极丝保持垂直。";
            return false;
        }
        // The tilt must lie strictly between -90 and 90. The projection code below divides by or
        // scales with trig functions of this angle.
        if (!double.IsFinite(job.FixtureSetup.FixtureTiltDeg) ||
            Math.Abs(job.FixtureSetup.FixtureTiltDeg) >= 90)
        {
            error = "装夹倾角必须是有限值且小于 90 度。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(job.RotaryAxisAddress))
        {
            error = "必须设置旋转轴地址。";
            return false;
        }
        if (!double.IsFinite(job.RotaryDirectionFactor) || Math.Abs(job.RotaryDirectionFactor) <= Epsilon)
        {
            error = "旋转轴方向系数必须是有限的非零值。";
            return false;
        }
        // The rotary address is trimmed before comparison, so " A" and "a" count as the same
        // address.
        var rotary = job.RotaryAxisAddress.Trim();
        if (string.Equals(rotary, job.LinearAxis.ToString(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(rotary, job.RadialAxis.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            error = "旋转轴地址不能与直线轴或径向轴相同。";
            return false;
        }
        // Inner diameter is optional. When it is given, the wall must be positive; for example, OD
        // 20 and ID 16 give a wall of 2.
        if (job.InnerDiameter.HasValue)
        {
            var wall = (job.OuterDiameter - job.InnerDiameter.Value) / 2;
            if (wall <= 0)
            {
                error = "内径必须小于外径。";
                return false;
            }
        }
        if (job.SlotWidth <= 0)
        {
            error = "槽宽必须大于 0。";
            return false;
        }
        if (job.WireDiameter <= 0)
        {
            error = "电极丝直径必须大于 0。";
            return false;
        }
        if (job.SparkGapPerSide < 0)
        {
            error = "单边放电间隙不能为负数。";
            return false;
        }
        if (job.Patterns == null || job.Patterns.Count == 0)
        {
            error = "至少需要一个展开图案。";
            return false;
        }
        // With one rotary axis and no fixture tilt, a cross-hatch cannot be cut, so that
        // combination is rejected here rather than during groove generation.
        if (job.KinematicTopology == RotaryKinematicTopology.RotaryLinear &&
            Math.Abs(job.FixtureSetup.FixtureTiltDeg) <= Epsilon &&
            job.Patterns.Exists(pattern => pattern.Kind == CylindricalPatternKind.CrossHatch))
        {
            error = "单旋转轴双面交叉加工要求装夹倾角不能为 0。";
            return false;
        }
        // Parent rotary limits are accepted only as a pair, either both set or both absent.
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable &&
            job.ParentRotaryMinDeg.HasValue != job.ParentRotaryMaxDeg.HasValue)
        {
            error = "父旋转轴的上下限必须成对设置。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Validates one pattern and computes its line count and pitch. It appends one summary, then
    /// appends one groove per line for each slope group. Returns false with a pattern-numbered
    /// message on the first failure.
    /// </summary>
    private static bool TryBuildPattern(
        CylindricalWrapJob job,
        CylindricalWrapPattern pattern,
        int patternIndex,
        double circumference,
        double minimumKerf,
        List<CylindricalWrapGroove> grooves,
        List<CylindricalWrapPatternSummary> summaries,
        List<string> warnings,
        out string error)
    {
        error = string.Empty;

        // The axial band is the job length minus the pattern's margins. For example, StartLinear
        // 0, Length 50 and margins 5 and 5 give 5..45, so axialLength is 40.
        var axialMin = job.StartLinear + pattern.AxialStartMargin;
        var axialMax = job.StartLinear + job.Length - pattern.AxialEndMargin;
        var axialLength = axialMax - axialMin;
        if (axialLength <= 0)
        {
            error = $"图案 {patternIndex + 1} 的轴向范围必须为正数。";
            return false;
        }

        // Limits are checked on the absolute helix angle; the sign is used only later, to choose
        // slope direction and side phase.
        var absoluteAngle = Math.Abs(pattern.HelixAngleDeg);
        if (absoluteAngle <= Epsilon)
        {
            error = $"图案 {patternIndex + 1} 的螺旋角不能为 0；轴向槽请使用旋转分度。";
            return false;
        }
        if (absoluteAngle >= 89)
        {
            error = $"图案 {patternIndex + 1} 的螺旋角必须小于 89 度。";
            return false;
        }

        // Slope is circumferential travel per unit of axial travel. For example, 30° gives tan 30°
        // ≈ 0.577.
        var slope = Math.Tan(absoluteAngle * Math.PI / 180.0);
        // The kerf projection check applies only to the single-rotary topology. It may add a
        // warning even when it passes.
        if (job.KinematicTopology == RotaryKinematicTopology.RotaryLinear &&
            !ValidateFixtureProjection(job, patternIndex, absoluteAngle, minimumKerf, warnings, out error))
        {
            return false;
        }
        // The line-count helper returns a message without the pattern number, so it is prefixed
        // here.
        if (!TryResolveLineCount(pattern, circumference, slope, out var lineCount, out var deltaB, out error))
        {
            error = $"图案 {patternIndex + 1}：{error}";
            return false;
        }

        var actualCircumferencePitch = deltaB;
        // Dividing by sqrt(1+slope²) equals multiplying by the cosine of the helix angle. For
        // example, pitch 7.85 at 30° gives about 6.80 perpendicular to the grooves.
        var actualNormalPitch = actualCircumferencePitch / Math.Sqrt(1 + slope * slope);
        // Lead is the axial advance for one full turn. For example, 62.83 / 0.577 ≈ 108.8.
        var lead = Math.Abs(slope) <= Epsilon ? double.PositiveInfinity : circumference / slope;
        // Rotation swept over the axial band. For example, 360 × 40 × 0.577 / 62.83 ≈ 132.3°.
        var thetaDeltaAbs = Math.Abs(360.0 * axialLength * slope / circumference);

        summaries.Add(new CylindricalWrapPatternSummary
        {
            PatternIndex = patternIndex,
            Kind = pattern.Kind,
            LinesPerGroup = lineCount,
            ActualCircumferencePitch = actualCircumferencePitch,
            ActualNormalPitch = actualNormalPitch,
            Lead = lead,
            ThetaDeltaAbsDeg = thetaDeltaAbs
        });

        // Cross-hatch makes two groups, -slope then +slope. A single helix makes one group whose
        // slope sign is opposite to the helix angle sign, so a positive helix angle gives -slope.
        var groupSlopes = pattern.Kind == CylindricalPatternKind.CrossHatch
            ? new[] { -slope, slope }
            : new[] { pattern.HelixAngleDeg < 0 ? slope : -slope };
        // The direction factor scales the degrees per circumferential unit, so its sign decides
        // which way the rotary turns for increasing u.
        var thetaDirection = job.RotaryDirectionFactor;
        for (var groupIndex = 0; groupIndex < groupSlopes.Length; groupIndex++)
        {
            var groupSlope = groupSlopes[groupIndex];
            var sidePhaseDeg = ResolveGroupSidePhaseDeg(job, pattern, groupSlope);
            for (var lineIndex = 0; lineIndex < lineCount; lineIndex++)
            {
                var columnFloat = lineIndex;
                var u0Raw = job.StartCircumferenceOffset + columnFloat * actualCircumferencePitch;
                var u1Raw = u0Raw + groupSlope * axialLength;
                // Circumferential position becomes degrees as 360·u/C, offset by the start angle
                // and the group's side phase. For example, u 15.71 on C 62.83 adds 90°.
                var z0Raw = job.StartAngleDeg + sidePhaseDeg + thetaDirection * 360.0 * u0Raw / circumference;
                var z1Raw = job.StartAngleDeg + sidePhaseDeg + thetaDirection * 360.0 * u1Raw / circumference;
                // The rotary zero offset is folded in, so the stored "raw" thetas are already in
                // rotary-axis degrees but still include the side phase.
                var b0 = job.RotaryZeroOffsetDeg + z0Raw;
                var b1 = job.RotaryZeroOffsetDeg + z1Raw;

                // Every groove runs from the low axial end to the high one before any reversal.
                // Tilt and parent targets are constant along a groove, so start and end share one
                // value, and StartRadial uses the safe position.
                var groove = new CylindricalWrapGroove
                {
                    PatternIndex = patternIndex,
                    GroupIndex = groupIndex,
                    LineIndex = lineIndex,
                    S0 = axialMin,
                    S1 = axialMax,
                    U0Raw = u0Raw,
                    U1Raw = u1Raw,
                    ThetaStartRawDeg = b0,
                    ThetaEndRawDeg = b1,
                    ThetaDeltaDeg = b1 - b0,
                    StartRadial = job.SafeRadialPosition,
                    CutRadial = job.CutRadialPosition,
                    SafeRadial = job.SafeRadialPosition,
                    WorkpieceTiltStartDeg = ResolveWorkpieceTiltDeg(job, pattern, groupSlope),
                    WorkpieceTiltEndDeg = ResolveWorkpieceTiltDeg(job, pattern, groupSlope),
                    ParentRotaryStartRawDeg = ResolveParentRotaryTargetDeg(job, pattern, groupSlope),
                    ParentRotaryEndRawDeg = ResolveParentRotaryTargetDeg(job, pattern, groupSlope)
                };
                // When alternating is on, odd-numbered lines are swapped end for start so that
                // consecutive lines are cut in opposite directions.
                if (pattern.ReverseCutAlternateLines && lineIndex % 2 == 1)
                {
                    groove = ReverseGroove(groove);
                }
                grooves.Add(groove);
            }
        }

        return true;
    }

    /// <summary>
    /// Only a single helix gets an automatic side phase from this overload; cross-hatch patterns
    /// return 0 here.
    /// </summary>
    internal static double ResolveAutoSidePhaseDeg(
        CylindricalWrapJob job,
        CylindricalWrapPattern pattern)
    {
        return pattern.Kind == CylindricalPatternKind.SingleHelix
            ? ResolveAutoSidePhaseDeg(job, pattern.HelixAngleDeg)
            : 0;
    }

    /// <summary>
    /// Returns 180 (cut on the far side of the cylinder) when the fixture tilt and the helix angle
    /// have opposite signs, and 0 otherwise. For example, tilt +10 with helix -30 gives 180. Any
    /// topology other than single-rotary, zero tilt or zero helix gives 0.
    /// </summary>
    internal static double ResolveAutoSidePhaseDeg(
        CylindricalWrapJob job,
        double helixAngleDeg)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.RotaryLinear ||
            Math.Abs(job.FixtureSetup.FixtureTiltDeg) <= Epsilon ||
            Math.Abs(helixAngleDeg) <= Epsilon)
        {
            return 0;
        }

        return Math.Sign(job.FixtureSetup.FixtureTiltDeg) != Math.Sign(helixAngleDeg)
            ? 180
            : 0;
    }

    /// <summary>
    /// For cross-hatch, the group's helix angle is recovered from its slope as -atan(slope), so
    /// slope -0.577 maps to +30° and each group can land on its own side.
    /// </summary>
    private static double ResolveGroupSidePhaseDeg(
        CylindricalWrapJob job,
        CylindricalWrapPattern pattern,
        double slope)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.RotaryLinear)
        {
            return 0;
        }
        var angle = pattern.Kind == CylindricalPatternKind.CrossHatch
            ? -Math.Atan(slope) * 180.0 / Math.PI
            : pattern.HelixAngleDeg;
        return ResolveAutoSidePhaseDeg(job, angle);
    }

    /// <summary>
    /// Recomputes the side phase from the groove's stored pattern and group index instead of its
    /// slope. Cross-hatch group 0 maps to +|angle| and group 1 to -|angle|, which matches the signs
    /// TryBuildPattern produced. An out-of-range pattern index yields 0.
    /// </summary>
    internal static double ResolvePhysicalSidePhaseDeg(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.RotaryLinear ||
            groove.PatternIndex < 0 ||
            groove.PatternIndex >= job.Patterns.Count)
        {
            return 0;
        }
        var pattern = job.Patterns[groove.PatternIndex];
        var angle = pattern.Kind == CylindricalPatternKind.SingleHelix
            ? pattern.HelixAngleDeg
            : groove.GroupIndex == 0 ? Math.Abs(pattern.HelixAngleDeg) : -Math.Abs(pattern.HelixAngleDeg);
        return ResolveAutoSidePhaseDeg(job, angle);
    }

    /// <summary>
    /// Strips the side phase that was added during generation. For example, raw 270 with phase 180
    /// gives 90.
    /// </summary>
    internal static double ResolveEffectiveMachineTheta(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        double rawThetaDeg)
    {
        return rawThetaDeg - ResolvePhysicalSidePhaseDeg(job, groove);
    }

    /// <summary>
    /// For table-table single-helix or cross-hatch grooves, the effective angle is negated by the
    /// sign of the workpiece tilt: a tilt of +30 turns 90 into -90. All other cases pass the
    /// effective angle through unchanged.
    /// </summary>
    internal static double ResolveNcMachineTheta(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        double rawThetaDeg)
    {
        var effective = ResolveEffectiveMachineTheta(job, groove, rawThetaDeg);
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable &&
            (job.Patterns[groove.PatternIndex].Kind == CylindricalPatternKind.CrossHatch ||
                job.Patterns[groove.PatternIndex].Kind == CylindricalPatternKind.SingleHelix))
        {
            return -Math.Sign(groove.WorkpieceTiltStartDeg) * effective;
        }
        return effective;
    }

    /// <summary>
    /// On the far side (phase 180) the radial offset is mirrored, so the same job value moves
    /// toward the cylinder from the opposite direction.
    /// </summary>
    internal static double ResolveMachineRadialPosition(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        double radialPosition)
    {
        return ResolvePhysicalSidePhaseDeg(job, groove) >= 90
            ? -radialPosition
            : radialPosition;
    }

    /// <summary>
    /// Starts from the surface point (centre plus or minus the radius) on the groove's side, then
    /// adds the side-adjusted radial offset. For example, with centre 0, OD 20 and radial 2, the
    /// near side gives -10+2 = -8 and the far side gives 10-2 = 8.
    /// </summary>
    internal static double ResolveMachineRadialCoordinate(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        double radialPosition)
    {
        var sideSign = ResolvePhysicalSidePhaseDeg(job, groove) >= 90 ? 1.0 : -1.0;
        var surfaceCoordinate = job.RadialAxisCenterG54 + sideSign * job.OuterDiameter * 0.5;
        return surfaceCoordinate + ResolveMachineRadialPosition(job, groove, radialPosition);
    }

    /// <summary>
    /// Side phases are only 0 or 180, so a normalized difference above 90 means the next groove
    /// lies on the other side of the cylinder.
    /// </summary>
    internal static bool RequiresPhysicalSideTransition(
        CylindricalWrapJob job,
        CylindricalWrapGroove from,
        CylindricalWrapGroove to)
    {
        var difference = ResolvePhysicalSidePhaseDeg(job, to) - ResolvePhysicalSidePhaseDeg(job, from);
        return Math.Abs(RotaryIndexing.NormalizeDeltaDeg(difference)) > 90;
    }

    /// <summary>
    /// Picks a linear position clear of the whole part for a side change: the higher projected end,
    /// plus radius·|sin tilt|, plus the safe radial distance. For example, length 50 at tilt 10°
    /// gives 49.24 + 1.74 + 2 (safe) ≈ 52.98.
    /// </summary>
    internal static double ResolveSideSwitchLinearPosition(CylindricalWrapJob job)
    {
        var angle = job.FixtureSetup.FixtureTiltDeg * Math.PI / 180.0;
        var minMachineLinear = ProjectAxialToMachineLinear(job, job.StartLinear);
        var maxMachineLinear = ProjectAxialToMachineLinear(job, job.StartLinear + job.Length);
        var clearanceAboveCylinder = job.OuterDiameter * 0.5 * Math.Abs(Math.Sin(angle));
        return Math.Max(minMachineLinear, maxMachineLinear) +
            clearanceAboveCylinder +
            Math.Abs(job.SafeRadialPosition);
    }

    /// <summary>
    /// The target depends only on the destination groove: its safe radial coordinate on its own
    /// side.
    /// </summary>
    internal static double ResolveSideSwitchYTarget(
        CylindricalWrapJob job,
        CylindricalWrapGroove from,
        CylindricalWrapGroove to)
    {
        return ResolveMachineRadialCoordinate(job, to, to.SafeRadial);
    }

    /// <summary>
    /// Display value only: it is plus or minus (radius + |safe|) by side and, unlike the machine
    /// coordinate, it ignores the radial axis centre.
    /// </summary>
    internal static double ResolvePhysicalSideDisplayY(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove)
    {
        var sideSign = ResolvePhysicalSidePhaseDeg(job, groove) >= 90 ? 1.0 : -1.0;
        return sideSign *
            (job.OuterDiameter * 0.5 + Math.Abs(job.SafeRadialPosition));
    }

    /// <summary>
    /// In the single-rotary setup, axial distance from StartLinear shrinks by cos(tilt) along the
    /// machine linear axis. Other topologies return the axial value unchanged.
    /// </summary>
    internal static double ProjectAxialToMachineLinear(
        CylindricalWrapJob job,
        double axial)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.RotaryLinear)
        {
            return axial;
        }
        var angle = job.FixtureSetup.FixtureTiltDeg * Math.PI / 180.0;
        return job.StartLinear +
            (axial - job.StartLinear) * Math.Cos(angle);
    }

    /// <summary>
    /// For table-table, the offset scales by sin|tilt|, and a negative tilt measures from the far
    /// end. For example, StartLinear 0, Length 50, axial 10 and tilt 30 give 5 for positive tilt
    /// and 20 for negative tilt.
    /// </summary>
    internal static double ProjectAxialToMachineLinear(
        CylindricalWrapJob job,
        double axial,
        double workpieceTiltDeg)
    {
        if (job.KinematicTopology == RotaryKinematicTopology.RotaryLinear)
        {
            return ProjectAxialToMachineLinear(job, axial);
        }
        var sinA = Math.Sin(Math.Abs(workpieceTiltDeg) * Math.PI / 180.0);
        var offsetFromStart = axial - job.StartLinear;
        return workpieceTiltDeg < 0
            ? job.StartLinear + (job.Length - offsetFromStart) * sinA
            : job.StartLinear + offsetFromStart * sinA;
    }

    internal static double ProjectAxialToMachineLinear(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        double axial)
    {
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable &&
            job.Patterns[groove.PatternIndex].Kind == CylindricalPatternKind.SingleHelix)
        {
            // Groove(凹槽沿螺旋角线方向) 需要对称偏移：正向(S0→S1)和负向(S1→S0)
            // 切割线的投影偏移方向相反。取 |角差| 消除符号差异。
            // Groove 只有一组（GroupIndex=0），无需配合 ReverseCutAlternateLines。
            return ProjectAxialToMachineLinear(job, axial, Math.Abs(groove.WorkpieceTiltStartDeg));
        }
        // Cross-hatch grooves keep their signed tilt, so the two groups project from opposite ends
        // of the part.
        return ProjectAxialToMachineLinear(job, axial, groove.WorkpieceTiltStartDeg);
    }

    /// <summary>
    /// Compares the helix angle with the wire-to-fixture angle (90 - |tilt|). Within 0.1° the
    /// groove is accepted silently; otherwise the kerf is widened by 1/cos of the mismatch and
    /// checked against the slot width. For example, tilt 60 gives 30, which matches a 30° helix.
    /// </summary>
    private static bool ValidateFixtureProjection(
        CylindricalWrapJob job,
        int patternIndex,
        double helixAngleAbsDeg,
        double minimumKerf,
        List<string> warnings,
        out string error)
    {
        error = string.Empty;
        var wireFixtureAngleDeg = 90.0 - Math.Abs(job.FixtureSetup.FixtureTiltDeg);
        var intersectionDeg = Math.Abs(wireFixtureAngleDeg - helixAngleAbsDeg);
        if (intersectionDeg <= 0.1)
        {
            return true;
        }

        // For example, a 20° mismatch gives cos ≈ 0.940, which widens kerf 0.24 to about 0.255.
        // Mismatches close to 90° are rejected before the division.
        var cos = Math.Cos(intersectionDeg * Math.PI / 180.0);
        if (cos <= 1e-6)
        {
            error = $"图案 {patternIndex + 1}：装夹角 {job.FixtureSetup.FixtureTiltDeg:F2} 度（与电极丝夹角 {wireFixtureAngleDeg:F2} 度）和螺旋角 {helixAngleAbsDeg:F2} 度接近垂直。";
            return false;
        }

        var projectedMinimumKerf = minimumKerf / cos;

        if (projectedMinimumKerf > job.SlotWidth + Epsilon)
        {
            error = $"图案 {patternIndex + 1}：装夹角 {job.FixtureSetup.FixtureTiltDeg:F2} 度（与电极丝夹角 {wireFixtureAngleDeg:F2} 度）和螺旋角 {helixAngleAbsDeg:F2} 度对应的投影最小割缝 {projectedMinimumKerf:F4} mm 超过槽宽 {job.SlotWidth:F4} mm。";
            return false;
        }

        // A mismatch that still fits in the slot is reported as a warning, and the pattern goes
        // on.
        warnings.Add($"图案 {patternIndex + 1}：装夹角 {job.FixtureSetup.FixtureTiltDeg:F2} 度（与电极丝夹角 {wireFixtureAngleDeg:F2} 度）与螺旋角 {helixAngleAbsDeg:F2} 度不同；投影最小割缝为 {projectedMinimumKerf:F4} mm，未超过槽宽 {job.SlotWidth:F4} mm。");
        return true;
    }

    /// <summary>
    /// Produces the line count for the pitch mode, then sets deltaB = C / count so the lines close
    /// evenly around the circumference. The requested pitch is therefore adjusted, not kept
    /// exactly.
    /// </summary>
    private static bool TryResolveLineCount(
        CylindricalWrapPattern pattern,
        double circumference,
        double slopeAbs,
        out int lineCount,
        out double deltaB,
        out string error)
    {
        lineCount = 0;
        deltaB = 0;
        error = string.Empty;

        switch (pattern.PitchMode)
        {
            case CylindricalPitchMode.ByCount:
                if (!pattern.Count.HasValue || pattern.Count.Value < 1)
                {
                    error = "数量必须大于或等于 1。";
                    return false;
                }
                lineCount = pattern.Count.Value;
                break;
            case CylindricalPitchMode.ByCircumferencePitch:
                if (pattern.PitchValue <= 0)
                {
                    error = "圆周节距必须大于 0。";
                    return false;
                }
                // Rounds half away from zero and never goes below 1. For example, 62.83 / 8 = 7.85
                // would give 8 lines, and a pitch over twice the circumference still gives 1.
                lineCount = Math.Max(1, (int)Math.Round(circumference / pattern.PitchValue, MidpointRounding.AwayFromZero));
                break;
            case CylindricalPitchMode.ByNormalPitch:
                if (pattern.PitchValue <= 0)
                {
                    error = "法向节距必须大于 0。";
                    return false;
                }
                // Normal pitch is converted to circumferential pitch by dividing by the cosine of
                // the helix angle. For example, 6.80 at slope 0.577 gives about 7.85, which leads
                // to 8 lines on C 62.83.
                var actualNormalInput = pattern.PitchValue * Math.Sqrt(1 + slopeAbs * slopeAbs);
                lineCount = Math.Max(1, (int)Math.Round(circumference / actualNormalInput, MidpointRounding.AwayFromZero));
                break;
            default:
                error = "不支持当前节距模式。";
                return false;
        }
        deltaB = circumference / lineCount;
        return true;
    }

    /// <summary>
    /// Returns a new groove with its axial, circumferential and theta ends swapped and the delta
    /// negated. Indices, radial values, tilts and parent targets are copied unchanged. Applying it
    /// twice restores the original ends.
    /// </summary>
    internal static CylindricalWrapGroove ReverseGroove(
        CylindricalWrapGroove groove)
    {
        return new CylindricalWrapGroove
        {
            PatternIndex = groove.PatternIndex,
            GroupIndex = groove.GroupIndex,
            LineIndex = groove.LineIndex,
            S0 = groove.S1,
            S1 = groove.S0,
            U0Raw = groove.U1Raw,
            U1Raw = groove.U0Raw,
            ThetaStartRawDeg = groove.ThetaEndRawDeg,
            ThetaEndRawDeg = groove.ThetaStartRawDeg,
            ThetaDeltaDeg = -groove.ThetaDeltaDeg,
            StartRadial = groove.StartRadial,
            CutRadial = groove.CutRadial,
            SafeRadial = groove.SafeRadial,
            WorkpieceTiltStartDeg = groove.WorkpieceTiltStartDeg,
            WorkpieceTiltEndDeg = groove.WorkpieceTiltEndDeg,
            ParentRotaryStartRawDeg = groove.ParentRotaryStartRawDeg,
            ParentRotaryEndRawDeg = groove.ParentRotaryEndRawDeg
        };
    }

    /// <summary>
    /// In the single-rotary setup with positive tilt, the physical cut runs opposite to the stored
    /// direction. This means an alternate line that was already reversed is cut in generated order.
    /// </summary>
    internal static CylindricalWrapGroove ResolveCutGroove(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove)
    {
        return job.KinematicTopology == RotaryKinematicTopology.RotaryLinear &&
            groove.WorkpieceTiltStartDeg > 0
                ? ReverseGroove(groove)
                : groove;
    }

    /// <summary>
    /// Rotary travel during the cut in NC terms, end minus start, taken from the orientation that
    /// is actually cut.
    /// </summary>
    internal static double ResolveMachineCutThetaDelta(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove)
    {
        var cut = ResolveCutGroove(job, groove);
        return ResolveNcMachineTheta(job, cut, cut.ThetaEndRawDeg) -
            ResolveNcMachineTheta(job, cut, cut.ThetaStartRawDeg);
    }

    /// <summary>
    /// The single-rotary setup uses the fixture tilt for every groove. Table-table uses the
    /// groove's own helix angle, recovered from the slope for cross-hatch.
    /// </summary>
    private static double ResolveWorkpieceTiltDeg(
        CylindricalWrapJob job,
        CylindricalWrapPattern pattern,
        double slope)
    {
        return job.KinematicTopology == RotaryKinematicTopology.RotaryLinear
            ? job.FixtureSetup.FixtureTiltDeg
            : pattern.Kind == CylindricalPatternKind.CrossHatch
                ? -Math.Atan(slope) * 180.0 / Math.PI
                : pattern.HelixAngleDeg;
    }

    /// <summary>
    /// Parent angle is the complement of the tilt with the tilt's sign, then direction and zero
    /// offset are applied. For example, tilt -30 gives -60, and with offset 5 and factor 1 that
    /// becomes -55.
    /// </summary>
    private static double ResolveParentRotaryTargetDeg(
        CylindricalWrapJob job,
        CylindricalWrapPattern pattern,
        double slope)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.TableTable)
        {
            return 0;
        }
        var workpieceTilt = ResolveWorkpieceTiltDeg(job, pattern, slope);
        var requestedParentAngle = Math.CopySign(
            90 - Math.Abs(workpieceTilt),
            workpieceTilt);
        return job.ParentRotaryZeroOffsetDeg +
            job.ParentRotaryDirectionFactor * requestedParentAngle;
    }

    /// <summary>
    /// Greedy ordering is used only for cumulative angle planning on a single-rotary job with two
    /// or more grooves. Every other case keeps generation order, or pattern/line/group order when
    /// paired by line.
    /// </summary>
    private static IReadOnlyList<CylindricalWrapGroove> OrderGroovesForShortestTransitions(
        CylindricalWrapJob job,
        List<CylindricalWrapGroove> grooves)
    {
        var dualAxis = job.KinematicTopology == RotaryKinematicTopology.TableTable;
        if (job.AnglePlanMode != CylindricalAnglePlanMode.Cumulative ||
            grooves.Count < 2 ||
            dualAxis)
        {
            return job.OutputOrder == CylindricalOutputOrder.PairedByLine
                ? OrderPairedByLine(grooves)
                : new List<CylindricalWrapGroove>(grooves);
        }

        // The running cut angle persists across patterns, so the first groove of a pattern is
        // chosen relative to where the previous pattern finished.
        var ordered = new List<CylindricalWrapGroove>(grooves.Count);
        var hasCurrentCut = false;
        var currentCutTheta = 0.0;
        // Patterns are emitted in ascending index and never interleaved; nearest-angle choice
        // happens only inside a pattern.
        foreach (var patternIndex in grooves.Select(groove => groove.PatternIndex).Distinct().OrderBy(index => index))
        {
            var remaining = grooves.Where(groove => groove.PatternIndex == patternIndex).ToList();
            if (job.OutputOrder == CylindricalOutputOrder.PairedByLine)
            {
                // Each bucket holds the grooves sharing a line index, ordered by group, so the two
                // cross-hatch grooves of a line are cut back to back.
                var buckets = remaining
                    .GroupBy(groove => groove.LineIndex)
                    .OrderBy(group => group.Key)
                    .Select(group => group.OrderBy(groove => groove.GroupIndex).ToList())
                    .ToList();
                while (buckets.Count > 0)
                {
                    // Only the first groove of each bucket is compared with the running angle; the
                    // rest of the bucket follows it unconditionally.
                    var nearestIndex = SelectNearestBucket(
                        job,
                        buckets,
                        hasCurrentCut,
                        currentCutTheta);
                    var nearestBucket = buckets[nearestIndex];
                    buckets.RemoveAt(nearestIndex);
                    foreach (var groove in nearestBucket)
                    {
                        AppendGrooveAtNearestEquivalentStart(
                            job,
                            groove,
                            ordered,
                            ref hasCurrentCut,
                            ref currentCutTheta);
                    }
                }
                continue;
            }

            foreach (var groupIndex in remaining.Select(groove => groove.GroupIndex).Distinct().OrderBy(index => index))
            {
                var subset = remaining
                    .Where(groove => groove.GroupIndex == groupIndex)
                    .OrderBy(groove => groove.LineIndex)
                    .ToList();
                if (job.Patterns[patternIndex].Kind == CylindricalPatternKind.CrossHatch)
                {
                    // Cross-hatch groups chain each groove to the previous groove's NC end angle
                    // rather than to the running unwrapped angle. The first pick in each group is
                    // the lowest line index.
                    CylindricalWrapGroove? previousCutGroove = null;
                    while (subset.Count > 0)
                    {
                        var nearestIndex = 0;
                        if (previousCutGroove != null)
                        {
                            var nearestDeviation = double.PositiveInfinity;
                            for (var index = 0; index < subset.Count; index++)
                            {
                                var candidateCut = ResolveCutGroove(job, subset[index]);
                                var previousCut = ResolveCutGroove(job, previousCutGroove);
                                // Both ends pass through ResolveCutGroove so the comparison uses
                                // the directions actually cut. The strict < keeps the earliest
                                // candidate on ties.
                                var deviation = Math.Abs(RotaryIndexing.NormalizeDeltaDeg(
                                    ResolveNcMachineTheta(job, candidateCut, candidateCut.ThetaStartRawDeg) -
                                    ResolveNcMachineTheta(job, previousCut, previousCut.ThetaEndRawDeg)));
                                if (deviation < nearestDeviation)
                                {
                                    nearestDeviation = deviation;
                                    nearestIndex = index;
                                }
                            }
                        }
                        var groove = subset[nearestIndex];
                        subset.RemoveAt(nearestIndex);
                        AppendGrooveAtNearestEquivalentStart(
                            job,
                            groove,
                            ordered,
                            ref hasCurrentCut,
                            ref currentCutTheta);
                        previousCutGroove = groove;
                    }
                    continue;
                }

                // Other pattern kinds pick greedily against the running angle until the group's
                // subset is empty.
                while (subset.Count > 0)
                {
                    AppendNearestGroove(job, subset, ordered, ref hasCurrentCut, ref currentCutTheta);
                }
            }
        }
        return ordered;
    }

    /// <summary>
    /// Removes from remaining the groove whose cut start is closest to the running angle and
    /// appends it. When nothing has been cut yet, it takes the first entry; on ties the earliest
    /// index wins.
    /// </summary>
    private static void AppendNearestGroove(
        CylindricalWrapJob job,
        List<CylindricalWrapGroove> remaining,
        List<CylindricalWrapGroove> ordered,
        ref bool hasCurrentCut,
        ref double currentCutTheta)
    {
        var nearestIndex = 0;
        if (hasCurrentCut)
        {
            var nearestDeviation = double.PositiveInfinity;
            for (var index = 0; index < remaining.Count; index++)
            {
                var candidateCut = ResolveCutGroove(job, remaining[index]);
                var deviation = Math.Abs(RotaryIndexing.NormalizeDeltaDeg(
                    ResolveNcMachineTheta(job, candidateCut, candidateCut.ThetaStartRawDeg) - currentCutTheta));
                if (deviation < nearestDeviation)
                {
                    nearestDeviation = deviation;
                    nearestIndex = index;
                }
            }
        }

        var nearest = remaining[nearestIndex];
        remaining.RemoveAt(nearestIndex);
        AppendGrooveAtNearestEquivalentStart(
            job,
            nearest,
            ordered,
            ref hasCurrentCut,
            ref currentCutTheta);
    }

    /// <summary>
    /// Returns the index of the bucket whose first groove starts nearest to the running angle, or 0
    /// before any cut. Ties keep the lower index.
    /// </summary>
    private static int SelectNearestBucket(
        CylindricalWrapJob job,
        IReadOnlyList<List<CylindricalWrapGroove>> buckets,
        bool hasCurrentCut,
        double currentCutTheta)
    {
        if (!hasCurrentCut)
        {
            return 0;
        }
        var nearestIndex = 0;
        var nearestDeviation = double.PositiveInfinity;
        for (var index = 0; index < buckets.Count; index++)
        {
            var representative = ResolveCutGroove(job, buckets[index][0]);
            var deviation = Math.Abs(RotaryIndexing.NormalizeDeltaDeg(
                ResolveNcMachineTheta(job, representative, representative.ThetaStartRawDeg) - currentCutTheta));
            if (deviation < nearestDeviation)
            {
                nearestDeviation = deviation;
                nearestIndex = index;
            }
        }
        return nearestIndex;
    }

    /// <summary>
    /// Appends the groove unchanged and advances the tracked angle. The start is shifted by the
    /// normalized difference from the running angle and the cut's machine delta is added, so the
    /// tracked angle accumulates past one turn instead of resetting.
    /// </summary>
    private static void AppendGrooveAtNearestEquivalentStart(
        CylindricalWrapJob job,
        CylindricalWrapGroove groove,
        List<CylindricalWrapGroove> ordered,
        ref bool hasCurrentCut,
        ref double currentCutTheta)
    {
        var cut = ResolveCutGroove(job, groove);
        var desiredTheta = ResolveNcMachineTheta(job, cut, cut.ThetaStartRawDeg);
        var equivalentStart = hasCurrentCut
            ? currentCutTheta + RotaryIndexing.NormalizeDeltaDeg(desiredTheta - currentCutTheta)
            : desiredTheta;
        ordered.Add(groove);
        currentCutTheta = equivalentStart + ResolveMachineCutThetaDelta(job, groove);
        hasCurrentCut = true;
    }

    /// <summary>
    /// Sorts a copy by pattern, then line, then group. Each groove has a distinct key triple, so
    /// the result does not depend on sort stability.
    /// </summary>
    private static IReadOnlyList<CylindricalWrapGroove> OrderPairedByLine(
        List<CylindricalWrapGroove> grooves)
    {
        var ordered = new List<CylindricalWrapGroove>(grooves);
        ordered.Sort((a, b) =>
        {
            var compare = a.PatternIndex.CompareTo(b.PatternIndex);
            if (compare != 0) return compare;
            compare = a.LineIndex.CompareTo(b.LineIndex);
            if (compare != 0) return compare;
            return a.GroupIndex.CompareTo(b.GroupIndex);
        });
        return ordered;
    }
}

/*
 * Turns a cylindrical wrap job into NC program text. TryGenerate asks CylindricalWrapPlanner for a
 * plan, checks the post-processor's axis settings and then the rotary limits, and builds the
 * program only after all three pass. Whenever a step fails, nc stays empty and error holds that
 * step's message. The post's factory name selects one of two output dialects. Both walk the plan's
 * grooves in order, carrying the last cut-end angle and a shared start shift from groove to
 * groove, and cut each groove as a plunge, a combined linear-plus-rotary feed and a retract.
 */
using System.Text;
using System.Globalization;

namespace CalneDex;

public static class CylindricalWrapNcGenerator
{
    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the host's regional settings
    /// are.
    /// </summary>
    private static readonly CultureInfo NcCulture = CultureInfo.InvariantCulture;

    public static bool TryGenerate(CylindricalWrapJob job, ContinuousRotaryPostConfig post, out string nc, out string error)
    {
        nc = string.Empty;
        error = string.Empty;
        // The plan must exist before the limit check, because the angles that check tests come
        // from the plan's grooves.
        if (!CylindricalWrapPlanner.TryBuildPlan(job, out var plan, out error)) return false;
        if (!ValidatePost(job, post, out error)) return false;
        if (!ValidateRotaryLimits(job, post, plan, out error)) return false;
        nc = BuildNc(job, post, plan);
        return true;
    }

    private static bool ValidatePost(CylindricalWrapJob job, ContinuousRotaryPostConfig post, out string error)
    {
        if (!ValidateSameBlockPost(post, out error)) return false;

        // This check runs before the general axis comparison, so a tilted-fixture job with the
        // wrong axes gets this specific message instead of a generic mismatch.
        if (job.FixtureSetup.Mode == CylindricalSetupMode.TiltedFixtureLinearRotary &&
            (job.LinearAxis != CylindricalLinearAxis.X ||
             job.RadialAxis != CylindricalLinearAxis.Y ||
             !string.Equals(post.LinearAxisAddress, "X", StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(post.RadialAxisAddress, "Y", StringComparison.OrdinalIgnoreCase)))
        {
            error = "倾斜装夹的直线轴+旋转轴模式要求 X 为直线轴、Y 为径向轴。";
            return false;
        }

        // AxisAddress maps X to "X" and every other value to "Y". Addresses are compared
        // case-insensitively, so "x" on the post matches.
        var expectedLinear = AxisAddress(job.LinearAxis);
        var expectedRadial = AxisAddress(job.RadialAxis);
        if (!string.Equals(post.LinearAxisAddress, expectedLinear, StringComparison.OrdinalIgnoreCase))
        {
            error = $"后处理器直线轴 {post.LinearAxisAddress} 与任务轴 {expectedLinear} 不一致。";
            return false;
        }
        if (!string.Equals(post.RadialAxisAddress, expectedRadial, StringComparison.OrdinalIgnoreCase))
        {
            error = $"后处理器径向轴 {post.RadialAxisAddress} 与任务轴 {expectedRadial} 不一致。";
            return false;
        }
        if (!string.Equals(post.RotaryAxisAddress, job.RotaryAxisAddress, StringComparison.OrdinalIgnoreCase))
        {
            error = $"后处理器旋转轴 {post.RotaryAxisAddress} 与任务轴 {job.RotaryAxisAddress} 不一致。";
            return false;
        }
        // The parent rotary address is compared only for table-table kinematics; for other
        // topologies it is not checked.
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable &&
            !string.Equals(post.ParentRotaryAxisAddress, job.ParentRotaryAxisAddress, StringComparison.OrdinalIgnoreCase))
        {
            error = $"后处理器父旋转轴 {post.ParentRotaryAxisAddress} 与任务轴 {job.ParentRotaryAxisAddress} 不一致。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Both dialects write blocks that move a linear axis and the rotary in one line, so a post
    /// must be enabled and allow that. A null post fails here rather than throwing later.
    /// </summary>
    internal static bool ValidateSameBlockPost(ContinuousRotaryPostConfig post, out string error)
    {
        error = string.Empty;
        if (post == null || !post.Enabled)
        {
            error = "后处理器未启用连续旋转轴。";
            return false;
        }
        if (!post.AllowSameBlockLinearRotary)
        {
            error = "后处理器不允许直线轴与旋转轴在同一程序段插补。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Limits are checked only when both ends of a range are configured; a single bound is ignored.
    /// Only each groove's start and end angles are tested, as the program writes them, not the
    /// angles between them.
    /// </summary>
    private static bool ValidateRotaryLimits(CylindricalWrapJob job, ContinuousRotaryPostConfig post, CylindricalWrapPlan plan, out string error)
    {
        error = string.Empty;
        if (job.RotaryMinDeg.HasValue && job.RotaryMaxDeg.HasValue)
        {
            // This loop repeats the angle sequence of the build methods, starting from 0 with the
            // same shift and accumulation, so the tested values match the written ones.
            var previousMachineTheta = 0.0;
            var startThetaShift = ResolveNcStartThetaShift(job, plan);
            for (var i = 0; i < plan.Grooves.Count; i++)
            {
                // wrapFirst is true exactly when the legacy dialect will be used, matching the
                // flag each build method passes for its first groove.
                var t0 = ResolveNcMachineStartTheta(job, plan, i, previousMachineTheta, startThetaShift, !IsBqFactory(post.Factory));
                var t1 = t0 + CylindricalWrapPlanner.ResolveMachineCutThetaDelta(job, plan.Grooves[i]);
                previousMachineTheta = t1;
                if (!IsWithinRotaryLimit(t0, job.RotaryMinDeg.Value, job.RotaryMaxDeg.Value) ||
                    !IsWithinRotaryLimit(t1, job.RotaryMinDeg.Value, job.RotaryMaxDeg.Value))
                {
                    error = $"旋转角度 {Math.Min(t0, t1):F4}->{Math.Max(t0, t1):F4} 超出配置的轴限位 {job.RotaryMinDeg.Value:F4}->{job.RotaryMaxDeg.Value:F4}。";
                    return false;
                }
            }
        }

        // Parent limits use each groove's raw parent angles directly, with no shift or
        // accumulation.
        if (job.KinematicTopology == RotaryKinematicTopology.TableTable &&
            job.ParentRotaryMinDeg.HasValue &&
            job.ParentRotaryMaxDeg.HasValue)
        {
            foreach (var groove in plan.Grooves)
            {
                if (!IsWithinRotaryLimit(groove.ParentRotaryStartRawDeg, job.ParentRotaryMinDeg.Value, job.ParentRotaryMaxDeg.Value) ||
                    !IsWithinRotaryLimit(groove.ParentRotaryEndRawDeg, job.ParentRotaryMinDeg.Value, job.ParentRotaryMaxDeg.Value))
                {
                    error = $"父旋转轴角度 {groove.ParentRotaryStartRawDeg:F4}->{groove.ParentRotaryEndRawDeg:F4} 超出配置的轴限位 {job.ParentRotaryMinDeg.Value:F4}->{job.ParentRotaryMaxDeg.Value:F4}。";
                    return false;
                }
            }
        }
        return true;
    }

    private static string BuildNc(CylindricalWrapJob job, ContinuousRotaryPostConfig post, CylindricalWrapPlan plan)
    {
        return IsBqFactory(post.Factory)
            ? BuildBqNc(job, post, plan)
            : BuildLegacyNc(job, post, plan);
    }

    private static string BuildBqNc(CylindricalWrapJob job, ContinuousRotaryPostConfig post, CylindricalWrapPlan plan)
    {
        var sb = new StringBuilder();
        if (post.IncludeH1Definition) sb.AppendLine($"H001 = {Format(post.H1Value)};");
        if (!string.IsNullOrWhiteSpace(post.EnterModeCode)) sb.AppendLine(EnsureSemicolon(post.EnterModeCode));

        var linearAxis = AxisAddress(job.LinearAxis);
        var radialAxis = AxisAddress(job.RadialAxis);
        var rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
        var hasParent = job.KinematicTopology == RotaryKinematicTopology.TableTable;
        var parentAxis = job.ParentRotaryAxisAddress.Trim().ToUpperInvariant();
        // Blank post fields fall back to these defaults. Trailing semicolons are stripped here,
        // and EnsureSemicolon adds one back where a code stands on its own line.
        var startCode = NormalizeInlineCodes(post.PartStartCodes, "T84 T86");
        var endCode = NormalizeInlineCodes(post.ProgramEndCodes, "T85 T87");
        var pauseCode = NormalizeInlineCodes(post.ManualPauseCode, "M00");
        // Without automatic threading, both the cut and the rethread become the manual pause code,
        // and the wire is handled at that stop.
        var cutWireCode = post.SupportsAutoThreading ? "M21;" : pauseCode + ";";
        var threadWireCode = post.SupportsAutoThreading ? "M20;" : pauseCode + ";";
        var workOffset = NormalizeInlineCodes(post.WorkOffset, "G54");
        // cutStartCode is null when the post leaves it blank, and then no line is written for it.
        var cutStartCode = NormalizeOptionalCode(post.CutStartCode);
        var previousMachineTheta = 0.0;
        var startThetaShift = ResolveNcStartThetaShift(job, plan);
        for (var i = 0; i < plan.Grooves.Count; i++)
        {
            var groove = plan.Grooves[i];
            var cutGroove = CylindricalWrapPlanner.ResolveCutGroove(job, groove);
            var previousCutGroove = i > 0 ? CylindricalWrapPlanner.ResolveCutGroove(job, plan.Grooves[i - 1]) : null;
            var linear0 = ProjectAxialToNcLinear(job, cutGroove, cutGroove.S0);
            var linear1 = ProjectAxialToNcLinear(job, cutGroove, cutGroove.S1);
            // The first groove always positions the parent axis. A later groove does so only when
            // its parent start differs by more than 1e-9 from the previous groove's parent end.
            var pierceNewParent = hasParent && (i == 0 || Math.Abs(plan.Grooves[i - 1].ParentRotaryEndRawDeg - cutGroove.ParentRotaryStartRawDeg) > 1e-9);
            // A parent-axis change between grooves is emitted as a separate part: end codes, wire
            // cut, the move, rethreading, and start codes again on the G92 line.
            var needsChainLiftBeforePart = i > 0 && pierceNewParent;
            var physicalSideTransition = previousCutGroove != null && CylindricalWrapPlanner.RequiresPhysicalSideTransition(job, previousCutGroove, cutGroove);
            var parent = pierceNewParent ? parentAxis + Format(cutGroove.ParentRotaryStartRawDeg) : string.Empty;
            // The BQ dialect writes the first start angle without wrapping it into 0–360.
            var theta = ResolveNcMachineStartTheta(job, plan, i, previousMachineTheta, startThetaShift, false);
            // For example, a start of 10 with a machine cut delta of -45 ends the cut at -35. That
            // end becomes previousMachineTheta for the next groove.
            var cutTheta = theta + CylindricalWrapPlanner.ResolveMachineCutThetaDelta(job, groove);
            var safeRadial = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, cutGroove, cutGroove.SafeRadial);
            var cutRadial = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, cutGroove, cutGroove.CutRadial);
            if (i > 0)
            {
                if (needsChainLiftBeforePart)
                {
                    sb.AppendLine(EnsureSemicolon(endCode));
                    sb.AppendLine(cutWireCode);
                }
                if (physicalSideTransition)
                {
                    AppendPhysicalSideSwitchRapid(sb, job, previousCutGroove!, cutGroove, linear0, parent, theta, linearAxis, radialAxis, rotaryAxis);
                }
                else
                {
                    // One rapid block moves the linear, radial (to the safe value), parent (only
                    // when changing) and rotary axes together.
                    sb.AppendLine($"M05G00{linearAxis}{Format(linear0)}{radialAxis}{Format(safeRadial)}{parent}{rotaryAxis}{Format(theta)};");
                }
                if (needsChainLiftBeforePart)
                {
                    sb.AppendLine(threadWireCode);
                }
            }
            // Block numbers come from the 1-based groove index: the first groove gets N0001, the
            // twelfth N0012.
            sb.AppendLine($"N{i + 1:D4};");
            // Unlike parent, which appears only on a parent change, this word carries the parent
            // start on every G92 line for table-table jobs.
            var oneDim = hasParent ? parentAxis + Format(cutGroove.ParentRotaryStartRawDeg) : string.Empty;
            var isFirstPart = i == 0 || needsChainLiftBeforePart;
            var startPrefix = isFirstPart ? startCode + " " : string.Empty;
            sb.AppendLine($"{startPrefix}{workOffset}G90G92{linearAxis}{Format(linear0)}{radialAxis}{Format(safeRadial)}{oneDim}{rotaryAxis}{Format(theta)};");
            if (!string.IsNullOrWhiteSpace(cutStartCode)) sb.AppendLine(EnsureSemicolon(cutStartCode));
            // Every groove is cut as a plunge to the cut radial, a simultaneous linear and rotary
            // feed to the end point, and a retract to the safe radial.
            sb.AppendLine($"G01{radialAxis}{Format(cutRadial)};");
            sb.AppendLine($"G01{linearAxis}{Format(linear1)}{rotaryAxis}{Format(cutTheta)};");
            sb.AppendLine($"G01{radialAxis}{Format(safeRadial)};");
            previousMachineTheta = cutTheta;
        }
        if (!string.IsNullOrWhiteSpace(post.ExitModeCode)) sb.AppendLine(EnsureSemicolon(post.ExitModeCode));
        // The end codes and M02 share the last line.
        sb.AppendLine($"{endCode} M02;");
        return sb.ToString();
    }

    /// <summary>
    /// The legacy dialect wraps the program in comment lines. It writes no H001, block numbers,
    /// wire or start codes, only a labelled approach and the same three cut moves per groove.
    /// </summary>
    private static string BuildLegacyNc(CylindricalWrapJob job, ContinuousRotaryPostConfig post, CylindricalWrapPlan plan)
    {
        var sb = new StringBuilder();
        sb.AppendLine("(圆柱展开开始);");
        if (!string.IsNullOrWhiteSpace(post.EnterModeCode)) sb.AppendLine(EnsureSemicolon(post.EnterModeCode));

        var linearAxis = AxisAddress(job.LinearAxis);
        var radialAxis = AxisAddress(job.RadialAxis);
        var rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
        var hasParent = job.KinematicTopology == RotaryKinematicTopology.TableTable;
        var parentAxis = job.ParentRotaryAxisAddress.Trim().ToUpperInvariant();
        var previousMachineTheta = 0.0;
        var startThetaShift = ResolveNcStartThetaShift(job, plan);
        for (var i = 0; i < plan.Grooves.Count; i++)
        {
            var groove = plan.Grooves[i];
            var cutGroove = CylindricalWrapPlanner.ResolveCutGroove(job, groove);
            var previousCutGroove = i > 0 ? CylindricalWrapPlanner.ResolveCutGroove(job, plan.Grooves[i - 1]) : null;
            var linear0 = ProjectAxialToNcLinear(job, cutGroove, cutGroove.S0);
            var linear1 = ProjectAxialToNcLinear(job, cutGroove, cutGroove.S1);
            var pierceNewParent = hasParent && (i == 0 || Math.Abs(plan.Grooves[i - 1].ParentRotaryEndRawDeg - cutGroove.ParentRotaryStartRawDeg) > 1e-9);
            var physicalSideTransition = previousCutGroove != null && CylindricalWrapPlanner.RequiresPhysicalSideTransition(job, previousCutGroove, cutGroove);
            var parent = pierceNewParent ? parentAxis + Format(cutGroove.ParentRotaryStartRawDeg) : string.Empty;
            // The first start angle is wrapped into 0–360 here (in cumulative mode only), unlike
            // the BQ dialect.
            var theta = ResolveNcMachineStartTheta(job, plan, i, previousMachineTheta, startThetaShift, true);
            var cutTheta = theta + CylindricalWrapPlanner.ResolveMachineCutThetaDelta(job, groove);
            var safeRadial = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, cutGroove, cutGroove.SafeRadial);
            var cutRadial = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, cutGroove, cutGroove.CutRadial);
            // The label uses 1-based pattern, group and line numbers, so indices 0/2/4 print as 1,
            // 3 and 5.
            sb.AppendLine($"(展开 图案{cutGroove.PatternIndex + 1} 组{cutGroove.GroupIndex + 1} 线{cutGroove.LineIndex + 1});");
            if (physicalSideTransition)
            {
                AppendPhysicalSideSwitchRapid(sb, job, previousCutGroove!, cutGroove, linear0, parent, theta, linearAxis, radialAxis, rotaryAxis);
            }
            else
            {
                // The linear, parent and rotary axes are positioned first, and only then does the
                // radial axis move to the safe value.
                sb.AppendLine($"G00{linearAxis}{Format(linear0)}{parent}{rotaryAxis}{Format(theta)};");
                sb.AppendLine($"G00{radialAxis}{Format(safeRadial)};");
            }
            sb.AppendLine($"G01{radialAxis}{Format(cutRadial)};");
            sb.AppendLine($"G01{linearAxis}{Format(linear1)}{rotaryAxis}{Format(cutTheta)};");
            sb.AppendLine($"G01{radialAxis}{Format(safeRadial)};");
            previousMachineTheta = cutTheta;
        }
        if (!string.IsNullOrWhiteSpace(post.ExitModeCode)) sb.AppendLine(EnsureSemicolon(post.ExitModeCode));
        sb.AppendLine("(圆柱展开结束);");
        return sb.ToString();
    }

    /// <summary>
    /// The start angle a groove is written with. In continuous mode the rotary accumulates: the
    /// next start adds a normalized step to the previous cut end instead of using the absolute
    /// start angle, so values may leave 0–360.
    /// </summary>
    private static double ResolveNcMachineStartTheta(CylindricalWrapJob job, CylindricalWrapPlan plan, int index, double previousMachineTheta, double startThetaShift, bool wrapFirst)
    {
        // Adding the shared shift makes the first groove come out at its own raw machine angle;
        // every later groove moves by the same amount.
        var outputStartTheta = ResolveNcOutputStartTheta(job, plan, CylindricalWrapPlanner.ResolveCutGroove(job, plan.Grooves[index])) + startThetaShift;
        if (index > 0 && job.AnglePlanMode == CylindricalAnglePlanMode.Cumulative)
        {
            // Later grooves in cumulative mode start from the previous cut end plus the normalized
            // step, so the rotary keeps counting past full turns.
            return previousMachineTheta + RotaryIndexing.NormalizeDeltaDeg(outputStartTheta - previousMachineTheta);
        }
        // The first groove, and every groove in non-cumulative mode, uses the absolute angle.
        // NormalizeForRapid changes it only in cumulative mode.
        return wrapFirst ? NormalizeForRapid(job, outputStartTheta) : outputStartTheta;
    }

    private static double ResolveNcOutputStartTheta(CylindricalWrapJob job, CylindricalWrapPlan plan, CylindricalWrapGroove groove)
    {
        if (job.KinematicTopology != RotaryKinematicTopology.TableTable ||
            job.Patterns[groove.PatternIndex].Kind != CylindricalPatternKind.CrossHatch ||
            groove.LineIndex == 0)
        {
            return CylindricalWrapPlanner.ResolveNcMachineTheta(job, groove, groove.ThetaStartRawDeg);
        }

        var firstGroove = plan.Grooves.First(candidate =>
            candidate.PatternIndex == groove.PatternIndex &&
            candidate.GroupIndex == groove.GroupIndex &&
            candidate.LineIndex == 0);
        var summary = plan.Summary.Patterns.First(candidate => candidate.PatternIndex == groove.PatternIndex);
        var firstOutput = CylindricalWrapPlanner.ResolveNcMachineTheta(job, firstGroove, firstGroove.ThetaStartRawDeg);
        var lineSpacingDeg = 360.0 * summary.ActualCircumferencePitch / plan.Summary.Circumference;
        // If the first line's cut delta is zero, the sign is 0 and every line takes the first
        // line's angle.
        var direction = Math.Sign(CylindricalWrapPlanner.ResolveMachineCutThetaDelta(job, firstGroove));
        return firstOutput + direction * groove.LineIndex * lineSpacingDeg;
    }

    /// <summary>
    /// The shift is the first groove's raw machine angle minus its output angle. Because it is
    /// indexed directly, the plan must hold at least one groove.
    /// </summary>
    private static double ResolveNcStartThetaShift(CylindricalWrapJob job, CylindricalWrapPlan plan)
    {
        var firstGroove = plan.Grooves[0];
        var firstCutGroove = CylindricalWrapPlanner.ResolveCutGroove(job, firstGroove);
        var source = CylindricalWrapPlanner.ResolveNcMachineTheta(job, firstGroove, firstGroove.ThetaStartRawDeg);
        var target = ResolveNcOutputStartTheta(job, plan, firstCutGroove);
        return source - target;
    }

    private static double ProjectAxialToNcLinear(CylindricalWrapJob job, CylindricalWrapGroove groove, double axial)
    {
        // Table-table cross-hatch and horizontal patterns are projected with the negated tilt
        // start angle. All other cases use the groove-based overload.
        return job.KinematicTopology == RotaryKinematicTopology.TableTable &&
               (job.Patterns[groove.PatternIndex].Kind == CylindricalPatternKind.CrossHatch ||
                job.Patterns[groove.PatternIndex].Kind == CylindricalPatternKind.Horizontal)
            ? CylindricalWrapPlanner.ProjectAxialToMachineLinear(job, axial, -groove.WorkpieceTiltStartDeg)
            : CylindricalWrapPlanner.ProjectAxialToMachineLinear(job, groove, axial);
    }

    /// <summary>
    /// Wraps an angle into [0, 360) in cumulative mode only: -30 becomes 330 and 725 becomes 5.
    /// Other modes return the angle unchanged.
    /// </summary>
    private static double NormalizeForRapid(CylindricalWrapJob job, double angle)
    {
        if (job.AnglePlanMode != CylindricalAnglePlanMode.Cumulative) return angle;
        var normalized = angle % 360.0;
        if (normalized < 0) normalized += 360.0;
        return normalized;
    }

    internal static bool IsWithinRotaryLimit(double angle, double min, double max)
    {
        // Both bounds are inclusive with a 1e-9 tolerance, so 180.0000000005 passes a maximum of
        // 180.
        const double epsilon = 1e-9;
        return angle >= min - epsilon && angle <= max + epsilon;
    }

    private static string AxisAddress(CylindricalLinearAxis axis) => axis == CylindricalLinearAxis.X ? "X" : "Y";

    /// <summary>
    /// Any factory name containing "BQ" in any case selects the BQ dialect. A null name counts as
    /// empty and selects the legacy one.
    /// </summary>
    private static bool IsBqFactory(string factory) =>
        (factory ?? string.Empty).IndexOf("BQ", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Folds a code onto one line and drops trailing semicolons. For example, "T84;\nT86;" becomes
    /// "T84; T86", and a value of just ";" falls back.
    /// </summary>
    internal static string NormalizeInlineCodes(string value, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        text = text.TrimEnd(';').Trim();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Returns null for null or blank input, otherwise the code trimmed, without trailing
    /// semicolons and upper-cased: " c001; " becomes "C001".
    /// </summary>
    private static string? NormalizeOptionalCode(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        text = text.TrimEnd(';').Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text.ToUpperInvariant();
    }

    internal static string Format(double value)
    {
        // Magnitudes below 0.00005 round to zero at four decimals. Clamping them first makes
        // -0.00004 print as "0.0000" rather than with a minus sign. 12.34567 prints as "12.3457".
        if (Math.Abs(value) < 0.00005) value = 0;
        return value.ToString("0.0000", NcCulture);
    }

    /// <summary>
    /// Emits four rapids in fixed order: linear to the side position at the previous groove's safe
    /// radial, radial to the side-switch target, then parent and rotary, then linear to the new
    /// start. Rotation happens only after the radial move, and the radial axis is left at the
    /// side-switch target.
    /// </summary>
    private static void AppendPhysicalSideSwitchRapid(
        StringBuilder sb,
        CylindricalWrapJob job,
        CylindricalWrapGroove from,
        CylindricalWrapGroove to,
        double targetLinear,
        string parentWord,
        double targetTheta,
        string linearAxis,
        string radialAxis,
        string rotaryAxis)
    {
        var sideLinear = CylindricalWrapPlanner.ResolveSideSwitchLinearPosition(job);
        var yTarget = CylindricalWrapPlanner.ResolveSideSwitchYTarget(job, from, to);
        var safeRadial = CylindricalWrapPlanner.ResolveMachineRadialCoordinate(job, from, from.SafeRadial);
        sb.AppendLine($"M05G00{linearAxis}{Format(sideLinear)}{radialAxis}{Format(safeRadial)};");
        sb.AppendLine($"G00{radialAxis}{Format(yTarget)};");
        sb.AppendLine($"G00{parentWord}{rotaryAxis}{Format(targetTheta)};");
        sb.AppendLine($"G00{linearAxis}{Format(targetLinear)};");
    }

    /// <summary>
    /// Trims the line and appends one semicolon unless it already ends with one: "M00" becomes
    /// "M00;", and "M00;" is unchanged.
    /// </summary>
    internal static string EnsureSemicolon(string line)
    {
        var text = line.Trim();
        return text.EndsWith(";", StringComparison.Ordinal) ? text : text + ";";
    }
}

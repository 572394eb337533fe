/*
 * Turns a profile wrap plan into one NC program text after checking it against the job and post.
 * TryGenerate builds only when validation passes: the post must pass the shared same-block check,
 * its rotary axis must match the job's, the plan needs a toolpath, and when both limits are set
 * every angle must lie within them. BuildNc walks the toolpaths in order and tracks the last
 * written position to choose how to reach each start. It collects the blocks in a list and numbers
 * them at the end.
 */
using System.Text;

namespace CalneDex;

/// <summary>
/// Writes a profile wrap plan as one NC program. The first threading point is declared with G92;
/// every segment is a G01/G02/G03 block carrying the rotary angle at its end, so the controller
/// turns the cylinder along with the cut. Wire threading and cutting follow each toolpath's flags.
/// </summary>
public static class CylindricalProfileWrapNcGenerator
{
    public static bool TryGenerate(
        CylindricalProfileWrapJob job,
        CylindricalProfileWrapPlan plan,
        ContinuousRotaryPostConfig post,
        out string nc,
        out string error)
    {
        nc = string.Empty;
        // On failure nc stays empty and error says why.
        if (!Validate(job, plan, post, out error)) return false;
        nc = BuildNc(job, plan, post);
        return true;
    }

    private static bool Validate(CylindricalProfileWrapJob job, CylindricalProfileWrapPlan plan, ContinuousRotaryPostConfig post, out string error)
    {
        if (!CylindricalWrapNcGenerator.ValidateSameBlockPost(post, out error)) return false;
        // A null post axis trims to null and never equals the job axis.
        if (!string.Equals(post.RotaryAxisAddress?.Trim(), job.RotaryAxisAddress.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            error = $"后处理器旋转轴 {post.RotaryAxisAddress} 与任务轴 {job.RotaryAxisAddress} 不一致。";
            return false;
        }
        if (plan == null || plan.Toolpaths.Count == 0)
        {
            error = "没有可输出的同步旋转轨迹。";
            return false;
        }
        // As for groove patterns, limits apply only when both ends are set.
        if (job.RotaryMinDeg.HasValue && job.RotaryMaxDeg.HasValue)
        {
            // Collects every toolpath's start angle and every segment's end angle; the error
            // reports the smallest and largest angles that fall outside.
            var outside = plan.Toolpaths.Select(toolpath => toolpath.StartRotary)
                .Concat(plan.Segments.Select(segment => segment.RotaryEnd))
                .Where(angle => !CylindricalWrapNcGenerator.IsWithinRotaryLimit(angle, job.RotaryMinDeg.Value, job.RotaryMaxDeg.Value))
                .ToList();
            if (outside.Count > 0)
            {
                error = $"旋转角度 {outside.Min():F4}->{outside.Max():F4} 超出配置的轴限位 {job.RotaryMinDeg.Value:F4}->{job.RotaryMaxDeg.Value:F4}。";
                return false;
            }
        }
        return true;
    }

    private static string BuildNc(CylindricalProfileWrapJob job, CylindricalProfileWrapPlan plan, ContinuousRotaryPostConfig post)
    {
        var blocks = new List<string>();
        string rotaryAxis = job.RotaryAxisAddress.Trim().ToUpperInvariant();
        string pauseCode = CylindricalWrapNcGenerator.NormalizeInlineCodes(post.ManualPauseCode, "M00") + ";";
        // Without automatic threading the operator threads and cuts the wire at a manual pause.
        string threadCode = post.SupportsAutoThreading ? CylindricalWrapNcGenerator.EnsureSemicolon(job.StartWireCode) : pauseCode;
        // Stop code lines are split on newlines, blank ones are dropped, and each one passes
        // through EnsureSemicolon.
        var stopCodes = job.StopWireCode.Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(CylindricalWrapNcGenerator.EnsureSemicolon)
            .ToList();
        // The last stop block cuts the wire.
        if (!post.SupportsAutoThreading && stopCodes.Count > 0) stopCodes[^1] = pauseCode;

        CamVector2? position = null;
        for (int i = 0; i < plan.Toolpaths.Count; i++)
        {
            var toolpath = plan.Toolpaths[i];
            string target = $"X{Format(toolpath.Start.X)}Y{Format(toolpath.Start.Y)}{rotaryAxis}{Format(toolpath.StartRotary)}";
            // Only the first toolpath declares its start with G92. A later one rapids there with
            // the wire stopped (M05G00) when it rethreads, cuts there with G01 otherwise, or
            // writes no move when its start lies within 1e-6 of the last position.
            if (i == 0)
            {
                blocks.Add($"G90G92{target};");
            }
            else if (toolpath.ThreadWireBefore)
            {
                blocks.Add($"M05G00{target};");
            }
            else if (position.HasValue && CamVector2.Distance(position.Value, toolpath.Start) > 1e-6)
            {
                // The wire is still threaded, so it cuts its way to the next start.
                blocks.Add($"G01{target};");
            }
            // Threading comes after the move to the start and before the toolpath's cut start
            // code.
            if (toolpath.ThreadWireBefore) blocks.Add(threadCode);
            if (!string.IsNullOrWhiteSpace(toolpath.CutStartCode)) blocks.Add(CylindricalWrapNcGenerator.EnsureSemicolon(toolpath.CutStartCode));

            position = toolpath.Start;
            foreach (var segment in toolpath.Segments)
            {
                string end = $"X{Format(segment.End.X)}Y{Format(segment.End.Y)}";
                string rotary = rotaryAxis + Format(segment.RotaryEnd);
                if (!segment.IsArc)
                {
                    blocks.Add($"G01{end}{rotary};");
                }
                else
                {
                    var arc = GeometryHelper.GetArcParams(segment.Start, segment.End, segment.Bulge);
                    string command = segment.Bulge > 0 ? "G03" : "G02";
                    blocks.Add($"{command}{end}I{Format(arc.Center.X - segment.Start.X)}J{Format(arc.Center.Y - segment.Start.Y)}{rotary};");
                }
                position = segment.End;
            }
            if (toolpath.CutWireAfter) blocks.AddRange(stopCodes);
        }
        // When ProgramEndCodes is set, it goes before the job's end code on the same last block.
        blocks.Add(string.IsNullOrWhiteSpace(post.ProgramEndCodes)
            ? CylindricalWrapNcGenerator.EnsureSemicolon(job.EndCode)
            : $"{CylindricalWrapNcGenerator.NormalizeInlineCodes(post.ProgramEndCodes, string.Empty)} {CylindricalWrapNcGenerator.EnsureSemicolon(job.EndCode)}");

        var sb = new StringBuilder();
        // The H001 definition and the program number are written before the blocks and never get a
        // line number.
        if (job.IncludeH1Definition) sb.AppendLine($"H001 = {Format(job.H1Value)};");
        if (!string.IsNullOrWhiteSpace(job.ProgramNumber)) sb.AppendLine(CylindricalWrapNcGenerator.EnsureSemicolon(job.ProgramNumber));
        int sequence = job.SequenceStart;
        foreach (var block in blocks)
        {
            if (job.IncludeLineNumbers)
            {
                // Numbers run from SequenceStart by SequenceStep: a start of 10 with a step of 5
                // gives N10, N15, N20.
                sb.Append('N').Append(sequence).Append(' ');
                sequence += job.SequenceStep;
            }
            sb.AppendLine(block);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses CylindricalWrapNcGenerator's number format, so both generators write coordinates the
    /// same way.
    /// </summary>
    private static string Format(double value) => CylindricalWrapNcGenerator.Format(value);
}

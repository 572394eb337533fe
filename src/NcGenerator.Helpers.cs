using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CalneDex
{
    public partial class NcGenerator
    {
        /// <summary>
        /// Marks the pause that ends a die main pass when the rest of the main cut follows as a
        /// pre-cut remainder (written by MainWindow.TryInjectDiePreCutPauseEvents).
        /// </summary>
        internal const string DieMainEndPauseDescription = "凹模主割结束暂停";

        private static bool IsBqFactory(string? factory)
        {
            return string.Equals(factory?.Trim(), "BQ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every part gets a config (a copy of the global one when it has none), and the
        /// program-wide output settings of the global config are copied onto each part, so pass
        /// counts, pauses and codes read per part agree with the one program being written. The
        /// factory of a part is never changed (mixed HB/BQ is refused by the caller).
        /// </summary>
        private static void ResolveNcPartConfigs(IReadOnlyList<CamPart> parts, JobConfig globalConfig, bool isBq)
        {
            if (parts == null || globalConfig == null)
            {
                return;
            }

            foreach (var part in parts)
            {
                if (part == null)
                {
                    continue;
                }

                if (part.Config == null)
                {
                    part.Config = globalConfig.Clone();
                }

                JobConfig config = part.Config;
                if (ReferenceEquals(config, globalConfig))
                {
                    continue;
                }

                // BQ writes each pass's condition code from PassDetails; a part without its own
                // table takes the job's, or its passes would get no condition line.
                if (isBq && (config.PassDetails == null || config.PassDetails.Count == 0) && globalConfig.PassDetails != null)
                {
                    config.PassDetails = globalConfig.PassDetails.Select(p => p?.Clone()!).ToList();
                }
                config.NcSortingMode = IsNoCorePart(part) ? NcSortingMode.PerPartComplete : globalConfig.NcSortingMode;
                config.NcPassOutputScope = globalConfig.NcPassOutputScope;
                config.RoughFinishNcOutputMode = globalConfig.RoughFinishNcOutputMode;
                config.InterlaceSkipFactor = globalConfig.InterlaceSkipFactor;
                config.AllowSerialPunchCut = globalConfig.AllowSerialPunchCut;
                config.SupportsAutoThreading = globalConfig.SupportsAutoThreading;
                config.ManualPauseCode = globalConfig.ManualPauseCode;
                config.AwtResumeCode = globalConfig.AwtResumeCode;
                config.WorkOffset = globalConfig.WorkOffset;
                config.NcPartStartCodes = globalConfig.NcPartStartCodes;
                config.NcProgramEndCodes = globalConfig.NcProgramEndCodes;
                config.StartToolPoint = globalConfig.StartToolPoint;
            }
        }

        private static string BuildConditionTable(JobConfig config, bool isBq)
        {
            if (config?.PassDetails == null || config.PassDetails.Count == 0)
            {
                return string.Empty;
            }

            // Index i is the lead/main condition for i = 0 and skim i otherwise, the same slots
            // ResolvePassConditionCode reads; dies start at C005.
            int baseCode = config.Type == PartType.Die ? 5 : 0;
            var sb = new StringBuilder();
            for (int i = 0; i < config.PassDetails.Count; i++)
            {
                ConditionParams p = config.PassDetails[i];
                if (p == null)
                {
                    continue;
                }

                string code = isBq && !string.IsNullOrWhiteSpace(p.ConditionCode) ? p.ConditionCode.Trim() : $"C{baseCode + i:D3}";
                string values = isBq
                    ? string.Join(" ", new object[] { p.ON, p.OFF, p.IP, p.SV, p.GP, p.V, p.SW, p.FT, p.LFT, p.LOFF, p.NUM, p.LNUM, p.HP, p.FP, p.IP_S }.Select(FormatTableValue))
                    : string.Join(" ", new object[] { p.ON, p.OFF, p.IP, p.SV, p.OV, p.AON, p.AOFF, p.WT, p.WF, p.WA, p.NUM, p.F, p.M }.Select(FormatTableValue));
                sb.AppendLine($"{code} = {values};");
            }
            return sb.ToString();
        }

        private static string FormatTableValue(object value)
        {
            return value is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0";
        }

        /// <summary>
        /// Writes the part's condition table unless it equals the last one written.
        /// </summary>
        private static void AppendConditionTableForPartIfChanged(StringBuilder sb, JobConfig config, bool isBq, int partNumber, ref string? lastSignature)
        {
            string table = BuildConditionTable(config, isBq);
            if (string.IsNullOrEmpty(table) || string.Equals(table, lastSignature, StringComparison.Ordinal))
            {
                return;
            }

            sb.AppendLine($"( 条件表 P{partNumber:D3} );");
            sb.Append(table);
            lastSignature = table;
        }

        /// <summary>
        /// Writes the H table of the part's passes unless it equals the last one written. With
        /// software offset the paths already carry the offset, so every H value is 0.
        /// </summary>
        private static void AppendHTableForPartIfChanged(StringBuilder sb, JobConfig config, bool isBq, int partNumber, ref string? lastSignature)
        {
            if (config?.Offsets == null || config.Offsets.Count == 0)
            {
                return;
            }

            int baseH = config.Type == PartType.Die ? 10 : 0;
            bool controllerH = config.CompensationMode == PathCompensationMode.ControllerH;
            var table = new StringBuilder();
            for (int k = 0; k < config.Offsets.Count; k++)
            {
                double value = controllerH ? config.Offsets[k] : 0.0;
                table.AppendLine($"H{ResolvePassHCode(isBq, baseH, k):D3} = {FormatNcCoord(value)};");
            }
            // The taper commands read the compensation from this register (G51 A H999 / H998).
            if (config.UseTaperComp)
            {
                table.AppendLine($"{GetTaperCompAngleToken(config)} = {FormatNcCoord(config.TaperCompValue)};");
            }

            string text = table.ToString();
            if (string.Equals(text, lastSignature, StringComparison.Ordinal))
            {
                return;
            }

            sb.AppendLine($"( 补偿表 P{partNumber:D3} );");
            sb.Append(text);
            lastSignature = text;
        }

        /// <summary>
        /// Trims the code and ends it with one ';'. Blank input gives an empty string.
        /// </summary>
        private static string NormalizeNcCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return string.Empty;
            }

            string trimmed = code.Trim().TrimEnd(';').TrimEnd();
            return trimmed.Length == 0 ? string.Empty : trimmed + ";";
        }

        private static bool AppendOptionalNcCode(StringBuilder sb, string? code)
        {
            string normalized = NormalizeNcCode(code);
            if (normalized.Length == 0)
            {
                return false;
            }

            sb.AppendLine(normalized);
            return true;
        }

        /// <summary>
        /// The pause code with the operator comment behind it, e.g. "M00(MANUAL CUT WIRE);".
        /// </summary>
        private static string FormatManualPauseLine(string pauseCode, string comment)
        {
            string code = (pauseCode ?? string.Empty).Trim().TrimEnd(';');
            if (string.IsNullOrWhiteSpace(comment))
            {
                return NormalizeNcCode(code);
            }

            return code + comment.Trim();
        }

        private static string GetManualCutWireComment(JobConfig config)
        {
            return IsBqFactory(config?.Factory) ? BqManualCutWireComment : HbManualCutWireComment;
        }

        private static string GetManualThreadWireComment(JobConfig config)
        {
            return IsBqFactory(config?.Factory) ? BqManualThreadWireComment : HbManualThreadWireComment;
        }

        /// <summary>
        /// Auto threading cuts with M21; otherwise the machine stops for the operator to cut.
        /// </summary>
        private static void AppendCutWireOrManualPause(StringBuilder sb, JobConfig config)
        {
            if (config?.SupportsAutoThreading == true)
            {
                sb.AppendLine(NormalizeNcCode(FixedAwtPauseCode));
                return;
            }

            sb.AppendLine(FormatManualPauseLine(NormalizeNcCode(ResolveManualPauseCode(config)), GetManualCutWireComment(config)));
        }

        /// <summary>
        /// Auto threading rethreads with M20; otherwise the machine stops for the operator to
        /// thread. Always writes a line, so it returns true.
        /// </summary>
        private static bool AppendRethreadOrManualPause(StringBuilder sb, JobConfig config)
        {
            if (config?.SupportsAutoThreading == true)
            {
                sb.AppendLine(NormalizeNcCode(FixedAwtRethreadCode));
                return true;
            }

            sb.AppendLine(FormatManualPauseLine(NormalizeNcCode(ResolveManualPauseCode(config)), GetManualThreadWireComment(config)));
            return true;
        }

        /// <summary>
        /// A plain operator stop, left out when the block already ends with the same stop.
        /// </summary>
        private static void AppendManualPauseIfNeeded(StringBuilder sb, JobConfig config, string? comment)
        {
            string code = NormalizeNcCode(ResolveManualPauseCode(config));
            string line = string.IsNullOrWhiteSpace(comment) ? code : FormatManualPauseLine(code, comment);
            if (line.Length == 0)
            {
                return;
            }

            if (string.Equals(GetLastLine(sb), line, StringComparison.Ordinal))
            {
                return;
            }

            sb.AppendLine(line);
        }

        /// <summary>
        /// The last non-blank line written so far, read from the end of the builder.
        /// </summary>
        private static string GetLastLine(StringBuilder sb)
        {
            int end = sb.Length - 1;
            while (end >= 0 && char.IsWhiteSpace(sb[end])) end--;
            int start = end;
            while (start >= 0 && sb[start] != '\n') start--;
            return end < 0 ? string.Empty : sb.ToString(start + 1, end - start).Trim();
        }

        /// <summary>
        /// Segment index after which an event at vertex v fires: v - 1, and the closing segment
        /// for vertex 0 of a closed path.
        /// </summary>
        private static int EventVertexToSegmentIndex(CamPolyline path, int vertexIndex)
        {
            if (vertexIndex > 0)
            {
                return vertexIndex - 1;
            }

            return vertexIndex == 0 && path.IsClosed ? GetNcSegmentCount(path) - 1 : -1;
        }

        /// <summary>
        /// Segment indices of the events with this reason that sit on a vertex; pass-end events
        /// are left to HasPauseEventAtPassEnd.
        /// </summary>
        private static HashSet<int> GetPauseEventIndices(CamPolyline path, MachineEventReason reason)
        {
            var result = new HashSet<int>();
            foreach (var ev in path.Events)
            {
                if (ev.Reason != reason || ev.Anchor.Domain == PathAnchorDomain.PassEnd)
                {
                    continue;
                }

                int segment = EventVertexToSegmentIndex(path, ev.VertexIndex);
                if (segment >= 0)
                {
                    result.Add(segment);
                }
            }
            return result;
        }

        private static HashSet<int> GetCustomPauseIndices(CamPolyline path)
        {
            return GetPauseEventIndices(path, MachineEventReason.CustomStop);
        }

        /// <summary>
        /// True when an event with this reason is anchored at the pass end or sits on the last
        /// emitted vertex.
        /// </summary>
        private static bool HasPauseEventAtPassEnd(CamPolyline path, MachineEventReason reason, int segCount)
        {
            return path.Events.Any(ev => ev.Reason == reason
                && (ev.Anchor.Domain == PathAnchorDomain.PassEnd || (segCount > 0 && ev.VertexIndex >= segCount)));
        }

        /// <summary>
        /// Dwell time per segment from the corner-dwell events; the code holds "G04X0.5" or the
        /// bare time.
        /// </summary>
        private static Dictionary<int, string> GetCornerDwellEvents(CamPolyline path)
        {
            var result = new Dictionary<int, string>();
            foreach (var ev in path.Events)
            {
                if (ev.Reason != MachineEventReason.CornerDwell)
                {
                    continue;
                }

                int segment = EventVertexToSegmentIndex(path, ev.VertexIndex);
                string time = (ev.Code ?? string.Empty).Trim().TrimEnd(';');
                int x = time.IndexOf('X');
                if (time.StartsWith("G04", StringComparison.OrdinalIgnoreCase) && x >= 0)
                {
                    time = time.Substring(x + 1);
                }
                if (segment >= 0 && time.Length > 0)
                {
                    result[segment] = time;
                }
            }
            return result;
        }

        private static bool IsDieMainEndPauseEvent(MachineEvent ev)
        {
            return ev != null && string.Equals(ev.Description, DieMainEndPauseDescription, StringComparison.Ordinal);
        }

        /// <summary>
        /// Offset with sharp corners: segments are moved along their left normal (positive
        /// offset) and corners meet at their intersection. closeGaps lets a corner that does not
        /// meet be closed by a bridge arc; clearSourceMarks drops the marks (events, local skim
        /// segments) the source carried, because they do not sit on the offset path.
        /// </summary>
        internal static CamPolyline OffsetPolylineSharp(CamPolyline source, double offset, bool closeGaps = true, bool clearSourceMarks = false)
        {
            if (source == null)
            {
                return null!;
            }

            CamPolyline result = GeometryHelper.OffsetPolylineRaw(source, offset, allowBridgeJoin: closeGaps, preferBridgeJoin: false);
            if (clearSourceMarks && result != null)
            {
                result.Events.Clear();
                result.LocalSkimSegmentIndices.Clear();
            }
            return result!;
        }
    }
}

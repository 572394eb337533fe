/*
 * Turns lists of CAM parts into ISO G-code text for wire cutting. It picks one of three routes:
 * rotary indexing, subroutine geometry reuse, or flat generation. The result goes through
 * PostProcessor.Apply whenever a post config is given. The reuse route groups parts by
 * containment, keys each group by the identity of its source geometry, and writes one subroutine
 * per repeated key; each placement calls it after a G92 that puts the origin at that placement's
 * start. A separate text pass folds identical rotary station blocks into one subroutine. Lower
 * helpers emit pause events, format segment moves relative to an origin, count NC segments and
 * build bottom/top sync maps for explicit four-axis output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalneDex
{
    public partial class NcGenerator
    {
        public static string GenerateIsoGCode(List<CamPart> parts, JobConfig globalConfig, PostConfig postConfig)
        {
            // Rotary indexing takes priority over every other route. A failed preparation returns
            // the error text directly, without POST processing.
            if (postConfig?.RotaryIndexing?.Mode == RotaryPoseMode.Indexing)
            {
                if (!RotaryIndexing.TryPrepareOutputParts(parts, postConfig.RotaryIndexing, out RotaryIndexingOutputContext rotaryContext, out string rotaryError))
                {
                    return rotaryError;
                }

                // The rotary context supplies the prepared parts and is also passed to the core
                // generator. Generation always starts from the zero origin.
                string rawRotary = GenerateIsoGCodeCore(rotaryContext.Parts, globalConfig, CamVector2.Zero, rotaryContext);
                // Compaction of repeated station blocks is attempted only when geometry reuse is
                // requested and the context reports a fixed-station keep-wire process. Otherwise
                // the rotary text is left flat.
                if (postConfig.SubroutineMode == SubroutineMode.GeometryReuse && rotaryContext.HasFixedStationKeepWireProcess)
                {
                    rawRotary = CompactFixedStationRotarySubroutine(rawRotary, postConfig);
                }
                return PostProcessor.Apply(rawRotary, postConfig);
            }
            // 子程序复用 POST 层。含四轴无芯第三阶段零件时回退到平铺生成再 Apply POST。
            if (postConfig?.SubroutineMode == SubroutineMode.GeometryReuse
                && !parts.Any(IsFourAxisNoCoreStage3Part))
            {
                return PostProcessor.Apply(GenerateWithSubroutines(parts, globalConfig, postConfig), postConfig);
            }
            // With no post config the flat output is returned as generated. The reuse route is
            // also unreachable without one, because the condition above needs a non-null
            // SubroutineMode.
            string raw = GenerateIsoGCode(parts, globalConfig, CamVector2.Zero);
            if (postConfig == null)
            {
                return raw;
            }
            return PostProcessor.Apply(raw, postConfig);
        }

        /// <summary>
        /// 角度策略 POST 路径重载。
        /// 与无 angleConfig 版本等价，但在 raw 前注入角度策略生成的拐角控制 POST 块。
        /// 当 postConfig 和 angleConfig 都为 null 时直接返回平铺生成结果。
        /// </summary>
        public static string GenerateIsoGCode(
            List<CamPart> parts,
            JobConfig globalConfig,
            PostConfig postConfig,
            AngleStrategyConfig angleConfig)
        {
            // Same routing as the overload without an angle config. Each route prepends the
            // corner-control lines before POST is applied.
            if (postConfig?.RotaryIndexing?.Mode == RotaryPoseMode.Indexing)
            {
                if (!RotaryIndexing.TryPrepareOutputParts(parts, postConfig.RotaryIndexing, out RotaryIndexingOutputContext rotaryContext, out string rotaryError))
                {
                    return rotaryError;
                }

                string rawRotary = GenerateIsoGCodeCore(rotaryContext.Parts, globalConfig, CamVector2.Zero, rotaryContext);
                if (postConfig.SubroutineMode == SubroutineMode.GeometryReuse && rotaryContext.HasFixedStationKeepWireProcess)
                {
                    rawRotary = CompactFixedStationRotarySubroutine(rawRotary, postConfig);
                }
                if (angleConfig != null)
                {
                    // The default selection from the angle config is turned into corner-control
                    // lines for this post config. An empty result leaves the text untouched.
                    var rotaryPostSelect = AngleStrategyEvaluator.SelectDefault(angleConfig);
                    var rotaryCornerLines = AngleStrategyPostBridge.EmitCornerControl(rotaryPostSelect, postConfig);
                    if (rotaryCornerLines.Count > 0)
                    {
                        rawRotary = string.Join(Environment.NewLine, rotaryCornerLines) + Environment.NewLine + rawRotary;
                    }
                }
                return PostProcessor.Apply(rawRotary, postConfig);
            }
            // 子程序复用 POST 层 - 与无 angleConfig 版本语义平行。
            if (postConfig?.SubroutineMode == SubroutineMode.GeometryReuse
                && !parts.Any(IsFourAxisNoCoreStage3Part))
            {
                string rawSub = GenerateWithSubroutines(parts, globalConfig, postConfig);
                if (angleConfig != null)
                {
                    var subPostSelect = AngleStrategyEvaluator.SelectDefault(angleConfig);
                    var subCornerLines = AngleStrategyPostBridge.EmitCornerControl(subPostSelect, postConfig);
                    if (subCornerLines.Count > 0)
                    {
                        rawSub = string.Join(Environment.NewLine, subCornerLines) + Environment.NewLine + rawSub;
                    }
                }
                return PostProcessor.Apply(rawSub, postConfig);
            }
            string raw = GenerateIsoGCode(parts, globalConfig, CamVector2.Zero);
            // When angleConfig is set but postConfig is null, neither block below runs and the
            // flat text is returned without corner lines.
            if (postConfig == null && angleConfig == null)
            {
                return raw;
            }
            // Corner lines need both configs, since EmitCornerControl takes the selection and the
            // post config together.
            if (postConfig != null && angleConfig != null)
            {
                var postSelect = AngleStrategyEvaluator.SelectDefault(angleConfig);
                var cornerLines = AngleStrategyPostBridge.EmitCornerControl(postSelect, postConfig);
                if (cornerLines.Count > 0)
                {
                    // POST 块插入到 raw 最前，在第一段切割之前发出。
                    raw = string.Join(Environment.NewLine, cornerLines) + Environment.NewLine + raw;
                }
            }
            if (postConfig != null)
            {
                return PostProcessor.Apply(raw, postConfig);
            }
            return raw;
        }

        /// <summary>
        /// Scans the generated text for part blocks that each begin at a "( P" header line. When
        /// two or more blocks have identical cut bodies, each body is replaced by one call and a
        /// single subroutine is appended at the end. If fewer than two bodies are found, or any
        /// body differs, the original text is returned unchanged.
        /// </summary>
        private static string CompactFixedStationRotarySubroutine(string raw, PostConfig postConfig)
        {
            // The original line ending is detected and reused for the rebuilt text. Splitting is
            // done on the normalized "\n" form.
            string newline = raw.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            List<string> lines = raw.Replace("\r\n", "\n").Split('\n').ToList();
            var starts = new List<(int Start, int End)>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!lines[i].TrimStart().StartsWith("( P", StringComparison.Ordinal))
                {
                    continue;
                }

                // A block runs to the next "( P" header, or to the end of the text for the last
                // header.
                int next = lines.FindIndex(i + 1, line => line.TrimStart().StartsWith("( P", StringComparison.Ordinal));
                if (next < 0)
                {
                    next = lines.Count;
                }
                int begin = -1;
                int end = -1;
                for (int j = i + 1; j < next; j++)
                {
                    string trimmed = lines[j].Trim();
                    // The body begins at the first line that is 'C' followed by a digit. It ends
                    // at the last G40 line at or after that point, because end keeps being
                    // overwritten while the scan continues to the block's end.
                    if (begin < 0 && trimmed.Length > 1 && trimmed[0] == 'C' && char.IsDigit(trimmed[1]))
                    {
                        begin = j;
                    }
                    if (begin >= 0 && trimmed.StartsWith("G40", StringComparison.Ordinal))
                    {
                        end = j;
                    }
                }
                // A block without a C-number line, or with no G40 after it, is left out of the
                // list. It then stays as ordinary text and is not replaced by a call.
                if (begin >= 0 && end >= begin)
                {
                    starts.Add((begin, end));
                }
            }
            if (starts.Count < 2)
            {
                return raw;
            }

            List<string> template = lines.GetRange(starts[0].Start, starts[0].End - starts[0].Start + 1);
            for (int i = 1; i < starts.Count; i++)
            {
                List<string> candidate = lines.GetRange(starts[i].Start, starts[i].End - starts[i].Start + 1);
                // Comparison is ordinal and line by line. Any difference in spacing or numbers
                // makes the whole compaction abort rather than produce a subroutine that
                // mismatches some block.
                if (!template.SequenceEqual(candidate, StringComparer.Ordinal))
                {
                    return raw;
                }
            }

            // A start number of zero or less falls back to 100. For example, 100 gives "M98 P0100
            // L1;" with head "O0100;", or "GOSUB L0100;" with head "L0100;" in the Mitsubishi
            // format.
            int startNumber = postConfig.SubroutineStartNumber > 0 ? postConfig.SubroutineStartNumber : 100;
            bool useGosub = postConfig.SubroutineCallFormat == SubroutineCallFormat.MitsubishiGosub;
            string call = useGosub ? $"GOSUB L{startNumber:D4};" : $"M98 P{startNumber:D4} L1;";
            string head = useGosub ? $"L{startNumber:D4};" : $"O{startNumber:D4};";
            string tail = useGosub ? "RETURN;" : "M99;";

            // Ranges are replaced from last to first so the start indices of the earlier ranges
            // stay valid after each removal and insert.
            for (int i = starts.Count - 1; i >= 0; i--)
            {
                lines.RemoveRange(starts[i].Start, starts[i].End - starts[i].Start + 1);
                lines.Insert(starts[i].Start, call);
            }
            lines.Add(string.Empty);
            lines.Add("( ========= 旋转分度子程序 §128 GeometryReuse ========= );");
            lines.Add(head);
            lines.AddRange(template);
            lines.Add(tail);
            // A trailing newline is added so the text ends the same way whichever line ending was
            // detected.
            return string.Join(newline, lines) + newline;
        }

        /// <summary>
        /// 子程序复用模式生成器。
        /// 把同签名（SourceTemplate 引用 + PartType）的多个零件组合并为一个子程序，每次调用前
        /// 发 `G92`，再 `M98 Pxxxx L1` 或 MITSUBISHI `GOSUB L{N}`。
        /// 当全部组都单独签名（复用组=0）时**直接回退**平铺生成，避免无意义替换。
        /// </summary>
        private static string GenerateWithSubroutines(List<CamPart> parts, JobConfig globalConfig, PostConfig postConfig)
        {
            if (parts == null || parts.Count == 0)
            {
                // An empty or null part list yields only this error comment. The callers still
                // pass it through POST.
                return "; 错误：无几何图形";
            }
            int startNum = postConfig.SubroutineStartNumber > 0 ? postConfig.SubroutineStartNumber : 100;
            SubroutineCallFormat callFormat = postConfig.SubroutineCallFormat;
            List<List<CamPart>> partGroups = BuildPartGroupsForNc(parts);

            // 按 SourceTemplate 引用 + Type 分签名计数
            var countBySignature = new Dictionary<string, int>();
            var groupsBySignature = new Dictionary<string, List<List<CamPart>>>();
            // Source objects are matched by reference, not by value. Each distinct object gets the
            // next index in first-seen order, so equal-looking but separate geometry never shares
            // a signature.
            var sourceKeys = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            // The assignment expression stores the new index and also returns it. The first key
            // gets 0, the next new key 1, and so on.
            int GetSourceKeyIndex(object key) => sourceKeys.TryGetValue(key, out int idx) ? idx : sourceKeys[key] = sourceKeys.Count;
            foreach (var group in partGroups)
            {
                string sig = GetGroupSignature(group);
                if (!countBySignature.ContainsKey(sig)) { countBySignature[sig] = 0; groupsBySignature[sig] = new List<List<CamPart>>(); }
                countBySignature[sig]++;
                groupsBySignature[sig].Add(group);
            }
            // 复用判定：>= 2 才算可复用
            var reusableSignatures = new HashSet<string>();
            bool IsGroupReusable(List<CamPart> group)
            {
                string sig = GetGroupSignature(group);
                return reusableSignatures.Contains(sig);
            }
            string GetGroupSignature(List<CamPart> group)
            {
                // The signature joins an identity index for each part's SourceTemplate, or
                // SourceBottom when there is no template, with Die parts sorted first. Two groups
                // share a signature only when those references match in that order. A part with
                // neither source is keyed by itself, so it matches no other part.
                return string.Join(",", group.OrderBy(part => part.Config?.Type == PartType.Die ? 0 : 1).Select(part => GetSourceKeyIndex((object)(part.SourceTemplate ?? part.SourceBottom) ?? part)));
            }

            foreach (var kv in countBySignature)
            {
                if (kv.Value >= 2) reusableSignatures.Add(kv.Key);
            }
            // When no signature occurs twice, the output is plain flat generation, the same as
            // the non-reuse path. The callers apply POST.
            if (reusableSignatures.Count == 0)
            {
                // Flat generation here uses the zero origin and the full part list. No subroutine
                // header or numbering is written in this case.
                return GenerateIsoGCode(parts, globalConfig, CamVector2.Zero);
            }

            // 为每个可复用签名分配 Pxxxx 号（首次出现的组作为模板）
            var subNumberBySig = new Dictionary<string, int>();
            var templateBySig = new Dictionary<string, List<CamPart>>();
            var orderedSigs = new List<string>();
            foreach (var group in partGroups)
            {
                string sig = GetGroupSignature(group);
                if (reusableSignatures.Contains(sig) && !subNumberBySig.ContainsKey(sig))
                {
                    // With start 100 and two reusable signatures first met in groups 1 and 3, the
                    // signatures get 100 and 101. The group where each signature first appears is
                    // stored as the body template.
                    subNumberBySig[sig] = startNum + orderedSigs.Count;
                    templateBySig[sig] = group;
                    orderedSigs.Add(sig);
                }
            }

            var sb = new StringBuilder();
            JobConfig headerConfig = parts[0].Config ?? globalConfig;
            // BQ output is chosen if either the global factory or the first part's factory
            // qualifies. This check happens before ResolveNcPartConfigs runs.
            bool isBQ = IsBqFactory(globalConfig.Factory) || IsBqFactory(headerConfig.Factory);
            ResolveNcPartConfigs(parts, globalConfig, isBQ);
            // headerConfig is read again after ResolveNcPartConfigs, so the header uses
            // parts[0].Config as it stands after that call.
            headerConfig = parts[0].Config ?? globalConfig;
            // Parentheses in the material name are swapped for brackets because the name sits
            // inside an NC comment delimited by parentheses.
            string cleanMat = (headerConfig.Material ?? "自定义").Replace("(", "[").Replace(")", "]");

            int reusableGroupCount = 0;
            foreach (var group in partGroups)
            {
                if (IsGroupReusable(group)) reusableGroupCount++;
            }

            // Every group counts as either reusable or flat, so these two counts plus the template
            // count describe the whole job in the header line.
            int flatGroupCount = partGroups.Count - reusableGroupCount;

            if (isBQ)
            {
                sb.AppendLine($"(材料: {cleanMat}   厚度: {headerConfig.Height:F2}   工作方式: {headerConfig.GuideState}   线径: {headerConfig.WireDia:F2} );");
                sb.AppendLine($"(生成时间: {DateTime.Now:yyyy/M/d H:mm:ss}   零件总数: {parts.Count} );");
            }
            else
            {
                sb.AppendLine($"(加工材料: {cleanMat}   机头: {headerConfig.GuideState}   线径: {headerConfig.WireDia:F2} );");
                sb.AppendLine($"(生成时间: {DateTime.Now:yyyy/M/d H:mm:ss}   零件总数: {parts.Count} );");
                sb.AppendLine("(模式：ISO G 代码生成器)");
            }
            sb.AppendLine($"(厂家: {(isBQ ? "BQ" : "HB")} )");
            sb.AppendLine($"(§128 子程序复用: {orderedSigs.Count} 模板, {reusableGroupCount} 复用组, {flatGroupCount} 平铺组 )");

            // --- 初始起刀点移动 ---
            string workOffsetG5x = string.IsNullOrWhiteSpace(globalConfig.WorkOffset) ? "G54" : globalConfig.WorkOffset.Trim();
            CamVector2 lastMachinePos = CamVector2.Zero;
            CamVector2 start;
            // The initial start-point move uses the threading point of the first part of the first
            // group. It is skipped when that point cannot be found.
            if (partGroups.Count > 0 && partGroups[0].Count > 0 && TryGetPartThreadPoint(partGroups[0][0], out start))
            {
                EmitStartToolPointMoveIfNeeded(sb, globalConfig, workOffsetG5x, lastMachinePos, start, "");
            }

            bool firstPart = true;
            int pCounter = 0;
            string lastEmittedConditionSignature = null;
            string lastEmittedHSignature = null;
            foreach (var group in partGroups)
            {
                if (group.Count == 0) continue;
                CamPart first = group[0];
                JobConfig groupConfig = first.Config ?? globalConfig;
                // A group's start is its first part's threading hole, or else the first vertex of
                // its first path. This is the same rule GenerateGroupBody uses for its default
                // origin.
                CamVector2 fStart = first.ThreadingHolePoint ?? first.Paths[0].GetPointAt(0);
                // Group offsets are taken relative to lastMachinePos, the origin of the current
                // frame: zero until a subroutine call moves it to its placement's start.
                double baseMachX = fStart.X - lastMachinePos.X;
                double baseMachY = fStart.Y - lastMachinePos.Y;

                // Between groups the wire is cut, a rapid move goes to the next start within the
                // current frame, and the wire is rethreaded. The first group only gets the
                // rethread.
                if (!firstPart)
                {
                    AppendCutWireOrManualPause(sb, groupConfig);
                    sb.AppendLine($"M05G00X{FormatNcCoord(baseMachX)}Y{FormatNcCoord(baseMachY)};");
                    AppendRethreadOrManualPause(sb, groupConfig);
                }
                // pCounter counts only non-empty groups. It feeds both the "( P001 ...)" header
                // and the "N0001;" block number.
                pCounter++;
                // A multi-part group is an inner-hole-plus-outer-frame set. A single part is
                // labelled by its own config type.
                string groupTypeStr = group.Count > 1 ? $"GROUP {group.Count}件 [内孔+外框]" : (groupConfig.Type == PartType.Die ? "DIE" : "PUNCH");
                sb.AppendLine($"\n( P{pCounter:D3} Type={groupTypeStr} --------- );");
                sb.AppendLine($"N{pCounter:D4};");

                if (firstPart)
                {
                    AppendRethreadOrManualPause(sb, groupConfig);
                }

                firstPart = false;

                if (IsGroupReusable(group))
                {
                    string sig = GetGroupSignature(group);
                    int subNo = subNumberBySig[sig];
                    // 以 Org 为推进参照
                    CamVector2 partOrg = fStart;
                    // For four-axis parts the reference origin is the first top-path vertex, if
                    // one exists. Otherwise it stays at the bottom start.
                    if ((first.IsExplicit4Axis || groupConfig.Use4Axis) && first.TopPaths != null && first.TopPaths.Count > 0 && first.TopPaths[0].NumberOfVertices > 0)
                    {
                        partOrg = first.TopPaths[0].GetPointAt(0);
                    }
                    // The G92 line sets the coordinate origin at each call's start, where the
                    // template-relative body begins, so one subroutine body can serve every
                    // placement of the same geometry.
                    lastMachinePos = fStart;
                    string g92Prefix = FixedWireStartCodes + " " + workOffsetG5x + "G90";

                    if (first.IsExplicit4Axis || groupConfig.Use4Axis)
                    {
                        // Because lastMachinePos was just set to fStart, U and V give the top
                        // start relative to the bottom start. For example, bottom (10, 5) and top
                        // (10.5, 5.2) give U 0.5 and V 0.2.
                        double topOffsetU = partOrg.X - lastMachinePos.X;
                        double topOffsetV = partOrg.Y - lastMachinePos.Y;
                        sb.AppendLine($"{g92Prefix}G92X0.0000Y0.0000U{FormatNcCoord(topOffsetU)}V{FormatNcCoord(topOffsetV)};");
                        // G61 follows the four-axis G92 only. The two-axis branch below emits no
                        // G61.
                        sb.AppendLine("G61;");
                    }
                    else
                    {
                        sb.AppendLine($"{g92Prefix}G92X0.0000Y0.0000;");
                    }

                    string call = callFormat == SubroutineCallFormat.MitsubishiGosub
                        ? $"GOSUB L{subNo:D4};"
                        : $"M98 P{subNo:D4} L1;";
                    sb.AppendLine(call);
                }
                else
                {
                    // Flat groups write their condition and H tables first. The ref signatures
                    // carry the last emitted values from group to group.
                    AppendDefinitionTablesForGroup(
                        sb,
                        group,
                        isBQ,
                        pCounter,
                        ref lastEmittedConditionSignature,
                        ref lastEmittedHSignature);
                    // The body is generated relative to lastMachinePos, so after a subroutine call
                    // its coordinates are measured from that call's G92 origin.
                    sb.Append(GenerateGroupBody(group, globalConfig, isBQ, lastMachinePos));
                }
            }

            AppendCutWireOrManualPause(sb, globalConfig);
            // The main program ends here. The subroutine definitions appended below follow M02.
            sb.AppendLine(FixedWireStopCodes + " M02;");

            // --- 附加子程序定义（主程序 M02 后） ---
            if (orderedSigs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("( ========= 子程序定义 §128 GeometryReuse ========= )");
                foreach (var sig in orderedSigs)
                {
                    var group = templateBySig[sig];
                    int subNo = subNumberBySig[sig];
                    string subReturnCode = callFormat == SubroutineCallFormat.MitsubishiGosub ? "RETURN;" : "M99;";

                    sb.AppendLine();
                    sb.AppendLine(callFormat == SubroutineCallFormat.MitsubishiGosub
                        ? $"L{subNo:D4};"
                        : $"O{subNo:D4};");

                    // The subroutine's factory flavour comes from the template's first part config
                    // alone, not from the global factory used for the main program.
                    bool subIsBQ = IsBqFactory(group[0].Config?.Factory);
                    // The signatures start at null, so the change checks in the table helpers
                    // compare against nothing from the main program.
                    string? subConditionSignature = null;
                    string? subHSignature = null;
                    AppendDefinitionTablesForGroup(
                        sb,
                        group,
                        subIsBQ,
                        subNo,
                        ref subConditionSignature,
                        ref subHSignature);

                    // No explicit origin is passed, so the body is relative to the template's own
                    // threading or start point. That matches the X0 Y0 set by G92 before each
                    // call.
                    string body = GenerateGroupBody(group, globalConfig, subIsBQ);
                    sb.Append(body);
                    // The body ends with a rapid move back to X0 Y0, which is the call's start
                    // point under the G92 frame, before returning.
                    sb.AppendLine("M05G00X0.0000Y0.0000;");
                    sb.AppendLine(subReturnCode);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Emits the condition and H tables for each part in a group, using index partIndexBase +
        /// i. Null parts and parts without a config are skipped but still use up an index. The two
        /// signatures are passed by ref so callers can thread them across several groups.
        /// </summary>
        private static void AppendDefinitionTablesForGroup(
            StringBuilder sb,
            IReadOnlyList<CamPart> group,
            bool isBQ,
            int partIndexBase,
            ref string? lastConditionSignature,
            ref string? lastHSignature)
        {
            if (group == null || group.Count == 0)
            {
                return; // 空 group 直接跳过
            }

            for (int i = 0; i < group.Count; i++)
            {
                CamPart part = group[i];
                if (part == null || part.Config == null)
                {
                    continue;
                }
                int currentPartIndex = partIndexBase + i;
                AppendConditionTableForPartIfChanged(sb, part.Config, isBQ, currentPartIndex, ref lastConditionSignature);
                AppendHTableForPartIfChanged(sb, part.Config, isBQ, currentPartIndex, ref lastHSignature);
            }
        }

        /// <summary>
        /// Groups parts by containment. Parts are sorted by absolute bottom area, largest first.
        /// Each closed part whose centroid lies inside a strictly larger closed contour gets that
        /// contour as parent. Each root forms a group with its children listed before it, so inner
        /// contours come before the outer frame.
        /// </summary>
        private static List<List<CamPart>> BuildPartGroupsForNc(List<CamPart> parts)
        {
            // A part with no SourceBottom gets area 0. It is then skipped as a child below, so it
            // always becomes its own root group.
            var sortedParts = parts.Select(p => new
            {
                Part = p,
                Area = Math.Abs(p.SourceBottom?.Area ?? 0)
            }).OrderByDescending(x => x.Area).ToList();

            int n = sortedParts.Count;
            int[] parentIndex = new int[n];
            for (int i = 0; i < n; i++) parentIndex[i] = -1;

            for (int i = 0; i < n; i++)
            {
                var poly = sortedParts[i].Part.SourceBottom;
                if (poly == null || !poly.IsClosed) continue;
                var centroid = GeometryHelper.GetCentroid(poly);

                // The scan starts at index 0, the largest area. The first contour found is
                // therefore the largest one containing the centroid, not the nearest enclosing
                // one.
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    // j != i and sortedParts[j].Area > sortedParts[i].Area
                    if (sortedParts[j].Area <= sortedParts[i].Area + 1e-6) continue;
                    var otherPoly = sortedParts[j].Part.SourceBottom;
                    if (otherPoly == null || !otherPoly.IsClosed) continue;
                    if (GeometryHelper.IsPointInsidePolyline(otherPoly, centroid))
                    {
                        parentIndex[i] = j;
                        break;
                    }
                }
            }

            var groups = new List<List<CamPart>>();
            var processedSet = new HashSet<int>();

            for (int i = 0; i < n; i++)
            {
                if (parentIndex[i] == -1)
                {
                    var g = new List<CamPart>();
                    for (int j = 0; j < n; j++)
                    {
                        if (j == i || parentIndex[j] == i)
                        {
                            processedSet.Add(j);
                        }
                    }
                    for (int j = 0; j < n; j++)
                    {
                        if (parentIndex[j] == i)
                        {
                            g.Add(sortedParts[j].Part);
                        }
                    }
                    g.Add(sortedParts[i].Part);
                    groups.Add(g);
                }
            }

            // A part whose parent is itself a child is not placed in any root group. It is
            // appended here as a single-part group after all root groups.
            for (int i = 0; i < n; i++)
            {
                if (!processedSet.Contains(i) && parentIndex[i] != -1)
                {
                    groups.Add(new List<CamPart> { sortedParts[i].Part });
                }
            }

            return groups;
        }

        /// <summary>
        /// Runs flat generation for one group against the given origin. The default origin is the
        /// group's threading or first path point. Only the cutting body is kept, so the caller can
        /// wrap it in its own header, moves and stop codes.
        /// </summary>
        private static string GenerateGroupBody(List<CamPart> group, JobConfig globalConfig, bool isBQ, CamVector2? explicitOrigin = null)
        {
            CamVector2 origin = explicitOrigin ?? group[0].ThreadingHolePoint ?? group[0].Paths[0].GetPointAt(0);
            string raw = GenerateIsoGCode(group, globalConfig, origin);
            var sb = new StringBuilder();
            string[] lines = raw.Replace("\r\n", "\n").Split('\n');
            bool started = false;
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (!started)
                {
                    // Everything before the first N-number line is dropped, which removes the flat
                    // generator's header comments and setup lines.
                    if (!trimmed.StartsWith("N") || trimmed.Length <= 1 || !char.IsDigit(trimmed[1]))
                    {
                        continue;
                    }
                    started = true;
                }
                // N-number lines are dropped too, because the caller writes its own block numbers.
                if (trimmed.StartsWith("N") && trimmed.Length > 1 && char.IsDigit(trimmed[1]))
                {
                    continue;
                }
                // Program-end codes, the AWT pause and wire-stop codes, length and divider
                // comments, and blank lines are removed. Comparison uses the trimmed line, but the
                // kept line is appended as it was.
                if (trimmed == "M02;" ||
                    trimmed == FixedWireStopCodes + " M02;" ||
                    trimmed == NormalizeNcCode(FixedAwtPauseCode) ||
                    trimmed == NormalizeNcCode(FixedWireStopCodes) ||
                    trimmed.StartsWith("( Total Length") ||
                    trimmed.StartsWith("( --- ") ||
                    string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Emits the events attached to one segment index in a fixed order: corner dwell, open-end
        /// pause, custom stop, anti-drop, pass transition, and tab handling. An optional die slug
        /// pause comes last. Nothing is emitted for a path marked SuppressPause.
        /// </summary>
        private static void EmitSegmentPauseEvents(
            StringBuilder sb,
            CamPolyline path,
            int segmentIndex,
            int openPauseIndex,
            HashSet<int> customPauseIndices,
            HashSet<int> antiDropPauseIndices,
            HashSet<int> passTransitionPauseIndices,
            HashSet<int> tabHandlingPauseIndices,
            Dictionary<int, string> cornerDwellEvents,
            bool isExitLineSeg,
            bool isDie,
            int passIdx,
            JobConfig config)
        {
            // 路径禁止暂停时不发任何暂停事件
            if (path.SuppressPause) return;
            if (cornerDwellEvents.TryGetValue(segmentIndex, out string dwellTime))
            {
                // The dwell value is inserted as given into G04X. No formatting is applied here.
                sb.AppendLine($"G04X{dwellTime};");
            }
            if (openPauseIndex >= 0 && segmentIndex == openPauseIndex)
            {
                EmitPauseCode(sb, config, MachineEventReason.OpenEndPause);
            }
            if (customPauseIndices.Contains(segmentIndex))
            {
                EmitPauseCode(sb, config, MachineEventReason.CustomStop);
            }
            if (antiDropPauseIndices.Contains(segmentIndex))
            {
                EmitPauseCode(sb, config, MachineEventReason.AntiDrop);
            }
            if (passTransitionPauseIndices.Contains(segmentIndex))
            {
                EmitPauseCode(sb, config, MachineEventReason.PassTransition);
            }
            if (tabHandlingPauseIndices.Contains(segmentIndex))
            {
                EmitPauseCode(sb, config, MachineEventReason.TabHandlingPause);
            }
            // 在出边段一次性插入凹模取料暂停
            // 条件：未显式请求 AntiDrop 暂停集合（否则已经在 antiDropPauseIndices 里发）+
            // 本段是出边 + Die + 首趟 + 用户勾选
            if (antiDropPauseIndices.Count == 0
                && isExitLineSeg
                && isDie
                && passIdx == 0
                && config?.DieTakeSlugPauseEnabled == true)
            {
                EmitPauseCode(sb, config, MachineEventReason.AntiDrop);
            }
        }

        /// <summary>
        /// Emits the pauses due at the end of a pass, each skipped when the path suppresses pauses.
        /// A pass-transition pause can be wrapped by a wire cut before it and a rough-cleanup pause
        /// after it.
        /// </summary>
        private static void EmitPassEndPauseEvents(StringBuilder sb, CamPolyline path, bool openPauseEnd, bool antiDropPauseAtPassEnd, bool tabHandlingPauseAtPassEnd, bool passTransitionPauseAtPassEnd, bool cutWireBeforePassTransitionPause, int passIdx, int passCount, JobConfig config)
        {
            if (!path.SuppressPause && openPauseEnd)
            {
                EmitPauseCode(sb, config, MachineEventReason.OpenEndPause);
            }
            if (!path.SuppressPause && antiDropPauseAtPassEnd)
            {
                EmitPauseCode(sb, config, MachineEventReason.AntiDrop);
            }
            if (!path.SuppressPause && tabHandlingPauseAtPassEnd)
            {
                EmitPauseCode(sb, config, MachineEventReason.TabHandlingPause);
            }
            if (!path.SuppressPause && passTransitionPauseAtPassEnd)
            {
                if (cutWireBeforePassTransitionPause)
                {
                    AppendCutWireOrManualPause(sb, config);
                }
                EmitPauseCode(sb, config, MachineEventReason.PassTransition);
                if (cutWireBeforePassTransitionPause)
                {
                    EmitRoughCleanupPause(sb, config);
                }
            }
        }

        /// <summary>
        /// For a non-BQ config and a reason other than custom stop, anti-drop, tab handling or pass
        /// transition, the pause becomes a cut-wire, rethread and optional AWT resume sequence.
        /// Every other case falls through to a manual pause.
        /// </summary>
        private static void EmitPauseCode(StringBuilder sb, JobConfig config, MachineEventReason reason)
        {
            bool isBq = IsBqFactory(config?.Factory);
            if (config != null && !isBq && reason != MachineEventReason.CustomStop && reason != MachineEventReason.AntiDrop && reason != MachineEventReason.TabHandlingPause && reason != MachineEventReason.PassTransition)
            {
                bool handled = false;
                AppendCutWireOrManualPause(sb, config);
                // handled is already true after the cut-wire call, so this branch always returns
                // and never reaches the manual pause below.
                handled = true;
                handled |= AppendRethreadOrManualPause(sb, config);
                if (config.SupportsAutoThreading && CanEmitAwtResumeCode(config))
                {
                    handled |= AppendOptionalNcCode(sb, config.AwtResumeCode);
                }
                if (handled)
                {
                    return;
                }
            }
            AppendManualPauseIfNeeded(sb, config, null);
        }

        /// <summary>
        /// Builds the move for segment idx, from vertex idx to idx+1, with the end point relative
        /// to the origin. Straight segments become G01, or G00 for virtual edges. Arcs become G03
        /// for positive bulge and G02 for negative, with I/J giving the center relative to the arc
        /// start.
        /// </summary>
        private static string GetSegmentGCode(CamPolyline path, int idx, CamVector2 origin, bool isVirtualEdgeG00 = false)
        {
            bool IsFormattedNcZero(string value)
            {
                return value == "0.0000" || value == "-0.0000";
            }

            CamVector2 p1 = path.GetPointAt(idx + 1);
            double relX = p1.X - origin.X;
            double relY = p1.Y - origin.Y;
            string relXStr = FormatNcCoord(relX);
            string relYStr = FormatNcCoord(relY);
            double bulge = path.GetBulgeAt(idx);
            string modeStr;
            if (Math.Abs(bulge) < 1e-6)
            {
                modeStr = isVirtualEdgeG00 ? "G00" : "G01";
                return $"{modeStr}X{relXStr}Y{relYStr}";
            }
            CamVector2 p0 = path.GetPointAt(idx);
            modeStr = bulge > 0 ? "G03" : "G02";
            if (isVirtualEdgeG00) modeStr = "G00";
            ArcParams arc = GeometryHelper.GetArcParams(p0, p1, bulge);
            double relI = arc.Center.X - p0.X;
            double relJ = arc.Center.Y - p0.Y;
            string relIStr = FormatNcCoord(relI);
            string relJStr = FormatNcCoord(relJ);
            string p0RelX = FormatNcCoord(p0.X - origin.X);
            string p0RelY = FormatNcCoord(p0.Y - origin.Y);
            if ((p0RelX == relXStr && p0RelY == relYStr) || (IsFormattedNcZero(relIStr) && IsFormattedNcZero(relJStr)))
            {
                string fallback = isVirtualEdgeG00 ? "G00" : "G01";
                return $"{fallback}X{relXStr}Y{relYStr}";
            }
            // The arc direction is checked against the rounded strings actually emitted, since
            // rounding can change the sweep the controller will compute.
            modeStr = CorrectArcCommandForRoundedNcSweep(modeStr, p0RelX, p0RelY, relXStr, relYStr, relIStr, relJStr);
            if (!isVirtualEdgeG00)
                return $"{modeStr}X{relXStr}Y{relYStr}I{relIStr}J{relJStr}";
            else
                return $"{modeStr}X{relXStr}Y{relYStr}";
        }

        /// <summary>
        /// A closed path with vertices A, B, C, D and no repeated end has 4 segments, counting D
        /// back to A. If the last vertex repeats A (A, B, C, D, A), it is also 4, because the
        /// closing segment already exists.
        /// </summary>
        private static int GetNcSegmentCount(CamPolyline path)
        {
            if (path == null || path.NumberOfVertices < 2)
            {
                return 0;
            }
            if (!path.IsClosed)
            {
                return path.NumberOfVertices - 1;
            }
            if (!HasExplicitClosureVertex(path))
            {
                return path.NumberOfVertices;
            }
            return path.NumberOfVertices - 1;
        }

        /// <summary>
        /// 配对或绑定的轮廓可以允许上下边点数不一致，但线切割插补进行局部三维同步时只识别两边共有的拓扑段。
        /// 否则多出的下边顶点没有对应上轮廓，会让点均布算法越过封闭环的共同起点，
        /// 引发 88&lt;A&gt; / 88&lt;B&gt; 脉冲量级报警。
        /// </summary>
        private static int GetPairedTopNcSegmentCount(CamPolyline bottomPath, CamPolyline topPath)
        {
            int topSegments = GetNcSegmentCount(topPath);
            if (bottomPath.IsClosed && topPath.IsClosed
                && HasExplicitClosureVertex(bottomPath)
                && topPath.NumberOfVertices == bottomPath.NumberOfVertices)
            {
                // With both paths closed, the same vertex count and an explicit closing vertex on
                // the bottom, the top count is capped at vertices minus one. For example, 5 and 5
                // vertices cap the top at 4 even if the top lacks an explicit closure.
                return Math.Min(topSegments, topPath.NumberOfVertices - 1);
            }
            return topSegments;
        }

        /// <summary>
        /// 复杂框拱切片会把底行程延长一位带出封闭起点，但该物理段没有匹配尾巴。
        /// 吸收终点必须停在切片映射出的最后一段重合切割段上，不能退回到下一段顶点。
        /// </summary>
        private static bool TryResolvePostContourCutTailSegment(CamPolyline path, out int segmentIndex)
        {
            segmentIndex = -1;
            if (path == null || path.NumberOfVertices < 2)
            {
                return false;
            }
            // An explicit ContourEndIndex is used when it names a real segment, meaning it is less
            // than the last vertex index.
            if (path.ContourEndIndex >= 0 && path.ContourEndIndex < path.NumberOfVertices - 1)
            {
                segmentIndex = path.ContourEndIndex;
                return true;
            }
            // Otherwise, an open path ending in an out-and-back retrace (…, A, B, A) gives the
            // segment index of A→B. That is the third-to-last vertex, and it requires A to differ
            // from B.
            if (!path.IsClosed && path.NumberOfVertices >= 3)
            {
                int retraceStart = path.NumberOfVertices - 3;
                CamVector2 retraceEnd = path.GetPointAt(retraceStart);
                CamVector2 retraceTurn = path.GetPointAt(retraceStart + 1);
                CamVector2 retraceResume = path.GetPointAt(retraceStart + 2);
                if (CamVector2.DistanceSquared(retraceEnd, retraceResume) <= 1e-8f
                    && CamVector2.DistanceSquared(retraceEnd, retraceTurn) > 1e-8f)
                {
                    segmentIndex = retraceStart;
                    return true;
                }
            }
            return false;
        }

        private static bool HasExplicitClosureVertex(CamPolyline path)
        {
            // Closure is taken as the first and last points lying within 1e-4 of each other. That
            // is a squared distance of 1e-8.
            return path.IsClosed
                && path.NumberOfVertices > 1
                && CamVector2.DistanceSquared(path.GetPointAt(0), path.GetPointAt(path.NumberOfVertices - 1)) <= 1e-8f;
        }

        internal static bool TryBuildExplicit4AxisRuntimeSyncMaps(
            CamPart part,
            CamPolyline bottomPath,
            CamPolyline topPath,
            out MainWindow.RuntimeSyncMapContext botToTop,
            out MainWindow.RuntimeSyncMapContext topToBot)
        {
            botToTop = null;
            topToBot = null;
            // Mapping needs at least two user sync lines and must not use the default
            // point-to-point key sync. Otherwise both maps stay null and false is returned.
            if (part.UserSyncLines.Count < 2) return false;
            if (MainWindow.UsesDefaultPointToPointUKeySync(part))
            {
                // 点对点键位同步不走映射路径。
                return false;
            }
            if (!MainWindow.TryGetContourRange(bottomPath, out int bottomStart, out int bottomEnd)
                || !MainWindow.TryGetContourRange(topPath, out int topStart, out int topEnd))
            {
                return false;
            }
            // && binds tighter than ||, so the maps are treated as closed if both source contours
            // are closed, or if both output paths are closed.
            bool bothClosed = (part.SourceBottom?.IsClosed ?? false) && (part.SourceTop?.IsClosed ?? false)
                || (bottomPath.IsClosed && topPath.IsClosed);
            bool builtBottomMap = MainWindow.TryBuildRuntimeSyncMapContext(bottomPath, topPath, part.UserSyncLines, bothClosed, bottomStart, bottomEnd, topStart, topEnd, out MainWindow.RuntimeSyncMapContext bottomMap);
            if (builtBottomMap)
            {
                botToTop = bottomMap;
            }
            // The reverse map reuses the user links with bottom and top ratios and points swapped.
            // The two maps therefore describe the same pairing in both directions.
            var reversedLinks = part.UserSyncLines.Select(link => new SyncLink
            {
                BottomRatio = link.TopRatio,
                TopRatio = link.BottomRatio,
                BottomPoint = link.TopPoint,
                TopPoint = link.BottomPoint,
                IsSelected = link.IsSelected
            }).ToList();
            if (MainWindow.TryBuildRuntimeSyncMapContext(topPath, bottomPath, reversedLinks, bothClosed, topStart, topEnd, bottomStart, bottomEnd, out MainWindow.RuntimeSyncMapContext topMap))
            {
                topToBot = topMap;
            }
            // Only the bottom-to-top map decides the result. topToBot can still be null when true
            // is returned.
            return builtBottomMap;
        }

        private static bool TryAppendExplicit4AxisMappedSegmentMoves(
            StringBuilder sb,
            string prefix,
            CamPolyline bottomPath,
            CamPolyline topPath,
            int bottomSegmentIndex,
            CamVector2 origin,
            bool isVirtualEdgeG00,
            MainWindow.RuntimeSyncMapContext botToTop,
            MainWindow.RuntimeSyncMapContext topToBot,
            bool useStage3CollapsedPointOutput = false)
        {
            // Splitting a bottom segment into matched bottom/top ranges is left to
            // TryAppendExplicit4AxisMappedSegmentMoveRanges. For each range, the callback builds
            // bottom and top code against the same origin and writes them as one combined
            // four-axis move.
            return TryAppendExplicit4AxisMappedSegmentMoveRanges(
                bottomPath,
                topPath,
                bottomSegmentIndex,
                origin,
                botToTop,
                topToBot,
                (currentPrefix, bottomStart, bottomEnd, topStart, topEnd) =>
                {
                    string bottomCode = BuildFourAxisNoCoreMappedRangeGCode(
                        bottomPath,
                        bottomStart,
                        bottomEnd,
                        origin,
                        isVirtualEdgeG00,
                        useStage3CollapsedPointOutput);
                    string topCode = BuildFourAxisNoCoreMappedRangeGCode(
                        topPath,
                        topStart,
                        topEnd,
                        origin,
                        isVirtualEdgeG00,
                        useStage3CollapsedPointOutput);
                    AppendExplicit4AxisSegmentMove(sb, currentPrefix, bottomCode, topCode);
                },
                prefix);
        }
    }
}

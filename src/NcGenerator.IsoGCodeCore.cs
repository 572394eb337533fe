/*
 * Turns an ordered list of CAM parts into one ISO G-code program for a wire-cutting controller and
 * returns it as a single string. It first validates the input and writes a parenthesised header.
 * It then takes the (part, pass) order from BuildTraversalPlan and walks it once, writing per-part
 * coordinate blocks, cut-wire and rethread transitions, compensation and taper words, segment
 * moves, exit moves and pause events. Several static fields (globalOrigin, the pendingFourAxis*
 * post-cut values, hasPendingTaperPostCutState and the current four-axis positions) are reset here
 * and read by the transition helpers on later steps. On failure the method returns a short error
 * text in place of the program, so callers must check what they get back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalneDex
{
    public partial class NcGenerator
    {
        /// <summary>
        /// Returns either the whole program text or one error text. Apart from the returned string,
        /// the method changes only the shared static fields and the pause events refreshed on the
        /// parts. When overrideOrigin is given it replaces the first-vertex origin. A non-null
        /// rotaryContext adds rotary axis words to the G92 lines and enables rotary transitions
        /// between parts.
        /// </summary>
        private static string GenerateIsoGCodeCore(List<CamPart> parts, JobConfig globalConfig, CamVector2? overrideOrigin, RotaryIndexingOutputContext? rotaryContext)
        {
            // A null or empty list yields only this error line, with no header. The two checks
            // below accept the pinned-slant and pinned-vertical rotary indexing modes only when
            // the sorting mode is Standard; any other sorting mode aborts before anything is
            // written.
            if (parts == null || parts.Count == 0) return "; 错误：无几何图形";
            if (rotaryContext?.HasKeepSlantWireProcess == true && globalConfig.NcSortingMode != NcSortingMode.Standard)
                return "; 错误：定点斜丝分度要求按零件完整排序 NC。";
            if (rotaryContext?.HasKeepVerticalWireProcess == true && globalConfig.NcSortingMode != NcSortingMode.Standard)
                return "; 错误：定点垂直丝分度要求按零件完整排序 NC。";

            var sb = new StringBuilder();
            // This first config is provisional and is used only to choose the factory family. The
            // list is already known to be non-empty here, so it comes from parts[0].
            JobConfig firstPartConfig = parts.Count > 0 ? parts[0].Config : globalConfig;
            // The whole program uses one factory family. It is BQ if either the global config or
            // the first part's config reports a BQ factory, and HB otherwise.
            bool isBq = IsBqFactory(globalConfig.Factory) || IsBqFactory(firstPartConfig.Factory);
            foreach (var part in parts)
            {
                // Null parts, and parts without a config or without paths, are ignored by this
                // mixing check. Any other part whose family differs from the chosen one aborts
                // generation with an error, so one program never mixes both families.
                if (part == null || part.Config == null || part.Paths == null || part.Paths.Count == 0) continue;
                if (IsBqFactory(part.Config.Factory) != isBq)
                    return "; 错误：同一份 NC 不支持混合使用 HB/BQ 零件。";
            }
            // ResolveNcPartConfigs runs before the header is written. The first config is read
            // again right after it, so the header reflects whatever Config the resolution leaves
            // on parts[0].
            ResolveNcPartConfigs(parts, globalConfig, isBq);
            firstPartConfig = parts.Count > 0 ? parts[0].Config : globalConfig;

            // Parentheses in the material name become square brackets because the header lines are
            // parenthesised NC comments, and a ')' inside the name would close the comment early.
            // A null material prints the custom-material label.
            string mat = (firstPartConfig.Material ?? "自定义").Replace("(", "[").Replace(")", "]");
            // BQ headers include the thickness and label the guide state as the working mode. HB
            // headers leave out the thickness and add a generator-mode line. The timestamp uses
            // local time, and the part count is the raw list count, which includes parts skipped
            // later.
            if (isBq)
            {
                sb.AppendLine($"(材料: {mat}   厚度: {firstPartConfig.Height:F2}   工作方式: {firstPartConfig.GuideState}   线径: {firstPartConfig.WireDia:F2} );");
                sb.AppendLine($"(生成时间: {DateTime.Now:yyyy/M/d H:mm:ss}   零件总数: {parts.Count} );");
            }
            else
            {
                sb.AppendLine($"(加工材料: {mat}   机头: {firstPartConfig.GuideState}   线径: {firstPartConfig.WireDia:F2} );");
                sb.AppendLine($"(生成时间: {DateTime.Now:yyyy/M/d H:mm:ss}   零件总数: {parts.Count} );");
                sb.AppendLine("(模式：ISO G 代码生成器)");
            }
            // Both header variants go on with factory, compensation and serial-cut lines. A
            // sorting line is written only for the interlaced, pass-first and two-stage modes;
            // every other mode gets none.
            sb.AppendLine($"(厂家: {(isBq ? "BQ" : "HB")} )");
            sb.AppendLine($"(补偿: {(globalConfig.CompensationMode == PathCompensationMode.ControllerH ? "Controller H / 机床补偿" : "Software Offset / 软件补偿")} )");
            // The interlaced line prints the configured skip factor K as it is, without checking
            // it.
            if (globalConfig.NcSortingMode == NcSortingMode.InterlacedThermal) sb.AppendLine($"(排序: 间隔跳跃 K={globalConfig.InterlaceSkipFactor} )");
            else if (globalConfig.NcSortingMode == NcSortingMode.PassFirstGrouping) sb.AppendLine("(排序: 粗精分离 - 按刀精修 )");
            else if (globalConfig.NcSortingMode == NcSortingMode.TwoStageByPart) sb.AppendLine("(排序: 粗精分离 - 专业两阶段 )");
            if (globalConfig.AllowSerialPunchCut) sb.AppendLine("(少穿丝连割: 连割)");

            bool passFirstSorting = globalConfig.NcSortingMode == NcSortingMode.PassFirstGrouping;
            bool twoStageSorting = globalConfig.NcSortingMode == NcSortingMode.TwoStageByPart;
            // When this is true, the per-segment pause sets below stay empty, open-path pause
            // indices are ignored, and only one rough/finish transition pause is written: on the
            // step whose index equals roughFinishBoundaryPreviousStep.
            bool useSingleRoughFinishPause = ShouldUseSingleRoughFinishPause(globalConfig);
            // Everything below follows this plan. Each entry names a part and a path index in
            // cutting order, and the same part can appear several times, interleaved with other
            // parts in rough/finish sortings.
            var traversalPlan = BuildTraversalPlan(parts, globalConfig);
            // The pause events are refreshed on the parts before any pass is written, because the
            // pause lookups below read them back from the paths.
            MainWindow.RefreshRoughFinishTransitionPauseEvents(parts, globalConfig);
            MainWindow.RefreshTabHandlingPauseEvents(parts, globalConfig);
            // An empty plan aborts here. The header already appended to sb is simply discarded.
            if (traversalPlan.Count == 0) return "; 错误：没有刀次符合 NC 输出范围。";
            // This is the index of the last step before the rough-to-finish boundary. The step
            // right after it is treated as a group guide switch, and in single-pause mode this
            // step carries the only transition pause.
            int roughFinishBoundaryPreviousStep = FindRoughFinishBoundaryPreviousStepIndex(parts, traversalPlan, globalConfig);
            // Later plan entries overwrite earlier ones, so each dictionary ends up holding the
            // part's last pass index and last step index. Example: the plan (0,0),(1,0),(0,1)
            // gives lastPassIndexByPart[0]=1, lastStepIndexByPart[0]=2 and
            // lastStepIndexByPart[1]=1.
            var lastPassIndexByPart = new Dictionary<int, int>();
            var lastStepIndexByPart = new Dictionary<int, int>();
            for (int planIndex = 0; planIndex < traversalPlan.Count; planIndex++)
            {
                var entry = traversalPlan[planIndex];
                lastPassIndexByPart[entry.PartIndex] = entry.PassIndex;
                lastStepIndexByPart[entry.PartIndex] = planIndex;
            }

            // Every output coordinate is written relative to globalOrigin. Without an override,
            // the origin becomes the first vertex of the first planned pass, so that point prints
            // as X0 Y0.
            globalOrigin = overrideOrigin ?? CamVector2.Zero;
            if (!overrideOrigin.HasValue)
            {
                // The bound checks leave the origin at zero when the first step's part index, pass
                // index or vertex count would not allow reading a vertex.
                var firstStep = traversalPlan[0];
                if (firstStep.PartIndex >= 0 && firstStep.PartIndex < parts.Count
                    && parts[firstStep.PartIndex].Paths.Count > firstStep.PassIndex
                    && parts[firstStep.PartIndex].Paths[firstStep.PassIndex].NumberOfVertices > 0)
                {
                    globalOrigin = parts[firstStep.PartIndex].Paths[firstStep.PassIndex].GetPointAt(0);
                }
            }

            string? emittedConditionTable = null;
            string? emittedHCompensationTable = null;
            // A blank WorkOffset falls back to G54. The value is written directly in front of G90
            // and G92 on later lines, so surrounding spaces are trimmed.
            string workOffset = string.IsNullOrWhiteSpace(globalConfig.WorkOffset) ? "G54" : globalConfig.WorkOffset.Trim();
            string startWireCodes = FixedWireStartCodes;
            string stopWireCodes = FixedWireStopCodes;
            // The start tool-point move is only considered when no override is given, or the
            // override lies within 1e-4 of zero (a squared distance of 1e-8). It also needs a
            // first thread point for the plan. The move carries the rotary words of the first
            // planned part.
            if ((!overrideOrigin.HasValue || CamVector2.DistanceSquared(overrideOrigin.Value, CamVector2.Zero) <= 1e-8f)
                && TryGetFirstThreadPointForPlan(parts, traversalPlan, out CamVector2 firstThreadPoint))
            {
                EmitStartToolPointMoveIfNeeded(
                    sb,
                    globalConfig,
                    workOffset,
                    globalOrigin,
                    firstThreadPoint,
                    FormatRotaryAxisWordsForG92(rotaryContext, traversalPlan[0].PartIndex));
            }

            // These variables hold the running state of the plan walk: the total cut length, the
            // last group header written, the last part emitted, and whether the first coordinate
            // block is still pending. lastEmittedPassIdx is reused to hold the last logical group
            // or stage number printed in a section header.
            double totalCuttingLen = 0;
            Guid? lastGroupId = null;
            int lastEmittedPartIdx = -1;
            int lastEmittedPassIdx = -1;
            bool firstClosedCoordinateBlock = true;
            // For each part, this records whether its previous pass ended without writing a cancel
            // move. The value is seeded false when a part block starts and is read as the starting
            // value of the next pass of the same part.
            Dictionary<int, bool> lastPartCanceledCompForClosed = new();
            // The post-cut fields are static and outlive the call, so they are cleared before the
            // walk. Without this, a pending four-axis or taper state left by an earlier program
            // would be acted on at the first transition or at the final flush.
            hasPendingFourAxisPostCutState = false;
            pendingFourAxisEndMode = false;
            pendingFourAxisBottom = CamVector2.Zero;
            pendingFourAxisTop = CamVector2.Zero;
            pendingFourAxisStartBottom = CamVector2.Zero;
            pendingFourAxisStartTop = CamVector2.Zero;
            pendingFourAxisStopCodes = string.Empty;
            pendingFourAxisCutCode = DefaultManualPauseCode;
            pendingFourAxisReturnBeforeCut = false;
            pendingFourAxisReturnViaBeforeCut = false;
            pendingFourAxisCompensationCanceledBeforeCut = false;
            pendingFourAxisSkipPostCutVerticalize = false;
            pendingFourAxisReturnViaBottom = CamVector2.Zero;
            pendingFourAxisReturnViaTop = CamVector2.Zero;
            pendingFourAxisReturnBottom = CamVector2.Zero;
            pendingFourAxisReturnTop = CamVector2.Zero;
            hasPendingTaperPostCutState = false;
            // Makes sure the pass-first residual section header is written only once.
            bool passFirstResidualPhaseEmitted = false;
            // Parts whose first no-core stage 3 condition line has already been written. Adding a
            // part here keeps the pass 0 condition from being written again.
            var noCorePass0Emitted = new HashSet<int>();
            // Compensation words prepared at the exit of one no-core stage 3 pass for the entry of
            // a later pass, keyed by (part, target pass). An entry is removed as soon as it is
            // used, so it applies only once.
            var noCoreStage3LeadInEntryByPart = new Dictionary<(int partIndex, int passIndex), string>();
            // The point where a two-stage first-stage die pass cancelled compensation. The same
            // part's later residual pass reuses it as its own cancel target, so both passes end at
            // the same spot.
            var twoStageContinuationPointByPart = new Dictionary<int, CamVector2>();
            // Unknown positions force the next four-axis block to write a positioning rapid.
            currentFourAxisBottomPosition = null;
            currentFourAxisTopPosition = null;

            // Each step writes one pass. A transition block is written first whenever the part
            // changes or the wire must be cut and rethreaded.
            for (int step = 0; step < traversalPlan.Count; step++)
            {
                var (pi, passIdx) = traversalPlan[step];
                CamPart part = parts[pi];
                var paths = part.Paths;
                var p_cfg = part.Config;

                // A part with no paths writes nothing for its plan steps, not even a block header.
                if (paths.Count == 0) continue;
                var passPath = paths[passIdx];
                bool isDiePart = p_cfg.Type == PartType.Die;
                bool isDieRemainingMainPass = IsDiePreCutRemainingMainPass(part, passIdx);
                // Die parts use 5 and 10 as the base numbers for their condition and H codes, and
                // other parts use 0. These bases go to ResolvePassConditionCode and
                // ResolvePassHCode together with the logical pass index.
                int baseConditionCode = isDiePart ? 5 : 0;
                int baseHCode = isDiePart ? 10 : 0;
                bool fourAxisNoCoreStage3Part = IsFourAxisNoCoreStage3Part(part);

                // A part is four-axis when it is marked explicitly or its config asks for it.
                // Four-axis moves write the bottom XY, then ':' and the top path XY, so the wire
                // slope comes from the top path rather than from taper words.
                bool isFourAxisPart = part.IsExplicit4Axis || p_cfg.Use4Axis;

                // Taper zones and taper words are used only on two-axis parts. Taper words are
                // switched on when the angle exceeds 0.001, when taper compensation is requested,
                // or when zones exist.
                bool hasTaperZones = part.TaperZones != null && part.TaperZones.Count > 0 && !isFourAxisPart;
                bool emitTaperCommands = (Math.Abs(part.TaperAngle) > 0.001 || part.UseTaperComp || hasTaperZones) && !isFourAxisPart;
                double[]? cumulativeLength = null;
                int taperZoneIndex = -1;
                // Logical pass number used for section headers, direction alternation and
                // condition lookup. In pass-first sorting it is the logical group of the pass,
                // which is always 0 for no-core parts; otherwise it is the raw pass index.
                int sortedVisitCounterForGuard = passFirstSorting ? (IsNoCorePart(part) ? 0 : GetPassFirstLogicalGroupIndex(part, passIdx)) : passIdx;
                // Builds the running arc length at each vertex, using the bulge so that arcs count
                // their true length. Example: vertices A, B, C with segment lengths 3 and 4 give
                // [0, 3, 7].
                if (hasTaperZones)
                {
                    int pointCount = passPath.NumberOfVertices;
                    cumulativeLength = new double[pointCount];
                    cumulativeLength[0] = 0.0;
                    for (int i = 1; i < pointCount; i++)
                    {
                        double segLength = GeometryHelper.GetSegmentLength(passPath.GetPointAt(i - 1), passPath.GetPointAt(i), passPath.GetBulgeAt(i - 1));
                        cumulativeLength[i] = cumulativeLength[i - 1] + segLength;
                    }
                }

                // This is true for the first step after the rough/finish boundary. In the generic
                // transition, the cut-wire pause is then skipped, and the first flag passed to
                // EmitFourAxisPostCutVerticalize is false.
                bool isGroupGuideSwitch = step > 0 && (step - 1) == roughFinishBoundaryPreviousStep;
                // Residual passes that are not remaining die main passes are handled one part at a
                // time, outside the pass-first group headers.
                bool isResidualForFourAxisGuard = IsResidualPass(part, passIdx) && !isDieRemainingMainPass;
                bool isPassFirstResidualGuard = passFirstSorting
                    && !IsNoCorePart(part)
                    && isResidualForFourAxisGuard;
                // Pass-first section header, written each time the logical group changes. The part
                // count covers parts that have this group among their main groups and whose pass
                // ShouldEmitPass allows. Clearing the emitted tables makes the next part block
                // write its condition and H tables again under the new header.
                if (passFirstSorting && !isPassFirstResidualGuard && sortedVisitCounterForGuard != lastEmittedPassIdx)
                {
                    int expectedParts = 0;
                    for (int mi = 0; mi < parts.Count; mi++)
                    {
                        if (parts[mi].Paths != null && sortedVisitCounterForGuard < GetPassFirstLogicalMainGroupCount(parts[mi])
                            && ShouldEmitPass(globalConfig, parts[mi], sortedVisitCounterForGuard)) expectedParts++;
                    }
                    // Group 0 is labelled as the main cut and group N as skim N.
                    string phaseName = sortedVisitCounterForGuard == 0 ? "主割" : $"修{sortedVisitCounterForGuard}";
                    sb.AppendLine();
                    sb.AppendLine($"( ========= 刀次组 Pass {sortedVisitCounterForGuard} - {phaseName} [{expectedParts} 零件] ========= )");
                    lastEmittedPassIdx = sortedVisitCounterForGuard;
                    emittedConditionTable = null;
                    emittedHCompensationTable = null;
                }
                else if (isPassFirstResidualGuard && !passFirstResidualPhaseEmitted)
                {
                    // This header is written once, before the first pass-first residual pass. It
                    // counts the parts that are not no-core and have more paths than main passes.
                    int residualParts = 0;
                    for (int mi = 0; mi < parts.Count; mi++)
                    {
                        if (parts[mi].Paths != null && !IsNoCorePart(parts[mi])
                            && GetMainPassCount(parts[mi]) < parts[mi].Paths.Count) residualParts++;
                    }
                    sb.AppendLine();
                    sb.AppendLine($"( ========= 按刀精修 残料逐件 [{residualParts} 零件] ========= )");
                    passFirstResidualPhaseEmitted = true;
                    emittedConditionTable = null;
                    emittedHCompensationTable = null;
                }
                else if (twoStageSorting)
                {
                    // Two-stage sorting writes a stage header whenever the stage flips between the
                    // first stage (0) and the second stage (1). lastEmittedPassIdx holds the last
                    // stage seen, and clearing the tables makes the next block write them again.
                    int stageVisitCounter = IsTwoStageFirstStagePass(part, passIdx) ? 0 : 1;
                    if (stageVisitCounter != lastEmittedPassIdx)
                    {
                        string stageName = stageVisitCounter == 0 ? "第一阶段 - 主体" : "第二阶段 - 残料/凹模修割";
                        sb.AppendLine();
                        sb.AppendLine($"( ========= 专业两阶段 {stageName} ========= )");
                        lastEmittedPassIdx = stageVisitCounter;
                        emittedConditionTable = null;
                        emittedHCompensationTable = null;
                    }
                }

                // Within one part, consecutive steps that RequiresCutWireTransition marks need the
                // wire cut and rethreaded. In two-stage and pass-first sorting such steps are
                // therefore treated like a new-part transition.
                bool needGuideSwitch = twoStageSorting && lastEmittedPartIdx == pi && step > 0 &&
                    RequiresCutWireTransition(parts, globalConfig, traversalPlan[step - 1], traversalPlan[step]);
                bool needPassFirstGuardSwitch = passFirstSorting && lastEmittedPartIdx == pi && step > 0 &&
                    RequiresCutWireTransition(parts, globalConfig, traversalPlan[step - 1], traversalPlan[step]);
                // Any rotary transition kind other than None also forces the transition block,
                // even when the part index stays the same.
                RotaryIndexingTransitionKind rotaryTransitionKind = RotaryIndexing.ResolveTransition(rotaryContext, pi, lastEmittedPartIdx);
                bool needRotarySwitch = rotaryTransitionKind != RotaryIndexingTransitionKind.None;
                bool isNewPartTransition = pi != lastEmittedPartIdx || needGuideSwitch || needPassFirstGuardSwitch || needRotarySwitch;
                // Between slanted die cuts the wire can stay in four-axis mode across parts. This
                // is never done for the first block or when a rotary context is present. The read
                // of traversalPlan[step - 1] needs step > 0, which holds because
                // firstClosedCoordinateBlock only becomes false after the first block.
                bool useFourAxisTransitionMode = isNewPartTransition && !firstClosedCoordinateBlock && rotaryContext == null
                    && CanKeepFourAxisModeBetweenSlantDieCuts(parts, globalConfig, traversalPlan[step - 1], traversalPlan[step]);
                CamPart? previousExecutedPart = lastEmittedPartIdx >= 0 && lastEmittedPartIdx < parts.Count ? parts[lastEmittedPartIdx] : null;
                // A serial cut links the previous part to this one without a cut and rethread
                // cycle. It is excluded for pinned rotary indexing; otherwise
                // CanUseSerialCutTransition decides, using the previous executed part, which may
                // be null.
                bool useSerialCutTransition = isNewPartTransition && !firstClosedCoordinateBlock
                    && rotaryTransitionKind != RotaryIndexingTransitionKind.KeepSlantWireIndex
                    && rotaryTransitionKind != RotaryIndexingTransitionKind.KeepVerticalWireIndex
                    && CanUseSerialCutTransition(globalConfig, previousExecutedPart, part, passIdx);

                CamVector2 firstPathStartPoint = paths[0].GetPointAt(0);
                // The thread point is the part's shared thread point, or the first path's start
                // when it has none. It is then made relative to the origin and becomes the G92
                // position of a two-axis block.
                CamVector2 currentPartThreadPoint = TryGetPartThreadPoint(part, out CamVector2 sharedThreadPoint) ? sharedThreadPoint : firstPathStartPoint;
                double threadStartXInGroup = currentPartThreadPoint.X - globalOrigin.X;
                double threadStartYInGroup = currentPartThreadPoint.Y - globalOrigin.Y;
                string groupRotaryWords = FormatRotaryAxisWordsForG92(rotaryContext, pi);
                // True only on the very last plan step; used to stop a die's final exit segment
                // early.
                bool isFinalPassForTransition = step == traversalPlan.Count - 1;
                // True only on the part's last planned step. It drives the return-to-thread-hole
                // and return-before-cut decisions.
                bool isFinalPassForCompensationOff = lastStepIndexByPart.TryGetValue(pi, out int lastStepIndexForCompensationOff)
                    && step == lastStepIndexForCompensationOff;

                if (isNewPartTransition)
                {
                    if (part.Group != null)
                    {
                        // A group header is written once for each run of consecutive parts in the
                        // same group, showing the first 8 characters of the group Guid and the
                        // inner cavity count. Leaving a group only forgets the last id, so
                        // entering the same group again writes the header again.
                        if (part.Group.Id != lastGroupId)
                        {
                            sb.AppendLine();
                            sb.AppendLine($"( === 零件组 {part.Group.Id.ToString().Substring(0, 8)} " +
                                $"外框+{part.Group.InnerCavities.Count}内孔 === )");
                            lastGroupId = part.Group.Id;
                        }
                    }
                    else if (lastGroupId != null)
                    {
                        lastGroupId = null;
                    }

                    // The condition and H tables are written only when their text differs from the
                    // last one written. They are labelled with the 1-based part number.
                    AppendConditionTableForPartIfChanged(sb, p_cfg, isBq, pi + 1, ref emittedConditionTable);
                    AppendHTableForPartIfChanged(sb, p_cfg, isBq, pi + 1, ref emittedHCompensationTable);

                    // Every block after the first must end the previous cut before starting. The
                    // branch order decides which applies: serial connector, then four-axis hold
                    // across slanted dies, then pinned-slant and pinned-vertical rotary indexing,
                    // then the generic sequence of cut, move and rethread.
                    if (!firstClosedCoordinateBlock)
                    {
                        // Serial connection: flush any deferred post-cut state, restore the
                        // transition feed, forget the four-axis position, then cut the connector
                        // geometry. The connector's length is added to totalCuttingLen through the
                        // ref parameter.
                        if (useSerialCutTransition && part.SerialConnectorFromPrevious != null)
                        {
                            EmitDeferredPostCutBeforeTransition(sb, globalConfig);
                            EmitFourAxisTransitionFeedRestore(sb, globalConfig);
                            currentFourAxisBottomPosition = null;
                            currentFourAxisTopPosition = null;
                            EmitSerialConnector(
                                sb,
                                part.SerialConnectorFromPrevious,
                                globalOrigin,
                                previousExecutedPart?.SerialCutOrder ?? -1,
                                part.SerialCutOrder,
                                ref totalCuttingLen);
                        }
                        else if (useFourAxisTransitionMode)
                        {
                            // Keeping four-axis mode needs the pending post-cut state stored by
                            // the previous four-axis pass. Without that state, generation stops
                            // with an error.
                            if (!hasPendingFourAxisPostCutState)
                                return "; 错误：斜丝穿丝模过渡到达零件边界，但缺少四轴安全退刀。";
                            EmitFourAxisPostCutVerticalize(sb, globalConfig, !isGroupGuideSwitch, true);
                        }
                        else if (rotaryTransitionKind == RotaryIndexingTransitionKind.KeepSlantWireIndex)
                        {
                            // Pinned slant indexing also relies on the stored four-axis post-cut
                            // state. Its post-cut sequence differs from the verticalize path.
                            if (!hasPendingFourAxisPostCutState)
                                return "; 错误：定点斜丝分度到达齿位边界，但缺少四轴安全退刀。";
                            EmitPinnedSlantPostCutBeforeTransition(sb, globalConfig);
                        }
                        else if (rotaryTransitionKind == RotaryIndexingTransitionKind.KeepVerticalWireIndex)
                        {
                            // Pinned vertical indexing expects the previous part to end in plain
                            // two-axis state. Any pending four-axis or taper state is therefore an
                            // error. Otherwise the wire moves straight to the next thread point
                            // without cutting.
                            if (hasPendingFourAxisPostCutState || hasPendingTaperPostCutState)
                                return "; 错误：定点垂直丝分度到达齿位边界时，剪丝后的状态不是两轴状态。";
                            AppendIndexedXyRapid(sb, rotaryContext, pi, lastEmittedPartIdx, threadStartXInGroup, threadStartYInGroup);
                        }
                        else
                        {
                            // Generic transition. A pending four-axis state is verticalized.
                            // Otherwise the wire is cut, except at the group guide switch, and the
                            // two-axis post-cut sequence is written. Either way, an indexed XY
                            // move to the new thread point follows.
                            if (hasPendingFourAxisPostCutState)
                            {
                                EmitFourAxisPostCutVerticalize(sb, globalConfig, !isGroupGuideSwitch, false);
                            }
                            else
                            {
                                if (!isGroupGuideSwitch)
                                    AppendCutWireOrManualPause(sb, p_cfg);
                                EmitTwoAxisPostCutBeforeTransition(sb, globalConfig);
                            }
                            AppendIndexedXyRapid(sb, rotaryContext, pi, lastEmittedPartIdx, threadStartXInGroup, threadStartYInGroup);
                            // Two-axis parts are rethreaded here. Four-axis parts rethread later
                            // in their own block, and their stored position is set to the thread
                            // point so that the later rapid is skipped when nothing needs to move.
                            if (!isFourAxisPart)
                            {
                                AppendRethreadOrManualPause(sb, p_cfg);
                                currentFourAxisBottomPosition = null;
                                currentFourAxisTopPosition = null;
                            }
                            else
                            {
                                currentFourAxisBottomPosition = currentPartThreadPoint;
                                currentFourAxisTopPosition = currentPartThreadPoint;
                            }
                        }
                    }

                    // Only the first block writes the rotary indexing move here. In pinned-slant
                    // mode the indexing move comes after the four-axis positioning further down.
                    if (firstClosedCoordinateBlock && rotaryContext != null)
                    {
                        RotaryIndexing.AppendIndexingMoveIfNeeded(sb, rotaryContext, pi, lastEmittedPartIdx);
                    }

                    // Block header with the 1-based part number padded to three digits and a
                    // sequence number padded to four; for example pi=4 gives P005 and N0005. The
                    // Pass suffix appears only in rough/finish sorting, and only for parts that
                    // are not no-core.
                    string passMark = (passFirstSorting || twoStageSorting) && !IsNoCorePart(part) ? $" Pass{sortedVisitCounterForGuard}" : "";
                    sb.AppendLine($"\n( P{(pi + 1).ToString("D3")} Type={(isDiePart ? "DIE" : "PUNCH")}{passMark} --------- );");
                    sb.AppendLine($"N{(pi + 1).ToString("D4")};");

                    bool autoWiringMode = p_cfg.SupportsAutoThreading;
                    // Any start-wire codes come before the work offset and G90 on the two-axis G92
                    // line.
                    string avoidCollisionMove = string.IsNullOrWhiteSpace(startWireCodes) ? workOffset + "G90" : startWireCodes + " " + workOffset + "G90";

                    if (isFourAxisPart)
                    {
                        CamPolyline? topUpdatePath = part.TopPaths != null && part.TopPaths.Count > 0 ? part.TopPaths[0] : null;
                        // For four-axis parts the G92 point is the bottom thread point, and U and
                        // V are set to zero on the same line; G61 then selects exact-stop mode.
                        // Both lines are skipped in pinned-slant mode and in four-axis transition
                        // mode, where the previous coordinate system is kept.
                        ResolveFourAxisThreadPoints(part, paths[0], topUpdatePath, out CamVector2 bottomThreadPoint, out CamVector2 topThreadPoint);
                        threadStartXInGroup = bottomThreadPoint.X - globalOrigin.X;
                        threadStartYInGroup = bottomThreadPoint.Y - globalOrigin.Y;
                        bool usePinnedSlantFourAxisPolicy = rotaryTransitionKind == RotaryIndexingTransitionKind.KeepSlantWireIndex;
                        if (!usePinnedSlantFourAxisPolicy && !useFourAxisTransitionMode)
                        {
                            sb.AppendLine($"{workOffset}G90G92X{FormatNcCoord(threadStartXInGroup)}Y{FormatNcCoord(threadStartYInGroup)}U0.V0.{groupRotaryWords};");
                            sb.AppendLine("G61;");
                        }
                        // A four-axis rapid is written only when no position is known, or when the
                        // stored bottom or top position differs from the new thread points by more
                        // than 1e-4.
                        if (!currentFourAxisBottomPosition.HasValue || !currentFourAxisTopPosition.HasValue ||
                            CamVector2.DistanceSquared(currentFourAxisBottomPosition.Value, bottomThreadPoint) > 1e-8f ||
                            CamVector2.DistanceSquared(currentFourAxisTopPosition.Value, topThreadPoint) > 1e-8f)
                        {
                            EmitFourAxisRapidPosition(sb, bottomThreadPoint, topThreadPoint, globalOrigin);
                        }
                        currentFourAxisBottomPosition = bottomThreadPoint;
                        currentFourAxisTopPosition = topThreadPoint;
                        if (usePinnedSlantFourAxisPolicy && rotaryContext != null)
                        {
                            RotaryIndexing.AppendIndexingMoveIfNeeded(sb, rotaryContext, pi, lastEmittedPartIdx);
                        }
                        // Pinned slant keeps the wire threaded. Otherwise the part is rethreaded
                        // with the automatic rethread code, or with a manual pause followed by the
                        // start-wire codes.
                        if (!usePinnedSlantFourAxisPolicy)
                        {
                            if (autoWiringMode) sb.AppendLine(NormalizeNcCode(FixedAwtRethreadCode));
                            else
                            {
                                sb.AppendLine(NormalizeNcCode(ResolveManualPauseCode(p_cfg)));
                                AppendOptionalNcCode(sb, startWireCodes);
                            }
                        }
                    }
                    else
                    {
                        // Pinned vertical indexing keeps the current coordinate system, so no G92
                        // line is written.
                        if (rotaryTransitionKind != RotaryIndexingTransitionKind.KeepVerticalWireIndex)
                        {
                            sb.AppendLine($"{avoidCollisionMove}G92X{FormatNcCoord(threadStartXInGroup)}Y{FormatNcCoord(threadStartYInGroup)}{groupRotaryWords};");
                        }
                        currentFourAxisBottomPosition = null;
                        currentFourAxisTopPosition = null;
                    }

                    // Only the very first two-axis block rethreads here; later blocks rethreaded
                    // during their transition.
                    if (!isFourAxisPart && firstClosedCoordinateBlock)
                    {
                        AppendRethreadOrManualPause(sb, p_cfg);
                    }

                    // From now on every part change needs a transition, and this part becomes the
                    // reference for the next one.
                    firstClosedCoordinateBlock = false;
                    lastEmittedPartIdx = pi;

                    if (!lastPartCanceledCompForClosed.ContainsKey(pi)) lastPartCanceledCompForClosed[pi] = false;
                }

                // Four-axis no-core stage 3 parts are written entirely by
                // TryEmitFourAxisNoCoreStage3Segment. This branch only picks the condition line
                // and compensation words around that call, records the post-cut state, and then
                // skips the generic pass code with continue.
                if (fourAxisNoCoreStage3Part)
                {
                    string stage3DoubleLockComp = string.Empty;
                    string stage3ExitNominalComp = string.Empty;
                    // A compensation string that an earlier pass stored for this pass takes
                    // priority. It is removed so that it is used only once.
                    bool hasPendingStage3Entry = noCoreStage3LeadInEntryByPart.TryGetValue((pi, passIdx), out string? pendingStage3Entry);
                    if (hasPendingStage3Entry)
                    {
                        stage3DoubleLockComp = pendingStage3Entry ?? string.Empty;
                        noCoreStage3LeadInEntryByPart.Remove((pi, passIdx));
                    }

                    bool requiresStage3;
                    int currentStage3LogicalIndex;
                    // requiresStage3 is true for a stage 3 main pass and yields its logical index.
                    // requiresLeadInAtExit is true when this pass ends by leading into a later
                    // main pass. leadInWasPreparedOnLocalEntry is true when the previous path
                    // already led into this pass.
                    requiresStage3 = TryResolveFourAxisNoCoreStage3MainPassLogicalIndex(part, passIdx, p_cfg, out currentStage3LogicalIndex);
                    bool requiresLeadInAtExit;
                    int leadInTargetMainPass;
                    int leadInTargetLogicalIndex;
                    requiresLeadInAtExit = TryResolveFourAxisNoCoreStage3LeadInTargetMainPass(part, passIdx, p_cfg, out leadInTargetMainPass, out leadInTargetLogicalIndex);

                    bool leadInWasPreparedOnLocalEntry;
                    int entryLeadInTargetMainPass;
                    int entryLeadInTargetLogicalIndex;
                    leadInWasPreparedOnLocalEntry = passIdx > 0
                        && TryResolveFourAxisNoCoreStage3LeadInTargetMainPass(
                            part,
                            passIdx - 1,
                            p_cfg,
                            out entryLeadInTargetMainPass,
                            out entryLeadInTargetLogicalIndex)
                        && entryLeadInTargetMainPass == passIdx;

                    bool deferThreadToCurrentFourAxisEnd;
                    int pendingEndThreadHoleIndex;
                    // The thread step is deferred to this pass's end when it is the last plan
                    // step, when the next step needs a cut-wire transition, or when it is the
                    // part's last planned pass (falling back to the last path index).
                    // Short-circuiting keeps step + 1 from being read on the last step.
                    deferThreadToCurrentFourAxisEnd = step == traversalPlan.Count - 1
                        || RequiresCutWireTransition(parts, globalConfig, traversalPlan[step], traversalPlan[step + 1])
                        || (lastPassIndexByPart.TryGetValue(pi, out int stage3LastPassIndex)
                            ? passIdx == stage3LastPassIndex
                            : passIdx == paths.Count - 1);
                    bool requestAtEndReturnViaThreadHole;
                    // Returning through the thread hole needs the flag on either config, the
                    // part's last planned step, and vertices after ContourEndIndex. The hole index
                    // is then passed to the segment writer; otherwise -1 is passed.
                    requestAtEndReturnViaThreadHole = isFinalPassForCompensationOff
                        && (p_cfg.ReturnToThreadingHoleBeforeCut || globalConfig.ReturnToThreadingHoleBeforeCut)
                        && passPath.ContourEndIndex >= 0
                        && passPath.NumberOfVertices - 1 > passPath.ContourEndIndex;
                    bool returnsToThreadingHole = p_cfg.ReturnToThreadingHoleBeforeCut || globalConfig.ReturnToThreadingHoleBeforeCut;
                    pendingEndThreadHoleIndex = requestAtEndReturnViaThreadHole ? passPath.ContourEndIndex : -1;

                    // The first time a part needs neither stage 3 nor a lead-in, the logical pass
                    // 0 condition is written. Compensation is taken from the path whose logical
                    // index is 0 (the current path if none matches), with offset H000.
                    if (!noCorePass0Emitted.Contains(pi) && !requiresStage3 && !requiresLeadInAtExit)
                    {
                        string pass0Condition = ResolvePassConditionCode(p_cfg, isBq, baseConditionCode, 0, false, false);
                        if (!string.IsNullOrWhiteSpace(pass0Condition)) sb.AppendLine($"{pass0Condition};");
                        noCorePass0Emitted.Add(pi);
                        CamPolyline compSourcePass0 = passPath;
                        for (int compSourceIdx = 0; compSourceIdx < paths.Count; compSourceIdx++)
                        {
                            if (!TryResolveFourAxisNoCoreStage3MainPassLogicalIndex(part, compSourceIdx, p_cfg, out int sourceLogicalIndex)) continue;
                            if (sourceLogicalIndex == 0)
                            {
                                compSourcePass0 = paths[compSourceIdx];
                                break;
                            }
                        }
                        stage3DoubleLockComp = ResolveFourAxisNoCoreStage3CompCommand(p_cfg, compSourcePass0) + "H000";
                    }

                    // A stage 3 pass entered without a prepared lead-in gets its own condition and
                    // H code from its logical index. The pass is also marked in
                    // noCorePass0Emitted, so the pass 0 branch above never runs for this part
                    // afterwards.
                    if (requiresStage3 && !leadInWasPreparedOnLocalEntry && !hasPendingStage3Entry)
                    {
                        string stage3Condition = ResolvePassConditionCode(p_cfg, isBq, baseConditionCode, currentStage3LogicalIndex, false, false);
                        if (!string.IsNullOrWhiteSpace(stage3Condition)) sb.AppendLine($"{stage3Condition};");
                        noCorePass0Emitted.Add(pi);
                        int stage3HCode = ResolvePassHCode(isBq, baseHCode, currentStage3LogicalIndex);
                        string currentStage3Comp = ResolveFourAxisNoCoreStage3CompCommand(p_cfg, passPath);
                        stage3DoubleLockComp = $"{currentStage3Comp}H{stage3HCode:D3}";
                    }
                    else if (requiresLeadInAtExit)
                    {
                        // A lead-in at the exit enters with H000, using the target pass's
                        // condition and compensation side. It also builds the nominal H code,
                        // which is stored after the segment is written so that the target pass
                        // enters with it.
                        string entryCondition = ResolvePassConditionCode(p_cfg, isBq, baseConditionCode, leadInTargetLogicalIndex, false, false);
                        if (!string.IsNullOrWhiteSpace(entryCondition)) sb.AppendLine($"{entryCondition};");
                        noCorePass0Emitted.Add(pi);
                        int leadInHCode = ResolvePassHCode(isBq, baseHCode, leadInTargetLogicalIndex);
                        string leadInCompCommand = ResolveFourAxisNoCoreStage3CompCommand(p_cfg, paths[leadInTargetMainPass]);
                        stage3DoubleLockComp = leadInCompCommand + "H000";
                        stage3ExitNominalComp = $"{leadInCompCommand}H{leadInHCode:D3}";
                    }

                    if (!TryEmitFourAxisNoCoreStage3Segment(
                            sb,
                            part,
                            p_cfg,
                            pi,
                            passIdx,
                            stage3DoubleLockComp,
                            pendingEndThreadHoleIndex,
                            globalOrigin,
                            ref totalCuttingLen,
                            out CamVector2 fourAxisNoCoreBottomCutEnd,
                            out CamVector2 fourAxisNoCoreTopCutEnd,
                            out string fourAxisNoCoreFailureReason))
                    {
                        // On failure, the helper's reason text is returned as the whole output.
                        return fourAxisNoCoreFailureReason;
                    }
                    if (requiresLeadInAtExit && !string.IsNullOrEmpty(stage3ExitNominalComp))
                    {
                        noCoreStage3LeadInEntryByPart[(pi, leadInTargetMainPass)] = stage3ExitNominalComp;
                    }

                    // Deferred state: the post-cut moves start where the cut ended. Without a
                    // return to the thread hole, both the bottom and top targets become the
                    // nominal bottom thread point. The cut code is the automatic pause code, or a
                    // formatted manual pause with its comment.
                    if (deferThreadToCurrentFourAxisEnd)
                    {
                        hasPendingFourAxisPostCutState = true;
                        pendingFourAxisEndMode = true;
                        pendingFourAxisStartBottom = fourAxisNoCoreBottomCutEnd;
                        pendingFourAxisStartTop = fourAxisNoCoreTopCutEnd;
                        pendingFourAxisBottom = fourAxisNoCoreBottomCutEnd;
                        pendingFourAxisTop = fourAxisNoCoreTopCutEnd;
                        if (!returnsToThreadingHole)
                        {
                            ResolveFourAxisThreadPoints(part, passPath, null, out CamVector2 nominalBottomEnd, out _);
                            pendingFourAxisBottom = nominalBottomEnd;
                            pendingFourAxisTop = nominalBottomEnd;
                        }
                        pendingFourAxisStopCodes = FixedWireStopCodes;
                        pendingFourAxisCutCode = p_cfg.SupportsAutoThreading
                            ? FixedAwtPauseCode
                            : FormatManualPauseLine(NormalizeNcCode(ResolveManualPauseCode(p_cfg)), GetManualCutWireComment(p_cfg));
                        pendingFourAxisReturnBeforeCut = false;
                        pendingFourAxisReturnViaBeforeCut = false;
                        // Compensation counts as already cancelled only when the thread-hole
                        // return was requested at the end of this pass.
                        pendingFourAxisCompensationCanceledBeforeCut = requestAtEndReturnViaThreadHole;
                        pendingFourAxisSkipPostCutVerticalize = false;
                    }
                    lastPartCanceledCompForClosed[pi] = false;
                    continue;
                }

                // The part's reference direction comes from its first path: an explicit
                // ContourDirIsCCW wins, and otherwise a positive signed area means
                // counter-clockwise.
                bool? ccwOverride = paths[0].ContourDirIsCCW;
                bool originalCCW = ccwOverride.HasValue ? ccwOverride.Value : (paths[0].Area > 0);
                // Main cut plus skims. Logical counters below this value are main layers, and
                // higher counters are residual passes that are mapped back further down.
                int maxSkimLayers = p_cfg.SkimCount + 1;
                // Starts from whatever the part's previous pass recorded. Any cancel move written
                // in this pass resets it to false.
                bool cancelCompOnLastPassForClosed = lastPartCanceledCompForClosed.ContainsKey(pi) && lastPartCanceledCompForClosed[pi];
                CamPolyline? topPath = null;
                if (isFourAxisPart && part.TopPaths != null && passIdx < part.TopPaths.Count)
                {
                    topPath = part.TopPaths[passIdx];
                }
                // True when this is the last plan step or the next step needs a cut-wire
                // transition, which means the wire is cut after this pass.
                bool isLocalFinalPassForTransition = step == traversalPlan.Count - 1
                    || RequiresCutWireTransition(parts, globalConfig, traversalPlan[step], traversalPlan[step + 1]);

                // Two-stage die taper passes in rough-only scope record where their first-stage
                // cancel ends (counter 0). Later passes of the same part reuse that point as their
                // cancel target when they end before a wire cut, unless a return to the thread
                // hole is requested.
                bool isTwoStageResidualExecution = twoStageSorting
                    && globalConfig.NcPassOutputScope == NcPassOutputScope.RoughOnly
                    && !isFourAxisPart
                    && emitTaperCommands
                    && p_cfg.Type == PartType.Die
                    && IsTwoStageFirstStagePass(part, passIdx);
                bool recordResidualContinuation = isTwoStageResidualExecution && sortedVisitCounterForGuard == 0;
                CamVector2 residualContinuationPoint = CamVector2.Zero;
                bool useResidualContinuation = isTwoStageResidualExecution && sortedVisitCounterForGuard > 0
                    && isLocalFinalPassForTransition
                    && !p_cfg.ReturnToThreadingHoleBeforeCut && !globalConfig.ReturnToThreadingHoleBeforeCut
                    && twoStageContinuationPointByPart.TryGetValue(pi, out residualContinuationPoint);
                // For the final skim of a two-stage die on the wire-cut step, the open-path cancel
                // moves below go to the path's controller exit point.
                bool residualFinalUsesControllerExit = twoStageSorting && p_cfg.Type == PartType.Die
                    && sortedVisitCounterForGuard == maxSkimLayers - 1
                    && isLocalFinalPassForTransition
                    && passPath.ControllerExitOuterPoint.HasValue;

                // This is the part's final pass if the wire is cut after it, or if it is the
                // part's last planned pass.
                bool isPartFinalPass = isLocalFinalPassForTransition
                    || (lastPassIndexByPart.TryGetValue(pi, out int lastPassIndex) ? passIdx == lastPassIndex : passIdx == paths.Count - 1);
                bool dieExitNeedsExplicitEnd = isDiePart && isPartFinalPass;
                bool compensationCanceledAtExit = false;
                bool exitEndsOnCancelTarget = false;
                // Passed to BuildPostCutCancelCompTarget for every cancel target built in this
                // pass.
                float postCutCancelCompLength = ResolvePostCutCancelCompLength(p_cfg);
                // Residual counters map back by subtracting maxSkimLayers. Example: SkimCount 2
                // gives 3 layers, so counter 4 maps to logical index 1. An open path's own
                // OpenLogicalIndex overrides this mapping.
                int logicalIndexInMain = sortedVisitCounterForGuard < maxSkimLayers ? sortedVisitCounterForGuard : sortedVisitCounterForGuard - maxSkimLayers;
                if (!passPath.IsClosed && passPath.OpenLogicalIndex >= 0) logicalIndexInMain = passPath.OpenLogicalIndex;
                int passHCode = ResolvePassHCode(isBq, baseHCode, logicalIndexInMain);
                // Open split remainders can use the lead condition; ResolvePassConditionCode makes
                // that choice.
                bool openSplitRemainingUsesLeadCondition = !passPath.IsClosed && passPath.OpenUseLeadCondition;
                string passCondLine = ResolvePassConditionCode(
                    p_cfg,
                    isBq,
                    baseConditionCode,
                    logicalIndexInMain,
                    isDieRemainingMainPass,
                    openSplitRemainingUsesLeadCondition);

                bool isPunchPart = p_cfg.Type == PartType.Punch;
                // Choosing the compensation side. Open paths carry an explicit side: left gives
                // G41, right gives G42. Closed dies use the path direction, and CCW gives G41.
                // Punch main layers alternate direction, with even counters keeping the original,
                // and CCW gives G42. In rough/finish sorting, later layers prefer the path's own
                // flag. Example: a punch with original CCW, counter 1 and Standard sorting turns
                // CW, so G41.
                bool? openCompIsLeft = passPath.IsClosed ? null : passPath.OpenCompIsLeft;
                bool contourIsCCW = false;
                if (!openCompIsLeft.HasValue)
                {
                    if (isDiePart)
                    {
                        contourIsCCW = passPath.ContourDirIsCCW.GetValueOrDefault(originalCCW);
                    }
                    else if (sortedVisitCounterForGuard < maxSkimLayers)
                    {
                        bool alternatingCCW = sortedVisitCounterForGuard % 2 == 0 ? originalCCW : !originalCCW;
                        contourIsCCW = !IsRoughFinishSorting(globalConfig.NcSortingMode) || sortedVisitCounterForGuard <= 0
                            ? alternatingCCW
                            : passPath.ContourDirIsCCW.GetValueOrDefault(alternatingCCW);
                    }
                    else
                    {
                        contourIsCCW = passPath.ContourDirIsCCW.GetValueOrDefault(originalCCW);
                    }
                }
                string compLine = openCompIsLeft.HasValue
                    ? (openCompIsLeft.Value ? "G41" : "G42")
                    : isPunchPart
                        ? (contourIsCCW ? "G42" : "G41")
                        : (contourIsCCW ? "G41" : "G42");

                // One-way open skims restart at the path start. The wire is cut, moved with M05G00
                // to the start (with the top XY after ':' for four-axis parts), and rethreaded
                // before the pass.
                if (!passPath.IsClosed && p_cfg.OpenSkimMode == OpenSkimMode.OneWay && sortedVisitCounterForGuard > 0)
                {
                    CamVector2 oneWayStart = passPath.GetPointAt(0);
                    double oneWayStartX = oneWayStart.X - globalOrigin.X;
                    double oneWayStartY = oneWayStart.Y - globalOrigin.Y;
                    AppendCutWireOrManualPause(sb, p_cfg);
                    if (isFourAxisPart)
                    {
                        CamVector2 oneWayTopStart = oneWayStart;
                        if (topPath != null && topPath.NumberOfVertices > 0)
                            oneWayTopStart = topPath.GetPointAt(0);
                        double oneWayTopX = oneWayTopStart.X - globalOrigin.X;
                        double oneWayTopY = oneWayTopStart.Y - globalOrigin.Y;
                        sb.AppendLine($"M05G00X{FormatNcCoord(oneWayStartX)}Y{FormatNcCoord(oneWayStartY)}:G00X{FormatNcCoord(oneWayTopX)}Y{FormatNcCoord(oneWayTopY)};");
                    }
                    else
                    {
                        sb.AppendLine($"M05G00X{FormatNcCoord(oneWayStartX)}Y{FormatNcCoord(oneWayStartY)};");
                    }
                    AppendRethreadOrManualPause(sb, p_cfg);
                }
                // The condition line comes after any one-way repositioning, so it applies to the
                // pass itself.
                if (!string.IsNullOrEmpty(passCondLine)) sb.AppendLine($"{passCondLine};");

                // A closed final pass with vertices after ContourEndIndex ends at its tail point
                // instead of returning to its start.
                bool hasContourTailEnd = passPath.IsClosed && isPartFinalPass &&
                    passPath.ContourEndIndex >= 0 && passPath.NumberOfVertices - 1 > passPath.ContourEndIndex;
                // segCount sets how many segments the loop writes. With a separate tail exit it
                // runs up to the start of the tail exit. With a contour tail it covers all
                // segments up to the last vertex. Otherwise GetNcSegmentCount decides.
                bool canUseContourExitAsStart = TryResolvePostContourCutTailSegment(passPath, out int tailExitStartSegmentIndex);
                bool hasTailExitMove = isPartFinalPass && canUseContourExitAsStart && !PostContourTailEndsAtThreadPoint(part, passPath, topPath);
                int tailExitStartPointIndex = hasTailExitMove ? tailExitStartSegmentIndex + 1 : -1;
                int segCount = hasTailExitMove
                    ? tailExitStartPointIndex
                    : hasContourTailEnd
                        ? passPath.NumberOfVertices - 1
                        : GetNcSegmentCount(passPath);
                bool usesNoCoreBody = IsNoCorePart(part) || passPath.HasLocalNoCoreBody;
                MainWindow.RuntimeSyncMapContext? explicitBotToTopSyncMap = null;
                MainWindow.RuntimeSyncMapContext? explicitTopToBotSyncMap = null;
                bool hasExplicitPreviewSyncMap = false;
                // Four-axis passes need a top path. Without explicit sync maps, the paired top
                // segment count, capped the same way as segCount, must equal segCount. Otherwise
                // generation stops with an error naming the 1-based part and pass.
                if (isFourAxisPart)
                {
                    if (topPath == null)
                        return $"; 错误：零件 {pi + 1} 的第 {passIdx + 1} 刀缺少四轴上层轨迹。";
                    int pairedTopNcSegmentCount = GetPairedTopNcSegmentCount(passPath, topPath);
                    if (hasTailExitMove)
                    {
                        pairedTopNcSegmentCount = Math.Min(pairedTopNcSegmentCount, tailExitStartPointIndex);
                    }
                    else if (hasContourTailEnd)
                    {
                        pairedTopNcSegmentCount = Math.Min(pairedTopNcSegmentCount, topPath.NumberOfVertices - 1);
                    }
                    hasExplicitPreviewSyncMap = TryBuildExplicit4AxisRuntimeSyncMaps(
                        part,
                        passPath,
                        topPath,
                        out explicitBotToTopSyncMap,
                        out explicitTopToBotSyncMap);
                    if (!hasExplicitPreviewSyncMap
                        && pairedTopNcSegmentCount != segCount)
                    {
                        return $"; 错误：零件 {pi + 1} 的第 {passIdx + 1} 刀存在四轴 XY/UV 段不匹配。";
                    }
                }

                // For open paths, a ContourEndIndex inside the written range marks the segment
                // where exit handling starts. A post-contour tail exit overrides it when present.
                int exitBreakIndex = -1;
                bool hasExitBreak = false;
                if (!passPath.IsClosed && segCount > 0)
                {
                    int explicitSourceEndBreakPoint = passPath.ContourEndIndex;
                    if (explicitSourceEndBreakPoint >= 0 && explicitSourceEndBreakPoint < segCount)
                    {
                        exitBreakIndex = explicitSourceEndBreakPoint;
                        hasExitBreak = true;
                    }
                }
                if (hasTailExitMove && tailExitStartSegmentIndex >= 0 && tailExitStartSegmentIndex < segCount)
                {
                    exitBreakIndex = tailExitStartSegmentIndex;
                    hasExitBreak = true;
                }
                CamVector2? bottomExitThreadTarget = null;
                CamVector2? topExitThreadTarget = null;
                // Software-compensated two-axis open paths without an exit break pass the part's
                // thread point to BuildPostCutCancelCompTarget as the exit target for both bottom
                // and top.
                if (p_cfg.CompensationMode != PathCompensationMode.ControllerH && !isFourAxisPart
                    && !passPath.IsClosed && !hasExitBreak && segCount > 0
                    && TryGetPartThreadPoint(part, out CamVector2 openExitThreadPoint))
                {
                    bottomExitThreadTarget = openExitThreadPoint;
                    topExitThreadTarget = openExitThreadPoint;
                }
                // In single-pause mode, open-path pause indices and all per-segment pause sets are
                // switched off, so only the boundary pause remains.
                int openPauseBreakPoint = !useSingleRoughFinishPause && !passPath.IsClosed ? passPath.OpenPauseIndex : -1;

                HashSet<int> customPauseBreakPoints = useSingleRoughFinishPause ? new HashSet<int>() : GetCustomPauseIndices(passPath);
                HashSet<int> antiDropBreakPoints = useSingleRoughFinishPause ? new HashSet<int>() : GetPauseEventIndices(passPath, MachineEventReason.AntiDrop);
                HashSet<int> cleanupBreakPoints = useSingleRoughFinishPause ? new HashSet<int>() : GetPauseEventIndices(passPath, MachineEventReason.PassTransition);
                HashSet<int> tabBreakPoints = useSingleRoughFinishPause ? new HashSet<int>() : GetPauseEventIndices(passPath, MachineEventReason.TabHandlingPause);
                // isDieMainEndPause is true on pass 0 when pass 1 is a remaining die main pass and
                // this is not the boundary step. isDieCutSlugPause is true when the slug pause is
                // disabled and a pass-end anti-drop event is a die main end pause. Either one
                // excludes the legacy end marker.
                bool isDieMainEndPause = passIdx == 0 && IsDiePreCutRemainingMainPass(part, 1) && step != roughFinishBoundaryPreviousStep;
                bool isDieCutSlugPause = isDiePart && !p_cfg.DieTakeSlugPauseEnabled
                    && passPath.Events.Any(e => e.Reason == MachineEventReason.AntiDrop
                        && e.Anchor.Domain == PathAnchorDomain.PassEnd
                        && IsDieMainEndPauseEvent(e));
                bool hasLegacyEndMarker = !useSingleRoughFinishPause && !isDieMainEndPause && !isDieCutSlugPause
                    && HasPauseEventAtPassEnd(passPath, MachineEventReason.AntiDrop, segCount);
                // The rough/finish transition pause is either the single boundary pause or a
                // pass-transition event at segCount. Tab pauses apply only outside single-pause
                // mode.
                bool isRoughFinishTransitionPause = useSingleRoughFinishPause
                    ? step == roughFinishBoundaryPreviousStep
                    : HasPauseEventAtPassEnd(passPath, MachineEventReason.PassTransition, segCount);
                bool isTabMarkerPause = !useSingleRoughFinishPause
                    && HasPauseEventAtPassEnd(passPath, MachineEventReason.TabHandlingPause, segCount);
                Dictionary<int, string> cornerDwellEvents = GetCornerDwellEvents(passPath);
                // Taper direction words: a non-negative angle uses G52 with G41 and G51 with G42,
                // a negative angle uses the reverse, and die parts swap the result. Example: a
                // punch at +1.5 degrees with G42 gives G51, and the same settings on a die give
                // G52.
                string taperGCode = "G51";
                double taperAngleAbsoluteDeg = Math.Abs(part.TaperAngle);
                if (emitTaperCommands)
                {
                    taperGCode = part.TaperAngle >= 0 ? (compLine == "G41" ? "G52" : "G51") : (compLine == "G41" ? "G51" : "G52");
                    if (isDiePart) taperGCode = taperGCode == "G51" ? "G52" : "G51";
                }

                // A pass has a lead-in when it is closed or its contour starts after vertex 0.
                // Open later passes without a lead-in check whether they start more than 1e-4 away
                // from the previous pass's end. Such a cross-skim jump needs a move with
                // compensation offset zero.
                bool hasLeadInSegment = passPath.IsClosed || passPath.ContourStartIndex > 0;
                bool isCrossSkimJump = false;
                if (!hasLeadInSegment &&
                    !passPath.IsClosed &&
                    sortedVisitCounterForGuard > 0 &&
                    p_cfg.OpenSkimMode != OpenSkimMode.OneWay &&
                    passPath.NumberOfVertices > 0)
                {
                    var prevPath = paths[passIdx - 1];
                    if (prevPath != null && prevPath.NumberOfVertices > 0)
                    {
                        CamVector2 prevEnd = prevPath.GetPointAt(prevPath.NumberOfVertices - 1);
                        CamVector2 curStart = passPath.GetPointAt(0);
                        isCrossSkimJump = CamVector2.DistanceSquared(prevEnd, curStart) > 1e-8;
                    }
                }

                // Two-axis no-core parts allow such a jump only inside the already cleared bridge,
                // whose width is the larger of 0.05 and NoCoreKerf, plus 1e-6. Example: with a
                // kerf of 0.2, a 0.25 jump aborts generation.
                if (isCrossSkimJump && p_cfg.EnableNoCore && !isFourAxisPart)
                {
                    CamVector2 previousEnd = paths[passIdx - 1].GetPointAt(paths[passIdx - 1].NumberOfVertices - 1);
                    CamVector2 currentStart = passPath.GetPointAt(0);
                    double transitionLength = CamVector2.Distance(previousEnd, currentStart);
                    double maxClearedBridge = Math.Max(0.05, p_cfg.NoCoreKerf);
                    if (transitionLength > maxClearedBridge + 1e-6)
                    {
                        return $"; 错误：零件 {pi + 1} 的第 {passIdx + 1} 刀存在不安全的二维无芯刀次过渡：" +
                            $"过渡长度 {transitionLength:F4} mm 超过已清除桥接范围 {maxClearedBridge:F4} mm。";
                    }
                }

                // Two-stage residual passes without a lead-in can take an approach target from the
                // previous path. A leading arc (bulge above 1e-6) turns off the rapid-style flag,
                // so the first segment is written as a cut.
                CamVector2? twoStageResidualLeadInTarget = null;
                bool twoStageResidualLeadInRapid = false;
                if (!hasLeadInSegment && !isFourAxisPart
                    && p_cfg.CompensationMode != PathCompensationMode.ControllerH
                    && twoStageSorting
                    && sortedVisitCounterForGuard >= maxSkimLayers && sortedVisitCounterForGuard > 0
                    && passPath.NumberOfVertices >= 2
                    && TryGetTwoStageResidualLeadInTarget(paths[passIdx - 1], passPath, out CamVector2 residualLeadInTarget, out bool residualLeadInRapid))
                {
                    twoStageResidualLeadInTarget = residualLeadInTarget;
                    twoStageResidualLeadInRapid = residualLeadInRapid;
                    if (Math.Abs(passPath.GetBulgeAt(0)) > 1e-6)
                        twoStageResidualLeadInRapid = false;
                }

                // Passed to EmitPassEndPauseEvents for open paths that pause at their end.
                bool openCutStartsFromRemoteSeam = !useSingleRoughFinishPause && !passPath.IsClosed && passPath.OpenPauseAtEnd;
                int logicalContourStart = passPath.ContourStartIndex;
                // A logical contour start counts only from vertex 2 onward and must lie inside the
                // path.
                bool hasLogicalContourStart = logicalContourStart >= 2 && logicalContourStart < passPath.NumberOfVertices;
                bool proactiveTwoStageThreadEntry = passPath.PreserveThreadGuideLeadInForNc;
                // In rough/finish sorting, a later pass keeps its thread-guide lead-in when it
                // starts at the thread point and its vertex 1 is neither the thread point nor the
                // logical entry, but matches an earlier pass's exit continuation (its controller
                // exit point, or its tail end). The flag can also be preset on the path.
                if (!proactiveTwoStageThreadEntry
                    && IsRoughFinishSorting(globalConfig.NcSortingMode)
                    && sortedVisitCounterForGuard > 0
                    && hasLogicalContourStart
                    && TryGetPartThreadPoint(part, out CamVector2 logicalThreadPoint)
                    && CamVector2.DistanceSquared(passPath.GetPointAt(0), logicalThreadPoint) <= 1e-8f)
                {
                    CamVector2 successorRecord = passPath.GetPointAt(1);
                    CamVector2 displacedLogicalEntry = passPath.GetPointAt(logicalContourStart);
                    if (CamVector2.DistanceSquared(successorRecord, logicalThreadPoint) > 1e-8f
                        && CamVector2.DistanceSquared(successorRecord, displacedLogicalEntry) > 1e-8f)
                    {
                        for (int previousPassIndex = 0; previousPassIndex < passIdx; previousPassIndex++)
                        {
                            var previousPath = paths[previousPassIndex];
                            CamVector2? previousContinuation = previousPath.ControllerExitOuterPoint;
                            if (!previousContinuation.HasValue && previousPath.ContourEndIndex >= 0
                                && previousPath.NumberOfVertices - 1 > previousPath.ContourEndIndex)
                            {
                                previousContinuation = previousPath.GetPointAt(previousPath.NumberOfVertices - 1);
                            }
                            if (previousContinuation.HasValue
                                && CamVector2.DistanceSquared(successorRecord, previousContinuation.Value) <= 1e-8f)
                            {
                                proactiveTwoStageThreadEntry = true;
                                break;
                            }
                        }
                    }
                }
                // Otherwise, eligible two-axis closed-side passes go straight from the thread
                // point to the logical contour entry with compensation off, instead of following
                // the lead-in vertices.
                bool walkToLogicalContourStart = !isFourAxisPart
                    && !isResidualForFourAxisGuard
                    && !proactiveTwoStageThreadEntry
                    && !openCompIsLeft.HasValue
                    && hasLeadInSegment
                    && hasLogicalContourStart
                    && segCount > 1;
                // ControllerH open exits end at the controller exit outer point. Without one, they
                // end at the vertex after the post-contour tail segment, or at the last vertex if
                // there is no tail segment. Segments after the exit break are skipped.
                bool hasControllerHOpenExit = p_cfg.CompensationMode == PathCompensationMode.ControllerH && !passPath.IsClosed && hasExitBreak
                    && (passPath.ControllerExitOuterPoint.HasValue
                        || (passPath.ContourEndIndex >= 0 && passPath.NumberOfVertices - 1 > passPath.ContourEndIndex));
                CamVector2 controllerHOpenOutputEnd = !hasControllerHOpenExit
                    ? CamVector2.Zero
                    : passPath.ControllerExitOuterPoint ?? passPath.GetPointAt(TryResolvePostContourCutTailSegment(passPath, out int controllerExitTailSegment)
                        ? controllerExitTailSegment + 1
                        : passPath.NumberOfVertices - 1);

                // Each segment takes the taper zone of the source edge closest to its midpoint,
                // and segments before the contour start get -1. Distance uses the projection
                // clamped to [0,1]. Example: edge (0,0)-(10,0) and midpoint (12,3) give t=1.2,
                // clamped to 1, nearest point (10,0), squared distance 13. The edge index is
                // clamped to the last zone.
                int[]? segmentTaperZones = null;
                if (hasTaperZones && cumulativeLength != null && cumulativeLength.Length > 2)
                {
                    int taperStartIndex = Math.Max(0, Math.Min(passPath.ContourStartIndex, cumulativeLength.Length - 1));
                    CamPolyline? taperSource = part.TaperSourceEntity ?? part.SourceBottom;
                    if (taperSource != null && taperSource.IsClosed)
                    {
                        int sourceVertexCount = taperSource.NumberOfVertices;
                        int pathVertexCount = passPath.NumberOfVertices;
                        int pathSegmentCount = passPath.IsClosed ? pathVertexCount : pathVertexCount - 1;
                        segmentTaperZones = new int[pathSegmentCount];
                        for (int seg = 0; seg < pathSegmentCount; seg++)
                        {
                            if (seg < taperStartIndex)
                            {
                                segmentTaperZones[seg] = -1;
                                continue;
                            }
                            CamVector2 segStart = passPath.GetPointAt(seg);
                            CamVector2 segEnd = passPath.GetPointAt((seg + 1) % pathVertexCount);
                            CamVector2 segMid = new CamVector2((segStart.X + segEnd.X) * 0.5, (segStart.Y + segEnd.Y) * 0.5);
                            double bestDistSq = double.MaxValue;
                            int bestEdge = 0;
                            for (int edge = 0; edge < sourceVertexCount; edge++)
                            {
                                CamVector2 edgeStart = taperSource.GetPointAt(edge);
                                CamVector2 edgeDir = taperSource.GetPointAt((edge + 1) % sourceVertexCount) - edgeStart;
                                double edgeLenSq = edgeDir.X * edgeDir.X + edgeDir.Y * edgeDir.Y;
                                double edgeT = 0.0;
                                if (edgeLenSq > 1e-12)
                                {
                                    CamVector2 relative = segMid - edgeStart;
                                    edgeT = (relative.X * edgeDir.X + relative.Y * edgeDir.Y) / edgeLenSq;
                                    edgeT = Math.Max(0.0, Math.Min(1.0, edgeT));
                                }
                                CamVector2 closest = new CamVector2(edgeStart.X + (float)(edgeT * edgeDir.X), edgeStart.Y + (float)(edgeT * edgeDir.Y));
                                double distSq = (closest.X - segMid.X) * (closest.X - segMid.X) + (closest.Y - segMid.Y) * (closest.Y - segMid.Y);
                                if (distSq < bestDistSq)
                                {
                                    bestDistSq = distSq;
                                    bestEdge = edge;
                                }
                            }
                            segmentTaperZones[seg] = Math.Min(bestEdge, part.TaperZones.Count - 1);
                        }
                    }
                }

                // Writes one output line per segment, apart from segments that are skipped or
                // replaced. Segment 0, the contour entry, the exit break and the closing segment
                // each get special handling.
                for (int i = 0; i < segCount; i++)
                {
                    bool segmentOption = false;
                    // segmentOption is always false here, so every segment uses the same
                    // GetSegmentGCode variant.
                    string segmentGCode = GetSegmentGCode(passPath, i, globalOrigin, segmentOption);
                    string topSegmentGCode = segmentGCode;
                    bool topSegmentMatched = !isFourAxisPart;

                    // For four-axis parts, the top segment with the same index is paired with the
                    // bottom segment. A missing pair is an error unless explicit sync maps can
                    // cover it.
                    if (isFourAxisPart && topPath != null)
                    {
                        int segmentPairedTopCount = GetPairedTopNcSegmentCount(passPath, topPath);
                        if (i < segmentPairedTopCount)
                        {
                            topSegmentGCode = GetSegmentGCode(topPath, i, globalOrigin, segmentOption);
                            topSegmentMatched = true;
                        }
                        else if (!hasExplicitPreviewSyncMap)
                        {
                            return $"; 错误：零件 {pi + 1} 的第 {passIdx + 1} 刀存在四轴 XY/UV 段不匹配。";
                        }
                    }

                    // With a ControllerH open exit, nothing after the exit break segment is
                    // written.
                    if (hasControllerHOpenExit && i > exitBreakIndex)
                    {
                        continue;
                    }

                    // Segment 0 is handled separately in one of three ways: a two-stage residual
                    // approach, an open pass without a lead-in, or a lead-in with compensation
                    // off. Each branch writes its own compensation words, and then the loop moves
                    // on to segment 1.
                    if (i == 0)
                    {
                        if (twoStageResidualLeadInTarget.HasValue)
                        {
                            // A leading arc without the rapid-style approach is cut directly with
                            // compensation and taper active. Otherwise the wire first moves to the
                            // approach target with offset H000. Unless the approach is
                            // rapid-style, compensation and a zero taper angle are then set before
                            // segment 0.
                            if (Math.Abs(passPath.GetBulgeAt(0)) > 1e-6 && !twoStageResidualLeadInRapid)
                            {
                                sb.AppendLine($"{compLine}H{passHCode:D3};");
                                if (emitTaperCommands)
                                {
                                    if (hasTaperZones && segmentTaperZones != null && part.TaperZones != null && part.TaperZones.Count > 0)
                                    {
                                        int firstZone = NormalizeTaperZoneIndex(segmentTaperZones[0], part.TaperZones.Count);
                                        AppendTaperAngleCommands(sb, taperGCode, Math.Abs(part.TaperZones[firstZone].TaperAngleDeg), part.UseTaperComp, p_cfg);
                                        taperZoneIndex = firstZone;
                                    }
                                    else
                                    {
                                        AppendTaperAngleCommands(sb, taperGCode, taperAngleAbsoluteDeg, part.UseTaperComp, p_cfg);
                                    }
                                }
                                sb.AppendLine(segmentGCode + ";");
                            }
                            else
                            {
                                var lead = twoStageResidualLeadInTarget.Value;
                                double leadX = lead.X - globalOrigin.X;
                                double leadY = lead.Y - globalOrigin.Y;
                                cancelCompOnLastPassForClosed = false;
                                if (emitTaperCommands)
                                {
                                    sb.AppendLine($"{compLine}H000;");
                                    if (hasTaperZones && segmentTaperZones != null && part.TaperZones != null && part.TaperZones.Count > 0)
                                    {
                                        int leadZone = NormalizeTaperZoneIndex(segmentTaperZones[0], part.TaperZones.Count);
                                        AppendTaperAngleCommands(sb, taperGCode, Math.Abs(part.TaperZones[leadZone].TaperAngleDeg), part.UseTaperComp, p_cfg);
                                    }
                                    else
                                    {
                                        AppendTaperAngleCommands(sb, taperGCode, taperAngleAbsoluteDeg, part.UseTaperComp, p_cfg);
                                    }
                                    sb.AppendLine($"G01X{FormatNcCoord(leadX)}Y{FormatNcCoord(leadY)};");
                                }
                                else
                                {
                                    sb.AppendLine($"{compLine}H000G01X{FormatNcCoord(leadX)}Y{FormatNcCoord(leadY)};");
                                }
                                if (!twoStageResidualLeadInRapid)
                                {
                                    sb.AppendLine($"{compLine}H{passHCode:D3};");
                                    if (emitTaperCommands) sb.AppendLine($"{taperGCode}A0.0000;");
                                    sb.AppendLine(segmentGCode + ";");
                                }
                            }
                        }
                        else if (!hasLeadInSegment)
                        {
                            // Cross-skim jump: the wire moves to the pass start with H000, then
                            // switches to the pass H code before cutting segment 0. Taper parts
                            // zero the angle for the move and set the zone angle afterwards.
                            if (isCrossSkimJump)
                            {
                                CamVector2 skimStart = passPath.GetPointAt(0);
                                double skimStartX = skimStart.X - globalOrigin.X;
                                double skimStartY = skimStart.Y - globalOrigin.Y;
                                cancelCompOnLastPassForClosed = false;
                                if (isFourAxisPart)
                                {
                                    CamVector2 skimTopStart = skimStart;
                                    if (topPath != null && topPath.NumberOfVertices > 0)
                                        skimTopStart = topPath.GetPointAt(0);
                                    double skimTopX = skimTopStart.X - globalOrigin.X;
                                    double skimTopY = skimTopStart.Y - globalOrigin.Y;
                                    sb.AppendLine($"{compLine}H000G01X{FormatNcCoord(skimStartX)}Y{FormatNcCoord(skimStartY)}:G01X{FormatNcCoord(skimTopX)}Y{FormatNcCoord(skimTopY)};");
                                    sb.AppendLine($"{compLine}H{passHCode:D3};");
                                    if (!TryEmitFourAxisSegment(sb, passPath, topPath, pi, passIdx, segCount, explicitBotToTopSyncMap, explicitTopToBotSyncMap, hasExplicitPreviewSyncMap,
                                            string.Empty, i, segmentOption, segmentGCode, topSegmentGCode, topSegmentMatched, out string skimFourAxisRejectReason))
                                        return skimFourAxisRejectReason;
                                }
                                else if (emitTaperCommands)
                                {
                                    sb.AppendLine($"{compLine}H000;");
                                    sb.AppendLine($"{taperGCode}A0.0000;");
                                    sb.AppendLine($"G01X{FormatNcCoord(skimStartX)}Y{FormatNcCoord(skimStartY)};");
                                    sb.AppendLine($"{compLine}H{passHCode:D3};");
                                    if (hasTaperZones && segmentTaperZones != null && part.TaperZones != null && part.TaperZones.Count > 0)
                                    {
                                        int skimZone = NormalizeTaperZoneIndex(segmentTaperZones[0], part.TaperZones.Count);
                                        AppendTaperAngleCommands(sb, taperGCode, Math.Abs(part.TaperZones[skimZone].TaperAngleDeg), part.UseTaperComp, p_cfg);
                                        taperZoneIndex = skimZone;
                                    }
                                    else
                                    {
                                        AppendTaperAngleCommands(sb, taperGCode, taperAngleAbsoluteDeg, part.UseTaperComp, p_cfg);
                                    }
                                    sb.AppendLine(segmentGCode + ";");
                                }
                                else
                                {
                                    sb.AppendLine($"{compLine}H000G01X{FormatNcCoord(skimStartX)}Y{FormatNcCoord(skimStartY)};");
                                    sb.AppendLine($"{compLine}H{passHCode:D3};");
                                    sb.AppendLine(segmentGCode + ";");
                                }
                            }
                            else
                            {
                                // Without a jump, the pass starts with compensation active from
                                // its first segment.
                                string fullRapidInitCode = $"{compLine}H{passHCode:D3}";
                                if (isFourAxisPart)
                                {
                                    if (!TryEmitFourAxisSegment(sb, passPath, topPath, pi, passIdx, segCount, explicitBotToTopSyncMap, explicitTopToBotSyncMap, hasExplicitPreviewSyncMap,
                                            fullRapidInitCode, i, segmentOption, segmentGCode, topSegmentGCode, topSegmentMatched, out string initFourAxisRejectReason))
                                        return initFourAxisRejectReason;
                                }
                                else if (emitTaperCommands)
                                {
                                    sb.AppendLine($"{compLine}H{passHCode:D3};");
                                    if (hasTaperZones && segmentTaperZones != null && part.TaperZones != null && part.TaperZones.Count > 0)
                                    {
                                        int initZone = NormalizeTaperZoneIndex(segmentTaperZones[0], part.TaperZones.Count);
                                        AppendTaperAngleCommands(sb, taperGCode, Math.Abs(part.TaperZones[initZone].TaperAngleDeg), part.UseTaperComp, p_cfg);
                                        taperZoneIndex = initZone;
                                    }
                                    else
                                    {
                                        AppendTaperAngleCommands(sb, taperGCode, taperAngleAbsoluteDeg, part.UseTaperComp, p_cfg);
                                    }
                                    sb.AppendLine(segmentGCode + ";");
                                }
                                else
                                {
                                    sb.AppendLine(fullRapidInitCode + segmentGCode + ";");
                                }
                            }
                        }
                        else
                        {
                            // When walking to the logical start, compensation and taper are
                            // switched off and one G01 goes straight to the logical entry vertex.
                            // Segment 0 itself is not written.
                            if (walkToLogicalContourStart)
                            {
                                cancelCompOnLastPassForClosed = false;
                                sb.AppendLine($"{compLine}H000;");
                                if (emitTaperCommands) sb.AppendLine($"{taperGCode}A0.0000;");
                                CamVector2 logicalEntry = passPath.GetPointAt(logicalContourStart);
                                double logicalEntryX = logicalEntry.X - globalOrigin.X;
                                double logicalEntryY = logicalEntry.Y - globalOrigin.Y;
                                sb.AppendLine($"G01X{FormatNcCoord(logicalEntryX)}Y{FormatNcCoord(logicalEntryY)};");
                            }
                            else
                            {
                                // Normal lead-in: segment 0 is cut with offset H000, plus a zero
                                // taper angle for taper parts, so the pass's H code is applied
                                // only at the contour entry.
                                string leadInCancelCode = compLine + "H000";
                                cancelCompOnLastPassForClosed = false;
                                if (isFourAxisPart)
                                {
                                    if (!TryEmitFourAxisSegment(sb, passPath, topPath, pi, passIdx, segCount, explicitBotToTopSyncMap, explicitTopToBotSyncMap, hasExplicitPreviewSyncMap,
                                            leadInCancelCode, i, segmentOption, segmentGCode, topSegmentGCode, topSegmentMatched, out string threadFourAxisRejectReason))
                                        return threadFourAxisRejectReason;
                                }
                                else if (emitTaperCommands)
                                {
                                    sb.AppendLine($"{compLine}H000;");
                                    sb.AppendLine($"{taperGCode}A0.0000;");
                                    sb.AppendLine(segmentGCode + ";");
                                }
                                else
                                {
                                    sb.AppendLine(leadInCancelCode + segmentGCode + ";");
                                }
                            }
                        }
                        continue;
                    }

                    // Compensation turns on at the contour entry. With a lead-in this is
                    // ContourStartIndex clamped to [1, segCount - 1]; without one it is segment 1.
                    // Example: ContourStartIndex 3 with segCount 10 gives 3, and ContourStartIndex
                    // 0 gives 1. Four-axis parts without taper carry the word as a prefix on the
                    // segment line.
                    int contourEntrySegment = hasLeadInSegment ? Math.Max(1, Math.Min(passPath.ContourStartIndex, segCount - 1)) : 1;
                    string fourAxisCompPrefix = string.Empty;
                    if (i == contourEntrySegment && (hasLeadInSegment || twoStageResidualLeadInRapid))
                    {
                        if (isFourAxisPart && !emitTaperCommands)
                            fourAxisCompPrefix = $"{compLine}H{passHCode:D3}";
                        else
                            sb.AppendLine($"{compLine}H{passHCode:D3};");
                        if (emitTaperCommands)
                        {
                            // A zone index of -1 falls back to zone 0 at entry. The chosen zone
                            // becomes taperZoneIndex, so the later zone-change check writes a new
                            // angle only when the zone changes.
                            if (hasTaperZones && segmentTaperZones != null && i < segmentTaperZones.Length)
                            {
                                int entryZone = segmentTaperZones[i];
                                if (entryZone < 0) entryZone = 0;
                                double entryZoneAngle = part.TaperZones[entryZone].TaperAngleDeg;
                                AppendTaperAngleCommands(sb, taperGCode, Math.Abs(entryZoneAngle), part.UseTaperComp, p_cfg);
                                taperZoneIndex = entryZone;
                            }
                            else
                            {
                                AppendTaperAngleCommands(sb, taperGCode, taperAngleAbsoluteDeg, part.UseTaperComp, p_cfg);
                            }
                        }
                    }

                    // The exit break segment, on open paths or at a post-contour tail exit, is
                    // replaced by the exit handling below. Pause events for the segment are
                    // written first.
                    bool isExitBreakSegment = !passPath.IsClosed && exitBreakIndex >= 0 && i == exitBreakIndex;
                    if (!isExitBreakSegment && hasTailExitMove && i == tailExitStartSegmentIndex)
                        isExitBreakSegment = true;
                    bool isOpenEnd = hasExitBreak && i == exitBreakIndex;
                    EmitSegmentPauseEvents(
                        sb,
                        passPath,
                        i,
                        openPauseBreakPoint,
                        customPauseBreakPoints,
                        antiDropBreakPoints,
                        cleanupBreakPoints,
                        tabBreakPoints,
                        cornerDwellEvents,
                        isOpenEnd,
                        useSingleRoughFinishPause ? false : isDiePart,
                        passIdx,
                        p_cfg);

                    if (isExitBreakSegment)
                    {
                        // The exit target is the ControllerH output end, or else the next vertex.
                        // continuesIntoResidual means the next plan step is a residual pass of the
                        // same part that starts exactly at this exit, so the exit drops only the
                        // offset and keeps the compensation word.
                        bool dieExitStopsHere = dieExitNeedsExplicitEnd && hasExitBreak;
                        CamVector2 tailExit = hasControllerHOpenExit ? controllerHOpenOutputEnd : passPath.GetPointAt(i + 1);
                        double tailExitX = tailExit.X - globalOrigin.X;
                        double tailExitY = tailExit.Y - globalOrigin.Y;
                        bool continuesIntoResidual = p_cfg.CompensationMode != PathCompensationMode.ControllerH
                            && twoStageSorting
                            && !isResidualForFourAxisGuard
                            && step + 1 < traversalPlan.Count
                            && traversalPlan[step + 1].PartIndex == pi
                            && IsResidualPass(part, traversalPlan[step + 1].PassIndex)
                            && paths[traversalPlan[step + 1].PassIndex].NumberOfVertices > 0
                            && CamVector2.DistanceSquared(tailExit, paths[traversalPlan[step + 1].PassIndex].GetPointAt(0)) <= 1e-8f;
                        // tailExitAlreadyReached skips the exit move on non-final passes when the
                        // segment start already lies on the exit; for four-axis parts the paired
                        // top segment must also have zero length.
                        bool tailExitAlreadyReached = p_cfg.CompensationMode != PathCompensationMode.ControllerH
                            && !isPartFinalPass
                            && CamVector2.DistanceSquared(passPath.GetPointAt(i), tailExit) <= 1e-8f;
                        if (tailExitAlreadyReached && isFourAxisPart && topPath != null)
                        {
                            int exitPairedTopCount = GetPairedTopNcSegmentCount(passPath, topPath);
                            if (i < exitPairedTopCount)
                                tailExitAlreadyReached = CamVector2.DistanceSquared(topPath.GetPointAt(i), topPath.GetPointAt(i + 1)) <= 1e-8f;
                        }

                        if (!tailExitAlreadyReached)
                        {
                            cancelCompOnLastPassForClosed = false;
                            string tailExitMove = $"G01X{FormatNcCoord(tailExitX)}Y{FormatNcCoord(tailExitY)}";
                            // The cancel target is the stored two-stage continuation point, or the
                            // exit itself when the wire is not yet on it, or otherwise a target
                            // built past the exit. cancelSegmentIndex is clamped to [1, segCount].
                            int cancelSegmentIndex = Math.Max(1, Math.Min(i + 1, segCount));
                            CamVector2 tailCancelTarget = useResidualContinuation
                                ? residualContinuationPoint
                                : CamVector2.DistanceSquared(passPath.GetPointAt(i), tailExit) > 1e-8f
                                    ? tailExit
                                    : BuildPostCutCancelCompTarget(passPath, cancelSegmentIndex, tailExit, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                            // First-stage passes store the target here, so that later passes of
                            // the part can reuse it.
                            if (recordResidualContinuation)
                                twoStageContinuationPointByPart[pi] = tailCancelTarget;
                            double tailCancelX = tailCancelTarget.X - globalOrigin.X;
                            double tailCancelY = tailCancelTarget.Y - globalOrigin.Y;
                            string tailCancelMove = $"G01X{FormatNcCoord(tailCancelX)}Y{FormatNcCoord(tailCancelY)}";
                            // Residual continuation keeps the compensation word with H000. Taper
                            // parts also zero the angle, unless the wire is cut right after this
                            // pass.
                            if (continuesIntoResidual)
                            {
                                if (isFourAxisPart)
                                {
                                    string topExitMove = tailExitMove;
                                    if (topPath != null)
                                    {
                                        int residualPairedTopCount = GetPairedTopNcSegmentCount(passPath, topPath);
                                        if (i < residualPairedTopCount)
                                        {
                                            CamVector2 topExit = topPath.GetPointAt(i + 1);
                                            topExitMove = $"G01X{FormatNcCoord(topExit.X - globalOrigin.X)}Y{FormatNcCoord(topExit.Y - globalOrigin.Y)}";
                                        }
                                    }
                                    sb.AppendLine($"G40H000{tailExitMove}:{topExitMove};");
                                    compensationCanceledAtExit = true;
                                    exitEndsOnCancelTarget = true;
                                }
                                else if (emitTaperCommands)
                                {
                                    string residualCancelWords = isLocalFinalPassForTransition ? compLine + "H000" : compLine + "H000" + taperGCode + "A0.0";
                                    sb.AppendLine(residualCancelWords + tailExitMove + ";");
                                }
                                else
                                {
                                    sb.AppendLine($"{compLine}H000{tailExitMove};");
                                }
                            }
                            else if (isFourAxisPart)
                            {
                                // A four-axis cancel writes the bottom and top targets separated
                                // by ':'. With UKeySlantThreading, the top target is the top
                                // segment start shifted by the bottom cancel offset, so the
                                // top-bottom offset stays the same.
                                string topCancelMove = tailCancelMove;
                                if (topPath != null)
                                {
                                    int cancelPairedTopCount = GetPairedTopNcSegmentCount(passPath, topPath);
                                    if (i < cancelPairedTopCount)
                                    {
                                        CamVector2 topExit = topPath.GetPointAt(i + 1);
                                        int topCancelSegmentIndex = Math.Max(1, Math.Min(i + 1, cancelPairedTopCount));
                                        CamVector2 bottomSegmentStart = passPath.GetPointAt(i);
                                        CamVector2 topSegmentStart = topPath.GetPointAt(i);
                                        CamVector2 bottomCancelOffset = tailCancelTarget - bottomSegmentStart;
                                        CamVector2 topCancelTarget = part.UKeySlantThreading
                                            ? topSegmentStart + bottomCancelOffset
                                            : CamVector2.DistanceSquared(topPath.GetPointAt(i), topExit) > 1e-8f
                                                ? topExit
                                                : BuildPostCutCancelCompTarget(topPath, topCancelSegmentIndex, topExit, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                                        double topCancelX = topCancelTarget.X - globalOrigin.X;
                                        double topCancelY = topCancelTarget.Y - globalOrigin.Y;
                                        topCancelMove = $"G01X{FormatNcCoord(topCancelX)}Y{FormatNcCoord(topCancelY)}";
                                    }
                                }
                                sb.AppendLine($"G40H000{tailCancelMove}:{topCancelMove};");
                                compensationCanceledAtExit = true;
                                exitEndsOnCancelTarget = true;
                            }
                            else if (emitTaperCommands)
                            {
                                // Taper parts also write G50 with angle A0.0 in the same block as
                                // the G40 cancel.
                                sb.AppendLine("G40H000G50A0.0" + tailCancelMove + ";");
                            }
                            else
                            {
                                sb.AppendLine($"G40H000{tailCancelMove};");
                            }
                        }
                        else
                        {
                            // When the exit is already reached, no cancel move is written, and the
                            // flag carries over to the part's next pass.
                            cancelCompOnLastPassForClosed = true;
                        }
                        // A die's final exit on the last plan step ends the segment loop.
                        if (dieExitStopsHere && isFinalPassForTransition)
                            break;
                        continue;
                    }

                    // When segment 0 already went straight to the logical entry, segment 1 is not
                    // written.
                    if (walkToLogicalContourStart && i == 1)
                        continue;

                    // Four-axis closing uses one combined bottom/top cancel move when there is an
                    // explicit exit target, or when a two-stage later pass continues without
                    // returning to the thread hole.
                    bool hasExitTarget = passPath.ControllerExitOuterPoint.HasValue || hasContourTailEnd;
                    bool continueWithoutReturn = isFourAxisPart && twoStageSorting && sortedVisitCounterForGuard > 0
                        && isLocalFinalPassForTransition
                        && !isFinalPassForTransition
                        && !p_cfg.ReturnToThreadingHoleBeforeCut && !globalConfig.ReturnToThreadingHoleBeforeCut;
                    bool useDualExitMove = hasExitTarget || continueWithoutReturn;
                    // Closing segment of a closed path. The target is the controller exit for
                    // ControllerH, and otherwise the tail end or the start vertex.
                    if (passPath.IsClosed && i == segCount - 1)
                    {
                        CamVector2 closeTarget;
                        if (p_cfg.CompensationMode == PathCompensationMode.ControllerH && passPath.ControllerExitOuterPoint.HasValue)
                            closeTarget = passPath.ControllerExitOuterPoint.Value;
                        else
                            closeTarget = hasContourTailEnd ? passPath.GetPointAt(passPath.NumberOfVertices - 1) : passPath.GetPointAt(0);
                        double closeX = closeTarget.X - globalOrigin.X;
                        double closeY = closeTarget.Y - globalOrigin.Y;
                        bool closeAlreadyReached;
                        // Two-axis paths count as already at the target when the formatted segment
                        // text contains the target's formatted coordinates. Four-axis paths
                        // compare the bottom and top geometry directly. ControllerH never counts
                        // as reached.
                        if (isFourAxisPart)
                        {
                            closeAlreadyReached = p_cfg.CompensationMode != PathCompensationMode.ControllerH
                                && CamVector2.DistanceSquared(passPath.GetPointAt(i), closeTarget) <= 1e-8f;
                            if (closeAlreadyReached && topPath != null)
                            {
                                int closePairedTopCount = GetPairedTopNcSegmentCount(passPath, topPath);
                                closeAlreadyReached = i < closePairedTopCount
                                    && CamVector2.DistanceSquared(topPath.GetPointAt(i), topPath.GetPointAt(0)) <= 1e-8f;
                            }
                        }
                        else
                        {
                            string closeToken = $"X{FormatNcCoord(closeX)}Y{FormatNcCoord(closeY)}";
                            closeAlreadyReached = p_cfg.CompensationMode != PathCompensationMode.ControllerH && segmentGCode.Contains(closeToken);
                        }

                        // If the target is not reached, the closing move itself becomes the G40
                        // H000 cancel move, going to the target, the continuation point, or a
                        // built target. The four-axis variant without a dual move passes the
                        // segment through TryEmitFourAxisSegment with a G40H000 prefix.
                        if (!closeAlreadyReached)
                        {
                            cancelCompOnLastPassForClosed = false;
                            CamVector2 closeCancelTarget = useResidualContinuation
                                ? residualContinuationPoint
                                : hasContourTailEnd
                                    ? closeTarget
                                    : BuildPostCutCancelCompTarget(passPath, segCount, closeTarget, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                            if (recordResidualContinuation)
                                twoStageContinuationPointByPart[pi] = closeCancelTarget;
                            double closeCancelX = closeCancelTarget.X - globalOrigin.X;
                            double closeCancelY = closeCancelTarget.Y - globalOrigin.Y;
                            if (isFourAxisPart)
                            {
                                if (useDualExitMove)
                                {
                                    CamVector2 topCloseCancelTarget = closeCancelTarget;
                                    if (topPath != null && topPath.NumberOfVertices >= segCount)
                                    {
                                        CamVector2 topCloseTarget = hasContourTailEnd ? topPath.GetPointAt(topPath.NumberOfVertices - 1) : topPath.GetPointAt(0);
                                        topCloseCancelTarget = hasContourTailEnd
                                            ? topCloseTarget
                                            : BuildPostCutCancelCompTarget(topPath, segCount, topCloseTarget, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                                    }
                                    double topCloseX = topCloseCancelTarget.X - globalOrigin.X;
                                    double topCloseY = topCloseCancelTarget.Y - globalOrigin.Y;
                                    sb.AppendLine($"G40H000G01X{FormatNcCoord(closeCancelX)}Y{FormatNcCoord(closeCancelY)}:G01X{FormatNcCoord(topCloseX)}Y{FormatNcCoord(topCloseY)};");
                                    compensationCanceledAtExit = true;
                                    exitEndsOnCancelTarget = true;
                                }
                                else
                                {
                                    if (!TryEmitFourAxisSegment(sb, passPath, topPath, pi, passIdx, segCount, explicitBotToTopSyncMap, explicitTopToBotSyncMap, hasExplicitPreviewSyncMap,
                                            "G40H000", i, segmentOption, segmentGCode, topSegmentGCode, topSegmentMatched, out string closeFourAxisRejectReason))
                                        return closeFourAxisRejectReason;
                                    compensationCanceledAtExit = true;
                                }
                            }
                            else if (emitTaperCommands)
                            {
                                sb.AppendLine($"G40H000G50A0.0G01X{FormatNcCoord(closeCancelX)}Y{FormatNcCoord(closeCancelY)};");
                            }
                            else
                            {
                                sb.AppendLine($"G40H000G01X{FormatNcCoord(closeCancelX)}Y{FormatNcCoord(closeCancelY)};");
                            }
                        }
                        else if (isPartFinalPass)
                        {
                            // If the target is reached on the part's final pass, an extra cancel
                            // move leaves the contour. On earlier passes compensation stays on and
                            // the flag is kept for the next pass.
                            cancelCompOnLastPassForClosed = false;
                            CamVector2 finalCancelTarget = useResidualContinuation
                                ? residualContinuationPoint
                                : BuildPostCutCancelCompTarget(passPath, segCount, closeTarget, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                            if (recordResidualContinuation)
                                twoStageContinuationPointByPart[pi] = finalCancelTarget;
                            double finalCancelX = finalCancelTarget.X - globalOrigin.X;
                            double finalCancelY = finalCancelTarget.Y - globalOrigin.Y;
                            if (isFourAxisPart)
                            {
                                CamVector2 topFinalCancelTarget = finalCancelTarget;
                                if (topPath != null && topPath.NumberOfVertices >= segCount)
                                {
                                    CamVector2 topStartPoint = topPath.GetPointAt(0);
                                    topFinalCancelTarget = BuildPostCutCancelCompTarget(topPath, segCount, topStartPoint, postCutCancelCompLength, p_cfg, usesNoCoreBody);
                                }
                                double topFinalX = topFinalCancelTarget.X - globalOrigin.X;
                                double topFinalY = topFinalCancelTarget.Y - globalOrigin.Y;
                                sb.AppendLine($"G40H000G01X{FormatNcCoord(finalCancelX)}Y{FormatNcCoord(finalCancelY)}:G01X{FormatNcCoord(topFinalX)}Y{FormatNcCoord(topFinalY)};");
                                compensationCanceledAtExit = true;
                            }
                            else if (emitTaperCommands)
                            {
                                sb.AppendLine($"G40H000G50A0.0G01X{FormatNcCoord(finalCancelX)}Y{FormatNcCoord(finalCancelY)};");
                            }
                            else
                            {
                                sb.AppendLine($"G40H000G01X{FormatNcCoord(finalCancelX)}Y{FormatNcCoord(finalCancelY)};");
                            }
                        }
                        else
                        {
                            cancelCompOnLastPassForClosed = true;
                        }
                    }
                    else if (hasTaperZones && segmentTaperZones != null && !isFourAxisPart && i < segmentTaperZones.Length)
                    {
                        // Paths with taper zones rewrite the angle only when the zone changes.
                        // Segments whose formatted move goes to the current point are dropped.
                        int currentZoneIndex = segmentTaperZones[i];
                        if (currentZoneIndex < 0) currentZoneIndex = 0;
                        if (currentZoneIndex != taperZoneIndex)
                        {
                            double zoneAngle = part.TaperZones[currentZoneIndex].TaperAngleDeg;
                            AppendTaperAngleCommands(sb, taperGCode, Math.Abs(zoneAngle), part.UseTaperComp, p_cfg);
                            taperZoneIndex = currentZoneIndex;
                        }
                        // Dropping such lines avoids writing a zero-length move.
                        if (!IsFormattedNcMoveToSamePoint(segmentGCode, passPath.GetPointAt(i), globalOrigin))
                            sb.AppendLine(segmentGCode + ";");
                    }
                    else if (isFourAxisPart)
                    {
                        if (!TryEmitFourAxisSegment(sb, passPath, topPath, pi, passIdx, segCount, explicitBotToTopSyncMap, explicitTopToBotSyncMap, hasExplicitPreviewSyncMap,
                                fourAxisCompPrefix, i, segmentOption, segmentGCode, topSegmentGCode, topSegmentMatched, out string fourAxisContinuationRejectReason))
                        {
                            return fourAxisContinuationRejectReason;
                        }
                    }
                    else if (!IsFormattedNcMoveToSamePoint(segmentGCode, passPath.GetPointAt(i), globalOrigin))
                    {
                        sb.AppendLine(segmentGCode + ";");
                    }
                }

                // Open paths without an exit break end with a cancel move unless the last segment
                // already reaches the last vertex. On the final pass, that case still gets a
                // cancel move to a built target.
                if (!passPath.IsClosed && !hasExitBreak && segCount > 0)
                {
                    CamVector2 lastPoint = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                    double lastX = lastPoint.X - globalOrigin.X;
                    double lastY = lastPoint.Y - globalOrigin.Y;
                    string lastToken = $"X{FormatNcCoord(lastX)}Y{FormatNcCoord(lastY)}";
                    // The check compares formatted coordinate text, so points equal after rounding
                    // count as reached.
                    bool lastPointInOutput = GetSegmentGCode(passPath, segCount - 1, globalOrigin, false).Contains(lastToken);

                    if (!lastPointInOutput)
                    {
                        cancelCompOnLastPassForClosed = false;
                        // The open cancel target is the controller exit for a two-stage die's
                        // final skim, or else the continuation point, or else a target built with
                        // the optional thread-point exit.
                        CamVector2 openCancelTarget = residualFinalUsesControllerExit
                            ? passPath.ControllerExitOuterPoint!.Value
                            : useResidualContinuation
                                ? residualContinuationPoint
                                : BuildPostCutCancelCompTarget(passPath, segCount, lastPoint, postCutCancelCompLength, p_cfg, bottomExitThreadTarget, usesNoCoreBody);
                        if (recordResidualContinuation)
                            twoStageContinuationPointByPart[pi] = openCancelTarget;
                        double openCancelX = openCancelTarget.X - globalOrigin.X;
                        double openCancelY = openCancelTarget.Y - globalOrigin.Y;
                        if (isFourAxisPart)
                        {
                            CamVector2 topOpenCancelTarget = openCancelTarget;
                            if (topPath != null && topPath.NumberOfVertices > 0)
                            {
                                CamVector2 topLastPoint = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                                // With UKeySlantThreading, the top target keeps the bottom
                                // target's offset from the path end.
                                topOpenCancelTarget = part.UKeySlantThreading
                                    ? topLastPoint + (openCancelTarget - lastPoint)
                                    : BuildPostCutCancelCompTarget(topPath, topPath.NumberOfVertices - 1, topLastPoint, postCutCancelCompLength, p_cfg, topExitThreadTarget, usesNoCoreBody);
                            }
                            double topOpenX = topOpenCancelTarget.X - globalOrigin.X;
                            double topOpenY = topOpenCancelTarget.Y - globalOrigin.Y;
                            sb.AppendLine($"G40H000G01X{FormatNcCoord(openCancelX)}Y{FormatNcCoord(openCancelY)}:G01X{FormatNcCoord(topOpenX)}Y{FormatNcCoord(topOpenY)};");
                            compensationCanceledAtExit = true;
                        }
                        else if (emitTaperCommands)
                        {
                            sb.AppendLine($"G40H000G50A0.0G01X{FormatNcCoord(openCancelX)}Y{FormatNcCoord(openCancelY)};");
                        }
                        else
                        {
                            sb.AppendLine($"G40H000G01X{FormatNcCoord(openCancelX)}Y{FormatNcCoord(openCancelY)};");
                        }
                    }
                    else if (isPartFinalPass)
                    {
                        cancelCompOnLastPassForClosed = false;
                        CamVector2 openFinalTarget = residualFinalUsesControllerExit
                            ? passPath.ControllerExitOuterPoint!.Value
                            : useResidualContinuation
                                ? residualContinuationPoint
                                : BuildPostCutCancelCompTarget(passPath, segCount, lastPoint, postCutCancelCompLength, p_cfg, bottomExitThreadTarget, usesNoCoreBody);
                        if (recordResidualContinuation)
                            twoStageContinuationPointByPart[pi] = openFinalTarget;
                        double openFinalX = openFinalTarget.X - globalOrigin.X;
                        double openFinalY = openFinalTarget.Y - globalOrigin.Y;
                        if (isFourAxisPart)
                        {
                            CamVector2 topOpenFinalTarget = openFinalTarget;
                            if (topPath != null && topPath.NumberOfVertices > 0)
                            {
                                CamVector2 topLastPoint = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                                topOpenFinalTarget = part.UKeySlantThreading
                                    ? topLastPoint + (openFinalTarget - lastPoint)
                                    : BuildPostCutCancelCompTarget(topPath, topPath.NumberOfVertices - 1, topLastPoint, postCutCancelCompLength, p_cfg, topExitThreadTarget, usesNoCoreBody);
                            }
                            double topOpenFinalX = topOpenFinalTarget.X - globalOrigin.X;
                            double topOpenFinalY = topOpenFinalTarget.Y - globalOrigin.Y;
                            sb.AppendLine($"G40H000G01X{FormatNcCoord(openFinalX)}Y{FormatNcCoord(openFinalY)}:G01X{FormatNcCoord(topOpenFinalX)}Y{FormatNcCoord(topOpenFinalY)};");
                            compensationCanceledAtExit = true;
                        }
                        else if (emitTaperCommands)
                        {
                            sb.AppendLine($"G40H000G50A0.0G01X{FormatNcCoord(openFinalX)}Y{FormatNcCoord(openFinalY)};");
                        }
                        else
                        {
                            sb.AppendLine($"G40H000G01X{FormatNcCoord(openFinalX)}Y{FormatNcCoord(openFinalY)};");
                        }
                    }
                    else
                    {
                        cancelCompOnLastPassForClosed = true;
                    }
                }

                // Each pass adds its full path length, even when some segments were skipped or
                // replaced.
                totalCuttingLen += passPath.Length;

                // Four-axis passes store the post-cut state that the next transition or the final
                // flush consumes: return-before-cut points, the output end position, the start of
                // the post-cut moves, and the cut code.
                if (isFourAxisPart)
                {
                    bool returnBeforeCut = TryResolveFourAxisReturnBeforeCut(
                        globalConfig,
                        part,
                        passPath,
                        topPath,
                        p_cfg,
                        isFinalPassForCompensationOff,
                        out CamVector2 returnBottom,
                        out CamVector2 returnTop,
                        out CamVector2 returnViaBottom,
                        out CamVector2 returnViaTop,
                        out bool returnViaBeforeCut);
                    // Sets pendingFourAxisBottom and pendingFourAxisTop from the exit choices made
                    // above.
                    ResolvePostCutOutputEndPosition(
                        passPath,
                        topPath,
                        p_cfg,
                        segCount,
                        hasExitBreak,
                        exitBreakIndex,
                        hasControllerHOpenExit,
                        controllerHOpenOutputEnd,
                        isPartFinalPass,
                        bottomExitThreadTarget,
                        topExitThreadTarget,
                        usesNoCoreBody,
                        out pendingFourAxisBottom,
                        out pendingFourAxisTop);
                    // With UKeySlantThreading, the top end keeps the same offset from the top path
                    // end as the bottom end has from the bottom path end.
                    if (part.UKeySlantThreading && topPath != null && topPath.NumberOfVertices > 0)
                    {
                        CamVector2 bottomPathEnd = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                        CamVector2 topPathEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                        pendingFourAxisTop = topPathEnd + (pendingFourAxisBottom - bottomPathEnd);
                    }
                    hasPendingFourAxisPostCutState = true;
                    pendingFourAxisEndMode = isPartFinalPass;
                    // If the exit already ended on the cancel target, the post-cut moves start
                    // there. Otherwise they start from the last vertices of the paths, with the
                    // bottom end standing in for the top when there is no top path.
                    if (compensationCanceledAtExit && exitEndsOnCancelTarget)
                    {
                        pendingFourAxisStartBottom = pendingFourAxisBottom;
                        pendingFourAxisStartTop = pendingFourAxisTop;
                    }
                    else
                    {
                        pendingFourAxisStartBottom = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                        pendingFourAxisStartTop = topPath != null && topPath.NumberOfVertices > 0
                            ? topPath.GetPointAt(topPath.NumberOfVertices - 1)
                            : pendingFourAxisStartBottom;
                    }
                    // As in the no-core branch, the cut code is the automatic pause code or a
                    // manual pause line with its comment.
                    pendingFourAxisStopCodes = FixedWireStopCodes;
                    pendingFourAxisCutCode = p_cfg.SupportsAutoThreading
                        ? FixedAwtPauseCode
                        : FormatManualPauseLine(NormalizeNcCode(ResolveManualPauseCode(p_cfg)), GetManualCutWireComment(p_cfg));
                    pendingFourAxisReturnBeforeCut = returnBeforeCut;
                    pendingFourAxisReturnViaBeforeCut = returnViaBeforeCut;
                    pendingFourAxisCompensationCanceledBeforeCut = compensationCanceledAtExit;
                    pendingFourAxisSkipPostCutVerticalize = false;
                    pendingFourAxisReturnViaBottom = returnViaBottom;
                    pendingFourAxisReturnViaTop = returnViaTop;
                    pendingFourAxisReturnBottom = returnBottom;
                    pendingFourAxisReturnTop = returnTop;
                }
                else if (emitTaperCommands)
                {
                    // Taper parts flag a pending taper post-cut state only when the wire will be
                    // cut after this pass.
                    if (isLocalFinalPassForTransition) hasPendingTaperPostCutState = true;
                }

                // Pass-end pauses are written after the post-cut state is recorded. The
                // single-pause flag is true only on the boundary step.
                EmitPassEndPauseEvents(
                    sb,
                    passPath,
                    openCutStartsFromRemoteSeam,
                    hasLegacyEndMarker,
                    isTabMarkerPause,
                    isRoughFinishTransitionPause,
                    useSingleRoughFinishPause && step == roughFinishBoundaryPreviousStep,
                    passIdx,
                    paths.Count,
                    p_cfg);

                // Stored for the part's next pass.
                lastPartCanceledCompForClosed[pi] = cancelCompOnLastPassForClosed;
            }

            // End of program. A pending four-axis state is verticalized and the transition feed
            // restored. Otherwise the wire is cut and the two-axis post-cut sequence is written,
            // using the global config.
            bool usedDeferredTransitionPair = false;
            if (hasPendingFourAxisPostCutState)
            {
                EmitFourAxisPostCutVerticalize(sb, globalConfig, true, false);
                EmitFourAxisTransitionFeedRestore(sb, globalConfig);
                usedDeferredTransitionPair = true;
            }
            else
            {
                AppendCutWireOrManualPause(sb, globalConfig);
                EmitTwoAxisPostCutBeforeTransition(sb, globalConfig);
            }

            // The stop-wire codes go in front of M02 only in the two-axis case.
            string finalStop = usedDeferredTransitionPair ? string.Empty : stopWireCodes;
            if (string.IsNullOrWhiteSpace(finalStop))
                sb.AppendLine("M02;");
            else
                sb.AppendLine(finalStop + " M02;");

            // The closing comment reports the total cut length, including serial connectors.
            sb.AppendLine($"(切削进给总长度 = {FormatNcCoord(totalCuttingLen)});");
            return sb.ToString();
        }
    }
}

/*
 * Builds one CamPart of wire cutting passes from a bottom contour and, when there is one, a top
 * contour, by resolving the top source and its sync links, computing lead and exit reference
 * lines, and then running the main passes and any residual cutoff passes. Each main pass calls
 * ProcessUnifiedPass for the bottom path and, in 4-axis mode, a second time for a matching top
 * path. Nearby locals carry end points, lead lines and anchors from one pass to the next, and the
 * config object is changed in place for each pass. A failed check returns null, sometimes after
 * setting an abort flag or showing a message box. At the end, top and bottom end points are
 * aligned and the part's threading, U-key, sync and reference line data is filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Clipper2Lib;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System.Text.Json;
using System.Collections.Concurrent;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns null when the entity or config is null, when the user stops at the taper
        /// warning, when the exit length, sync or no-core checks fail, when a ProcessUnifiedPass
        /// call sets _safetyAbortRequested, or when no pass path was produced. rawTop non-null
        /// means an explicit top from the caller. The two hole flags choose how startPt is used as
        /// the lead anchor.
        /// </summary>
        private CamPart GenerateSinglePart(CamPolyline ent, CamVector2 startPt, JobConfig config, bool isHole, CamPolyline rawTop, bool useExplicitHoleLeadRouting = false, bool hasAutoResolvedHoleStart = false)
        {
            // Moves the outer end of an exit baseline back toward the point where the contour
            // meets it. The hit is projected onto the inner-to-outer line, a small extra length is
            // added, and the result is clamped to the segment. Example: inner (0,0), outer (10,0),
            // hit (3,0), offsetAbs 0.1 gives clipExtra = max(ExitLenHoleSafetyMargin, 0.2). With a
            // margin below 0.2, clippedAlong is 3.2 and the solve point is (3.2,0).
            CamVector2? BuildClippedSolveOuter(CamVector2? baselineInner, CamVector2? baselineOuter, CamVector2 contourHit, double offsetAbs, string scope, int passIndexForLog)
            {
                // Without both ends there is no line to project onto, so the given outer point,
                // possibly null, is returned unchanged.
                if (!baselineInner.HasValue || !baselineOuter.HasValue)
                {
                    return baselineOuter;
                }

                CamVector2 lineStart = baselineInner.Value;
                CamVector2 lineEnd = baselineOuter.Value;
                CamVector2 lineDelta = lineEnd - lineStart;
                double lineLength = lineDelta.Length();
                // A zero-length baseline has no direction, and dividing by its length would give
                // NaN or infinite components.
                if (lineLength <= 1e-8)
                {
                    return baselineOuter;
                }

                CamVector2 lineDir = lineDelta / (float)lineLength;
                // Signed distance of the hit along the baseline measured from the inner end. It is
                // negative when the hit lies behind the inner point, and the clamp below then
                // pulls that case up to 0.
                double hitAlong = CamVector2.Dot(contourHit - lineStart, lineDir);
                if (double.IsNaN(hitAlong) || double.IsInfinity(hitAlong))
                {
                    return baselineOuter;
                }

                // The extra length is offsetAbs*2 capped at 0.5 but never below
                // ExitLenHoleSafetyMargin, so larger offsets leave a wider gap past the hit point,
                // up to the cap.
                double clipExtra = Math.Max(ExitLenHoleSafetyMargin, Math.Min(0.5, offsetAbs * 2.0));
                // Clamped to [0, lineLength], so the result always lies on the baseline segment
                // and never beyond its outer end.
                double clippedAlong = Math.Max(0.0, Math.Min(lineLength, hitAlong + clipExtra));
                CamVector2 solveOuter = lineStart + lineDir * (float)clippedAlong;
                if (_debug4AxisExit)
                {
                    Debug4AxisExit($"[ExitSolveClip] scope={scope} pass={passIndexForLog} " +
                                   $"inner={FormatVec(lineStart)} outer={FormatVec(lineEnd)} hit={FormatVec(contourHit)} " +
                                   $"hitAlong={hitAlong:F4}/{lineLength:F4} clippedAlong={clippedAlong:F4} extra={clipExtra:F4} " +
                                   $"solveOuter={FormatVec(solveOuter)}");
                }
                return solveOuter;
            }

            // Number of vertices in the contour section when ContourEndIndex is set; a negative
            // start index counts as 0. Example: start 2, end 9 gives 8. A negative ContourEndIndex
            // counts the whole polyline.
            static int GetContourVertexCount(CamPolyline polyline)
            {
                return polyline.ContourEndIndex >= 0
                    ? polyline.ContourEndIndex - Math.Max(0, polyline.ContourStartIndex) + 1
                    : polyline.NumberOfVertices;
            }

            if (ent == null || config == null)
            {
                return null;
            }

            // Kept apart from actualExitLenLimit because config is replaced later; open
            // tangent-extension reciprocating passes restore this first value on their cloned
            // config.
            double initialExitLenLimit = ResolveActualExitLengthLimit(config);
            double actualExitLenLimit = initialExitLenLimit;

            // Session state is reset here because the ProcessUnifiedPass calls below can set
            // _safetyAbortRequested, and the method checks that flag after each call.
            _safetyAbortRequested = false;
            ResetTopologyRiskSession();
            ResetNoCorePerformanceCaches();
            // partPath holds bottom paths and topPaths their top partners at the same index; the
            // end point sync near the end only runs when both lists have the same count.
            List<CamPolyline> partPath = new List<CamPolyline>();
            List<CamPolyline> topPaths = new List<CamPolyline>();
            // Filled with the partPath index of the first residual pass when anti-drop is enabled,
            // then copied to the result part.
            int? antiDropPassIndex = null;
            // Captured before rawTop can be replaced by an implicit taper offset, so from here on
            // "user top" means the caller passed a top contour.
            bool hasUserProvidedTop = rawTop != null;
            CamPart pairedPart = null;
            CamPolyline sourceBottom = null;
            CamPolyline sourceTop = null;
            List<SyncLink> userSyncs = null;
            if (hasUserProvidedTop)
            {
                // Looks up an existing part for this entity first, then falls back to the U-key
                // resolver; pairedPart stays null for entities with neither.
                _entityPartMap.TryGetValue(ent, out pairedPart);
                if (pairedPart == null)
                {
                    pairedPart = ResolveUKeyGenerationPart(ent);
                }

                if (pairedPart != null)
                {
                    // Sources come from the paired part when it has them; sync links are seeded
                    // first, then read back for this part.
                    EnsureUKeyPreDrawnLeadStateForGeneration(pairedPart);
                    sourceBottom = pairedPart.SourceBottom ?? ent;
                    sourceTop = pairedPart.SourceTop ?? rawTop;
                    EnsureSyncConstraintSeedForPart(pairedPart, false);
                    userSyncs = GetSyncConstraintLinksForPart(pairedPart);
                }

                // A missing source, or a top with fewer than two vertices, is retried from the
                // explicit source pair registered for the bottom entity. On success rawTop is
                // replaced as well, so generation uses that top.
                if (sourceBottom == null || sourceTop == null || sourceTop.NumberOfVertices < 2)
                {
                    if (TryResolveExplicitSourcePairByBottomEntity(ent, out var resolvedBottom, out var resolvedTop, out var resolvedLinks))
                    {
                        sourceBottom = resolvedBottom;
                        sourceTop = resolvedTop;
                        userSyncs = resolvedLinks;
                        rawTop = resolvedTop;
                    }
                }

                // Last fallback: the entity itself is the bottom source and the incoming top is
                // the top source.
                if (sourceBottom == null) sourceBottom = ent;
                if (sourceTop == null) sourceTop = rawTop;

                // A sync record is written only when none exists for the bottom source, so stored
                // links are not overwritten. An alias is registered when the entity being
                // generated is not the source bottom object.
                if (sourceBottom != null && sourceTop != null && userSyncs != null && userSyncs.Count > 0)
                {
                    if (!TryGetSyncConstraintRecordByBottomEntity(sourceBottom, out var constraintRecord))
                    {
                        SetSyncConstraintForSourcePair(sourceBottom, sourceTop, userSyncs);
                    }
                    if (!ReferenceEquals(ent, sourceBottom))
                    {
                        RegisterSyncConstraintForBottomAlias(ent, sourceBottom);
                    }
                }

                // With equal vertex counts and no sync links, the top is rotated so its vertex
                // order matches the bottom. A clone is aligned, so the caller's polyline is not
                // changed.
                if (ent.IsClosed && rawTop != null && rawTop.IsClosed &&
                    ent.NumberOfVertices == rawTop.NumberOfVertices)
                {
                    if (userSyncs == null || userSyncs.Count == 0)
                    {
                        rawTop = GeometryHelper.ClonePolyline(rawTop);
                        AlignClosedTopPathPhase(ent, rawTop);
                        Debug4AxisExit($"[DiagGen] Pre-aligned U-key rawTop to ent phase. verts={ent.NumberOfVertices}");
                    }
                }
            }

            // Any caller-supplied top counts as explicit 4-axis even when taper is zero; later
            // branches use this flag, not the taper value.
            bool treatTaperAsExplicit4Axis = hasUserProvidedTop;
            // Entry parameter on the top contour, set only when a U-key die center reference
            // resolves below; otherwise reference line setup works without a fixed top entry.
            double? fixedNonUKeySlantTopEntryParam = null;
            Debug4AxisExit($"[Diag4ABranch] PRE rawTop={(rawTop != null ? rawTop.NumberOfVertices : -1)} " +
                           $"enableNoCore={config.EnableNoCore} taper={config.Taper:F4} use4Axis={config.Use4Axis} isClosed={ent.IsClosed}");

            // ── 錐度過大保護：若 rawTop 為空且 taper 存在，提前檢測頂面翻轉 ──
            if (rawTop == null && !config.EnableNoCore && ShouldCreateImplicitTopSourceForGeneration(config))
            {
                // Open contours get a sideways offset of Height*tan(taper). Example: height 20 and
                // taper 1° gives about 0.349; left side is positive, right side negative.
                if (!ent.IsClosed)
                {
                    double limitU = config.Height * Math.Tan(config.Taper * Math.PI / 180.0);
                    double signedU = (config.OpenDefaultSide == OpenOffsetSide.Left ? 1.0 : -1.0) * limitU;
                    rawTop = NcGenerator.OffsetPolylineSharp(
                        ent, signedU, closeGaps: false, clearSourceMarks: true);
                }
                else
                {
                    // Closed contours are offset by normal over the height and taper angle to make
                    // the implicit top.
                    rawTop = GeometryHelper.OffsetPolylineByNormal(ent, config.Height, config.Taper, false);
                }

                // A closed offset whose signed area has the opposite sign to the source has turned
                // inside out, meaning the taper offset is larger than the contour can shrink.
                // Example: area +40 becoming -5 triggers the warning.
                if (rawTop != null && ent.IsClosed && rawTop.IsClosed && rawTop.NumberOfVertices >= 3)
                {
                    double areaOrig = ent.Area;
                    double areaOffset = rawTop.Area;
                    // Source areas within 1e-6 are skipped, since their sign says nothing about
                    // orientation.
                    if (Math.Abs(areaOrig) > 1e-6 &&
                        Math.Sign(areaOrig) != Math.Sign(areaOffset))
                    {
                        double offsetAmt = Math.Abs(config.Height * Math.Tan(config.Taper * Math.PI / 180.0));
                        // The entity is marked as a problem before the prompt. Choosing No sets
                        // the batch-wide user abort flag; choosing Yes keeps the flipped top and
                        // generation continues.
                        MarkGenerationProblemEntity(ent);
                        var choice = MessageBox.Show(
                            $"锥度偏移量 ({offsetAmt:F2}mm) 超过了轮廓的最小内缩距离，\n" +
                            $"顶面轮廓已发生翻转退化（面积符号反转）。\n\n" +
                            $"建议减小锥度角度（当前 {config.Taper:F1}°）或工件高度（当前 {config.Height:F1}mm）。\n\n" +
                            $"Continue generating?\n\n" +
                            $"选择“否”将停止本次批量生成。",
                            "锥度角度过大警告",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (choice == MessageBoxResult.No)
                        {
                            _generationAbortRequestedByUser = true;
                            return null;
                        }
                    }
                }
            }

            // ★ 在生成开始前，将 rawTop 替换为自交消除后的轮廓
            if (rawTop != null && rawTop.IsClosed)
            {
                // Self-intersection trimming applies only to implicit tops and only when enabled
                // in config; a null result leaves rawTop as it was.
                var trimmedRaw = hasUserProvidedTop || !config.EnableSelfIntersectionTrim
                    ? null
                    : TrimSelfIntersections(rawTop, -1, "rawTop");
                if (trimmedRaw != null)
                {
                    rawTop = trimmedRaw;
                }
            }

            Debug4AxisExit($"[Diag4ABranch] POST rawTop={(rawTop != null ? rawTop.NumberOfVertices : -1)}");

            // The die center reference entry is looked up only for closed bottom and top contours
            // with both center references and at least two sync links. Without all of these the
            // fixed top entry parameter stays null.
            if (pairedPart?.UKeyDieCenterReference == true &&
                pairedPart.UKeyBottomCenterReference.HasValue &&
                pairedPart.UKeyTopCenterReference.HasValue &&
                ent.IsClosed &&
                rawTop?.IsClosed == true &&
                userSyncs != null &&
                userSyncs.Count >= 2)
            {
                if (TryResolveUKeyDieCenterReferenceEntryParam(
                    ent,
                    rawTop,
                    pairedPart.UKeyBottomCenterReference.Value,
                    pairedPart.UKeyTopCenterReference.Value,
                    userSyncs,
                    out double refEntryParam,
                    out double refEntryLength,
                    out CamVector2 refEntryBottomPoint,
                    out CamVector2 refEntryTopPoint))
                {
                    fixedNonUKeySlantTopEntryParam = refEntryParam;
                }
            }

            // 4-axis mode means any top exists, user or implicit, so a non-zero taper with no user
            // top still takes the 4-axis branches.
            bool is4Axis = rawTop != null;
            // True when top and bottom have the same closure and vertex count; the top pass then
            // takes no second-point hint from the bottom.
            bool sameDefOrientation = rawTop != null &&
                ent.IsClosed == rawTop.IsClosed &&
                ent.NumberOfVertices == rawTop.NumberOfVertices;

            Debug4AxisExit($"[DiagGen] GenerateSingleEntityCore mode is4Axis={is4Axis} isUserTop={hasUserProvidedTop} " +
                           $"cfgUse4Axis={config.Use4Axis} taper={config.Taper:F4} rawTopVerts={(rawTop != null ? rawTop.NumberOfVertices : 0)}");

            // Debug dump of each vertex pair and its distance, padding the shorter contour with
            // N/A so mismatched counts show up.
            if (this._debug4AxisExit && is4Axis)
            {
                CamPolyline topRef = rawTop;
                Debug4AxisExit($"[U4AExit] single isUserTop={hasUserProvidedTop} use4Axis={config.Use4Axis} taper={config.Taper:F4} rawTopVerts={(rawTop != null ? rawTop.NumberOfVertices : 0)}");
                var sbDiag = new System.Text.StringBuilder();
                sbDiag.AppendLine($"[TwistDiag] entVerts={ent.NumberOfVertices} topVerts={topRef.NumberOfVertices}");
                int maxVDiag = Math.Max(ent.NumberOfVertices, topRef.NumberOfVertices);
                for (int iDiag = 0; iDiag < maxVDiag; iDiag++)
                {
                    string bPt = iDiag < ent.NumberOfVertices ? $"({ent.GetPointAt(iDiag).X:F3},{ent.GetPointAt(iDiag).Y:F3})" : "(N/A)";
                    string tPt = iDiag < topRef.NumberOfVertices ? $"({topRef.GetPointAt(iDiag).X:F3},{topRef.GetPointAt(iDiag).Y:F3})" : "(N/A)";
                    double d = (iDiag < ent.NumberOfVertices && iDiag < topRef.NumberOfVertices)
                        ? CamVector2.Distance(ent.GetPointAt(iDiag), topRef.GetPointAt(iDiag))
                        : -1;
                    sbDiag.AppendLine($"  [{iDiag}] bot={bPt} top={tPt} dist={d:F4}");
                }
                Debug4AxisExit(sbDiag.ToString());
            }

            var type = config.Type;
            var enableNoCore = config.EnableNoCore;
            // Full no-core cutting needs a closed contour and throws instead of returning null, so
            // the caller sees this as an error, not a skipped part.
            if (enableNoCore && !ent.IsClosed)
            {
                throw new InvalidOperationException("无芯加工要求轮廓必须闭合。");
            }

            // No-core is switched off when tapered 4-axis is requested, and the change is also
            // written to config, so it persists for the caller.
            if (enableNoCore && is4Axis)
            {
                if (treatTaperAsExplicit4Axis || Math.Abs(config.Taper) > 0.0001)
                {
                    MessageBox.Show("当前无芯加工仅支持二维闭合凸模，不支持四轴锥度，已自动停用。", "无芯加工", MessageBoxButton.OK, MessageBoxImage.Warning);
                    enableNoCore = false;
                    config.EnableNoCore = false;
                }
            }

            // Full 2D no-core needs a closed contour, no explicit top and a taper of at most
            // 0.0001; only then is the no-core config normalized.
            var fullNc2DNoCore = enableNoCore &&
                                 ent.IsClosed &&
                                 !treatTaperAsExplicit4Axis &&
                                 Math.Abs(config.Taper) <= 0.0001;
            // Lead-out is in effect for explicit or tapered jobs. It decides whether partial
            // no-core uses the legacy phase-1 paths before pass 0 or is merged into the pass 0
            // path after it.
            var effectiveDoLeadOut = (treatTaperAsExplicit4Axis || Math.Abs(config.Taper) > 0.0001);
            if (fullNc2DNoCore)
            {
                NormalizeNoCoreConfigForGeneration(config);
            }

            // A stored partial no-core setup is looked up only for closed contours not already in
            // full no-core mode; the phase-1 context below is built from it.
            PartialNoCoreConfig storedPartialNoCoreConfig = null;
            if (!fullNc2DNoCore && ent.IsClosed)
            {
                storedPartialNoCoreConfig = ResolveStoredPartialNoCoreConfigForGeneration(ent);
            }

            PartialNoCorePhase1Context partialNoCorePhase1Context = CreatePartialNoCorePhase1Context(
                ent,
                fullNc2DNoCore,
                storedPartialNoCoreConfig,
                startPt);

            bool requiresTaperSafeExitLen = RequiresTaperSafeExitLen(config, treatTaperAsExplicit4Axis);

            // Stay length, the uncut tab, only exists for closed punches with tab protection; in
            // every other case it is 0.
            double effectiveStayStartParam = ResolveStayStartParam(ent, startPt, config);
            double effectiveStayLen = ent.IsClosed && config.EnableTabProtection && config.Type == PartType.Punch
                ? GetEffectiveStayLen(ent, config, effectiveStayStartParam)
                : 0;
            // Pass counts for the inline residual merge. With offsets, main passes =
            // min(SkimCount+1, offset count). Example: SkimCount 2 and four offsets gives 3; with
            // no offsets it is SkimCount+1.
            int rawSkimPassesForResidualMerge = config.Offsets?.Count ?? 0;
            int mainPassCountForResidualMerge = rawSkimPassesForResidualMerge > 0
                ? Math.Min(Math.Max(1, config.SkimCount + 1), rawSkimPassesForResidualMerge)
                : Math.Max(1, config.SkimCount + 1);
            int residualPassCountForResidualMerge = 0;
            bool inlineResidualMergeRequested = (config.NcSortingMode == NcSortingMode.TwoStageByPart ||
                                                 config.NcSortingMode == NcSortingMode.PassFirstGrouping);
            if (ent.IsClosed && inlineResidualMergeRequested && config.Type == PartType.Punch && config.EnableTabProtection &&
                effectiveStayLen > 0.001 && config.CutoffEnabled)
            {
                // Residual passes are planned only when cutoff applies: SkimCount+1 with a finish
                // cut, otherwise 1, clamped to the offset count when offsets exist.
                int plannedRawResidualPasses = config.UseFinishCut
                    ? Math.Max(1, config.SkimCount + 1)
                    : 1;
                residualPassCountForResidualMerge = rawSkimPassesForResidualMerge > 0
                    ? Math.Min(plannedRawResidualPasses, rawSkimPassesForResidualMerge)
                    : plannedRawResidualPasses;
            }
            // The residual is merged inline only when main plus residual passes add up to an odd
            // number. Example: main 2 plus residual 1 is 3, so inline; main 3 plus residual 1 is
            // 4, so not inline.
            bool willUseInlineCutoffResidual = ent.IsClosed && inlineResidualMergeRequested && config.Type == PartType.Punch && config.EnableTabProtection &&
                effectiveStayLen > 0.001 &&
                (mainPassCountForResidualMerge + residualPassCountForResidualMerge) % 2 == 1;
            // True when a taper-safe exit is needed, the closed contour has a custom pre-drawn
            // lead, and startPt lies on the drawn threading hole (squared distance at most 1e-6).
            // The start then stops being the exit length anchor.
            bool forceExitOffsetForCustomPreDrawnLead = requiresTaperSafeExitLen &&
                                                        ent.IsClosed &&
                                                        config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                                                        ent.HasPreDrawnLead &&
                                                        ent.ExplicitCutInPoint.HasValue &&
                                                        ent.ExplicitThreadingHole.HasValue &&
                                                        CamVector2.DistanceSquared(startPt, ent.ExplicitThreadingHole.Value) <= 1e-6f;
            // The start point anchors exit length only for explicit or auto-resolved hole starts,
            // and not when the pre-drawn lead case above forces an exit offset.
            bool useStartPointAsEntryAnchor = (useExplicitHoleLeadRouting || hasAutoResolvedHoleStart) &&
                                              !forceExitOffsetForCustomPreDrawnLead;
            CamVector2? entryPointForExitLength = useStartPointAsEntryAnchor ? startPt : (CamVector2?)null;
            // The exit length resolver may return a different config. Null aborts; otherwise the
            // rest of the method reads the returned config, and the limit and stay length are
            // recomputed from it.
            var configForExitLen = ResolveEffectiveExitLenForGeneration(
                config,
                ent,
                entryPointForExitLength,
                requiresTaperSafeExitLen,
                "closed",
                rawTop,
                treatTaperAsExplicit4Axis);
            if (configForExitLen == null)
            {
                return null;
            }
            config = configForExitLen;
            actualExitLenLimit = ResolveActualExitLengthLimit(config);
            double effectiveStayLenByCutoff = (!ent.IsClosed || !config.EnableTabProtection || config.Type != PartType.Punch)
                ? 0
                : GetEffectiveStayLen(ent, config, effectiveStayStartParam);
            // These two flags split taper-safe closed jobs by whether a tab remains: with no stay
            // length the special main pass mode is used, otherwise the taper reference lines are
            // used for later passes.
            bool isOpenTaperSpecialMainPassMode = requiresTaperSafeExitLen && ent.IsClosed &&
                                                  effectiveStayLenByCutoff <= 0.001;
            bool shouldUseTaperRefLinesForMainPass = requiresTaperSafeExitLen && ent.IsClosed &&
                                                     effectiveStayLenByCutoff > 0.001;
            // Auto-resolved hole start without explicit routing: the hole point becomes the entry
            // point without the explicit lead routing.
            bool holeLaserOnlyStart = hasAutoResolvedHoleStart && !useExplicitHoleLeadRouting && ent.IsClosed;
            // Only open contours with a paired part get a pre-drawn entry end: thread point B for
            // slant threading, otherwise the start point.
            CamVector2? bottomPreDrawnEntryEnd = ent.IsClosed || pairedPart == null
                ? null
                : (pairedPart.UKeySlantThreading ? pairedPart.UKeyBottomThreadPointB : (CamVector2?)startPt);
            // An open path whose entry end is nearer the last vertex than the first is walked
            // backwards. Example: entry (9,0), vertices from (0,0) to (10,0) gives reversal. Paths
            // that already have a pre-drawn lead are never reversed here.
            bool bottomPreDrawnPathStartsAtExit = bottomPreDrawnEntryEnd.HasValue &&
                !ent.HasPreDrawnLead &&
                !(sourceBottom?.HasPreDrawnLead == true) &&
                CamVector2.DistanceSquared(bottomPreDrawnEntryEnd.Value, ent.GetPointAt(ent.NumberOfVertices - 1)) <
                CamVector2.DistanceSquared(bottomPreDrawnEntryEnd.Value, ent.GetPointAt(0));

            CamVector2? masterLeadDir = null;
            if (TryComputeMasterLeadDir(ent, startPt, config.Type, out CamVector2 masterLeadDirValue))
            {
                masterLeadDir = masterLeadDirValue;
            }
            // With a custom drawn lead in use, the lead direction is forced to the unit vector
            // from the cut-in point to the threading hole; a zero-length vector keeps the computed
            // direction.
            if (config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                ShouldUsePreDrawnLeadForCurrentRun(ent, GetOpenLeadModeIndexFromUi()))
            {
                var customApproach = ent.ExplicitThreadingHole.GetValueOrDefault() - ent.ExplicitCutInPoint.GetValueOrDefault();
                if (customApproach.LengthSquared() > 1e-8)
                {
                    masterLeadDir = CamVector2.Normalize(customApproach);
                    Debug4AxisExit($"[CustomDraw] masterLeadDir overridden to ({masterLeadDir.Value.X:F4}, {masterLeadDir.Value.Y:F4})");
                }
            }
            bool needReverse = bottomPreDrawnPathStartsAtExit;
            double rawStartParam;
            // The start parameter is the projection of the drawn cut-in point for custom leads;
            // otherwise it is the projection of startPt, snapped to a corner intersection when one
            // is found.
            if (config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                ShouldUsePreDrawnLeadForCurrentRun(ent, GetOpenLeadModeIndexFromUi()))
            {
                CamVector2 explicitStartPt = ent.ExplicitCutInPoint.GetValueOrDefault();
                GeometryHelper.GetClosestPointToPolyline(ent, explicitStartPt, out rawStartParam);
                Debug4AxisExit($"[CustomDraw] startParam locked to ExplicitCutInPoint ({explicitStartPt.X:F4}, {explicitStartPt.Y:F4})");
            }
            else
            {
                GeometryHelper.GetClosestPointToPolyline(ent, startPt, out rawStartParam);
                if (TrySnapStartToCornerIntersection(ent, ent, startPt, rawStartParam, out double snappedStartParam, out _))
                {
                    rawStartParam = snappedStartParam;
                }
            }
            double? startParam = rawStartParam;

            // Corner bisector line at the start, passed to every pass call. A bridge-aligned punch
            // replaces it after pass 0.
            CamVector2? cornerLineNormal = null;
            CamVector2? cornerLineUp = null;
            if (TryGetCornerBisectorLine(ent, startPt, config.Type, out CamVector2 cornerNormal, out CamVector2 cornerUp))
            {
                cornerLineNormal = cornerNormal;
                cornerLineUp = cornerUp;
            }

            // Carried across passes: each pass starts from the previous pass and contour end
            // points, and the first and second points feed residual lead fallbacks.
            CamVector2 prevPassEnd = startPt;
            CamVector2 prevTopPassEnd = startPt;
            CamVector2? prevBottomContourEnd = null;
            CamVector2? prevTopContourEnd = null;
            CamVector2? prevBottomFirst = null;
            CamVector2? prevBottomSecond = null;
            CamVector2? prevTopFirst = null;
            CamVector2? prevTopSecond = null;
            // Lead and exit reference lines for bottom and top. They are filled by
            // TryInit4AxisReferenceLines, else from pass 0 geometry, and the final values are
            // rebuilt into ref lines at the end.
            CamVector2? leadBotInner = null;
            CamVector2? leadBotOuter = null;
            CamVector2? bottomEntryAnchor = null;
            CamVector2? bottomExitAnchor = null;
            CamVector2? exitBotInner = null;
            CamVector2? exitBotOuter = null;
            CamVector2? exitBotArc = null;
            CamVector2? leadTopInner = null;
            CamVector2? leadTopOuter = null;
            CamVector2? topEntryAnchor = null;
            CamVector2? topExitAnchor = null;
            CamVector2? exitTopInner = null;
            CamVector2? exitTopOuter = null;
            CamVector2? exitTopArc = null;
            // Exit arc center and end point taken from pass 0 when its exit segment is an arc,
            // then passed to every later pass call.
            CamVector2? bottomExitArcCenter = null;
            CamVector2? bottomExitArcEnd = null;
            CamVector2? topExitArcCenter = null;
            CamVector2? topExitArcEnd = null;
            // Offset of the first pass, 0 when the list is empty, passed to every pass call.
            double firstOffsetVal = config.Offsets.Count > 0 ? config.Offsets[0] : 0;
            List<RefLine> refLinesForPart = null;

            // Die center reference applies only when the paired part has the flag and both bottom
            // and top center points.
            CamPart referencePairedPart = pairedPart?.UKeyDieCenterReference == true &&
                                          pairedPart.UKeyBottomCenterReference.HasValue &&
                                          pairedPart.UKeyTopCenterReference.HasValue
                ? pairedPart
                : null;
            bool hasDieCenterReference = referencePairedPart != null;
            // Slant thread points are used as center references only when no die center reference
            // is active, so the two modes never both set these values.
            CamVector2? bottomCenterReference = pairedPart?.UKeySlantThreading == true && referencePairedPart == null
                ? pairedPart.UKeyBottomThreadPointB
                : (CamVector2?)null;
            CamVector2? topCenterReference = pairedPart?.UKeySlantThreading == true && referencePairedPart == null
                ? pairedPart.UKeyTopThreadPointT
                : (CamVector2?)null;
            CamVector2? bottomUKeyReferenceAnchor = referencePairedPart?.UKeyTopCenterReference;

            // Bottom lead segment start: startPt for a die center reference; else the slant bottom
            // point; else startPt for hole starts; else null.
            CamVector2? bottomLeadSegmentStart = referencePairedPart != null
                ? startPt
                : (bottomCenterReference ?? ((useExplicitHoleLeadRouting || hasAutoResolvedHoleStart) ? startPt : (CamVector2?)null));
            // The top lead segment starts at the top die center when present, otherwise at the
            // slant top point or the bottom start.
            CamVector2? topLeadSegmentStart = referencePairedPart != null
                ? bottomUKeyReferenceAnchor.GetValueOrDefault(startPt)
                : (topCenterReference ?? bottomLeadSegmentStart);

            // Open contour with both slant thread points and a normal or tangent extension lead;
            // top lead and exit lines are then shifted by the bottom offsets below.
            bool openSlantThreadingExtension = !ent.IsClosed &&
                                               bottomCenterReference.HasValue &&
                                               topCenterReference.HasValue &&
                                               (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                                config.OpenLeadMode == OpenLeadMode.TangentExtension);
            // Locked reference baselines apply to normal extension leads, open slant extension,
            // and closed custom drawn leads, even without a top.
            bool useLockedRefBaseline = config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                        openSlantThreadingExtension ||
                                        (ent.IsClosed && config.OpenLeadMode == OpenLeadMode.CustomDraw);
            Debug4AxisExit($"[Diag4ABranch] RefLineCheck: is4Axis={is4Axis} useLockedRefBaseline={useLockedRefBaseline}");
            bool preferUserEntryForRefLines = useExplicitHoleLeadRouting || hasAutoResolvedHoleStart;
            // An explicit hole start on a user top with no U-key references passes startPt as the
            // top entry for reference line setup.
            CamVector2? explicitHoleTopEntryPoint = !hasDieCenterReference &&
                                                    hasUserProvidedTop &&
                                                    useExplicitHoleLeadRouting &&
                                                    !hasAutoResolvedHoleStart &&
                                                    pairedPart?.UKeySlantThreading != true
                ? startPt
                : (CamVector2?)null;
            List<SyncLink> initSyncLinks = null;

            if (is4Axis || useLockedRefBaseline)
            {
                // Open contours that must be walked backwards are reversed before reference line
                // setup. The reversal flag passed in is only true for closed ones, so the
                // reference lines follow cutting order.
                CamPolyline refBottomSource = !ent.IsClosed && needReverse ? GeometryHelper.ReversePolyline(ent) : ent;
                CamPolyline refTopSource = !ent.IsClosed && needReverse && rawTop != null ? GeometryHelper.ReversePolyline(rawTop) : rawTop;
                Debug4AxisExit("[Diag4ABranch] Calling TryInit4AxisReferenceLines...");
                if (TryInit4AxisReferenceLines(
                        refBottomSource,
                        refTopSource,
                        startPt,
                        config,
                        preferUserEntryForRefLines,
                        ent.IsClosed && needReverse,
                        out CamVector2? initLeadBotInner,
                        out CamVector2? initLeadBotOuter,
                        out CamVector2? initExitBotInner,
                        out CamVector2? initExitBotOuter,
                        out CamVector2? initLeadTopInner,
                        out CamVector2? initLeadTopOuter,
                        out CamVector2? initExitTopInner,
                        out CamVector2? initExitTopOuter,
                        out initSyncLinks,
                        explicitHoleTopEntryPoint,
                        fixedNonUKeySlantTopEntryParam,
                        userSyncs))
                {
                    // Sync links returned by the init replace the user links for the rest of
                    // generation, and are also stored for the source pair further down.
                    if (initSyncLinks != null)
                    {
                        userSyncs = initSyncLinks;
                    }
                    Debug4AxisExit($"[Diag4ABranch] TryInit4AxisReferenceLines returned TRUE " +
                                   $"leadBot={initLeadBotInner.HasValue && initLeadBotOuter.HasValue} " +
                                   $"exitBot={initExitBotInner.HasValue && initExitBotOuter.HasValue} " +
                                   $"leadTop={initLeadTopInner.HasValue && initLeadTopOuter.HasValue} " +
                                   $"exitTop={initExitTopInner.HasValue && initExitTopOuter.HasValue}");
                    // Each pair is taken only when both ends exist. Exit outer points seed the arc
                    // point too, which the clipping at pass 0 may later move.
                    if (initLeadBotInner.HasValue && initLeadBotOuter.HasValue)
                    {
                        leadBotInner = initLeadBotInner;
                        leadBotOuter = initLeadBotOuter;
                    }
                    if (initExitBotInner.HasValue && initExitBotOuter.HasValue)
                    {
                        exitBotInner = initExitBotInner;
                        exitBotArc = initExitBotOuter;
                        exitBotOuter = initExitBotOuter;
                    }
                    if (initLeadTopInner.HasValue && initLeadTopOuter.HasValue)
                    {
                        leadTopInner = initLeadTopInner;
                        leadTopOuter = initLeadTopOuter;
                    }
                    if (initExitTopInner.HasValue && initExitTopOuter.HasValue)
                    {
                        exitTopInner = initExitTopInner;
                        exitTopArc = initExitTopOuter;
                        exitTopOuter = initExitTopOuter;
                    }

                    // With a die center reference the top lead starts and the top exit ends at the
                    // top center point, so every top lead and exit runs through that point.
                    if (hasDieCenterReference && bottomUKeyReferenceAnchor.HasValue)
                    {
                        if (leadTopOuter.HasValue)
                        {
                            leadTopInner = bottomUKeyReferenceAnchor;
                        }
                        if (exitTopInner.HasValue)
                        {
                            exitTopArc = bottomUKeyReferenceAnchor;
                            exitTopOuter = bottomUKeyReferenceAnchor;
                        }
                    }
                    else if (topCenterReference.HasValue)
                    {
                        if (leadTopOuter.HasValue)
                        {
                            // For open slant extension, the top lead start is the top center moved
                            // by the same vector as the bottom lead start from the bottom center.
                            // Example: bottom center (0,0), bottom lead (2,1), top center (5,5)
                            // gives (7,6).
                            leadTopInner = openSlantThreadingExtension && leadBotInner.HasValue
                                ? topCenterReference.Value + (leadBotInner.Value - bottomCenterReference.Value)
                                : topCenterReference;
                        }
                        if (ent.IsClosed && exitTopInner.HasValue)
                        {
                            exitTopArc = topCenterReference;
                            exitTopOuter = topCenterReference;
                        }
                    }
                    else if (hasUserProvidedTop && !ent.IsClosed && leadBotInner.HasValue && leadBotOuter.HasValue && leadTopInner.HasValue && leadTopOuter.HasValue)
                    {
                        // A user top on an open contour takes the bottom lead's inner-to-outer
                        // offset, placed from the top outer point, so both leads have the same
                        // length and direction.
                        CamVector2 leadBotDelta = leadBotInner.Value - leadBotOuter.Value;
                        if (leadBotDelta.LengthSquared() > 1e-8)
                        {
                            leadTopInner = leadTopOuter.Value + leadBotDelta;
                        }
                    }

                    if (hasUserProvidedTop && !ent.IsClosed)
                    {
                        if (config.OpenLeadMode == OpenLeadMode.NormalExtension || config.OpenLeadMode == OpenLeadMode.TangentExtension)
                        {
                            if (exitBotInner.HasValue && exitBotOuter.HasValue && exitTopInner.HasValue)
                            {
                                // On open user tops with extension leads, the top exit is the top
                                // inner point moved by the bottom exit vector, so top and bottom
                                // exits are parallel and equal.
                                CamVector2 shiftedTopExit = exitTopInner.Value + (exitBotOuter.Value - exitBotInner.Value);
                                exitTopArc = shiftedTopExit;
                                exitTopOuter = shiftedTopExit;
                            }
                        }
                    }

                    // Built from the unadjusted bottom init lines but the adjusted top lines. A
                    // non-null list is rebuilt from the final locals before it is stored on the
                    // part.
                    refLinesForPart = BuildRefLines(
                        initLeadBotInner,
                        initLeadBotOuter,
                        initExitBotInner,
                        initExitBotOuter,
                        leadTopInner,
                        leadTopOuter,
                        exitTopInner,
                        exitTopOuter,
                        config.Height);

                    Debug4AxisExit($"[Diag4ABranch] refLinesForPart count={(refLinesForPart != null ? refLinesForPart.Count : -1)}");

                    if (_debug4AxisExit)
                    {
                        string leadBotDbg = initLeadBotInner.HasValue && initLeadBotOuter.HasValue
                            ? $"{FormatVec(initLeadBotInner.Value)}->{FormatVec(initLeadBotOuter.Value)}"
                            : "null";
                        string exitBotDbg = initExitBotInner.HasValue && initExitBotOuter.HasValue
                            ? $"{FormatVec(initExitBotInner.Value)}->{FormatVec(initExitBotOuter.Value)}"
                            : "null";
                        string leadTopDbg = initLeadTopInner.HasValue && initLeadTopOuter.HasValue
                            ? $"{FormatVec(initLeadTopInner.Value)}->{FormatVec(initLeadTopOuter.Value)}"
                            : "null";
                        string exitTopDbg = initExitTopInner.HasValue && initExitTopOuter.HasValue
                            ? $"{FormatVec(initExitTopInner.Value)}->{FormatVec(initExitTopOuter.Value)}"
                            : "null";
                        Debug4AxisExit($"[U4AExit] refLines inB={leadBotDbg} outB={exitBotDbg} inT={leadTopDbg} outT={exitTopDbg} stay={GetEffectiveStayLen(ent, config, effectiveStayStartParam):F3} exit={config.ExitLen:F3}");
                    }
                }
                else
                {
                    Debug4AxisExit("[Diag4ABranch] TryInit4AxisReferenceLines returned FALSE");
                }
            }

            // For closed normal extension hole starts, the lead lines are dropped when the
            // computed inner point is on the other side of the contour foot from startPt, or
            // farther from the foot than startPt. Example: foot (0,0), start (0,5), inner (0,7)
            // gives nearLen 7 > 5, so they are cleared.
            if (ent.IsClosed && config.OpenLeadMode == OpenLeadMode.NormalExtension &&
                (useExplicitHoleLeadRouting || hasAutoResolvedHoleStart) &&
                !hasDieCenterReference && leadBotInner.HasValue)
            {
                CamVector2 foot = GeometryHelper.GetClosestPointToPolyline(ent, startPt, out _);
                CamVector2 far = startPt - foot;
                CamVector2 near = leadBotInner.Value - foot;
                double along = CamVector2.Dot(far, near);
                double farLen = far.Length();
                double nearLen = near.Length();
                // A die hole started outside the contour is exempt, because its lead must cross
                // the contour from outside.
                bool isOutsideExplicitDieHole = config.Type == PartType.Die &&
                                                useExplicitHoleLeadRouting &&
                                                !GeometryHelper.IsPointInsidePolyline(ent, startPt);
                if (!isOutsideExplicitDieHole && (along <= 1e-8f || nearLen > farLen + 1e-6))
                {
                    leadBotInner = null;
                    leadBotOuter = null;
                    leadTopInner = null;
                    leadTopOuter = null;
                }
            }

            // Closed pair check uses the source polylines when present, else the entity and
            // rawTop.
            bool isFourAxisPairClosed = hasUserProvidedTop &&
                                        (sourceBottom?.IsClosed ?? ent.IsClosed) &&
                                        (sourceTop?.IsClosed ?? rawTop?.IsClosed ?? false);
            // The 1:1 sync fix applies only to user tops in sync mode 0 whose source contours have
            // equal vertex counts.
            bool require1to1SyncAlignFix = hasUserProvidedTop && pairedPart != null && pairedPart.UKeySyncMode == 0 &&
                                            sourceBottom != null && sourceTop != null &&
                                            sourceBottom.NumberOfVertices == sourceTop.NumberOfVertices;

            if (hasUserProvidedTop && sourceBottom != null && sourceTop != null && initSyncLinks != null)
            {
                SetSyncConstraintForSourcePair(sourceBottom, sourceTop, initSyncLinks);
            }

            if (hasUserProvidedTop && sourceBottom != null && sourceTop != null)
            {
                // Sync links are prepared against the current entity and top; a conflict logs and
                // aborts, and the prepared list replaces userSyncs.
                if (!TryPrepareSyncLinksForGeneration(sourceBottom, sourceTop, ent, (rawTop ?? sourceTop), out userSyncs))
                {
                    WriteLog("\n[中止] 同步线定义冲突，已取消生成。", false);
                    return null;
                }
            }

            // Stay length at the possibly snapped start parameter. A value of at least 0.001 turns
            // on bridge alignment: exit side for punches, entry side for dies.
            var effStayLenForResidual = GetEffectiveStayLen(ent, config, startParam ?? effectiveStayStartParam);
            bool bridgeAlignmentEnabled = ent.IsClosed && config.EnableTabProtection && effStayLenForResidual >= 0.001;
            bool bridgeAlignExit = bridgeAlignmentEnabled && config.Type == PartType.Punch;
            bool bridgeAlignEntry = bridgeAlignmentEnabled && config.Type == PartType.Die;
            // Cutoff alignment means the last main pass leads into the residual passes, and the
            // residual block after the loop runs.
            bool isFourAxisCutoffAlignment = bridgeAlignExit && config.CutoffEnabled;
            // Taper jobs sorted pass-first need opposite skim directions, so later passes reuse
            // the previous exit as their lead.
            bool requireOppositeSkimDirs = requiresTaperSafeExitLen &&
                config.NcSortingMode == NcSortingMode.PassFirstGrouping;
            bool requireOppositeSkimDirsForExitRefRoute = requireOppositeSkimDirs;
            bool isTwoStageByPartExit = requiresTaperSafeExitLen &&
                config.NcSortingMode == NcSortingMode.TwoStageByPart &&
                config.Type == PartType.Punch;
            bool needExtendRefLines = config.Type == PartType.Punch;
            if (this._debug4AxisExit)
            {
                int rawOffsetCount = config.Offsets?.Count ?? 0;
                int skimByOffsets = Math.Max(0, rawOffsetCount - 1);
                string offsetSummary = (config.Offsets != null && config.Offsets.Count > 0)
                    ? string.Join(",", config.Offsets.Select((v, idx) => $"{idx}:{v:F3}"))
                    : "empty";
                Debug4AxisExit($"[MainPassPlan] skim={config.SkimCount} skimByOffsets={skimByOffsets} offsetsCnt={rawOffsetCount} offsets=[{offsetSummary}] " +
                               $"type={config.Type} openLead={config.OpenLeadMode} cutoff={config.CutoffEnabled} useFinish={config.UseFinishCut} stay={effStayLenForResidual:F3} hasResidual={isFourAxisCutoffAlignment}");
                if (config.SkimCount != skimByOffsets)
                {
                    Debug4AxisExit($"[MainPassPlanWarn] skim-mismatch skim={config.SkimCount} skimByOffsets={skimByOffsets} offsetsCnt={rawOffsetCount}");
                }
            }
            // Set by full no-core pass 0 when it adds threading paths; the count drives
            // OpenLogicalIndex renumbering after all passes.
            bool partialNoCoreAlreadyCreatedThreadingLine = false;
            int partialNoCoreThreadingLineCountInPass1 = 0;

            List<double> plannedMainPassOffsets = config.Offsets;

            // Runs SkimCount+1 passes, one per offset, stopping early when the offset list is
            // shorter or missing.
            for (int pass = 0; pass <= config.SkimCount; pass++)
            {
                if (plannedMainPassOffsets == null || pass >= plannedMainPassOffsets.Count)
                {
                    break;
                }
                var currentOffsets = plannedMainPassOffsets;
                double curOff = currentOffsets[pass];
                // Directions alternate each pass, flipped again by needReverse. Example:
                // needReverse false gives passes 0,1,2 as forward, reverse, forward. Dies without
                // exit bridge alignment and open one-way skims keep every pass in the needReverse
                // direction.
                bool reverse = ((pass % 2 != 0) ^ needReverse);
                if (config.Type == PartType.Die && !bridgeAlignExit)
                {
                    reverse = needReverse;
                }
                if (!ent.IsClosed && config.OpenSkimMode != OpenSkimMode.Reciprocating)
                {
                    reverse = needReverse;
                }

                double? nextCurOff = null;
                bool isSlantPassFirstGrouping = pairedPart?.UKeySlantThreading == true &&
                                                config.NcSortingMode == NcSortingMode.PassFirstGrouping;
                // Reusing the previous exit as the lead clears nextCurOff, so the pass does not
                // plan its exit toward the next offset.
                bool reuseFinalExitAsLead = requireOppositeSkimDirs && pass > 0 && !isSlantPassFirstGrouping;
                if (!reuseFinalExitAsLead && pass + 1 <= config.SkimCount && pass + 1 < currentOffsets.Count)
                {
                    nextCurOff = currentOffsets[pass + 1];
                }
                else if (!reuseFinalExitAsLead && isFourAxisCutoffAlignment && currentOffsets.Count > 0)
                {
                    // On the last main pass with cutoff alignment, the next offset wraps to
                    // offsets[0], the first residual pass offset.
                    nextCurOff = currentOffsets[0];
                }

                // A pass running the same way as pass 0 enters along the exit line reversed, outer
                // to inner, in the lead choice below.
                bool sameDirMain = reverse == needReverse;
                bool hasMainRefLines = leadBotInner.HasValue && leadBotOuter.HasValue && exitBotInner.HasValue && exitBotOuter.HasValue;
                // Reference line routing is always on for closed normal extension or custom draw
                // leads. Open contours need a reciprocating normal extension punch and all four
                // bottom reference points.
                bool useRefLineRouting = (ent.IsClosed &&
                                          (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                           config.OpenLeadMode == OpenLeadMode.CustomDraw)) ||
                                         (!ent.IsClosed && config.Type == PartType.Punch &&
                                          config.OpenLeadMode == OpenLeadMode.NormalExtension &&
                                          config.OpenSkimMode == OpenSkimMode.Reciprocating &&
                                          hasMainRefLines);
                bool useExtendedRefLines = needExtendRefLines && useRefLineRouting;

                if (this._debug4AxisExit)
                {
                    string nextOffTxt = nextCurOff.HasValue ? nextCurOff.Value.ToString("F3") : "null";
                    Debug4AxisExit($"[MainPassIter] k={pass} off={curOff:F3} nextOff={nextOffTxt} reverse={(reverse ? 1 : 0)} sameDirMain={(sameDirMain ? 1 : 0)} " +
                                   $"forceReverse={(needReverse ? 1 : 0)}");
                }

                // Corner strategies are set on config for each pass from the per-pass flags;
                // passes beyond the flag lists fall back to smooth corners and no relief.
                config.ExtCornerType = (pass < config.PassExtEnabled.Count && config.PassExtEnabled[pass]) ? config.GlobalExtStrategy : CornerStrategy.Smooth;
                config.IntCornerType = (pass < config.PassIntEnabled.Count && config.PassIntEnabled[pass]) ? config.GlobalIntStrategy : ReliefStrategy.None;

                // Pass 0 and open one-way skims start from startPt; later passes continue from the
                // previous contour end, else from the previous pass end.
                CamVector2 targetStart = pass == 0 || (!ent.IsClosed && config.OpenSkimMode == OpenSkimMode.OneWay)
                    ? startPt
                    : prevBottomContourEnd.GetValueOrDefault(prevPassEnd);

                CamVector2? leadLineStart = null, leadLineEnd = null;
                // Pass 0 enters along the bottom lead line. Later same-direction passes enter
                // along the exit line reversed, other passes along the lead line. Without full
                // reference lines and with a master direction, the lead line is used.
                if (pass == 0)
                {
                    if (leadBotInner.HasValue && leadBotOuter.HasValue)
                    {
                        leadLineStart = leadBotInner;
                        leadLineEnd = leadBotOuter;
                    }
                }
                else
                {
                    if (sameDirMain && (ent.IsClosed || config.OpenSkimMode == OpenSkimMode.Reciprocating))
                    {
                        leadLineStart = exitBotOuter;
                        leadLineEnd = exitBotInner;
                    }
                    else
                    {
                        leadLineStart = leadBotInner;
                        leadLineEnd = leadBotOuter;
                    }

                    bool hasFullRefLines = useRefLineRouting && leadBotInner.HasValue && leadBotOuter.HasValue &&
                                           exitBotInner.HasValue && exitBotOuter.HasValue;
                    if (masterLeadDir.HasValue && !useExtendedRefLines && !hasFullRefLines)
                    {
                        leadLineStart = leadBotInner;
                        leadLineEnd = leadBotOuter;
                    }
                }

                bool isArcEntry = config.OpenLeadMode == OpenLeadMode.ArcEntry;
                CamVector2? holeEntryPoint = null;
                // A hole entry point is set for pass 0, or every pass with arc entry. It is set
                // for explicit or laser-only hole starts, open user-top normal extensions, and
                // closed punches whose start is more than 1e-3 off the contour.
                if (pass == 0 || isArcEntry)
                {
                    if (useExplicitHoleLeadRouting || holeLaserOnlyStart)
                    {
                        holeEntryPoint = startPt;
                    }
                    else if (hasUserProvidedTop && !ent.IsClosed && config.OpenLeadMode == OpenLeadMode.NormalExtension)
                    {
                        holeEntryPoint = startPt;
                    }
                    else if (!hasAutoResolvedHoleStart && config.Type == PartType.Punch && ent.IsClosed &&
                             CamVector2.DistanceSquared(GeometryHelper.GetClosestPointToPolyline(ent, startPt, out _), startPt) > 1e-6)
                    {
                        holeEntryPoint = startPt;
                    }
                }
                // The top hole entry prefers the die center anchor, then the slant top point, then
                // the bottom hole entry.
                CamVector2? topHoleEntryPoint = bottomUKeyReferenceAnchor ?? topCenterReference ?? holeEntryPoint;
                CamVector2? topCutInPoint = null;
                if (hasUserProvidedTop && config.OpenLeadMode == OpenLeadMode.CustomDraw && rawTop != null && rawTop.HasPreDrawnLead &&
                    rawTop.ExplicitCutInPoint.HasValue)
                {
                    topCutInPoint = rawTop.ExplicitCutInPoint.Value;
                }

                CamVector2? exitLineStart = null, exitLineEnd = null, exitLineArc = null;
                // The exit line is the reference exit on pass 0. Later passes use it for dies or
                // when routing by master direction or extended lines; reuse mode takes the
                // previous contour end to pass end; extended same-direction passes use the lead
                // line.
                if (pass == 0)
                {
                    if (exitBotInner.HasValue && exitBotOuter.HasValue)
                    {
                        exitLineStart = exitBotInner;
                        exitLineEnd = exitBotOuter;
                        exitLineArc = exitBotArc ?? exitBotOuter;
                    }
                }
                else if (exitBotInner.HasValue && exitBotOuter.HasValue &&
                         (config.Type == PartType.Die || (masterLeadDir.HasValue && !useExtendedRefLines) || useExtendedRefLines))
                {
                    if (reuseFinalExitAsLead)
                    {
                        exitLineStart = prevBottomContourEnd;
                        exitLineEnd = prevPassEnd;
                    }
                    else if (useExtendedRefLines && leadBotInner.HasValue && leadBotOuter.HasValue && sameDirMain)
                    {
                        exitLineStart = leadBotInner;
                        exitLineEnd = leadBotOuter;
                    }
                    else
                    {
                        exitLineStart = exitBotInner;
                        exitLineEnd = exitBotOuter;
                        exitLineArc = exitBotArc ?? exitBotOuter;
                    }
                }
                else
                {
                    exitLineStart = prevBottomContourEnd;
                    exitLineEnd = prevPassEnd;
                }

                // On taper reference line passes after the first, the exit arc point becomes the
                // start of this pass's lead line.
                if (!reuseFinalExitAsLead && pass > 0 && shouldUseTaperRefLinesForMainPass &&
                    leadLineStart.HasValue && leadLineEnd.HasValue)
                {
                    exitLineArc = leadLineStart;
                }

                CamPolyline passPath = null;
                // Corner metadata is collected only in 4-axis mode. If it comes back empty after
                // the bottom pass, top corner strategies are bypassed.
                List<CornerStrategyMeta> bottomCornerMeta = is4Axis && rawTop != null ? new List<CornerStrategyMeta>() : null;
                double passStartParam = 0;
                double passEndParam = 0;
                CamVector2 bottomContourEnd = CamVector2.Zero;
                CamVector2 bottomPassEnd = CamVector2.Zero;
                CamVector2? holeLeadTarget = null;
                List<CamPolyline> noCoreThreadingPaths = null;
                // With cutoff alignment the last main pass is a transition into the residual
                // passes rather than the final pass.
                bool isResidualTransitionPass = isFourAxisCutoffAlignment && pass >= config.SkimCount && currentOffsets.Count > 0;
                bool isFinalPass = pass >= config.SkimCount && !isResidualTransitionPass;
                bool isTwoStageInlineFirstPass = isTwoStageByPartExit && willUseInlineCutoffResidual && pass == 0;
                // Exit routing applies to the final pass, every pass under opposite skim
                // directions except slant pass-first jobs, the last two-stage pass, and the first
                // pass of a two-stage inline residual.
                bool isExitPass = isFinalPass ||
                                  (requireOppositeSkimDirsForExitRefRoute && !isSlantPassFirstGrouping) ||
                                  (isTwoStageByPartExit && pass >= config.SkimCount) ||
                                  isTwoStageInlineFirstPass;
                bool? nextReverse = null;
                if (isResidualTransitionPass)
                {
                    // The transition pass is given the direction of residual pass 0: SkimCount odd
                    // XOR needReverse, matching the residual loop's rule for rk 0.
                    if (!reuseFinalExitAsLead)
                    {
                        bool oddSkimCount = config.SkimCount % 2 != 0;
                        nextReverse = oddSkimCount ^ needReverse;
                    }
                }
                else if (!isFinalPass && !reuseFinalExitAsLead && pass + 1 <= config.SkimCount)
                {
                    // The next pass direction follows the same alternation and override rules used
                    // for reverse above.
                    bool nextPassReverse = ((pass + 1) % 2 != 0) ^ needReverse;
                    if (config.Type == PartType.Die && !bridgeAlignExit)
                    {
                        nextPassReverse = needReverse;
                    }
                    if (!ent.IsClosed && config.OpenSkimMode != OpenSkimMode.Reciprocating)
                    {
                        nextPassReverse = needReverse;
                    }
                    nextReverse = nextPassReverse;
                }
                // The lead route state combines routing, exit status, both offsets, both
                // directions and whether the lead line is missing; it decides lead-out trimming.
                bool missingLeadLine = useRefLineRouting && (!leadLineStart.HasValue || !leadLineEnd.HasValue);
                LeadRouteState leadRouteState = ResolveLeadRouteState(useRefLineRouting, isExitPass, curOff, nextCurOff, reverse, nextReverse, missingLeadLine);

                var exitLenRestoredConfig = config;
                // Open tangent extension reciprocating skims after pass 0 work on a clone with the
                // first exit length limit, so the shared config keeps its resolved exit length.
                if (!ent.IsClosed && config.OpenLeadMode == OpenLeadMode.TangentExtension && config.OpenSkimMode == OpenSkimMode.Reciprocating && pass > 0)
                {
                    exitLenRestoredConfig = config.Clone();
                    exitLenRestoredConfig.ExitLen = initialExitLenLimit;
                    exitLenRestoredConfig.ActualExitLen = initialExitLenLimit;
                }

                // Closed punch skims that neither exit nor trim by route keep their bottom
                // lead-out.
                bool keepBottomLeadOut = ent.IsClosed && needExtendRefLines && pass > 0 && !isExitPass &&
                                         !ShouldTrimLeadOutByRoute(leadRouteState);
                // Closed routed exit passes after the first use the pass 0 contour end or contour
                // start as the exit arc point, depending on whether the pass runs the same way as
                // pass 0.
                if (isExitPass && pass > 0 && ent.IsClosed && useRefLineRouting && !reuseFinalExitAsLead)
                {
                    CamVector2? exitAnchor = sameDirMain ? bottomExitAnchor : bottomEntryAnchor;
                    if (exitAnchor.HasValue)
                    {
                        exitLineArc = exitAnchor;
                    }
                }

                if (fullNc2DNoCore && pass == 0)
                {
                    // Step-over must be above 1e-6 and below the kerf. Otherwise no-core is turned
                    // off, the part type restored, and pass 0 then runs through the normal pass
                    // code below.
                    if (config.NoCoreStepOver <= 1e-6 || config.NoCoreStepOver >= config.NoCoreKerf)
                    {
                        MessageBox.Show("无芯加工步距必须大于 0 且小于割缝，已自动停用。", "无芯加工", MessageBoxButton.OK, MessageBoxImage.Warning);
                        fullNc2DNoCore = false;
                        config.Type = type;
                    }
                    else
                    {
                        // The no-core path builder also returns the contour direction and the
                        // threading paths; they are added to partPath ahead of this pass path.
                        passPath = BuildNoCorePass(ent, targetStart, config, curOff, reverse,
                            out bottomContourEnd, out bottomPassEnd, out bool noCoreContourCcw, out noCoreThreadingPaths);
                        if (passPath != null)
                        {
                            // No-core pass paths suppress pauses and have logical index 0; the
                            // step-over and allowance are remembered and saved to the user config.
                            passPath.SuppressPause = true;
                            passPath.ContourDirIsCCW = noCoreContourCcw;
                            passPath.OpenLogicalIndex = 0;
                            UpdateLastNoCoreParams(config.NoCoreStepOver, config.NoCoreFinishAllowance);
                            SaveUserConfig();
                        }
                        else
                        {
                            // A failed no-core build shows one of two messages, chosen by whether
                            // multiple threading holes are allowed, and aborts the part.
                            MessageBox.Show(
                                config.NoCoreAllowMultiThreadingHoles
                                    ? "2D无芯轨迹生成失败：当前图形既未找到可行的单孔中心起割路线，也未能安全升级为多孔。\n请调整图形、起点或穿丝孔后重试。"
                                    : "2D无芯轨迹生成失败：当前已禁止多孔，且系统未找到可行的严格单孔中心起割路线。\n请勾选“允许多孔”，或调整图形、起点后重试。",
                                "2D无芯",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return null;
                        }
                    }
                }

                // With lead-out active, partial no-core phase-1 paths are appended before pass 0;
                // failure aborts the part.
                if (partialNoCorePhase1Context != null && pass == 0 && !fullNc2DNoCore && effectiveDoLeadOut &&
                    !TryAppendPartialNoCoreLegacyPhase1Paths(ent, partialNoCorePhase1Context, config, curOff, reverse, is4Axis, rawTop, partPath, topPaths))
                {
                    return null;
                }

                if (!fullNc2DNoCore || pass != 0)
                {
                    // Pass 0 with a hole entry aims the hole lead at the reference lead start,
                    // except for custom drawn leads.
                    if (pass == 0 && holeEntryPoint.HasValue && leadBotInner.HasValue && config.OpenLeadMode != OpenLeadMode.CustomDraw)
                    {
                        holeLeadTarget = leadBotInner;
                    }

                    // Bottom pass. The final argument passes the exit length limit only when the
                    // inline cutoff residual is used.
                    passPath = ProcessUnifiedPass(ent, targetStart, curOff, pass, exitLenRestoredConfig, prevPassEnd, reverse, leadLineStart, leadLineEnd,
                        hasUserProvidedTop, false, holeEntryPoint,
                        out passStartParam, out bottomContourEnd, out passEndParam, out _, out bottomPassEnd, out _, out _,
                        null, null, nextCurOff, exitLineStart, exitLineEnd, exitLineArc, masterLeadDir, cornerLineNormal, cornerLineUp,
                        startParam, needReverse, bottomExitArcCenter, bottomExitArcEnd, firstOffsetVal,
                        null, null, null, null, keepBottomLeadOut, null, true, false, false, null, null,
                        holeLeadTarget, bottomLeadSegmentStart, false, null, null, null, bottomCornerMeta,
                        is4Axis && rawTop != null, false, null,
                        willUseInlineCutoffResidual ? actualExitLenLimit : (double?)null);

                    if (_safetyAbortRequested)
                    {
                        return null;
                    }

                    // Without lead-out, partial no-core is merged into the pass 0 path instead;
                    // failure aborts.
                    if (partialNoCorePhase1Context != null && pass == 0 && !fullNc2DNoCore && !effectiveDoLeadOut && passPath != null)
                    {
                        if (!TryIntegratePartialNoCoreIntoMainPass(partialNoCorePhase1Context, config, curOff, reverse, passPath, out CamPolyline integratedPass))
                        {
                            return null;
                        }
                        passPath = integratedPass;
                    }
                }

                // No corners recorded on the bottom means the top pass skips its corner
                // strategies, which keeps top and bottom vertex counts matched.
                bool bypassTopCornerStrategies = false;
                if (bottomCornerMeta != null && bottomCornerMeta.Count == 0 && passPath != null)
                {
                    bypassTopCornerStrategies = true;
                    if (_debug4AxisExit)
                    {
                        Debug4AxisExit($"[§120 BypassDecision] k={pass} botCornerMeta=empty -> bypass top corner strategies");
                    }
                }

                // Stored right away so the next pass has a start even if baseline enforcement
                // below leaves the contour end index unusable.
                prevBottomContourEnd = bottomContourEnd;
                // The hole lead target taken from the produced pass replaces the planned one; the
                // implicit top uses it as a fallback target.
                CamVector2? passHoleLeadTarget = GetHoleLeadTargetFromPass(passPath, holeEntryPoint);
                if (passHoleLeadTarget.HasValue)
                {
                    holeLeadTarget = passHoleLeadTarget;
                }
                DebugLeadRouteDecision("main", pass, leadRouteState, isExitPass, missingLeadLine, curOff, nextCurOff, reverse, nextReverse);
                if (_debug4AxisExit)
                {
                    bool trimRoute = ShouldTrimLeadOutByRoute(leadRouteState);
                    Debug4AxisExit($"[MainPassRoute] k={pass} route={leadRouteState} trim={(trimRoute ? 1 : 0)} final={(isFinalPass ? 1 : 0)} hasResidual={(isFourAxisCutoffAlignment ? 1 : 0)} " +
                                   $"targetLine={(leadLineStart.HasValue && leadLineEnd.HasValue ? 1 : 0)} prevExitLine={(exitLineStart.HasValue && exitLineEnd.HasValue ? 1 : 0)}");
                }

                CamPolyline topPath = null;
                CamVector2 topContourEnd = CamVector2.Zero;
                CamVector2 topPassEnd = CamVector2.Zero;
                // Lead-out is trimmed by route state, except on the inline residual first pass,
                // and also on user-top middle skims, the final taper pass without bridge alignment
                // (not dies), and the final explicit die pass from outside without normal
                // extension.
                bool trimUserTopMiddlePass = hasUserProvidedTop && ent.IsClosed && pass > 0 && pass < config.SkimCount;
                bool isInlineResidualFirstPass = willUseInlineCutoffResidual && pass == 0;
                bool trimTaperFinalPass = requiresTaperSafeExitLen && ent.IsClosed && isFinalPass && !bridgeAlignExit &&
                                          config.Type != PartType.Die;
                bool trimExplicitDieFinalPass = ent.IsClosed && config.Type == PartType.Die && useExplicitHoleLeadRouting && isFinalPass &&
                                                config.OpenLeadMode != OpenLeadMode.NormalExtension &&
                                                !GeometryHelper.IsPointInsidePolyline(ent, startPt);
                bool shouldTrimLeadOut = (ShouldTrimLeadOutByRoute(leadRouteState) && !isInlineResidualFirstPass) ||
                                         trimUserTopMiddlePass || trimTaperFinalPass || trimExplicitDieFinalPass;

                if (is4Axis && rawTop != null)
                {
                    bool isImplicitTop = !hasUserProvidedTop;
                    // No second point hint is given when the bottom pass has the source vertex
                    // count and same orientation, or has fewer than two vertices.
                    CamVector2? bottomSecondPointForTop =
                        (sameDefOrientation && passPath != null && passPath.NumberOfVertices == ent.NumberOfVertices) ||
                        passPath == null || passPath.NumberOfVertices < 2
                            ? (CamVector2?)null
                            : passPath.GetPointAt(1);
                    // Top passes after the first continue from the previous top contour end. Pass
                    // 0 starts at startPt for implicit tops, else at the top's drawn cut-in point.
                    CamVector2 topTargetStart = pass != 0 && (ent.IsClosed || config.OpenSkimMode != OpenSkimMode.OneWay)
                        ? prevTopContourEnd.GetValueOrDefault(prevTopPassEnd)
                        : (isImplicitTop ? startPt : topCutInPoint.GetValueOrDefault(startPt));
                    CamVector2? bottomContourStartPoint = null;
                    if (passPath != null)
                    {
                        int bottomCs = passPath.ContourStartIndex;
                        if (bottomCs >= 0 && bottomCs < passPath.NumberOfVertices)
                        {
                            bottomContourStartPoint = passPath.GetPointAt(bottomCs);
                        }
                    }

                    // Top lead and exit lines are chosen by the same rules as the bottom ones,
                    // using the top reference points.
                    CamVector2? topLeadLineStart = null, topLeadLineEnd = null;
                    if (pass == 0)
                    {
                        if (leadTopInner.HasValue && leadTopOuter.HasValue)
                        {
                            topLeadLineStart = leadTopInner;
                            topLeadLineEnd = leadTopOuter;
                        }
                    }
                    else
                    {
                        if (sameDirMain && (ent.IsClosed || config.OpenSkimMode == OpenSkimMode.Reciprocating))
                        {
                            topLeadLineStart = exitTopOuter;
                            topLeadLineEnd = exitTopInner;
                        }
                        else
                        {
                            topLeadLineStart = leadTopInner;
                            topLeadLineEnd = leadTopOuter;
                        }

                        bool hasFullTopRefLines = useRefLineRouting && leadTopInner.HasValue && leadTopOuter.HasValue &&
                                                  exitTopInner.HasValue && exitTopOuter.HasValue;
                        if (masterLeadDir.HasValue && !useExtendedRefLines && !hasFullTopRefLines)
                        {
                            topLeadLineStart = leadTopInner;
                            topLeadLineEnd = leadTopOuter;
                        }
                    }

                    CamVector2? topExitLineStart = null, topExitLineEnd = null, topExitLineArc = null;
                    if (pass == 0)
                    {
                        if (exitTopInner.HasValue && exitTopOuter.HasValue)
                        {
                            topExitLineStart = exitTopInner;
                            topExitLineEnd = exitTopOuter;
                            topExitLineArc = exitTopArc ?? exitTopOuter;
                        }
                    }
                    else if (exitTopInner.HasValue && exitTopOuter.HasValue &&
                             (config.Type == PartType.Die || (masterLeadDir.HasValue && !useExtendedRefLines) || useExtendedRefLines))
                    {
                        if (reuseFinalExitAsLead)
                        {
                            topExitLineStart = prevTopContourEnd;
                            topExitLineEnd = prevTopPassEnd;
                        }
                        else if (useExtendedRefLines && leadTopInner.HasValue && leadTopOuter.HasValue && sameDirMain)
                        {
                            topExitLineStart = leadTopInner;
                            topExitLineEnd = leadTopOuter;
                        }
                        else
                        {
                            topExitLineStart = exitTopInner;
                            topExitLineEnd = exitTopOuter;
                            topExitLineArc = exitTopArc ?? exitTopOuter;
                        }
                    }
                    else
                    {
                        topExitLineStart = prevTopContourEnd;
                        topExitLineEnd = prevTopPassEnd;
                    }

                    // Reuse and taper reference passes put the top exit arc point at the top lead
                    // start, as on the bottom.
                    if (reuseFinalExitAsLead && topLeadLineStart.HasValue && topLeadLineEnd.HasValue)
                    {
                        topExitLineArc = topLeadLineStart;
                    }
                    else if (pass > 0 && shouldUseTaperRefLinesForMainPass && topLeadLineStart.HasValue && topLeadLineEnd.HasValue)
                    {
                        topExitLineArc = topLeadLineStart;
                    }

                    CamVector2? topHoleLeadTarget = null;
                    bool useUKeyPreDrawnTopLead = pass == 0 && hasUserProvidedTop && !ent.IsClosed &&
                                                  config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                                                  holeEntryPoint.HasValue && topHoleEntryPoint.HasValue &&
                                                  topCenterReference.HasValue && ent.HasPreDrawnLead &&
                                                  ent.ExplicitCutInPoint.HasValue;
                    // Open U-key with drawn leads: the top lead target is the top source's cut-in
                    // point, or the top hole moved by the bottom cut-in offset. It is used only
                    // when it differs from the top hole.
                    if (useUKeyPreDrawnTopLead)
                    {
                        CamVector2 bottomCutIn = ent.ExplicitCutInPoint.GetValueOrDefault();
                        CamVector2 bottomHole = holeEntryPoint.GetValueOrDefault();
                        CamVector2 topHole = topHoleEntryPoint.GetValueOrDefault();
                        CamVector2? topCutIn = null;
                        if (sourceTop != null && sourceTop.HasPreDrawnLead && sourceTop.ExplicitCutInPoint.HasValue)
                        {
                            topCutIn = sourceTop.ExplicitCutInPoint.Value;
                        }
                        if (!topCutIn.HasValue)
                        {
                            CamVector2 bottomLeadOffset = bottomCutIn - bottomHole;
                            if (bottomLeadOffset.LengthSquared() > 1e-8)
                            {
                                topCutIn = topHole + bottomLeadOffset;
                            }
                        }
                        CamVector2 topCutInValue = topCutIn.GetValueOrDefault();
                        if (topCutIn.HasValue && CamVector2.DistanceSquared(topCutInValue, topHole) > 1e-8)
                        {
                            topHoleLeadTarget = topCutInValue;
                        }
                    }
                    else if (openSlantThreadingExtension && config.OpenLeadMode == OpenLeadMode.TangentExtension && pass == 0 &&
                             holeEntryPoint.HasValue && topHoleEntryPoint.HasValue && holeLeadTarget.HasValue)
                    {
                        // Open slant tangent extension moves the top target by the bottom
                        // hole-to-target vector from the top hole entry.
                        topHoleLeadTarget = topHoleEntryPoint.Value + (holeLeadTarget.Value - holeEntryPoint.Value);
                    }
                    else if (isImplicitTop && pass == 0 && holeEntryPoint.HasValue)
                    {
                        // Implicit tops take the first available of: top lead start, bottom hole
                        // lead target, bottom lead start, top lead end.
                        if (leadTopInner.HasValue)
                        {
                            topHoleLeadTarget = leadTopInner.Value;
                        }
                        else if (holeLeadTarget.HasValue)
                        {
                            topHoleLeadTarget = holeLeadTarget.Value;
                        }
                        else if (leadBotInner.HasValue)
                        {
                            topHoleLeadTarget = leadBotInner.Value;
                        }
                        else if (leadTopOuter.HasValue)
                        {
                            topHoleLeadTarget = leadTopOuter.Value;
                        }
                    }
                    else if (pass == 0 && topHoleEntryPoint.HasValue && leadTopInner.HasValue)
                    {
                        // Skipped for custom draw tops with their own drawn lead unless a slant
                        // top point exists. With the 1:1 fix and top and bottom hole entries equal
                        // within 1e-4, the top hole is the target itself.
                        if (config.OpenLeadMode != OpenLeadMode.CustomDraw || !(sourceTop?.HasPreDrawnLead == true) || topCenterReference.HasValue)
                        {
                            bool useTopHoleDirect = require1to1SyncAlignFix && ent.IsClosed && !hasDieCenterReference &&
                                                    !topCenterReference.HasValue && holeEntryPoint.HasValue &&
                                                    CamVector2.DistanceSquared(topHoleEntryPoint.Value, holeEntryPoint.Value) <= 1e-8;
                            topHoleLeadTarget = useTopHoleDirect ? topHoleEntryPoint.Value : leadTopInner.Value;
                        }
                    }

                    // A top with reference routing and a full lead line keeps its lead-out;
                    // otherwise a forced end skips exit trimming, as the debug line reports.
                    bool lockTopRef = useRefLineRouting && topLeadLineStart.HasValue && topLeadLineEnd.HasValue;
                    if (isExitPass && pass > 0 && ent.IsClosed && useRefLineRouting && !reuseFinalExitAsLead)
                    {
                        CamVector2? topExitAnchorForPass = sameDirMain ? topExitAnchor : topEntryAnchor;
                        if (topExitAnchorForPass.HasValue)
                        {
                            topExitLineArc = topExitAnchorForPass;
                        }
                    }

                    CamPolyline topSource = isImplicitTop ? ent : rawTop;
                    // Optional per-pass top offset overrides replace the bottom offset for the top
                    // pass and for the next top offset when the indices are in range.
                    double topOffset = _fourAxisNoCoreUKeyTopOffsetOverrides != null && pass >= 0 && pass < _fourAxisNoCoreUKeyTopOffsetOverrides.Count
                        ? _fourAxisNoCoreUKeyTopOffsetOverrides[pass]
                        : curOff;
                    double? topNextOffset = nextCurOff;
                    if (_fourAxisNoCoreUKeyTopOffsetOverrides != null && nextCurOff.HasValue)
                    {
                        int nextOverrideIndex = pass + 1;
                        if (nextOverrideIndex < _fourAxisNoCoreUKeyTopOffsetOverrides.Count)
                        {
                            topNextOffset = _fourAxisNoCoreUKeyTopOffsetOverrides[nextOverrideIndex];
                        }
                    }
                    double? implicitTopSignedOffset = isImplicitTop
                        ? ComputeNonUKeyTopPassSignedOffset(config, ent, topOffset)
                        : (double?)null;
                    CamPolyline implicitTopBase = isImplicitTop ? ent : null;
                    bool topUsesUserFlag = isImplicitTop || (_compareTopUseBottomParams ? hasUserProvidedTop : true);
                    bool useBottomDriven = isImplicitTop || _compareTopUseBottomParams;
                    // A closed explicit punch keeps its loop when the bottom pass covers at least
                    // a full turn. Example: 8 vertices needs end param ≥ start + 7.
                    bool preserveClosedLoop = hasUserProvidedTop && treatTaperAsExplicit4Axis && ent.IsClosed &&
                                              config.Type == PartType.Punch && passPath != null &&
                                              passEndParam >= passStartParam + Math.Max(1.0, ent.NumberOfVertices - 1.0);
                    // A forced end makes the top pass stop at the bottom's end parameter and
                    // contour end, so both paths finish together.
                    bool forceTopEnd = useBottomDriven || preserveClosedLoop;
                    bool? topReverseOverride = null;
                    if (isImplicitTop)
                    {
                        // Implicit tops: closed dies take positive offsets on CCW contours, closed
                        // punches negative; open ones use the default side. The top then runs
                        // reversed when offset < 0 XOR reverse. Example: CCW punch, offset 0.2,
                        // reverse false gives reversed. Near-zero offsets follow orientation
                        // instead.
                        double absTopOffset = Math.Abs(topOffset);
                        bool entIsCcw = GeometryHelper.IsCounterClockwise(ent);
                        double signedTopOffset;
                        if (ent.IsClosed)
                        {
                            signedTopOffset = config.Type == PartType.Die
                                ? (entIsCcw ? absTopOffset : -absTopOffset)
                                : (entIsCcw ? -absTopOffset : absTopOffset);
                        }
                        else
                        {
                            signedTopOffset = config.OpenDefaultSide == OpenOffsetSide.Left ? absTopOffset : -absTopOffset;
                        }
                        bool fallbackTopReverse = reverse ? !entIsCcw : entIsCcw;
                        topReverseOverride = Math.Abs(signedTopOffset) < ExitLenConstraintTolerance
                            ? fallbackTopReverse
                            : (signedTopOffset < 0) ^ reverse;
                    }

                    if (_debug4AxisExit && forceTopEnd)
                    {
                        int botPassVerts = passPath?.NumberOfVertices ?? -1;
                        Debug4AxisExit($"[TopPassForcedEnd] pass={pass} botEndParam={passEndParam:F4} " +
                                       $"botPassVerts={botPassVerts} " +
                                       $"useBottomDriven={useBottomDriven} preserveClosedLoop={preserveClosedLoop} " +
                                       $"lockTopRef={lockTopRef} skipExitTrim={!lockTopRef}");
                    }

                    // Explicit tops get the bottom contour section as a shape reference; implicit
                    // tops reuse the bottom entity as their base.
                    CamPolyline bottomContourSection = !isImplicitTop ? ExtractContourSection(passPath) : null;
                    // When partial no-core was merged into an implicit-top pass 0, the top path is
                    // a copy of the bottom path.
                    if (isImplicitTop && partialNoCorePhase1Context != null && pass == 0 && !fullNc2DNoCore && !effectiveDoLeadOut && passPath != null)
                    {
                        topPath = GeometryHelper.ClonePolyline(passPath);
                        topContourEnd = bottomContourEnd;
                        topPassEnd = bottomPassEnd;
                    }
                    else
                    {
                        // Top pass. With bottom-driven parameters it starts at the bottom start
                        // parameter and is forced to end at the bottom end parameter and contour
                        // end.
                        topPath = ProcessUnifiedPass(topSource, topTargetStart, topOffset, pass, exitLenRestoredConfig, prevTopPassEnd, reverse, topLeadLineStart, topLeadLineEnd,
                            topUsesUserFlag, false, isImplicitTop ? holeEntryPoint : topHoleEntryPoint,
                            out _, out topContourEnd, out _, out _, out topPassEnd, out _, out _,
                            useBottomDriven ? passStartParam : (double?)null,
                            useBottomDriven ? bottomSecondPointForTop : null,
                            isImplicitTop ? nextCurOff : topNextOffset,
                            topExitLineStart, topExitLineEnd, topExitLineArc, masterLeadDir, cornerLineNormal, cornerLineUp,
                            startParam, needReverse, topExitArcCenter, topExitArcEnd, firstOffsetVal,
                            null, null, null, null,
                            forceTopEnd && !lockTopRef,
                            forceTopEnd ? passEndParam : (double?)null,
                            !forceTopEnd, false, false,
                            forceTopEnd ? bottomContourEnd : (CamVector2?)null,
                            forceTopEnd ? bottomContourStartPoint : null,
                            topHoleLeadTarget,
                            isImplicitTop ? bottomLeadSegmentStart : topLeadSegmentStart,
                            true, implicitTopSignedOffset, implicitTopBase, topReverseOverride, null,
                            isImplicitTop || bottomContourSection != null,
                            bypassTopCornerStrategies,
                            isImplicitTop ? null : bottomContourSection,
                            willUseInlineCutoffResidual ? actualExitLenLimit : (double?)null);
                        if (_safetyAbortRequested)
                        {
                            return null;
                        }
                    }

                    // Explicit die normal extension skims with a top contour one vertex shorter
                    // than the bottom get their exit offset tail restored to match.
                    if (hasUserProvidedTop && treatTaperAsExplicit4Axis && pass > 0 && config.Type == PartType.Die &&
                        config.OpenLeadMode == OpenLeadMode.NormalExtension && topPath != null && passPath != null)
                    {
                        int bottomContourVerts = GetContourVertexCount(passPath);
                        if (GetContourVertexCount(topPath) + 1 == bottomContourVerts)
                        {
                            CamPolyline restoredTopPath = TryRestoreExplicitTopSkimExitOffsetTail(passPath, topPath, bottomContourEnd, out CamVector2 restoredTopContourEnd);
                            if (restoredTopPath != null)
                            {
                                topPath = restoredTopPath;
                                topContourEnd = restoredTopContourEnd;
                            }
                        }
                    }

                    // Only logs a vertex count mismatch between the contour sections; the real
                    // sync check comes after trimming.
                    if (topPath != null && passPath != null && bottomCornerMeta != null && bottomCornerMeta.Count > 0)
                    {
                        int botContourVerts = GetContourVertexCount(passPath);
                        int topContourVerts = GetContourVertexCount(topPath);
                        if (botContourVerts != topContourVerts)
                        {
                            Debug4AxisExit($"[§120 CornerSync] WARNING pass={pass} bot_contour_verts={botContourVerts} top_contour_verts={topContourVerts} " +
                                           $"cornerMetaCount={bottomCornerMeta.Count} " +
                                           $"botTotal={passPath.NumberOfVertices} topTotal={topPath.NumberOfVertices}");
                        }
                        else if (_debug4AxisExit)
                        {
                            Debug4AxisExit($"[§120 CornerSync] OK pass={pass} contour_verts={botContourVerts} cornerMetaCount={bottomCornerMeta.Count}");
                        }
                    }

                    if (topPath != null && passPath != null)
                    {
                        // When the bottom has a lead-out, the top pass end is its own last point
                        // for explicit normal extensions and tapered implicit tops with normal or
                        // custom leads. Otherwise it is aligned to the bottom's last point.
                        if (passPath.ContourEndIndex >= 0 && passPath.NumberOfVertices - 1 > passPath.ContourEndIndex)
                        {
                            CamVector2 bottomLast = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                            CamVector2 bottomContourEndPoint = passPath.GetPointAt(passPath.ContourEndIndex);
                            CamVector2? tangentExitAnchor = !ent.IsClosed && config.OpenLeadMode == OpenLeadMode.TangentExtension
                                ? bottomContourEndPoint
                                : (CamVector2?)null;
                            bool keepGeneratedTopExit = treatTaperAsExplicit4Axis && config.OpenLeadMode == OpenLeadMode.NormalExtension;
                            if (!keepGeneratedTopExit)
                            {
                                keepGeneratedTopExit = !hasUserProvidedTop &&
                                                       (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                                        config.OpenLeadMode == OpenLeadMode.CustomDraw) &&
                                                       Math.Abs(config.Taper) > 0.0001;
                            }
                            if (keepGeneratedTopExit)
                            {
                                topPassEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                            }
                            else
                            {
                                topPassEnd = AlignTopExitToBottom(topPath, bottomLast, topContourEnd, tangentExitAnchor);
                            }
                        }
                        else if (topPath.NumberOfVertices > 0)
                        {
                            topPassEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                        }
                    }

                    if (shouldTrimLeadOut && passPath != null && topPath != null)
                    {
                        int bottomCe = passPath.ContourEndIndex;
                        int topCe = topPath.ContourEndIndex;
                        // The tail is merged only for closed user-top custom draw paths whose last
                        // two contour segments on both sides are straight (bulge within 1e-6) and
                        // whose middle point need not be kept. The end point and join pair move
                        // one vertex back on both paths.
                        if (ent.IsClosed && hasUserProvidedTop && config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                            bottomCe >= 2 && topCe >= 2 &&
                            bottomCe < passPath.NumberOfVertices && topCe < topPath.NumberOfVertices &&
                            Math.Abs(passPath.GetBulgeAt(bottomCe - 2)) <= 1e-6 &&
                            Math.Abs(passPath.GetBulgeAt(bottomCe - 1)) <= 1e-6 &&
                            Math.Abs(topPath.GetBulgeAt(topCe - 2)) <= 1e-6 &&
                            Math.Abs(topPath.GetBulgeAt(topCe - 1)) <= 1e-6 &&
                            !ShouldKeepIntersectionSegmentStart(
                                passPath.GetPointAt(bottomCe - 2),
                                passPath.GetPointAt(bottomCe - 1),
                                passPath.GetPointAt(bottomCe),
                                passPath.GetBulgeAt(bottomCe - 1)) &&
                            !ShouldKeepIntersectionSegmentStart(
                                topPath.GetPointAt(topCe - 2),
                                topPath.GetPointAt(topCe - 1),
                                topPath.GetPointAt(topCe),
                                topPath.GetBulgeAt(topCe - 1)))
                        {
                            // 合并轮廓结束前的冗余直线尾点（顶底同步处理）
                            CamVector2 bottomCePoint = passPath.GetPointAt(bottomCe);
                            CamVector2 topCePoint = topPath.GetPointAt(topCe);
                            passPath.SetPointAt(bottomCe - 1, bottomCePoint);
                            topPath.SetPointAt(topCe - 1, topCePoint);
                            if (passPath.TryGetJoinPairAt(bottomCe, out CamVector2 bottomJoinA, out CamVector2 bottomJoinB))
                            {
                                passPath.SetJoinPairAt(bottomCe - 1, bottomJoinA, bottomJoinB);
                            }
                            if (topPath.TryGetJoinPairAt(topCe, out CamVector2 topJoinA, out CamVector2 topJoinB))
                            {
                                topPath.SetJoinPairAt(topCe - 1, topJoinA, topJoinB);
                            }
                            passPath.ContourEndIndex = bottomCe - 1;
                            topPath.ContourEndIndex = topCe - 1;
                        }

                        if (_debug4AxisExit)
                        {
                            Debug4AxisExit($"[MainTrim] k={pass} scope=bot+top route={leadRouteState} " +
                                           $"botCE={passPath.ContourEndIndex} botVerts={passPath.NumberOfVertices} topCE={topPath.ContourEndIndex} topVerts={topPath.NumberOfVertices}");
                        }
                        // Both paths are trimmed at their contour ends, and the pass end points
                        // are reread from what remains.
                        passPath = TrimPassLeadOutByContourEnd(passPath);
                        topPath = TrimPassLeadOutByContourEnd(topPath);
                        if (passPath.NumberOfVertices > 0) bottomPassEnd = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                        if (topPath.NumberOfVertices > 0) topPassEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                    }

                    // Baselines are enforced on top skims after the first. Dies pass no exit
                    // baseline, so only the lead line is applied; contour end and pass end are
                    // reread afterwards.
                    if (topPath != null && useRefLineRouting && pass > 0 && (ent.IsClosed || useRefLineRouting))
                    {
                        CamVector2? topBaselineStart = topExitLineStart;
                        CamVector2? topBaselineEnd = topExitLineEnd;
                        if (config.Type == PartType.Die)
                        {
                            topBaselineStart = null;
                            topBaselineEnd = null;
                        }
                        EnforcePassBaselineEndpoints(topPath, topBaselineStart, topBaselineEnd, topLeadLineStart, topLeadLineEnd, reuseFinalExitAsLead);
                        if (topPath.ContourEndIndex >= 0 && topPath.ContourEndIndex < topPath.NumberOfVertices)
                        {
                            topContourEnd = topPath.GetPointAt(topPath.ContourEndIndex);
                        }
                        if (topPath.NumberOfVertices > 0)
                        {
                            topPassEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                        }
                    }

                    if (_debug4AxisExit && topPath != null && passPath != null && pass == 0)
                    {
                        double ceDist = CamVector2.Distance(topContourEnd, bottomContourEnd);
                        Debug4AxisExit($"[U4AExit] main k=0 topCEIdx={topPath.ContourEndIndex} botCEIdx={passPath.ContourEndIndex} " +
                                       $"topCE={FormatVec(topContourEnd)} botCE={FormatVec(bottomContourEnd)} d={ceDist:F3}");
                    }

                    prevTopContourEnd = topContourEnd;
                    if (passPath != null && topPath != null)
                    {
                        if (_debug4AxisExit)
                        {
                            Debug4AxisExit($"[4AxisVertSync] pass={pass} botVerts={passPath.NumberOfVertices} topVerts={topPath.NumberOfVertices} " +
                                           $"botCS={passPath.ContourStartIndex} botCE={passPath.ContourEndIndex} " +
                                           $"topCS={topPath.ContourStartIndex} topCE={topPath.ContourEndIndex} " +
                                           $"MATCH={passPath.NumberOfVertices == topPath.NumberOfVertices}");
                        }
                        // Each main or skim pair must pass the 4-axis sync check, with the
                        // implicit-top flag, user links, closed-pair flag and 1:1 fix; failure
                        // aborts the part.
                        if (!CheckAndHandle4AxisSyncCore(passPath, topPath, $"主割/修刀 {pass + 1}", !hasUserProvidedTop, userSyncs, isFourAxisPairClosed, require1to1SyncAlignFix))
                        {
                            WriteLog("\n[中止] 异形同步检查未通过。", false);
                            return null;
                        }
                    }
                }

                // Without a top path only the bottom is trimmed.
                if (shouldTrimLeadOut && passPath != null && topPath == null)
                {
                    if (_debug4AxisExit)
                    {
                        Debug4AxisExit($"[MainTrim] k={pass} scope=bot-only route={leadRouteState} botCE={passPath.ContourEndIndex} botVerts={passPath.NumberOfVertices}");
                    }
                    passPath = TrimPassLeadOutByContourEnd(passPath);
                    if (passPath.NumberOfVertices > 0)
                    {
                        bottomPassEnd = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                    }
                }

                // Bottom baseline enforcement mirrors the top one. The contour end it leaves
                // replaces the one stored right after the pass.
                if (passPath != null && useRefLineRouting && pass > 0 && (ent.IsClosed || useRefLineRouting))
                {
                    CamVector2? bottomBaselineStart = exitLineStart;
                    CamVector2? bottomBaselineEnd = exitLineEnd;
                    if (config.Type == PartType.Die)
                    {
                        bottomBaselineStart = null;
                        bottomBaselineEnd = null;
                    }
                    EnforcePassBaselineEndpoints(passPath, bottomBaselineStart, bottomBaselineEnd, leadLineStart, leadLineEnd, reuseFinalExitAsLead);
                    if (passPath.ContourEndIndex >= 0 && passPath.ContourEndIndex < passPath.NumberOfVertices)
                    {
                        bottomContourEnd = passPath.GetPointAt(passPath.ContourEndIndex);
                        prevBottomContourEnd = bottomContourEnd;
                    }
                    if (passPath.NumberOfVertices > 0)
                    {
                        bottomPassEnd = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                    }
                }

                // No-core threading paths are added with pauses suppressed and logical index 0;
                // they come before the pass path in partPath.
                if (fullNc2DNoCore && pass == 0 && noCoreThreadingPaths != null && noCoreThreadingPaths.Count > 0)
                {
                    partialNoCoreAlreadyCreatedThreadingLine = true;
                    partialNoCoreThreadingLineCountInPass1 = noCoreThreadingPaths.Count;
                    foreach (CamPolyline threadingPath in noCoreThreadingPaths)
                    {
                        if (threadingPath != null && threadingPath.NumberOfVertices != 0)
                        {
                            threadingPath.SuppressPause = true;
                            threadingPath.OpenLogicalIndex = 0;
                            partPath.Add(threadingPath);
                        }
                    }
                }

                if (passPath != null && passPath.NumberOfVertices > 0)
                {
                    if (!ent.IsClosed)
                    {
                        // Open reciprocating passes flip compensation side on odd passes. Example:
                        // default left gives passes 0,1,2 as left, right, left.
                        bool defaultLeft = config.OpenDefaultSide == OpenOffsetSide.Left;
                        bool flipSide = config.OpenSkimMode == OpenSkimMode.Reciprocating && pass % 2 != 0;
                        passPath.OpenCompIsLeft = flipSide ? !defaultLeft : defaultLeft;
                        passPath.OpenLogicalIndex = pass;
                    }

                    // Controller entry point is the vertex before the contour start, or vertex 0.
                    // The exit point is kept from the pass unless it is unset or a lead-out
                    // follows the contour end, when the pass end is used.
                    int entryOuterIndex = passPath.ContourStartIndex > 0 ? passPath.ContourStartIndex - 1 : 0;
                    if (entryOuterIndex >= 0 && entryOuterIndex < passPath.NumberOfVertices)
                    {
                        passPath.ControllerEntryOuterPoint = passPath.GetPointAt(entryOuterIndex);
                    }
                    if (!passPath.ControllerExitOuterPoint.HasValue || passPath.NumberOfVertices - 1 > passPath.ContourEndIndex)
                    {
                        passPath.ControllerExitOuterPoint = bottomPassEnd;
                    }
                    partPath.Add(passPath);

                    if (_debug4AxisExit)
                    {
                        var sbPath = new System.Text.StringBuilder();
                        sbPath.AppendLine($"[PathDump] k={pass} IsClosed={passPath.IsClosed} Verts={passPath.NumberOfVertices} CS={passPath.ContourStartIndex} CE={passPath.ContourEndIndex}");
                        for (int vi = 0; vi < passPath.NumberOfVertices; vi++)
                        {
                            CamVector2 vPt = passPath.GetPointAt(vi);
                            double vBulge = vi < passPath.NumberOfVertices - 1 || passPath.IsClosed ? passPath.GetBulgeAt(vi) : 0;
                            string vTag = "";
                            if (vi == passPath.ContourStartIndex) vTag += "[CS]";
                            if (vi == passPath.ContourEndIndex) vTag += "[CE]";
                            sbPath.AppendLine($"  v[{vi}] = ({vPt.X:F4},{vPt.Y:F4}) bulge={vBulge:F6} {vTag}");
                        }
                        Debug4AxisExit(sbPath.ToString());
                    }

                    // Pass end and first two points are stored for the next pass and the residual
                    // fallbacks; paths with one vertex store zero vectors.
                    prevPassEnd = passPath.GetPointAt(passPath.NumberOfVertices - 1);
                    CamVector2 firstPoint = CamVector2.Zero;
                    CamVector2 secondPoint = CamVector2.Zero;
                    if (passPath.NumberOfVertices >= 2)
                    {
                        firstPoint = passPath.GetPointAt(0);
                        secondPoint = passPath.GetPointAt(1);
                    }
                    prevBottomFirst = firstPoint;
                    prevBottomSecond = secondPoint;

                    if (pass == 0)
                    {
                        // On open contours the bottom exit line is captured from pass 0, unless a
                        // locked baseline already fixed it.
                        bool keepInitBottomExitLine = !ent.IsClosed && useLockedRefBaseline && exitBotInner.HasValue && exitBotOuter.HasValue;
                        if (!ent.IsClosed && !keepInitBottomExitLine)
                        {
                            CaptureExitLineFromPass(ref exitBotInner, ref exitBotOuter, bottomContourEnd, bottomPassEnd, "bot", pass);
                        }

                        // Lead lines still unset after reference setup are taken from pass 0: the
                        // vertex before the contour start and the contour start, or the first two
                        // vertices. Entry and exit anchors are set once.
                        int contourStart = passPath.ContourStartIndex;
                        if (contourStart > 0 && contourStart < passPath.NumberOfVertices)
                        {
                            if (!leadBotInner.HasValue) leadBotInner = passPath.GetPointAt(contourStart - 1);
                            if (!leadBotOuter.HasValue) leadBotOuter = passPath.GetPointAt(contourStart);
                            bottomEntryAnchor ??= passPath.GetPointAt(contourStart);
                        }
                        else
                        {
                            if (!leadBotInner.HasValue) leadBotInner = firstPoint;
                            if (!leadBotOuter.HasValue) leadBotOuter = secondPoint;
                            bottomEntryAnchor ??= secondPoint;
                        }
                        bottomExitAnchor ??= bottomContourEnd;

                        // When pass 0 leaves its contour along an arc, that arc's center and end
                        // are kept for later passes.
                        int contourEnd = passPath.ContourEndIndex;
                        if (contourEnd >= 0 && contourEnd + 1 < passPath.NumberOfVertices)
                        {
                            double exitBulge = passPath.GetBulgeAt(contourEnd);
                            if (Math.Abs(exitBulge) > 1e-6)
                            {
                                CamVector2 exitArcStart = passPath.GetPointAt(contourEnd);
                                CamVector2 exitArcEnd = passPath.GetPointAt(contourEnd + 1);
                                ArcParams exitArc = GeometryHelper.GetArcParams(exitArcStart, exitArcEnd, exitBulge);
                                bottomExitArcCenter = exitArc.Center;
                                bottomExitArcEnd = exitArcEnd;
                            }
                        }

                        // On closed contours the exit arc point is the raw outer point for inline
                        // residual, kept in special taper mode, and otherwise clipped toward the
                        // contour end with BuildClippedSolveOuter.
                        if (ent.IsClosed && exitBotInner.HasValue && exitBotOuter.HasValue)
                        {
                            exitBotArc = willUseInlineCutoffResidual
                                ? exitBotOuter
                                : (isOpenTaperSpecialMainPassMode
                                    ? exitBotArc ?? exitBotOuter
                                    : BuildClippedSolveOuter(exitBotInner, exitBotArc ?? exitBotOuter, bottomContourEnd, Math.Abs(curOff), "bot", pass));
                        }
                    }

                    // The lead direction is replaced by pass 0's actual lead vector, from contour
                    // start back to the preceding vertex, when it has length.
                    if (pass == 0)
                    {
                        int leadStartIndex = passPath.ContourStartIndex;
                        if (leadStartIndex > 0 && leadStartIndex < passPath.NumberOfVertices)
                        {
                            CamVector2 leadVec = passPath.GetPointAt(leadStartIndex - 1) - passPath.GetPointAt(leadStartIndex);
                            if (leadVec.LengthSquared() > 1e-8)
                            {
                                masterLeadDir = CamVector2.Normalize(leadVec);
                            }
                        }
                    }

                    // Bridge-aligned punches restart later passes at pass 0's contour start,
                    // snapped to a corner, and refresh the corner bisector there.
                    if (pass == 0 && bridgeAlignExit)
                    {
                        int anchorIndex = passPath.ContourStartIndex;
                        if (anchorIndex >= 0 && anchorIndex < passPath.NumberOfVertices)
                        {
                            CamVector2 anchorPoint = passPath.GetPointAt(anchorIndex);
                            GeometryHelper.GetClosestPointToPolyline(ent, anchorPoint, out double anchorParam);
                            if (TrySnapStartToCornerIntersection(ent, ent, anchorPoint, anchorParam, out double snappedAnchorParam, out _))
                            {
                                anchorParam = snappedAnchorParam;
                            }
                            startParam = anchorParam;
                            if (TryGetCornerBisectorLine(ent, anchorPoint, config.Type, out CamVector2 anchorNormal, out CamVector2 anchorUp))
                            {
                                cornerLineNormal = anchorNormal;
                                cornerLineUp = anchorUp;
                            }
                        }
                    }

                    // Top paths are added in step with bottom paths, so indices match for the end
                    // point sync after the loop.
                    if (is4Axis && topPath != null)
                    {
                        topPaths.Add(topPath);
                        prevTopPassEnd = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                        CamVector2 topFirstPoint = CamVector2.Zero;
                        CamVector2 topSecondPoint = CamVector2.Zero;
                        if (topPath.NumberOfVertices >= 2)
                        {
                            topFirstPoint = topPath.GetPointAt(0);
                            topSecondPoint = topPath.GetPointAt(1);
                        }
                        prevTopFirst = topFirstPoint;
                        prevTopSecond = topSecondPoint;

                        // Pass 0 top captures mirror the bottom: exit line for open contours,
                        // missing lead points, anchors, exit arc, and the clipped exit arc point.
                        if (pass == 0)
                        {
                            bool keepInitTopExitLine = !ent.IsClosed && useLockedRefBaseline && exitTopInner.HasValue && exitTopOuter.HasValue;
                            if (!ent.IsClosed && !keepInitTopExitLine)
                            {
                                CaptureExitLineFromPass(ref exitTopInner, ref exitTopOuter, topContourEnd, topPassEnd, "top", pass);
                            }

                            int topContourStart = topPath.ContourStartIndex;
                            if (topContourStart > 0 && topContourStart < topPath.NumberOfVertices)
                            {
                                if (!leadTopInner.HasValue) leadTopInner = topPath.GetPointAt(topContourStart - 1);
                                if (!leadTopOuter.HasValue) leadTopOuter = topPath.GetPointAt(topContourStart);
                                topEntryAnchor ??= topPath.GetPointAt(topContourStart);
                            }
                            else
                            {
                                if (!leadTopInner.HasValue) leadTopInner = topFirstPoint;
                                if (!leadTopOuter.HasValue) leadTopOuter = topSecondPoint;
                                topEntryAnchor ??= topSecondPoint;
                            }
                            topExitAnchor ??= topContourEnd;

                            int topContourEndIndex = topPath.ContourEndIndex;
                            if (topContourEndIndex >= 0 && topContourEndIndex + 1 < topPath.NumberOfVertices)
                            {
                                double topExitBulge = topPath.GetBulgeAt(topContourEndIndex);
                                if (Math.Abs(topExitBulge) > 1e-6)
                                {
                                    CamVector2 topArcStart = topPath.GetPointAt(topContourEndIndex);
                                    CamVector2 topArcEnd = topPath.GetPointAt(topContourEndIndex + 1);
                                    topExitArcCenter = GeometryHelper.GetArcParams(topArcStart, topArcEnd, topExitBulge).Center;
                                    topExitArcEnd = topArcEnd;
                                }
                            }

                            if (ent.IsClosed && exitTopInner.HasValue && exitTopOuter.HasValue)
                            {
                                exitTopArc = willUseInlineCutoffResidual
                                    ? exitTopOuter
                                    : (isOpenTaperSpecialMainPassMode
                                        ? exitTopArc ?? exitTopOuter
                                        : BuildClippedSolveOuter(exitTopInner, exitTopArc ?? exitTopOuter, topContourEnd, Math.Abs(curOff), "top", pass));
                            }
                        }
                    }
                }
            }

            // Residual cutoff passes run for bridge-aligned punches with a real tab and cutoff
            // enabled. Without a finish cut only residual pass 0 runs.
            if (bridgeAlignExit && !(GetEffectiveStayLen(ent, config, effectiveStayStartParam) < 0.001) && config.CutoffEnabled)
            {
                int lastResidualPass = config.UseFinishCut ? config.SkimCount : 0;
                bool evenSkimCount = config.SkimCount % 2 == 0;
                CamVector2? residualBotLeadInner = leadBotInner;
                CamVector2? residualBotLeadOuter = leadBotOuter;
                CamVector2? residualBotExitOuter = exitBotOuter;
                CamVector2? residualBotExitInner = exitBotInner;
                CamVector2? residualTopLeadInner = leadTopInner;
                CamVector2? residualTopLeadOuter = leadTopOuter;
                CamVector2? residualTopExitOuter = exitTopOuter;
                CamVector2? residualTopExitInner = exitTopInner;
                // The starting previous line for residual passes falls back from the exit line to
                // the lead line to the last contour and pass ends.
                CamVector2? residualBotLineStart = residualBotExitOuter ?? residualBotLeadInner ?? prevBottomContourEnd;
                CamVector2? residualBotLineEnd = residualBotExitInner ?? residualBotLeadOuter ?? prevPassEnd;
                CamVector2? residualTopLineStart = residualTopExitOuter ?? residualTopLeadInner ?? prevTopContourEnd;
                CamVector2? residualTopLineEnd = residualTopExitInner ?? residualTopLeadOuter ?? prevTopPassEnd;
                CamVector2? residualBotLineArc = exitBotArc ?? residualBotExitOuter;
                CamVector2? residualTopLineArc = exitTopArc ?? residualTopExitOuter;

                // Offsets are read per residual index; a shorter offset list ends the loop early.
                for (int rk = 0; rk <= lastResidualPass; rk++)
                {
                    if (config.Offsets == null || rk >= config.Offsets.Count)
                    {
                        break;
                    }

                    double residualOff = ResolveResidualCutoffPassOffset(config, rk);
                    bool residualOddSkim = !evenSkimCount;
                    // Residual directions alternate starting from SkimCount odd. Example:
                    // SkimCount 2 gives rk 0,1,2 as forward, reverse, forward before the
                    // needReverse flip.
                    bool residualReverse = (rk % 2 == 0 ? residualOddSkim : !residualOddSkim) ^ needReverse;
                    bool isLastResidualPass = rk >= lastResidualPass;
                    bool passFirstFinalResidual = config.NcSortingMode == NcSortingMode.PassFirstGrouping && isLastResidualPass;
                    // The exit length limit is passed only for the last residual pass in
                    // pass-first sorting without a finish cut.
                    double? residualExitLenLimit = config.NcSortingMode == NcSortingMode.PassFirstGrouping && !config.UseFinishCut && isLastResidualPass
                        ? actualExitLenLimit
                        : (double?)null;

                    config.ExtCornerType = (rk < config.PassExtEnabled.Count && config.PassExtEnabled[rk]) ? config.GlobalExtStrategy : CornerStrategy.Smooth;
                    config.IntCornerType = (rk < config.PassIntEnabled.Count && config.PassIntEnabled[rk]) ? config.GlobalIntStrategy : ReliefStrategy.None;

                    double residualStartParam = 0;
                    double residualEndParam = 0;
                    CamVector2 residualPassEnd = residualBotLineEnd.GetValueOrDefault(prevPassEnd);
                    CamVector2 residualContourEnd = CamVector2.Zero;
                    CamVector2 residualStart = prevPassEnd;
                    // Only holes with arc entry start their residual lead at the threading point.
                    CamVector2? residualHoleEntry = isHole && config.OpenLeadMode == OpenLeadMode.ArcEntry ? startPt : (CamVector2?)null;

                    // Target and previous lines for this residual pass come from its index, total
                    // count and skim parity; missing targets fall back to the lead line, or to the
                    // last pass's first two points.
                    ResolveResidualPassLines(rk, lastResidualPass + 1, evenSkimCount,
                        residualBotLeadInner, residualBotLeadOuter, residualBotExitOuter, residualBotExitInner,
                        out CamVector2? residualTargetStart, out CamVector2? residualTargetEnd,
                        out CamVector2? residualPrevStart, out CamVector2? residualPrevEnd);
                    CamVector2? residualLeadStart = residualTargetStart;
                    CamVector2? residualLeadEnd = residualTargetEnd;
                    if (!residualLeadStart.HasValue || !residualLeadEnd.HasValue)
                    {
                        residualLeadStart = leadBotInner.HasValue && leadBotOuter.HasValue ? leadBotInner : prevBottomFirst;
                        residualLeadEnd = leadBotInner.HasValue && leadBotOuter.HasValue ? leadBotOuter : prevBottomSecond;
                    }

                    bool closedRefRouting = ent.IsClosed &&
                                            (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                             config.OpenLeadMode == OpenLeadMode.CustomDraw);
                    // The next offset is null on the last residual pass or past the offset list,
                    // like the main pass planning.
                    double? residualNextOff = rk >= lastResidualPass || rk + 1 >= config.Offsets.Count ? (double?)null : config.Offsets[rk + 1];
                    bool? residualNextReverse = null;
                    if (!isLastResidualPass && rk < lastResidualPass)
                    {
                        bool nextResidualDir = (rk + 1) % 2 == 0 ? residualOddSkim : !residualOddSkim;
                        residualNextReverse = nextResidualDir ^ needReverse;
                    }
                    bool residualMissingLine = closedRefRouting && (!residualTargetStart.HasValue || !residualTargetEnd.HasValue);
                    LeadRouteState residualRouteState = ResolveLeadRouteState(closedRefRouting, isLastResidualPass, residualOff, residualNextOff, residualReverse, residualNextReverse, residualMissingLine);
                    DebugLeadRouteDecision("residual", rk, residualRouteState, isLastResidualPass, residualMissingLine, residualOff, residualNextOff, residualReverse, residualNextReverse);

                    // Residual pass 0 starts at its lead end rather than the last main pass end.
                    if (rk == 0 && residualLeadEnd.HasValue)
                    {
                        residualStart = residualLeadEnd.Value;
                    }

                    // Previous lines fall back to the stored residual line, which each finished
                    // residual pass updates.
                    CamVector2? residualPrevLineStart = residualPrevStart ?? residualBotLineStart;
                    CamVector2? residualPrevLineEnd = residualPrevEnd ?? residualBotLineEnd;
                    CamVector2? residualPrevLineArc = residualPrevStart ?? residualBotLineArc;

                    // Residual bottom pass with the residual flag set. Closed reference routing
                    // and a non-last flag are passed, and no next offset is given.
                    CamPolyline residualPath = ProcessUnifiedPass(ent, residualStart, residualOff, rk, config, prevPassEnd, residualReverse, residualLeadStart, residualLeadEnd,
                        hasUserProvidedTop, true, residualHoleEntry,
                        out residualStartParam, out residualContourEnd, out residualEndParam, out _, out residualPassEnd, out _, out _,
                        null, null, null, residualPrevLineStart, residualPrevLineEnd, residualPrevLineArc, masterLeadDir, cornerLineNormal, cornerLineUp,
                        startParam, needReverse, bottomExitArcCenter, bottomExitArcEnd, firstOffsetVal,
                        null, null, null, null, false, null, true, closedRefRouting, !isLastResidualPass, null, null, null, null,
                        false, null, null, null, null, is4Axis && rawTop != null, false, null, residualExitLenLimit);

                    if (_safetyAbortRequested)
                    {
                        return null;
                    }

                    // Plain 2D means no explicit top and taper below 0.0001; the residual arc fix
                    // is applied to bottom and top paths.
                    bool isPlain2D = !treatTaperAsExplicit4Axis && Math.Abs(config.Taper) < 0.0001;
                    ApplyResidualArcComplementFix(residualPath, ent, isPlain2D, "bot");
                    if (_debug4AxisExit)
                    {
                        string botInfo = residualPath == null
                            ? "null"
                            : $"verts={residualPath.NumberOfVertices} cs={residualPath.ContourStartIndex} ce={residualPath.ContourEndIndex}";
                        Debug4AxisExit($"[ResidualDiag] rk={rk} bot={botInfo} prevExit={FormatVec(prevPassEnd)}");
                    }

                    CamVector2? residualHoleLeadTarget = GetHoleLeadTargetFromPass(residualPath, residualHoleEntry);
                    CamVector2? residualContourStart = null;
                    if (residualPath != null)
                    {
                        int residualCs = residualPath.ContourStartIndex;
                        if (residualCs >= 0 && residualCs < residualPath.NumberOfVertices)
                        {
                            residualContourStart = residualPath.GetPointAt(residualCs);
                        }
                    }

                    CamPolyline residualTopPath = null;
                    CamVector2 residualTopPassEnd = residualTopLineEnd.GetValueOrDefault(prevTopPassEnd);
                    CamVector2 residualTopContourEnd = CamVector2.Zero;
                    CamVector2? savedBotExitStart = null;
                    CamVector2? savedBotExitEnd = null;
                    CamVector2? savedTopExitStart = null;
                    CamVector2? savedTopExitEnd = null;

                    if (is4Axis && rawTop != null)
                    {
                        bool residualIsImplicitTop = !hasUserProvidedTop;
                        CamPolyline topResidualSource = residualIsImplicitTop ? ent : rawTop;
                        double? residualImplicitTopSignedOffset = residualIsImplicitTop
                            ? ComputeNonUKeyTopPassSignedOffset(config, ent, residualOff)
                            : (double?)null;
                        CamPolyline residualImplicitTopBase = residualIsImplicitTop ? ent : null;
                        bool topResidualUsesUserFlag = residualIsImplicitTop || (_compareTopUseBottomParams ? hasUserProvidedTop : true);
                        bool topResidualUsesBottom = residualIsImplicitTop || _compareTopUseBottomParams;
                        bool? residualTopReverseOverride = null;
                        // The implicit top residual uses the same offset sign and direction rule
                        // as the main top passes.
                        if (residualIsImplicitTop)
                        {
                            double absResidualOffset = Math.Abs(residualOff);
                            bool residualEntIsCcw = GeometryHelper.IsCounterClockwise(ent);
                            double signedResidualOffset;
                            if (ent.IsClosed)
                            {
                                signedResidualOffset = config.Type == PartType.Die
                                    ? (residualEntIsCcw ? absResidualOffset : -absResidualOffset)
                                    : (residualEntIsCcw ? -absResidualOffset : absResidualOffset);
                            }
                            else
                            {
                                signedResidualOffset = config.OpenDefaultSide == OpenOffsetSide.Left ? absResidualOffset : -absResidualOffset;
                            }
                            bool fallbackResidualReverse = residualReverse ? !residualEntIsCcw : residualEntIsCcw;
                            residualTopReverseOverride = Math.Abs(signedResidualOffset) < ExitLenConstraintTolerance
                                ? fallbackResidualReverse
                                : (signedResidualOffset < 0) ^ residualReverse;
                        }

                        // Residual top passes take bottom parameters only when the residual path
                        // keeps the source vertex count and orientation.
                        bool residualMatchesEnt = sameDefOrientation && residualPath != null && residualPath.NumberOfVertices == ent.NumberOfVertices;
                        CamVector2 topResidualStart = prevTopPassEnd;
                        CamVector2? topResidualHoleEntry = isHole && config.OpenLeadMode == OpenLeadMode.ArcEntry ? startPt : (CamVector2?)null;
                        ResolveResidualPassLines(rk, lastResidualPass + 1, evenSkimCount,
                            residualTopLeadInner, residualTopLeadOuter, residualTopExitOuter, residualTopExitInner,
                            out CamVector2? topResidualTargetStart, out CamVector2? topResidualTargetEnd,
                            out CamVector2? topResidualPrevStart, out CamVector2? topResidualPrevEnd);
                        CamVector2? topResidualLeadStart = topResidualTargetStart;
                        CamVector2? topResidualLeadEnd = topResidualTargetEnd;
                        if (!topResidualLeadStart.HasValue || !topResidualLeadEnd.HasValue)
                        {
                            topResidualLeadStart = leadTopInner.HasValue && leadTopOuter.HasValue ? leadTopInner : prevTopFirst;
                            topResidualLeadEnd = leadTopInner.HasValue && leadTopOuter.HasValue ? leadTopOuter : prevTopSecond;
                        }
                        if (rk == 0 && topResidualLeadEnd.HasValue)
                        {
                            topResidualStart = topResidualLeadEnd.Value;
                        }

                        CamVector2? topResidualPrevLineStart = topResidualPrevStart ?? residualTopLineStart;
                        CamVector2? topResidualPrevLineEnd = topResidualPrevEnd ?? residualTopLineEnd;
                        CamVector2? topResidualPrevLineArc = topResidualPrevStart ?? residualTopLineArc;
                        // Top residual reference is locked for punch routing with a lead line.
                        // Implicit top baselines are skipped on the last residual pass of
                        // non-4-axis untapered jobs.
                        bool lockTopResidualRef = needExtendRefLines && closedRefRouting && topResidualLeadStart.HasValue && topResidualLeadEnd.HasValue;
                        bool skipImplicitTopBaseline = residualIsImplicitTop && !config.Use4Axis && !treatTaperAsExplicit4Axis && isLastResidualPass;
                        bool useImplicitClosedRefRouting = residualIsImplicitTop && closedRefRouting && !skipImplicitTopBaseline;
                        CamPolyline residualContourSection = !residualIsImplicitTop ? ExtractContourSection(residualPath) : null;

                        residualTopPath = ProcessUnifiedPass(topResidualSource, topResidualStart, residualOff, rk, config, prevTopPassEnd, residualReverse, topResidualLeadStart, topResidualLeadEnd,
                            topResidualUsesUserFlag, true, topResidualHoleEntry,
                            out _, out residualTopContourEnd, out _, out _, out residualTopPassEnd, out _, out _,
                            topResidualUsesBottom && residualMatchesEnt ? residualStartParam : (double?)null,
                            null, null,
                            topResidualPrevLineStart, topResidualPrevLineEnd, topResidualPrevLineArc, masterLeadDir, cornerLineNormal, cornerLineUp,
                            startParam, needReverse, topExitArcCenter, topExitArcEnd, firstOffsetVal,
                            null, null, null, null,
                            topResidualUsesBottom && !lockTopResidualRef,
                            topResidualUsesBottom && residualMatchesEnt ? residualEndParam : (double?)null,
                            !topResidualUsesBottom, useImplicitClosedRefRouting, !isLastResidualPass,
                            topResidualUsesBottom ? residualContourEnd : (CamVector2?)null,
                            topResidualUsesBottom ? residualContourStart : null,
                            residualHoleLeadTarget, null, true,
                            residualImplicitTopSignedOffset, residualImplicitTopBase, residualTopReverseOverride, null,
                            residualIsImplicitTop || residualContourSection != null, false, residualContourSection, residualExitLenLimit);

                        if (_safetyAbortRequested)
                        {
                            return null;
                        }

                        ApplyResidualArcComplementFix(residualTopPath, ent, isPlain2D, "top");
                        if (_debug4AxisExit)
                        {
                            string topInfo = residualTopPath == null
                                ? "null"
                                : $"verts={residualTopPath.NumberOfVertices} cs={residualTopPath.ContourStartIndex} ce={residualTopPath.ContourEndIndex}";
                            string botVertsInfo = residualPath == null ? "null" : $"verts={residualPath.NumberOfVertices}";
                            Debug4AxisExit($"[ResidualDiag] rk={rk} top={topInfo} bot={botVertsInfo}");
                        }

                        // The contour end to path end segment is saved before trimming; after the
                        // pass it becomes the previous line for the next residual pass.
                        if (ShouldTrimLeadOutByRoute(residualRouteState) && residualPath != null)
                        {
                            int botCeIdx = Math.Max(0, Math.Min(residualPath.ContourEndIndex, residualPath.NumberOfVertices - 1));
                            savedBotExitStart = residualPath.GetPointAt(botCeIdx);
                            savedBotExitEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                        }
                        if (ShouldTrimLeadOutByRoute(residualRouteState) && residualTopPath != null)
                        {
                            int topCeIdx = Math.Max(0, Math.Min(residualTopPath.ContourEndIndex, residualTopPath.NumberOfVertices - 1));
                            savedTopExitStart = residualTopPath.GetPointAt(topCeIdx);
                            savedTopExitEnd = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                        }
                        // Trimming by route needs both residual paths here; a missing top falls to
                        // the bottom-only trim below.
                        if (ShouldTrimLeadOutByRoute(residualRouteState) && residualPath != null && residualTopPath != null)
                        {
                            residualPath = TrimPassLeadOutByContourEnd(residualPath);
                            residualTopPath = TrimPassLeadOutByContourEnd(residualTopPath);
                            if (residualPath.NumberOfVertices > 0) residualPassEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                            if (residualTopPath.NumberOfVertices > 0) residualTopPassEnd = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                        }

                        // Residual baselines are enforced with the target lines as lead lines and
                        // the previous lines as exit lines; the final pass-first residual enables
                        // reuse mode.
                        if (residualPath != null && closedRefRouting)
                        {
                            EnforcePassBaselineEndpoints(residualPath, residualLeadStart, residualLeadEnd, residualPrevStart, residualPrevEnd, passFirstFinalResidual);
                            if (residualPath.NumberOfVertices > 0)
                            {
                                residualPassEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                            }
                        }
                        if (residualTopPath != null && closedRefRouting && !skipImplicitTopBaseline)
                        {
                            EnforcePassBaselineEndpoints(residualTopPath, topResidualLeadStart, topResidualLeadEnd, topResidualPrevStart, topResidualPrevEnd, passFirstFinalResidual);
                            if (residualTopPath.NumberOfVertices > 0)
                            {
                                residualTopPassEnd = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                            }
                        }

                        if (_debug4AxisExit && config.Type == PartType.Punch && rk == 0)
                        {
                            if (residualPath != null && residualPath.NumberOfVertices > 0)
                            {
                                int botDiagIdx = Math.Max(0, Math.Min(residualPath.ContourEndIndex, residualPath.NumberOfVertices - 1));
                                CamVector2 botDiagCe = residualPath.GetPointAt(botDiagIdx);
                                CamVector2 botDiagLast = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                                Debug4AxisExit($"[ResidualRefDiag] stage=bot-after-pass pass={rk} ceIdx={botDiagIdx} ce={FormatVec(botDiagCe)} last={FormatVec(botDiagLast)} verts={residualPath.NumberOfVertices}");
                            }
                            if (residualTopPath != null && residualTopPath.NumberOfVertices > 0)
                            {
                                int topDiagIdx = Math.Max(0, Math.Min(residualTopPath.ContourEndIndex, residualTopPath.NumberOfVertices - 1));
                                CamVector2 topDiagCe = residualTopPath.GetPointAt(topDiagIdx);
                                CamVector2 topDiagLast = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                                Debug4AxisExit($"[ResidualRefDiag] stage=top-after-pass pass={rk} ceIdx={topDiagIdx} ce={FormatVec(topDiagCe)} last={FormatVec(topDiagLast)} verts={residualTopPath.NumberOfVertices}");
                            }
                        }

                        if (residualTopPath != null && residualPath != null)
                        {
                            if (_debugResidualExit)
                            {
                                DebugResidualExit($"[ResidualAlign] keep top exit as generated topVerts={residualTopPath.NumberOfVertices} botVerts={residualPath.NumberOfVertices}");
                            }
                            // Residual pairs face the same sync check as main passes; failure
                            // aborts.
                            if (!CheckAndHandle4AxisSyncCore(residualPath, residualTopPath, $"残料切割 {rk + 1}", !hasUserProvidedTop, userSyncs, isFourAxisPairClosed, require1to1SyncAlignFix))
                            {
                                WriteLog("\n[中止] 异形同步检查未通过。", false);
                                return null;
                            }
                            if (_debug4AxisExit && config.Type == PartType.Punch && rk == 0)
                            {
                                CamVector2 syncBotLast = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                                CamVector2 syncTopLast = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                                Debug4AxisExit($"[ResidualRefDiag] stage=after-sync pass={rk} botLast={FormatVec(syncBotLast)} topLast={FormatVec(syncTopLast)}");
                            }
                        }
                    }

                    // Bottom-only trim when no top residual path exists.
                    if (ShouldTrimLeadOutByRoute(residualRouteState) && residualPath != null && residualTopPath == null)
                    {
                        residualPath = TrimPassLeadOutByContourEnd(residualPath);
                        if (residualPath.NumberOfVertices > 0)
                        {
                            residualPassEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                        }
                    }

                    // The final pass-first residual without a top only gets its exit baseline
                    // enforced.
                    if (passFirstFinalResidual && residualPath != null && residualTopPath == null && closedRefRouting)
                    {
                        EnforcePassBaselineEndpoints(residualPath, null, null, residualPrevStart, residualPrevEnd, true);
                        if (residualPath.NumberOfVertices > 0)
                        {
                            residualPassEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                        }
                    }

                    if (residualPath != null && residualPath.NumberOfVertices > 0)
                    {
                        int residualEntryOuterIndex = residualPath.ContourStartIndex > 0 ? residualPath.ContourStartIndex - 1 : 0;
                        if (residualEntryOuterIndex >= 0 && residualEntryOuterIndex < residualPath.NumberOfVertices)
                        {
                            residualPath.ControllerEntryOuterPoint = residualPath.GetPointAt(residualEntryOuterIndex);
                        }
                        if (!residualPath.ControllerExitOuterPoint.HasValue || residualPath.NumberOfVertices - 1 > residualPath.ContourEndIndex)
                        {
                            residualPath.ControllerExitOuterPoint = residualPassEnd;
                        }

                        if (_debug4AxisExit)
                        {
                            var sbResidual = new System.Text.StringBuilder();
                            sbResidual.AppendLine($"[ResidualSave] rk={rk} botVerts={residualPath.NumberOfVertices} cs={residualPath.ContourStartIndex} ce={residualPath.ContourEndIndex}");
                            for (int bi = 0; bi < residualPath.NumberOfVertices; bi++)
                            {
                                CamVector2 bPt = residualPath.GetPointAt(bi);
                                sbResidual.AppendLine($"  bot[{bi}] = ({bPt.X:F4},{bPt.Y:F4}) bulge={residualPath.GetBulgeAt(bi):F6}");
                            }
                            if (is4Axis && residualTopPath != null)
                            {
                                sbResidual.AppendLine($"  topVerts={residualTopPath.NumberOfVertices} cs={residualTopPath.ContourStartIndex} ce={residualTopPath.ContourEndIndex}");
                                for (int ti = 0; ti < residualTopPath.NumberOfVertices; ti++)
                                {
                                    CamVector2 tPt = residualTopPath.GetPointAt(ti);
                                    sbResidual.AppendLine($"  top[{ti}] = ({tPt.X:F4},{tPt.Y:F4}) bulge={residualTopPath.GetBulgeAt(ti):F6}");
                                }
                            }
                            Debug4AxisExit(sbResidual.ToString());
                        }

                        if (_debugResidualExit && residualPath.NumberOfVertices >= 2)
                        {
                            CamVector2 botSegStart = residualPath.GetPointAt(residualPath.NumberOfVertices - 2);
                            CamVector2 botSegEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                            DebugResidualExit($"[ResidualBot] endSeg {FormatVec(botSegStart)} -> {FormatVec(botSegEnd)} len={CamVector2.Distance(botSegStart, botSegEnd):F3}");
                        }

                        // The residual path is added after the main passes. The anti-drop index
                        // points at residual pass 0 within partPath.
                        partPath.Add(residualPath);
                        if (rk == 0 && config.AntiDropEnabled && !antiDropPassIndex.HasValue)
                        {
                            antiDropPassIndex = partPath.Count - 1;
                        }
                        prevPassEnd = residualPath.GetPointAt(residualPath.NumberOfVertices - 1);
                        if (residualPath.NumberOfVertices >= 2)
                        {
                            prevBottomFirst = residualPath.GetPointAt(0);
                            prevBottomSecond = residualPath.GetPointAt(1);
                        }

                        // The next residual's previous line is the saved exit segment when it has
                        // length. Otherwise it is contour end to pass end, keeping the old line
                        // only when the new one is degenerate and the old one is not.
                        if (savedBotExitStart.HasValue && savedBotExitEnd.HasValue &&
                            CamVector2.DistanceSquared(savedBotExitStart.Value, savedBotExitEnd.Value) > 1e-8)
                        {
                            residualBotLineStart = savedBotExitStart;
                            residualBotLineEnd = savedBotExitEnd;
                            residualBotLineArc = null;
                        }
                        else
                        {
                            CamVector2? oldBotLineStart = residualBotLineStart;
                            CamVector2? oldBotLineEnd = residualBotLineEnd;
                            CamVector2 newBotLineStart = residualPath.GetPointAt(Math.Max(0, residualPath.ContourEndIndex));
                            CamVector2 newBotLineEnd = prevPassEnd;
                            bool newBotLineDegenerate = CamVector2.DistanceSquared(newBotLineStart, newBotLineEnd) <= 1e-8;
                            bool hasOldBotLine = oldBotLineStart.HasValue && oldBotLineEnd.HasValue &&
                                                 CamVector2.DistanceSquared(oldBotLineStart.Value, oldBotLineEnd.Value) > 1e-8;
                            bool keepOldBotLine = newBotLineDegenerate && hasOldBotLine;
                            if (!keepOldBotLine)
                            {
                                residualBotLineStart = newBotLineStart;
                                residualBotLineEnd = newBotLineEnd;
                            }
                            residualBotLineArc = null;
                            if (_debug4AxisExit)
                            {
                                string oldBotDbg = hasOldBotLine
                                    ? $"{FormatVec(oldBotLineStart.Value)}->{FormatVec(oldBotLineEnd.Value)}"
                                    : "null";
                                Debug4AxisExit($"[ResidualBaselineRefresh] scope=bot-store pass={rk} keepOld={(keepOldBotLine ? 1 : 0)} " +
                                               $"new=({FormatVec(newBotLineStart)}->{FormatVec(newBotLineEnd)}) old={oldBotDbg}");
                            }
                        }

                        if (_debug4AxisExit && config.Type == PartType.Punch && rk == 0)
                        {
                            CamVector2 botStoreStart = residualBotLineStart.GetValueOrDefault(prevPassEnd);
                            CamVector2 botStoreEnd = residualBotLineEnd.GetValueOrDefault(prevPassEnd);
                            Debug4AxisExit($"[ResidualRefDiag] stage=bot-store pass={rk} prevExit={FormatVec(prevPassEnd)} lineStart={FormatVec(botStoreStart)} lineEnd={FormatVec(botStoreEnd)}");
                        }

                        // Top residual bookkeeping mirrors the bottom, keeping top and bottom
                        // lists the same length.
                        if (is4Axis && residualTopPath != null)
                        {
                            if (_debugResidualExit && residualTopPath.NumberOfVertices >= 2)
                            {
                                CamVector2 topSegStart = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 2);
                                CamVector2 topSegEnd = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                                DebugResidualExit($"[ResidualTop] endSeg {FormatVec(topSegStart)} -> {FormatVec(topSegEnd)} len={CamVector2.Distance(topSegStart, topSegEnd):F3}");
                            }

                            topPaths.Add(residualTopPath);
                            prevTopPassEnd = residualTopPath.GetPointAt(residualTopPath.NumberOfVertices - 1);
                            if (residualTopPath.NumberOfVertices >= 2)
                            {
                                prevTopFirst = residualTopPath.GetPointAt(0);
                                prevTopSecond = residualTopPath.GetPointAt(1);
                            }

                            if (savedTopExitStart.HasValue && savedTopExitEnd.HasValue &&
                                CamVector2.DistanceSquared(savedTopExitStart.Value, savedTopExitEnd.Value) > 1e-8)
                            {
                                residualTopLineStart = savedTopExitStart;
                                residualTopLineEnd = savedTopExitEnd;
                                residualTopLineArc = null;
                            }
                            else
                            {
                                CamVector2? oldTopLineStart = residualTopLineStart;
                                CamVector2? oldTopLineEnd = residualTopLineEnd;
                                CamVector2 newTopLineStart = residualTopPath.GetPointAt(Math.Max(0, residualTopPath.ContourEndIndex));
                                CamVector2 newTopLineEnd = prevTopPassEnd;
                                bool newTopLineDegenerate = CamVector2.DistanceSquared(newTopLineStart, newTopLineEnd) <= 1e-8;
                                bool hasOldTopLine = oldTopLineStart.HasValue && oldTopLineEnd.HasValue &&
                                                     CamVector2.DistanceSquared(oldTopLineStart.Value, oldTopLineEnd.Value) > 1e-8;
                                bool keepOldTopLine = newTopLineDegenerate && hasOldTopLine;
                                if (!keepOldTopLine)
                                {
                                    residualTopLineStart = newTopLineStart;
                                    residualTopLineEnd = newTopLineEnd;
                                }
                                residualTopLineArc = null;
                                if (_debug4AxisExit)
                                {
                                    string oldTopDbg = hasOldTopLine
                                        ? $"{FormatVec(oldTopLineStart.Value)}->{FormatVec(oldTopLineEnd.Value)}"
                                        : "null";
                                    Debug4AxisExit($"[ResidualBaselineRefresh] scope=top-store pass={rk} keepOld={(keepOldTopLine ? 1 : 0)} " +
                                                   $"new=({FormatVec(newTopLineStart)}->{FormatVec(newTopLineEnd)}) old={oldTopDbg}");
                                }
                            }

                            if (_debug4AxisExit && config.Type == PartType.Punch && rk == 0)
                            {
                                CamVector2 topStoreStart = residualTopLineStart.GetValueOrDefault(prevTopPassEnd);
                                CamVector2 topStoreEnd = residualTopLineEnd.GetValueOrDefault(prevTopPassEnd);
                                Debug4AxisExit($"[ResidualRefDiag] stage=top-store pass={rk} prevExit={FormatVec(prevTopPassEnd)} lineStart={FormatVec(topStoreStart)} lineEnd={FormatVec(topStoreEnd)}");
                            }
                        }
                    }
                }
            }

            // A part with no paths is returned as null.
            if (partPath.Count == 0)
            {
                return null;
            }

            // Threading paths and the first main pass keep logical index 0; later paths shift down
            // by the threading count. Example: two threading paths gives indices 0,1,2 as 0 and
            // 3,4 as 1,2. Skim mode is also set to one-way on config.
            if (partialNoCoreAlreadyCreatedThreadingLine)
            {
                config.OpenSkimMode = OpenSkimMode.OneWay;
                int mainPassStartIndex = partialNoCoreThreadingLineCountInPass1 + 1;
                for (int pathIndex = 0; pathIndex < partPath.Count; pathIndex++)
                {
                    CamPolyline logicalPath = partPath[pathIndex];
                    if (logicalPath != null && logicalPath.NumberOfVertices != 0)
                    {
                        logicalPath.OpenLogicalIndex = pathIndex < mainPassStartIndex ? 0 : pathIndex - partialNoCoreThreadingLineCountInPass1;
                        logicalPath.SuppressPause = true;
                    }
                }
            }

            // End point sync runs only when every bottom path has a top partner; pairs with
            // different or too few vertices, or bad contour indices, are skipped.
            if (is4Axis && partPath.Count == topPaths.Count)
            {
                bool keepUserTopExit = treatTaperAsExplicit4Axis &&
                                       (openSlantThreadingExtension ||
                                        config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                        config.OpenLeadMode == OpenLeadMode.CustomDraw);
                bool keepImplicitTopExit = !hasUserProvidedTop &&
                                           (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                                            config.OpenLeadMode == OpenLeadMode.CustomDraw);
                for (int pathIndex = 0; pathIndex < partPath.Count; pathIndex++)
                {
                    CamPolyline bottomPath = partPath[pathIndex];
                    CamPolyline pairedTopPath = topPaths[pathIndex];
                    if (bottomPath == null || pairedTopPath == null)
                    {
                        continue;
                    }

                    int bottomVerts = bottomPath.NumberOfVertices;
                    int topVerts = pairedTopPath.NumberOfVertices;
                    if (bottomVerts < 2 || topVerts < 2 || bottomVerts != topVerts)
                    {
                        continue;
                    }

                    int pairContourStart = bottomPath.ContourStartIndex;
                    int pairContourEnd = bottomPath.ContourEndIndex;
                    if (pairContourStart < 0 || pairContourEnd < pairContourStart || pairContourEnd >= bottomVerts)
                    {
                        continue;
                    }

                    // Implicit untapered non-4-axis pairs with the same contour start but
                    // different ends are cut to the smaller end on both paths.
                    if (!hasUserProvidedTop && !config.Use4Axis && !treatTaperAsExplicit4Axis &&
                        pairedTopPath.ContourStartIndex == pairContourStart &&
                        pairedTopPath.ContourEndIndex >= pairContourStart &&
                        pairedTopPath.ContourEndIndex < topVerts &&
                        pairedTopPath.ContourEndIndex != pairContourEnd)
                    {
                        pairContourEnd = Math.Min(pairContourEnd, pairedTopPath.ContourEndIndex);
                        bottomPath.ContourEndIndex = pairContourEnd;
                        pairedTopPath.ContourEndIndex = pairContourEnd;
                    }

                    // The first path's top start is snapped to the bottom start unless a U-key
                    // reference point sets the top entry. The last point is synced unless the top
                    // exit is kept; for user tops, only the last path's end.
                    bool syncStartPoint = pathIndex == 0 && !topCenterReference.HasValue && !bottomUKeyReferenceAnchor.HasValue;
                    bool syncEndPoint = !hasUserProvidedTop
                        ? !keepImplicitTopExit
                        : !keepUserTopExit && pathIndex == partPath.Count - 1;

                    if (pairContourStart > 0 && syncStartPoint)
                    {
                        CamVector2 bottomFirstPt = bottomPath.GetPointAt(0);
                        CamVector2 topFirstPt = pairedTopPath.GetPointAt(0);
                        if (CamVector2.DistanceSquared(bottomFirstPt, topFirstPt) > 1e-8f)
                        {
                            pairedTopPath.SetPointAt(0, bottomFirstPt);
                        }
                    }

                    if (pairContourEnd < bottomVerts - 1 && syncEndPoint)
                    {
                        CamVector2 bottomLastPt = bottomPath.GetPointAt(bottomVerts - 1);
                        CamVector2 topLastPt = pairedTopPath.GetPointAt(topVerts - 1);
                        if (CamVector2.DistanceSquared(bottomLastPt, topLastPt) > 1e-8f)
                        {
                            pairedTopPath.SetPointAt(topVerts - 1, bottomLastPt);
                        }
                    }
                }
            }

            // Top paths are attached only in 4-axis mode; a hole part stores startPt as its
            // threading point.
            CamPart resultPart = new CamPart(partPath, config, is4Axis ? topPaths : null);
            if (isHole)
            {
                resultPart.ThreadingHolePoint = startPt;
            }

            // Slant threading copies its bottom point from the first available reference, which is
            // also the threading hole point.
            if (topCenterReference.HasValue)
            {
                CamVector2 slantBottomPoint = bottomCenterReference ?? bottomLeadSegmentStart ?? startPt;
                resultPart.UKeySlantThreading = true;
                resultPart.UKeyBottomThreadPointB = slantBottomPoint;
                resultPart.UKeyTopThreadPointT = topCenterReference;
                resultPart.ThreadingHolePoint = slantBottomPoint;
            }

            // Die center references are copied from the paired part; its slant thread points
            // replace the ones above only when both are present, else only fill gaps.
            if (pairedPart?.UKeyDieCenterReference == true)
            {
                resultPart.UKeyDieCenterReference = true;
                resultPart.UKeyBottomCenterReference = pairedPart.UKeyBottomCenterReference;
                resultPart.UKeyTopCenterReference = pairedPart.UKeyTopCenterReference;
                if (pairedPart.UKeySlantThreading &&
                    pairedPart.UKeyBottomThreadPointB.HasValue &&
                    pairedPart.UKeyTopThreadPointT.HasValue)
                {
                    resultPart.UKeySlantThreading = true;
                    resultPart.UKeyBottomThreadPointB = pairedPart.UKeyBottomThreadPointB;
                    resultPart.UKeyTopThreadPointT = pairedPart.UKeyTopThreadPointT;
                    resultPart.ThreadingHolePoint = pairedPart.UKeyBottomThreadPointB;
                }
                else
                {
                    resultPart.UKeyBottomThreadPointB ??= pairedPart.UKeyBottomThreadPointB;
                    resultPart.UKeyTopThreadPointT ??= pairedPart.UKeyTopThreadPointT;
                }
            }

            // Full no-core parts thread at the first point of the first path; partial no-core may
            // then override the threading point.
            if (fullNc2DNoCore && partPath.Count > 0 && partPath[0].NumberOfVertices > 0)
            {
                resultPart.ThreadingHolePoint = partPath[0].GetPointAt(0);
            }

            if (partialNoCorePhase1Context != null)
            {
                resultPart.PartialNoCore = partialNoCorePhase1Context.Config;
                if (partialNoCorePhase1Context.ThreadingHolePoint.HasValue)
                {
                    resultPart.ThreadingHolePoint = partialNoCorePhase1Context.ThreadingHolePoint.Value;
                }
            }

            // Dies with a bridge tab get pre-cut pause events; failure notifies, sets the safety
            // abort flag and discards the part.
            if (bridgeAlignEntry && !TryInjectDiePreCutPauseEvents(resultPart, effStayLenForResidual, out string pauseFailureReason))
            {
                NotifySafetyAbort(pauseFailureReason);
                _safetyAbortRequested = true;
                return null;
            }

            resultPart.AntiDropPassIndex = antiDropPassIndex;
            // Source entities record what the part came from: the resolved sources for user tops,
            // the entity and implicit top otherwise.
            resultPart.SourceBottom = hasUserProvidedTop && sourceBottom != null ? sourceBottom : ent;
            if (_pendingTaperSourceEntity != null && resultPart.TaperZones != null && resultPart.TaperZones.Count > 0)
            {
                resultPart.TaperSourceEntity = _pendingTaperSourceEntity;
            }
            resultPart.IsExplicit4Axis = hasUserProvidedTop;
            if (is4Axis)
            {
                resultPart.SourceTop = hasUserProvidedTop && sourceTop != null ? sourceTop : rawTop;
            }
            if (hasUserProvidedTop && pairedPart != null)
            {
                resultPart.UKeySyncMode = pairedPart.UKeySyncMode;
                resultPart.UKeySmartFillEnabled = pairedPart.UKeySmartFillEnabled;
            }
            if (is4Axis && !hasUserProvidedTop)
            {
                TryPadSourceTopForBridgeAlignment(resultPart);
            }

            // A sync record is created only for the current source pair when none exists, and
            // rewritten with its own links when its recorded top differs. The part keeps a copy of
            // the user links, or the registered ones.
            if (hasUserProvidedTop && resultPart.SourceBottom != null && resultPart.SourceTop != null)
            {
                bool isCurrentSourcePair = ReferenceEquals(ent, resultPart.SourceBottom) && ReferenceEquals(rawTop, resultPart.SourceTop);
                if (!TryGetSyncConstraintRecordByBottomEntity(resultPart.SourceBottom, out SyncConstraintPairRecord existingRecord))
                {
                    if (isCurrentSourcePair && userSyncs != null && userSyncs.Count > 0)
                    {
                        SetSyncConstraintForSourcePair(resultPart.SourceBottom, resultPart.SourceTop, userSyncs);
                    }
                }
                else if (existingRecord.TopEntityId != ActiveDocument.EnsureEntityId(resultPart.SourceTop))
                {
                    SetSyncConstraintForSourcePair(resultPart.SourceBottom, resultPart.SourceTop, existingRecord.Links);
                }

                RegisterSyncConstraintForBottomAlias(ent, resultPart.SourceBottom);
                if (userSyncs != null && userSyncs.Count > 0)
                {
                    resultPart.UserSyncLines = CloneSyncLinks(userSyncs);
                }
                else if (TryResolveExplicitSourcePairByBottomEntity(resultPart.SourceBottom, out _, out _, out List<SyncLink> resolvedSyncLinks))
                {
                    resultPart.UserSyncLines = resolvedSyncLinks;
                }
            }

            // Rebuilt from final lead and exit values, which pass 0 may have filled or clipped,
            // only when init produced reference lines.
            if (refLinesForPart != null)
            {
                refLinesForPart = BuildRefLines(leadBotInner, leadBotOuter, exitBotInner, exitBotOuter, leadTopInner, leadTopOuter, exitTopInner, exitTopOuter, config.Height);
            }
            SetRefLinesForPart(resultPart, refLinesForPart);
            return resultPart;
        }
    }
}

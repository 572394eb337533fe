/*
 * Builds a separate part for a toolpath request in which only the segments marked for local
 * skimming get extra finishing passes, and returns false whenever a stage cannot be prepared. The
 * source contour comes from the request entity, which is cloned and oriented for open paths. For
 * explicit four-axis parts, a helper instead supplies matching bottom and top sources. Segments
 * are grouped, ordered from the computed entry point and optionally split by tab protection, then
 * turned into passes by a local function that starts each pass where the previous one ended. Skim
 * groups get three alternating passes and other groups one, followed by a residual section when
 * tab protection with cutoff is active, and everything is packed with base-part metadata into a
 * new CamPart.
 */
using Clipper2Lib;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using WireEdmAlgo;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace CalneDex;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only after localPart holds the finished part; most false returns first write
    /// the skip reason to the log, while the early structural exits return silently.
    /// </summary>
    private bool TryBuildLocalSkimPart(
        ToolpathRequest request,
        CamPart basePart,
        out CamPart localPart)
    {
        // The out parameter is assigned first so that every early return leaves it null.
        localPart = null;
        CamPolyline source = request.Entity;
        if (source == null)
        {
            return false;
        }

        // The explicit four-axis route needs a top source on the base part as well; a four-axis
        // part without one follows the ordinary branch below.
        bool explicit4AxisLocalSkim = basePart.IsExplicit4Axis && basePart.SourceTop != null;
        CamPolyline explicitTopSource = null;
        CamPolyline sourceBottom = basePart.SourceBottom;
        CamPolyline sourceTop = basePart.SourceTop;
        if (explicit4AxisLocalSkim)
        {
            // On this route all four sources are replaced by the helper's output, and the helper's
            // reason is logged only when it supplied a non-empty one.
            if (!TryBuildExplicit4AxisLocalSkimSources(
                    request,
                    basePart,
                    out source,
                    out explicitTopSource,
                    out sourceBottom,
                    out sourceTop,
                    out string explicitSkipReason))
            {
                if (!string.IsNullOrEmpty(explicitSkipReason))
                {
                    WriteLog($"\n[局部精修] {explicitSkipReason}，本次按普通轨迹生成。");
                }

                return false;
            }
        }
        else
        {
            if (source.LocalSkimSegmentIndices.Count == 0)
            {
                return false;
            }

            if (request.IsOpen)
            {
                // The reversal and the open flag are applied to the polyline returned by
                // ClonePolyline rather than to request.Entity, and that polyline also becomes the
                // bottom source of the new part.
                source = GeometryHelper.ClonePolyline(source);
                if (request.OpenReverse)
                {
                    source.Reverse();
                }

                source.IsClosed = false;
                sourceBottom = source;
            }

            // Pruning can remove every marked segment, so the count is checked again afterwards.
            PruneLocalSkimSegments(source);
            if (source.LocalSkimSegmentIndices.Count == 0)
            {
                return false;
            }
        }

        // This check also covers the explicit four-axis route, whose helper-provided source has
        // not been tested yet.
        if (source.LocalSkimSegmentIndices.Count == 0)
        {
            return false;
        }

        string skipReason = GetLocalSkimSkipReason(request, basePart);
        if (!string.IsNullOrEmpty(skipReason))
        {
            WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
            return false;
        }

        // Later changes to cutoff, anti-drop and skim count are made on localConfig, while
        // request.Config is only read from here on.
        if (!TryPrepareLocalSkimConfig(request.Config, out JobConfig localConfig, out skipReason))
        {
            WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
            return false;
        }

        // Reference lines are found on the base part by label; a part with no map entry gives null
        // for all four, and each later use then falls back to points derived from the base paths.
        List<RefLine> baseRefLines = _refLineMap.TryGetValue(basePart, out var linesFromPart) ? linesFromPart : null;
        RefLine referenceLeadLine = baseRefLines?.FirstOrDefault(l => l.Label == "L_in_bottom");
        RefLine referenceExitLine = baseRefLines?.FirstOrDefault(l => l.Label == "L_out_bottom");
        RefLine topLeadLine = baseRefLines?.FirstOrDefault(l => l.Label == "L_in_top");
        RefLine topExitLine = baseRefLines?.FirstOrDefault(l => l.Label == "L_out_top");
        CamPolyline baseEntryPath = basePart.Paths?.FirstOrDefault();
        CamPolyline baseTopEntryPath = basePart.TopPaths?.FirstOrDefault();
        CamPolyline baseExitPath = ResolveLocalSkimBaseExitPath(basePart, false);
        CamPolyline baseTopExitPath = ResolveLocalSkimBaseExitPath(basePart, true);
        // Top paths are produced for explicit four-axis parts or when the local config needs taper
        // top paths; otherwise the top dictionary and list stay null and only bottom paths are
        // built.
        bool requiresTopPathsForSync =
            explicit4AxisLocalSkim || RequiresLocalSkimTaperTopPaths(localConfig);

        // For explicit four-axis parts with a bottom lead line, that line's start is the outer
        // entry point; in every other case it is derived from the first base path.
        CamVector2? entryOuterPoint = explicit4AxisLocalSkim && referenceLeadLine != null
            ? referenceLeadLine.Start
            : ResolveControllerEntryOuterPoint(baseEntryPath);
        CamVector2? topEntryOuterPoint = requiresTopPathsForSync
            ? (topLeadLine != null ? topLeadLine.Start : ResolveControllerEntryOuterPoint(baseTopEntryPath))
            : null;
        IReadOnlyList<CamVector2> sourceEntryLeadPrefix =
            ExtractLocalSkimEntryLeadPrefix(baseEntryPath);
        IReadOnlyList<CamVector2> topEntryLeadPrefix = requiresTopPathsForSync
            ? ExtractLocalSkimEntryLeadPrefix(baseTopEntryPath)
            : null;
        // Computed once against the prepared source: its SourceEntryParam orders the groups, it is
        // handed only to the first pass, and its PhysicalStart becomes the new part's threading
        // hole point.
        LocalSkimEntryContext preComputedEntryContext = ResolveLocalSkimEntryContext(
            request,
            basePart,
            source,
            entryOuterPoint,
            referenceLeadLine?.End,
            sourceEntryLeadPrefix);
        List<LocalSkimSegmentGroup> skimGroups = OrderLocalSkimGroupsForGeneration(
            source,
            BuildLocalSkimSegmentGroups(source),
            preComputedEntryContext.SourceEntryParam);
        // Without at least one skim group the local part would only repeat the ordinary cut, so
        // generation stops here.
        if (skimGroups.Count == 0 || !skimGroups.Any(g => g.IsSkim))
        {
            return false;
        }

        // Preserve the original structure before tab protection may split a LocalSkim segment.
        // The short-track residual must be generated against this structure.
        List<LocalSkimSegmentGroup> residualSkimGroups = skimGroups.ToList();

        // The helper may replace skimGroups through ref; a value in tabProtectionS is what later
        // turns on preserveEntry.
        double? tabProtectionS = null;
        if (!ApplyLocalSkimTabProtection(
                source,
                localConfig,
                ref skimGroups,
                out tabProtectionS,
                out double tabProtectionS0,
                out skipReason))
        {
            WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
            return false;
        }

        // Stay length is measured only for closed die contours with tab protection, starting at
        // the first ordered group; 0.001 or less counts as no stay, so no die pause is injected.
        double dieStayLen = source.IsClosed && localConfig.Type == PartType.Die && localConfig.EnableTabProtection
            ? GetEffectiveStayLen(source, localConfig, skimGroups[0].StartParam)
            : 0.0;
        bool needDwellForDieTab = localConfig.TabHandlingPauseEnabled && dieStayLen > 0.001;

        var localPaths = new List<CamPolyline>();
        // Contours are cached by logical pass index, so every skim group reuses one contour each
        // for indices 1, 2 and 3, and all single passes share index 0.
        var offsetContours = new Dictionary<int, LocalSkimOffsetContour>();
        var topOffsetContours = requiresTopPathsForSync
            ? new Dictionary<int, LocalSkimOffsetContour>()
            : null;
        var localTopPaths = topOffsetContours != null ? new List<CamPolyline>() : null;

        // Both are captured by the local function and advanced after each appended pass, so the
        // next pass is built from the previous pass's last vertex.
        CamVector2? previousEnd = null;
        CamVector2? previousTopEnd = null;

        // Builds one bottom pass and, when top paths are needed, its top counterpart, appending to
        // the lists only after both succeed; on failure it sets the method's skipReason and
        // returns false, leaving the logging to the loop.
        bool TryAppendLocalSkimPass(
            LocalSkimSegmentGroup group,
            int logicalIndex,
            bool reverse,
            bool compLeft,
            LocalSkimEntryContext? currentEntryContext,
            bool suppressPause,
            CamVector2? alignBottomEntryStart,
            CamVector2? alignBottomEntryEnd,
            CamVector2? alignBottomExitStart,
            CamVector2? alignBottomExitEnd,
            CamVector2? alignTopEntryStart,
            CamVector2? alignTopEntryEnd,
            CamVector2? alignTopExitStart,
            CamVector2? alignTopExitEnd,
            bool appendExitLead)
        {
            // Passing skipReason as out writes straight into the outer local, which the loop below
            // logs.
            if (!TryGetLocalSkimOffsetContour(source, localConfig, explicit4AxisLocalSkim, logicalIndex, offsetContours, out var contour, out skipReason))
            {
                return false;
            }

            CamPolyline localPath = BuildLocalSkimPassPath(
                contour,
                group,
                logicalIndex,
                reverse,
                compLeft,
                previousEnd,
                currentEntryContext,
                suppressPause,
                out _,
                alignBottomEntryStart,
                alignBottomEntryEnd,
                alignBottomExitStart,
                alignBottomExitEnd,
                appendExitLead,
                null);
            if (localPath == null)
            {
                skipReason = "局部段提取失败";
                return false;
            }

            CamPolyline localTopPath = null;
            if (localTopPaths != null && topOffsetContours != null)
            {
                LocalSkimOffsetContour topContour;
                // Explicit four-axis parts take the top contour from their own top source;
                // otherwise it is derived from the bottom source by the taper helper.
                if (explicitTopSource != null)
                {
                    if (!TryGetLocalSkimOffsetContour(explicitTopSource, localConfig, explicit4AxisLocalSkim, logicalIndex, topOffsetContours, out topContour, out skipReason))
                    {
                        return false;
                    }
                }
                else if (!TryGetLocalSkimTaperTopContour(source, localConfig, logicalIndex, topOffsetContours, out topContour, out skipReason))
                {
                    return false;
                }

                // Only the first top pass gets an entry context, and only when its bottom pass got
                // one; it is built from the bottom path just created, so the top entry follows the
                // bottom entry.
                LocalSkimEntryContext? localTopEntryContext = localTopPaths.Count == 0 && currentEntryContext.HasValue
                    ? BuildLocalSkimTopEntryContext(
                        localPath,
                        topContour.Contour,
                        currentEntryContext.Value,
                        topEntryOuterPoint,
                        topLeadLine?.End,
                        topEntryLeadPrefix)
                    : null;

                localTopPath = BuildLocalSkimPassPath(
                    topContour,
                    group,
                    logicalIndex,
                    reverse,
                    compLeft,
                    previousTopEnd,
                    localTopEntryContext,
                    suppressPause,
                    out _,
                    alignTopEntryStart,
                    alignTopEntryEnd,
                    alignTopExitStart,
                    alignTopExitEnd,
                    appendExitLead,
                    null);
                if (localTopPath == null)
                {
                    skipReason = "锥度顶层局部段提取失败";
                    return false;
                }

                // Differing vertex counts are reconciled only for explicit top sources, using the
                // base part's user sync lines and treating the pair as closed only when both
                // sources are closed; taper top paths are not compared here.
                if (localTopPath.NumberOfVertices != localPath.NumberOfVertices && explicitTopSource != null)
                {
                    if (!CheckAndHandle4AxisSync(
                            localPath,
                            localTopPath,
                            "U 键局部精修",
                            false,
                            basePart.UserSyncLines,
                            source.IsClosed && explicitTopSource.IsClosed))
                    {
                        skipReason = "U 键顶层路径点数与局部精修底层不一致";
                        return false;
                    }
                }
            }

            localPaths.Add(localPath);
            // The stored end points chain the next pass; the top end advances only when a top pass
            // was built.
            previousEnd = localPath.GetPointAt(localPath.NumberOfVertices - 1);
            if (localTopPath != null)
            {
                localTopPaths.Add(localTopPath);
                previousTopEnd = localTopPath.GetPointAt(localTopPath.NumberOfVertices - 1);
            }

            return true;
        }

        bool baseLeft = ResolveLocalSkimBaseLeft(source, localConfig);
        // When tab protection split a group and cutoff is on, the exit lead is withheld from the
        // final pass and a residual section is appended after the loop.
        bool preserveEntry = tabProtectionS.HasValue && localConfig.CutoffEnabled;
        CamVector2? bottomExitLineMiddleStart = null;
        CamVector2? bottomExitLineMiddleEnd = null;
        CamVector2? topExitLineMiddleStart = null;
        CamVector2? topExitLineMiddleEnd = null;
        // Exit alignment comes first from the labelled bottom exit line; explicit four-axis parts
        // without it keep only the top line, and closed ordinary contours fall back to lines taken
        // from the base exit paths.
        if (referenceExitLine != null)
        {
            bottomExitLineMiddleStart = referenceExitLine.Start;
            bottomExitLineMiddleEnd = referenceExitLine.End;
            topExitLineMiddleStart = topExitLine?.Start;
            topExitLineMiddleEnd = topExitLine?.End;
        }
        else if (explicit4AxisLocalSkim)
        {
            topExitLineMiddleStart = topExitLine?.Start;
            topExitLineMiddleEnd = topExitLine?.End;
        }
        else if (source.IsClosed)
        {
            if (TryResolveControllerExitLine(baseExitPath, out CamVector2 exitBottomRawStart, out CamVector2 exitBottomRawEnd))
            {
                bottomExitLineMiddleStart = exitBottomRawStart;
                bottomExitLineMiddleEnd = exitBottomRawEnd;
            }

            if (TryResolveControllerExitLine(baseTopExitPath, out CamVector2 exitTopRawStart, out CamVector2 exitTopRawEnd))
            {
                topExitLineMiddleStart = exitTopRawStart;
                topExitLineMiddleEnd = exitTopRawEnd;
            }
        }

        RefLine preserveEntryReferenceLine = referenceExitLine;
        RefLine preserveEntryReferenceTopLine = topExitLine;
        if (explicit4AxisLocalSkim && preserveEntry)
        {
            // The direction follows the parity of the request's skim count. For example, 2 gives a
            // forward first pass, which takes the middle lines from the lead lines, while 3 takes
            // them from the exit lines. The same choice picks the baselines used further down.
            bool firstInForward = request.Config.SkimCount % 2 == 0;
            ResolveResidualPassLines(
                0,
                1,
                firstInForward,
                referenceLeadLine?.Start,
                referenceLeadLine?.End,
                referenceExitLine?.Start,
                referenceExitLine?.End,
                out bottomExitLineMiddleStart,
                out bottomExitLineMiddleEnd,
                out _,
                out _);
            ResolveResidualPassLines(
                0,
                1,
                firstInForward,
                topLeadLine?.Start,
                topLeadLine?.End,
                topExitLine?.Start,
                topExitLine?.End,
                out topExitLineMiddleStart,
                out topExitLineMiddleEnd,
                out _,
                out _);

            preserveEntryReferenceLine = firstInForward ? referenceLeadLine : referenceExitLine;
            preserveEntryReferenceTopLine = firstInForward ? topLeadLine : topExitLine;
        }

        // Only the bottom points decide this, so when they are missing the top exit points are not
        // passed either.
        bool hasExitLine = bottomExitLineMiddleStart.HasValue && bottomExitLineMiddleEnd.HasValue;
        bool hasReferenceTransition = referenceLeadLine != null;
        for (int i = 0; i < skimGroups.Count; i++)
        {
            LocalSkimSegmentGroup group = skimGroups[i];
            bool isFirst = i == 0;
            bool isLast = i == skimGroups.Count - 1;
            if (group.IsSkim)
            {
                // Each skim group becomes three passes with logical indices 1 to 3; the middle
                // pass is reversed and uses the opposite compensation side, so baseLeft true gives
                // left, right, left.
                for (int pass = 0; pass < 3; pass++)
                {
                    int logicalIndex = pass + 1;
                    bool compLeft = pass % 2 != 0
                        ? !baseLeft
                        : baseLeft;

                    // The entry context goes only to the very first path overall. Lead alignment
                    // reaches every pass of the first group and exit alignment every pass of the
                    // last group. The exit lead itself is appended only on the third pass of the
                    // last group.
                    if (!TryAppendLocalSkimPass(
                            group,
                            logicalIndex,
                            pass % 2 != 0,
                            compLeft,
                            localPaths.Count == 0 ? preComputedEntryContext : null,
                            true,
                            hasReferenceTransition && isFirst ? referenceLeadLine.Start : (CamVector2?)null,
                            hasReferenceTransition && isFirst ? referenceLeadLine.End : (CamVector2?)null,
                            hasExitLine && isLast ? bottomExitLineMiddleStart : (CamVector2?)null,
                            hasExitLine && isLast ? bottomExitLineMiddleEnd : (CamVector2?)null,
                            hasReferenceTransition && isFirst ? topLeadLine?.Start : (CamVector2?)null,
                            hasReferenceTransition && isFirst ? topLeadLine?.End : (CamVector2?)null,
                            hasExitLine && isLast ? topExitLineMiddleStart : (CamVector2?)null,
                            hasExitLine && isLast ? topExitLineMiddleEnd : (CamVector2?)null,
                            !preserveEntry && hasExitLine && isLast && pass == 2))
                    {
                        WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
                        return false;
                    }
                }
            }
            else
            {
                // Plain groups get a single forward pass at index 0 on the base side, with no
                // entry alignment.
                if (!TryAppendLocalSkimPass(
                        group,
                        0,
                        false,
                        baseLeft,
                        localPaths.Count == 0 ? preComputedEntryContext : null,
                        true,
                        null,
                        null,
                        hasExitLine && isLast ? bottomExitLineMiddleStart : (CamVector2?)null,
                        hasExitLine && isLast ? bottomExitLineMiddleEnd : (CamVector2?)null,
                        null,
                        null,
                        hasExitLine && isLast ? topExitLineMiddleStart : (CamVector2?)null,
                        hasExitLine && isLast ? topExitLineMiddleEnd : (CamVector2?)null,
                        !preserveEntry && hasExitLine && isLast))
                {
                    WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
                    return false;
                }
            }
        }

        // Recorded before any residual passes; for example, groups skim, plain, skim give 3 + 1 +
        // 3 = 7 paths, so the index is 7.
        int transitionInsertIndex = localPaths.Count;
        int? residualPassIndex = null;
        if (preserveEntry)
        {
            // The residual uses residualSkimGroups, the grouping before tab protection split it,
            // and continues from the last pass's end points.
            if (!TryAppendLocalSkimResidualFromLocalConfig(
                    request,
                    basePart,
                    source,
                    explicitTopSource,
                    localConfig,
                    residualSkimGroups,
                    tabProtectionS ?? 0.0,
                    tabProtectionS0,
                    previousEnd,
                    previousTopEnd,
                    localConfig.Type,
                    localConfig.AntiDropEnabled,
                    localPaths,
                    localTopPaths,
                    out residualPassIndex,
                    out skipReason))
            {
                WriteLog($"\n[局部精修] {skipReason}，本次按普通轨迹生成。");
                return false;
            }
            previousEnd = localPaths[^1].GetPointAt(localPaths[^1].NumberOfVertices - 1);
            if (localTopPaths != null && localTopPaths.Count == localPaths.Count)
            {
                previousTopEnd = localTopPaths[^1].GetPointAt(localTopPaths[^1].NumberOfVertices - 1);
            }
        }

        // This pause exists only when preserveEntry held and at least one path was built.
        bool hasTabProtectionPause = tabProtectionS.HasValue
            && localConfig.CutoffEnabled
            && localPaths.Count > 0;

        // Without that pause the local part gets no cutoff, and anti-drop stays on only when a die
        // dwell is still to be injected.
        if (!hasTabProtectionPause)
        {
            localConfig.CutoffEnabled = false;
            if (!needDwellForDieTab)
            {
                localConfig.AntiDropEnabled = false;
            }
        }

        // The skim count is raised to one less than the main path count. With 7 paths it becomes
        // at least 6; with no paths, max(0, -1) leaves the configured value unchanged.
        localConfig.SkimCount = Math.Max(
            localConfig.SkimCount,
            Math.Max(0, transitionInsertIndex - 1));

        if (requiresTopPathsForSync)
        {
            // The entry baselines are the lead lines; the exit baselines are the exit lines, or
            // for explicit four-axis parts with preserveEntry, the lines chosen by the parity
            // above.
            ApplyLocalSkimReferenceBaselines(localPaths, localTopPaths, referenceLeadLine, preserveEntryReferenceLine, topLeadLine, preserveEntryReferenceTopLine);
        }

        localPart = new CamPart(localPaths, localConfig, localTopPaths)
        {
            SourceBottom = sourceBottom ?? source,
            SourceTop = sourceTop,
            IsExplicit4Axis = basePart.IsExplicit4Axis,
            UKeySlantThreading = basePart.UKeySlantThreading,
            UKeyBottomThreadPointB = basePart.UKeyBottomThreadPointB,
            UKeyTopThreadPointT = basePart.UKeyTopThreadPointT,
            UserSyncLines = CloneSyncLinks(basePart.UserSyncLines),
            SourceTemplate = basePart.SourceTemplate,
            ThreadingHolePoint = preComputedEntryContext.PhysicalStart,
            ThreadingHoleEntityId = basePart.ThreadingHoleEntityId,
            SerialCutClusterId = basePart.SerialCutClusterId,
            SerialCutOrder = basePart.SerialCutOrder,
            SerialConnectorFromPrevious = basePart.SerialConnectorFromPrevious,
            Group = basePart.Group,
            IsFourAxisNoCore = basePart.IsFourAxisNoCore,
            FourAxisNoCoreBottomCenter = basePart.FourAxisNoCoreBottomCenter,
            FourAxisNoCoreTopCenter = basePart.FourAxisNoCoreTopCenter,
            FourAxisNoCoreCenterSource = basePart.FourAxisNoCoreCenterSource,
            FourAxisNoCoreCenterFromSlantThreading = basePart.FourAxisNoCoreCenterFromSlantThreading
        };

        if (hasTabProtectionPause)
        {
            // Anti-drop starts at the residual pass index when one was reported, otherwise at the
            // first index after the main passes.
            localPart.AntiDropPassIndex = residualPassIndex ?? transitionInsertIndex;
        }

        // Die pause events are added to the constructed part, so they see the final paths and
        // config.
        if (needDwellForDieTab && !TryInjectLocalSkimDiePauseEvents(
                localPart,
                dieStayLen,
                out var tabDwellSkipReason))
        {
            WriteLog($"\n[局部精修] {tabDwellSkipReason}，本次按普通轨迹生成。");
            return false;
        }

        // The count comes from skimGroups as left by tab protection, not from residualSkimGroups.
        int localSkimCount = skimGroups.Count(g => g.IsSkim);
        WriteLog($"\n[局部精修] 已生成 {localSkimCount} 个连续精修段，普通段仅主割，精修段 1修2 往复。");
        return true;
    }
}

/*
 * Writes the four-axis no-core Stage3 part of the NC program as text lines appended to a shared
 * StringBuilder: the optional start-tool-point setup, rotary-indexed rapids, the post-cut rapid
 * that puts both halves on one XY point, and the cutting moves for one bottom/top path pair. A
 * Stage3 segment is validated, then sent to one of three emitters: one-to-one pairing when bottom
 * and top have equal NC segment counts and no runtime map is asked for, proportional pairing when
 * counts differ and the paths allow it, or runtime sync-map pairing otherwise. All three share the
 * same prefix plan, the same deferred compensation-cancel handling and the same running
 * feed-length total passed by ref. Coordinates are written relative to a global origin.
 * GenerateIsoGCode is the public entry that forwards to the core generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace CalneDex
{
    public partial class NcGenerator
    {
        /// <summary>
        /// Emits nothing unless the job sets a start tool point. Otherwise it writes a comment line
        /// with both points, then a G92 that declares the current position to be the start point in
        /// origin-relative coordinates, with any rotary axis words appended. A rapid to the first
        /// thread point follows only when the two points differ.
        /// </summary>
        private static void EmitStartToolPointMoveIfNeeded(StringBuilder sb, JobConfig globalConfig, string workOffsetToken, CamVector2 globalOrigin, CamVector2 firstThreadPoint, string rotaryAxisWords = "")
        {
            if (!globalConfig.StartToolPoint.HasValue)
            {
                return;
            }

            var startToolPoint = globalConfig.StartToolPoint.Value;
            // Both points are shifted by the global origin so the G92 and the rapid use the same
            // local frame as the cutting moves; for example, a start point (10, 5) with origin (2,
            // 1) gives X8 Y4.
            double startLocalX = startToolPoint.X - globalOrigin.X;
            double startLocalY = startToolPoint.Y - globalOrigin.Y;
            double firstLocalX = firstThreadPoint.X - globalOrigin.X;
            double firstLocalY = firstThreadPoint.Y - globalOrigin.Y;
            // The comment line uses fixed four-decimal formatting, while the NC words go through
            // FormatNcCoord, so the two may show the values differently.
            sb.AppendLine($"(起刀点：X{startLocalX:F4} Y{startLocalY:F4} -> 首个穿丝点：X{firstLocalX:F4} Y{firstLocalY:F4});");
            sb.AppendLine($"{workOffsetToken}G90G92X{FormatNcCoord(startLocalX)}Y{FormatNcCoord(startLocalY)}{rotaryAxisWords};");
            // A squared distance of at most 1e-8, which is a distance of 1e-4, counts as the same
            // point, so the rapid is skipped when the start point already lies on the first thread
            // point.
            if (CamVector2.DistanceSquared(startToolPoint, firstThreadPoint) <= 1e-8)
            {
                return;
            }

            sb.AppendLine($"M05G00X{FormatNcCoord(firstLocalX)}Y{FormatNcCoord(firstLocalY)};");
        }

        /// <summary>
        /// Returns the active rotary axis words for the part's stored pose. It returns an empty
        /// string when there is no rotary context or no pose is recorded for this part index, so
        /// callers can append the result unconditionally.
        /// </summary>
        private static string FormatRotaryAxisWordsForG92(RotaryIndexingOutputContext rotaryContext, int partIndex)
        {
            if (rotaryContext == null || !rotaryContext.PosesByPartIndex.TryGetValue(partIndex, out var pose))
            {
                return string.Empty;
            }

            return RotaryIndexing.FormatActiveAxisWords(rotaryContext.Config, pose);
        }

        /// <summary>
        /// Writes an M05 rapid to (x, y). When the rotary context reports an indexing start or
        /// change between the previous and current part, a marker comment precedes the rapid and
        /// the active axis words ride on the same block.
        /// </summary>
        private static void AppendIndexedXyRapid(StringBuilder sb, RotaryIndexingOutputContext rotaryContext, int currentPartIndex, int previousPartIndex, double x, double y)
        {
            if (rotaryContext != null && RotaryIndexing.TryResolveIndexingAxisWords(rotaryContext, currentPartIndex, previousPartIndex, out var activeAxisWords, out var startOccurred))
            {
                // startOccurred only selects the marker text, separating the first indexing from a
                // later pose change.
                sb.AppendLine(startOccurred ? "(ROTARY INDEX START);" : "(ROTARY INDEX CHANGE);");
                sb.AppendLine($"M05G00X{FormatNcCoord(x)}Y{FormatNcCoord(y)}{activeAxisWords};");
                return;
            }

            sb.AppendLine($"M05G00X{FormatNcCoord(x)}Y{FormatNcCoord(y)};");
        }

        /// <summary>
        /// Optionally writes one rapid block that places both halves at the bottom end point, then
        /// writes G60 when four-axis mode is to end.
        /// </summary>
        private static void EmitFourAxisPostCutVerticalize(StringBuilder sb, CamVector2 startBottom, CamVector2 startTop, CamVector2 bottom, CamVector2 top, CamVector2 origin, bool endFourAxisMode, bool compensationAlreadyCanceled = false, bool skipVerticalizeMove = false)
        {
            // A move is needed when either end moved more than 1e-4 from where the segment
            // started, or when the bottom and top ends are not on the same XY point.
            bool needsVerticalizeMove =
                CamVector2.DistanceSquared(startBottom, bottom) > 1e-8f ||
                CamVector2.DistanceSquared(startTop, top) > 1e-8f ||
                CamVector2.DistanceSquared(bottom, top) > 1e-8f;
            if (needsVerticalizeMove && !skipVerticalizeMove)
            {
                double localX = bottom.X - origin.X;
                double localY = bottom.Y - origin.Y;
                // G40H000 cancels compensation before the rapid unless the caller reports that the
                // cancel was already emitted, which avoids writing it twice.
                string cancel = compensationAlreadyCanceled ? "M05G00" : "G40H000M05G00";
                // Both halves of the block, split by the colon, carry the bottom point's local X
                // and Y, so the second half is given the same XY as the first.
                sb.AppendLine($"{cancel}X{FormatNcCoord(localX)}Y{FormatNcCoord(localY)}:G00X{FormatNcCoord(localX)}Y{FormatNcCoord(localY)};");
            }

            // G60 is written even when the move was skipped, so ending four-axis mode does not
            // depend on the geometry.
            if (endFourAxisMode)
            {
                sb.AppendLine("G60;");
            }
        }

        /// <summary>
        /// Validates the whole part before touching the buffer, then picks the bottom and top
        /// polylines at segmentIndex and hands them to the path-level emitter. Nothing is appended
        /// when validation fails.
        /// </summary>
        private static bool TryEmitFourAxisNoCoreStage3Segment(
            StringBuilder sb,
            CamPart part,
            JobConfig config,
            int partIndex,
            int segmentIndex,
            string firstMovePrefix,
            int cancelCompSegmentIndex,
            CamVector2 globalOrigin,
            ref double totalCuttingFeedLength,
            out CamVector2 segmentEndBottom,
            out CamVector2 segmentEndTop,
            out string error)
        {
            segmentEndBottom = CamVector2.Zero;
            segmentEndTop = CamVector2.Zero;
            error = string.Empty;

            // The part-level outputs of validation are discarded; only its success and message are
            // used here.
            if (!TryValidateFourAxisNoCoreStage3Part(part, config, out _, out _, out error))
            {
                // Validation messages get the same leading error marker that the path emitters put
                // on their own messages.
                error = "; 错误：" + error;
                return false;
            }

            // Paths and TopPaths are read at the same index, so entry i of each forms one
            // bottom/top pair.
            var bottom = part.Paths[segmentIndex];
            var top = part.TopPaths[segmentIndex];
            return TryEmitFourAxisNoCoreStage3PathSegment(
                sb,
                part,
                bottom,
                top,
                partIndex,
                segmentIndex,
                firstMovePrefix,
                cancelCompSegmentIndex,
                globalOrigin,
                ref totalCuttingFeedLength,
                out segmentEndBottom,
                out segmentEndTop,
                out error);
        }

        /// <summary>
        /// Emits one bottom/top pair and reports where both ends finish. It first reconciles
        /// segment counts, then chooses a pairing strategy from the export metadata, and either
        /// delegates or writes one move per bottom NC segment paired with the top segment at the
        /// same index.
        /// </summary>
        private static bool TryEmitFourAxisNoCoreStage3PathSegment(
            StringBuilder sb,
            CamPart part,
            CamPolyline bottom,
            CamPolyline top,
            int partIndex,
            int segmentIndex,
            string firstMovePrefix,
            int cancelCompSegmentIndex,
            CamVector2 globalOrigin,
            ref double totalCuttingFeedLength,
            out CamVector2 segmentEndBottom,
            out CamVector2 segmentEndTop,
            out string error)
        {
            segmentEndBottom = CamVector2.Zero;
            segmentEndTop = CamVector2.Zero;
            error = string.Empty;

            int bottomSegmentCount = GetNcSegmentCount(bottom);
            int topSegmentCount = GetPairedTopNcSegmentCount(bottom, top);
            // When counts differ and one side is a single point, that side is rebuilt as a
            // stationary path shaped like the other side, so a pair that collapses to a point on
            // one side can still be matched segment by segment.
            if (bottomSegmentCount != topSegmentCount)
            {
                if (IsFourAxisNoCoreStage3SinglePointPath(bottom) && topSegmentCount > 0)
                {
                    bottom = BuildFourAxisNoCoreStage3StationaryNcPath(bottom.GetPointAt(0), top);
                    bottomSegmentCount = GetNcSegmentCount(bottom);
                }
                else if (IsFourAxisNoCoreStage3SinglePointPath(top) && bottomSegmentCount > 0)
                {
                    top = BuildFourAxisNoCoreStage3StationaryNcPath(top.GetPointAt(0), bottom);
                    // The top count comes from the paired counter, which also takes the bottom
                    // path, so it is recomputed rather than reused.
                    topSegmentCount = GetPairedTopNcSegmentCount(bottom, top);
                }
            }
            // Checked after the rebuild: a pair where either side still has no NC segment cannot
            // be written.
            if (bottomSegmentCount == 0 || topSegmentCount == 0)
            {
                // Part and segment numbers are shown one-based.
                error = $"; 错误：零件 {partIndex + 1} 的 Stage3 段 {segmentIndex + 1} 没有 NC 段。";
                return false;
            }

            var exportMeta = part.FourAxisNoCoreStage3ExportSegments[segmentIndex];
            // Source boundary segments (combined contour or finish) that have at least two user
            // sync lines are always routed to the runtime sync map.
            bool preferSourceBoundarySyncMap =
                IsFourAxisNoCoreStage3SourceBoundarySegment(exportMeta) &&
                part.UserSyncLines.Count >= 2;
            bool useRuntimeSyncMap = exportMeta.RequiresRuntimeSyncMap;
            // The open-loop preference only reaches the runtime mapped emitter, where it asks for
            // anchored open-loop maps to be tried first.
            bool preferOpenLoopSyncMap = exportMeta.PreferOpenLoopSyncMap;
            bool bottomTopSegmentCountsMatch = bottomSegmentCount == topSegmentCount;
            if (preferSourceBoundarySyncMap)
            {
                useRuntimeSyncMap = true;
            }

            // With equal counts and no map required, the open-loop preference is dropped as well,
            // and the one-to-one loop below is used.
            if (bottomTopSegmentCountsMatch && !useRuntimeSyncMap && !preferSourceBoundarySyncMap)
            {
                useRuntimeSyncMap = false;
                preferOpenLoopSyncMap = false;
            }

            // Different counts or a required runtime map leave the one-to-one loop. The
            // proportional emitter is tried first, and only when counts differ; the runtime mapped
            // emitter takes every other case.
            if (bottomSegmentCount != topSegmentCount || useRuntimeSyncMap)
            {
                if (bottomSegmentCount != topSegmentCount && CanUseFourAxisNoCoreStage3ProportionalPair(bottom, top))
                {
                    return TryEmitFourAxisNoCoreStage3ProportionalPathSegment(
                        sb,
                        bottom,
                        top,
                        partIndex,
                        segmentIndex,
                        bottomSegmentCount,
                        topSegmentCount,
                        firstMovePrefix,
                        cancelCompSegmentIndex,
                        globalOrigin,
                        ref totalCuttingFeedLength,
                        out segmentEndBottom,
                        out segmentEndTop,
                        out error);
                }

                return TryEmitFourAxisNoCoreStage3MappedPathSegment(
                    sb,
                    part,
                    bottom,
                    top,
                    partIndex,
                    segmentIndex,
                    bottomSegmentCount,
                    topSegmentCount,
                    preferOpenLoopSyncMap,
                    firstMovePrefix,
                    cancelCompSegmentIndex,
                    globalOrigin,
                    ref totalCuttingFeedLength,
                    out segmentEndBottom,
                    out segmentEndTop,
                    out error);
            }

            // lastBottom and lastTop are passed by ref to every call of the move writer, so state
            // carries across all NC segments of this pair; they start empty.
            CamVector2? lastBottom = null;
            CamVector2? lastTop = null;
            // The prefix plan splits firstMovePrefix into an explicit lead-out prefix and a
            // fallback prefix tied to one NC segment index. The two flags below record which of
            // them has already been written.
            ResolveFourAxisNoCoreStage3PrefixPlan(
                firstMovePrefix,
                bottom,
                bottomSegmentCount,
                out var explicitLeadOutPrefix,
                out var fallbackPrefix,
                out var fallbackPrefixSegmentIndex);
            bool explicitLeadOutPrefixWritten = false;
            bool fallbackPrefixWritten = false;
            bool pendingCancelComp = false;
            for (int ncSegIdx = 0; ncSegIdx < bottomSegmentCount; ncSegIdx++)
            {
                // Segments whose formatted coordinates give no move write nothing, but they still
                // add to the feed length and update the end points.
                bool hasFormattedMove = HasFourAxisNoCoreStage3FormattedMove(bottom, ncSegIdx, ncSegIdx + 1.0, top, ncSegIdx, ncSegIdx + 1.0, globalOrigin);

                // The prefix is only previewed here and is marked as written after the move is
                // appended, so a segment that writes nothing does not use it up.
                string previewSegmentPrefix = hasFormattedMove
                    ? PreviewFourAxisNoCoreStage3PrefixForSegment(
                        ncSegIdx,
                        explicitLeadOutPrefix,
                        fallbackPrefix,
                        fallbackPrefixSegmentIndex,
                        explicitLeadOutPrefixWritten,
                        fallbackPrefixWritten)
                    : string.Empty;

                string segmentPrefix = previewSegmentPrefix;
                // The compensation cancel is deferred: it is flagged at cancelCompSegmentIndex and
                // attached to the first segment from there on that actually writes a move. For
                // example, with cancel index 2 and segment 2 formatting to nothing, G40H000 goes
                // onto segment 3.
                if (ncSegIdx == cancelCompSegmentIndex)
                {
                    pendingCancelComp = true;
                }

                if (hasFormattedMove && pendingCancelComp)
                {
                    segmentPrefix = "G40H000" + segmentPrefix;
                    pendingCancelComp = false;
                }

                if (hasFormattedMove)
                {
                    AppendFourAxisNoCoreStage3MappedRangeMove(
                        sb,
                        segmentPrefix,
                        bottom,
                        ncSegIdx,
                        ncSegIdx + 1.0,
                        top,
                        ncSegIdx,
                        ncSegIdx + 1.0,
                        globalOrigin,
                        false,
                        true,
                        ref lastBottom,
                        ref lastTop);
                    // Commit only when a prefix was previewed; an empty preview means nothing from
                    // the plan was used.
                    if (!string.IsNullOrEmpty(previewSegmentPrefix))
                    {
                        CommitFourAxisNoCoreStage3PrefixForSegment(
                            ncSegIdx,
                            fallbackPrefixSegmentIndex,
                            ref explicitLeadOutPrefixWritten,
                            ref fallbackPrefixWritten);
                    }
                }
                // Feed length is measured on the bottom path only, and the bulge is passed so arc
                // segments count their arc length.
                totalCuttingFeedLength += GeometryHelper.GetSegmentLength(bottom.GetPointAt(ncSegIdx), bottom.GetPointAt(ncSegIdx + 1), bottom.GetBulgeAt(ncSegIdx));
                // These are overwritten on each iteration, so after the loop they hold the end of
                // the last NC segment.
                segmentEndBottom = bottom.GetPointAt(ncSegIdx + 1);
                segmentEndTop = top.GetPointAt(ncSegIdx + 1);
            }

            return true;
        }

        /// <summary>
        /// Pairs paths with different segment counts. Each bottom NC segment is cut at proportional
        /// break parameters, and each sub-range is mapped to a top parameter range, so one bottom
        /// segment may produce several moves.
        /// </summary>
        private static bool TryEmitFourAxisNoCoreStage3ProportionalPathSegment(
            StringBuilder sb,
            CamPolyline bottom,
            CamPolyline top,
            int partIndex,
            int segmentIndex,
            int bottomSegmentCount,
            int topSegmentCount,
            string firstMovePrefix,
            int cancelCompSegmentIndex,
            CamVector2 globalOrigin,
            ref double totalCuttingFeedLength,
            out CamVector2 segmentEndBottom,
            out CamVector2 segmentEndTop,
            out string error)
        {
            segmentEndBottom = CamVector2.Zero;
            segmentEndTop = CamVector2.Zero;
            error = string.Empty;
            // Rejects empty pairs here as well, since this method does not rely on the caller's
            // check.
            if (bottomSegmentCount <= 0 || topSegmentCount <= 0)
            {
                error = $"; 错误：零件 {partIndex + 1} 的 Stage3 比例段 {segmentIndex + 1} 没有 NC 段。";
                return false;
            }

            CamVector2? lastBottom = null;
            CamVector2? lastTop = null;
            ResolveFourAxisNoCoreStage3PrefixPlan(
                firstMovePrefix,
                bottom,
                bottomSegmentCount,
                out var explicitLeadOutPrefix,
                out var fallbackPrefix,
                out var fallbackPrefixSegmentIndex);
            bool explicitLeadOutPrefixWritten = false;
            bool fallbackPrefixWritten = false;
            bool pendingCancelComp = false;
            for (int ncSegIdx = 0; ncSegIdx < bottomSegmentCount; ncSegIdx++)
            {
                double bottomStart = ncSegIdx;
                double bottomEnd = ncSegIdx + 1.0;
                // Consecutive pairs of break parameters form the sub-ranges written below.
                var bottomBreaks = BuildFourAxisNoCoreStage3ProportionalBreaks(bottom, top, bottomStart, bottomEnd);
                for (int breakIdx = 0; breakIdx + 1 < bottomBreaks.Count; breakIdx++)
                {
                    double subBottomStart = bottomBreaks[breakIdx];
                    double subBottomEnd = bottomBreaks[breakIdx + 1];
                    // Each bottom parameter is converted by the same proportional mapping, so the
                    // ends of each sub-range stay aligned on both paths.
                    double subTopStart = MapFourAxisNoCoreStage3ProportionalParam(bottom, top, subBottomStart);
                    double subTopEnd = MapFourAxisNoCoreStage3ProportionalParam(bottom, top, subBottomEnd);
                    // A sub-range that formats to no move is skipped, but the cancel flag is still
                    // raised when it belongs to the cancel segment, so the cancel passes to the
                    // next written move.
                    if (!HasFourAxisNoCoreStage3FormattedMove(bottom, subBottomStart, subBottomEnd, top, subTopStart, subTopEnd, globalOrigin))
                    {
                        if (ncSegIdx == cancelCompSegmentIndex)
                        {
                            pendingCancelComp = true;
                        }
                        continue;
                    }

                    string previewSegmentPrefix = PreviewFourAxisNoCoreStage3PrefixForSegment(
                        ncSegIdx,
                        explicitLeadOutPrefix,
                        fallbackPrefix,
                        fallbackPrefixSegmentIndex,
                        explicitLeadOutPrefixWritten,
                        fallbackPrefixWritten);

                    string segmentPrefix = previewSegmentPrefix;
                    if (ncSegIdx == cancelCompSegmentIndex)
                    {
                        pendingCancelComp = true;
                    }

                    // The flag is cleared once attached, but every written sub-range of the cancel
                    // segment sets it again.
                    if (pendingCancelComp)
                    {
                        segmentPrefix = "G40H000" + segmentPrefix;
                        pendingCancelComp = false;
                    }

                    AppendFourAxisNoCoreStage3MappedRangeMove(
                        sb,
                        segmentPrefix,
                        bottom,
                        subBottomStart,
                        subBottomEnd,
                        top,
                        subTopStart,
                        subTopEnd,
                        globalOrigin,
                        false,
                        true,
                        ref lastBottom,
                        ref lastTop);
                    if (!string.IsNullOrEmpty(previewSegmentPrefix))
                    {
                        CommitFourAxisNoCoreStage3PrefixForSegment(
                            ncSegIdx,
                            fallbackPrefixSegmentIndex,
                            ref explicitLeadOutPrefixWritten,
                            ref fallbackPrefixWritten);
                    }
                }

                // Feed length counts the whole bottom NC segment once, not once per sub-range.
                totalCuttingFeedLength += GeometryHelper.GetSegmentLength(bottom.GetPointAt(ncSegIdx), bottom.GetPointAt(ncSegIdx + 1), bottom.GetBulgeAt(ncSegIdx));
                // The top end comes from mapping the bottom end parameter rather than from the top
                // vertex at the same index, because the counts differ.
                segmentEndBottom = GeometryHelper.GetPointAtGlobalParam(bottom, bottomEnd);
                segmentEndTop = ResolveFourAxisNoCoreStage3MappedPoint(
                    top,
                    MapFourAxisNoCoreStage3ProportionalParam(bottom, top, bottomEnd));
            }

            return true;
        }

        /// <summary>
        /// Pairs bottom and top through runtime sync maps built in both directions. Each bottom NC
        /// segment is handed to the mapped move writer, which may write zero or more moves.
        /// </summary>
        private static bool TryEmitFourAxisNoCoreStage3MappedPathSegment(
            StringBuilder sb,
            CamPart part,
            CamPolyline bottom,
            CamPolyline top,
            int partIndex,
            int segmentIndex,
            int bottomSegmentCount,
            int topSegmentCount,
            bool preferOpenLoopSyncMap,
            string firstMovePrefix,
            int cancelCompSegmentIndex,
            CamVector2 globalOrigin,
            ref double totalCuttingFeedLength,
            out CamVector2 segmentEndBottom,
            out CamVector2 segmentEndTop,
            out string error)
        {
            segmentEndBottom = CamVector2.Zero;
            segmentEndTop = CamVector2.Zero;
            error = string.Empty;

            var meta = part.FourAxisNoCoreStage3ExportSegments[segmentIndex];
            // Here the source-boundary preference depends only on the segment kind, without the
            // user sync line count that the caller also checked.
            bool preferSourceBoundarySyncMap = IsFourAxisNoCoreStage3SourceBoundarySegment(meta);
            if (!TryBuildFourAxisNoCoreStage3RuntimeSyncMaps(
                    part,
                    bottom,
                    top,
                    preferOpenLoopSyncMap,
                    preferSourceBoundarySyncMap,
                    out var botToTop,
                    out var topToBot))
            {
                // The message reports the segment and vertex counts of each side.
                error = $"; 错误：零件 {partIndex + 1} 的 Stage3 段 {segmentIndex + 1} 存在 XY/UV 段不匹配（下层段数={bottomSegmentCount}，上层段数={topSegmentCount}，下层顶点数={bottom.NumberOfVertices}，上层顶点数={top.NumberOfVertices}）。";
                return false;
            }

            CamVector2? lastBottom = null;
            CamVector2? lastTop = null;
            ResolveFourAxisNoCoreStage3PrefixPlan(
                firstMovePrefix,
                bottom,
                bottomSegmentCount,
                out var explicitLeadOutPrefix,
                out var fallbackPrefix,
                out var fallbackPrefixSegmentIndex);
            bool explicitLeadOutPrefixWritten = false;
            bool fallbackPrefixWritten = false;
            bool pendingCancelComp = false;
            for (int ncSegIdx = 0; ncSegIdx < bottomSegmentCount; ncSegIdx++)
            {
                string previewSegmentPrefix = PreviewFourAxisNoCoreStage3PrefixForSegment(
                    ncSegIdx,
                    explicitLeadOutPrefix,
                    fallbackPrefix,
                    fallbackPrefixSegmentIndex,
                    explicitLeadOutPrefixWritten,
                    fallbackPrefixWritten);

                string segmentPrefix = previewSegmentPrefix;
                // Unlike in the other emitters, the pending flag is cleared only when the segment
                // at cancelCompSegmentIndex itself writes a move. Until then, every later segment
                // also receives the G40H000 prefix.
                if (ncSegIdx == cancelCompSegmentIndex)
                {
                    pendingCancelComp = true;
                }

                if (pendingCancelComp)
                {
                    segmentPrefix = "G40H000" + segmentPrefix;
                }

                bool wroteAnyMove;
                // A failed mapping of any single bottom segment fails the whole pair, and moves
                // already appended for earlier segments stay in the buffer.
                if (!TryAppendFourAxisNoCoreStage3MappedSegmentMoves(
                        sb,
                        segmentPrefix,
                        bottom,
                        top,
                        ncSegIdx,
                        globalOrigin,
                        false,
                        botToTop,
                        topToBot,
                        true,
                        ref lastBottom,
                        ref lastTop,
                        out wroteAnyMove))
                {
                    error = $"; 错误：零件 {partIndex + 1} 的 Stage3 映射 XY/UV 段 {segmentIndex + 1} 失败，下层段 {ncSegIdx + 1}。";
                    return false;
                }

                if (wroteAnyMove)
                {
                    if (!string.IsNullOrEmpty(previewSegmentPrefix))
                    {
                        CommitFourAxisNoCoreStage3PrefixForSegment(
                            ncSegIdx,
                            fallbackPrefixSegmentIndex,
                            ref explicitLeadOutPrefixWritten,
                            ref fallbackPrefixWritten);
                    }
                    if (ncSegIdx == cancelCompSegmentIndex)
                    {
                        pendingCancelComp = false;
                    }
                }
                totalCuttingFeedLength += GeometryHelper.GetSegmentLength(bottom.GetPointAt(ncSegIdx), bottom.GetPointAt(ncSegIdx + 1), bottom.GetBulgeAt(ncSegIdx));
                double bottomEndParam = ncSegIdx + 1.0;
                segmentEndBottom = GeometryHelper.GetPointAtGlobalParam(bottom, bottomEndParam);
                // The top end is found by mapping the bottom end parameter through botToTop. If
                // mapping fails, segmentEndTop keeps its previous value, which is zero before the
                // first success.
                if (botToTop != null && MainWindow.TryMapRuntimeSyncParam(botToTop, bottomEndParam, out double mappedTopParam, out var isStationarySyncInterval))
                {
                    segmentEndTop = GeometryHelper.GetPointAtGlobalParam(top, mappedTopParam);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the bottom-to-top map and, where possible, the top-to-bottom map. Strategies are
        /// tried in order: explicit source-boundary maps, then anchored open-loop maps when
        /// preferred, then a default set of sync links. Returns true once a bottom-to-top map
        /// exists, even if the reverse map could not be built.
        /// </summary>
        private static bool TryBuildFourAxisNoCoreStage3RuntimeSyncMaps(
            CamPart part,
            CamPolyline bottom,
            CamPolyline top,
            bool preferOpenLoopSyncMap,
            bool preferSourceBoundarySyncMap,
            out MainWindow.RuntimeSyncMapContext botToTop,
            out MainWindow.RuntimeSyncMapContext topToBot)
        {
            botToTop = null;
            topToBot = null;

            // Both paths need a resolvable contour range before any map is attempted.
            if (!TryResolveFourAxisNoCoreStage3RuntimeRange(bottom, out int botCs, out int botCe)
                || !TryResolveFourAxisNoCoreStage3RuntimeRange(top, out int topCs, out int topCe))
            {
                return false;
            }

            // The open-loop treatment applies only when both sides are anchored open loops; a
            // mixed pair uses the default links.
            bool openLoopFourAxis =
                IsFourAxisNoCoreStage3AnchoredOpenLoop(bottom) &&
                IsFourAxisNoCoreStage3AnchoredOpenLoop(top);

            // Explicit maps come first for source boundary segments; if they fail, the later
            // strategies still run.
            if (preferSourceBoundarySyncMap && TryBuildExplicit4AxisRuntimeSyncMaps(part, bottom, top, out botToTop, out topToBot))
            {
                return true;
            }

            if (preferOpenLoopSyncMap && openLoopFourAxis && TryBuildFourAxisNoCoreStage3OpenLoopRuntimeSyncMaps(bottom, top, botCs, botCe, topCs, topCe, out botToTop, out topToBot))
            {
                return true;
            }

            // Open-loop pairs use anchored links; other pairs use the default runtime sync lines.
            var remap = openLoopFourAxis
                ? BuildFourAxisNoCoreStage3AnchoredOpenLoopSyncLinks(bottom, top)
                : MainWindow.BuildRuntimeDefaultSyncLines(bottom, top, true);
            // Closed mapping is used only for non-open-loop pairs where both polylines are closed.
            bool useClosed = !openLoopFourAxis && bottom.IsClosed && top.IsClosed;
            // At least two links are needed to build a map.
            if (remap.Count >= 2
                && MainWindow.TryBuildRuntimeSyncMapContext(bottom, top, remap, useClosed, botCs, botCe, topCs, topCe, out var context))
            {
                botToTop = context;

                // The reverse map reuses the same links with bottom and top swapped, so both
                // directions describe the same correspondence.
                var reversed = remap.Select(link => new SyncLink
                {
                    BottomRatio = link.TopRatio,
                    TopRatio = link.BottomRatio,
                    BottomPoint = link.TopPoint,
                    TopPoint = link.BottomPoint,
                    IsSelected = link.IsSelected
                }).ToList();

                if (MainWindow.TryBuildRuntimeSyncMapContext(top, bottom, reversed, useClosed, topCs, topCe, botCs, botCe, out var reversedContext))
                {
                    topToBot = reversedContext;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Source boundary segments are identified by an exact, case-sensitive match on the kind
        /// string.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3SourceBoundarySegment(FourAxisNoCoreStage3ExportSegmentMetadata meta)
        {
            return string.Equals(meta.SourceKind, "CombinedContour", StringComparison.Ordinal)
                || string.Equals(meta.SourceKind, "Finish", StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the same two-direction build as the default branch, but always from anchored
        /// open-loop links and never in closed mode. topToBot may stay null while the method still
        /// succeeds.
        /// </summary>
        private static bool TryBuildFourAxisNoCoreStage3OpenLoopRuntimeSyncMaps(
            CamPolyline bottom,
            CamPolyline top,
            int botCs,
            int botCe,
            int topCs,
            int topCe,
            out MainWindow.RuntimeSyncMapContext botToTop,
            out MainWindow.RuntimeSyncMapContext topToBot)
        {
            botToTop = null;
            topToBot = null;

            var remap = BuildFourAxisNoCoreStage3AnchoredOpenLoopSyncLinks(bottom, top);
            if (remap.Count < 2 ||
                !MainWindow.TryBuildRuntimeSyncMapContext(bottom, top, remap, false, botCs, botCe, topCs, topCe, out var context))
            {
                return false;
            }
            botToTop = context;

            var reversed = remap.Select(link => new SyncLink
            {
                BottomRatio = link.TopRatio,
                TopRatio = link.BottomRatio,
                BottomPoint = link.TopPoint,
                TopPoint = link.BottomPoint,
                IsSelected = link.IsSelected
            }).ToList();

            if (MainWindow.TryBuildRuntimeSyncMapContext(top, bottom, reversed, false, topCs, topCe, botCs, botCe, out var reversedContext))
            {
                topToBot = reversedContext;
            }

            return true;
        }

        /// <summary>
        /// Uses the contour range reported for the path when one exists; otherwise it falls back to
        /// the whole polyline, from vertex 0 to the last. For example, 5 vertices give 0..4, while
        /// a single vertex fails.
        /// </summary>
        private static bool TryResolveFourAxisNoCoreStage3RuntimeRange(CamPolyline path, out int contourStart, out int contourEnd)
        {
            if (MainWindow.TryGetContourRange(path, out contourStart, out contourEnd))
            {
                return true;
            }

            contourStart = 0;
            contourEnd = path.NumberOfVertices - 1;
            return path.NumberOfVertices >= 2 && contourEnd > contourStart;
        }

        /// <summary>
        /// Public entry point: forwards to the core generator with the optional origin override and
        /// null for the final argument.
        /// </summary>
        public static string GenerateIsoGCode(List<CamPart> parts, JobConfig globalConfig, CamVector2? overrideOrigin = null)
        {
            return GenerateIsoGCodeCore(parts, globalConfig, overrideOrigin, null);
        }
    }
}

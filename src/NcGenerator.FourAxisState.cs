using System;
using System.Collections.Generic;
using System.Text;

namespace CalneDex
{
    public partial class NcGenerator
    {
        // The origin of every emitted coordinate in the current program; set per output call.
        private static CamVector2 globalOrigin = CamVector2.Zero;

        // Retract state of the last four-axis cut. The verticalise, stop and wire cut are written
        // only at the next transition or at program end, so they can follow the chosen transition.
        private static bool hasPendingFourAxisPostCutState;
        private static bool pendingFourAxisEndMode;
        private static CamVector2 pendingFourAxisBottom = CamVector2.Zero;
        private static CamVector2 pendingFourAxisTop = CamVector2.Zero;
        private static CamVector2 pendingFourAxisStartBottom = CamVector2.Zero;
        private static CamVector2 pendingFourAxisStartTop = CamVector2.Zero;
        private static string pendingFourAxisStopCodes = string.Empty;
        private static string pendingFourAxisCutCode = DefaultManualPauseCode;
        private static bool pendingFourAxisReturnBeforeCut;
        private static bool pendingFourAxisReturnViaBeforeCut;
        private static bool pendingFourAxisCompensationCanceledBeforeCut;
        private static bool pendingFourAxisSkipPostCutVerticalize;
        private static CamVector2 pendingFourAxisReturnViaBottom = CamVector2.Zero;
        private static CamVector2 pendingFourAxisReturnViaTop = CamVector2.Zero;
        private static CamVector2 pendingFourAxisReturnBottom = CamVector2.Zero;
        private static CamVector2 pendingFourAxisReturnTop = CamVector2.Zero;
        private static bool hasPendingTaperPostCutState;
        // True after a rapid four-axis retract, until the cutting feed mode is written back.
        private static bool pendingFourAxisFeedRestore;

        // Where both wire ends are known to stand; null when unknown.
        private static CamVector2? currentFourAxisBottomPosition;
        private static CamVector2? currentFourAxisTopPosition;

        /// <summary>
        /// Closes the pending four-axis cut: optional return to the threading hole, verticalise,
        /// wire stop and (when <paramref name="cutWire"/>) the wire cut. With
        /// <paramref name="keepFourAxisMode"/> the wire stays in four-axis mode (no G60) for the
        /// next slant die cut, which rapids both guides to its own thread points.
        /// </summary>
        private static void EmitFourAxisPostCutVerticalize(StringBuilder sb, JobConfig config, bool cutWire, bool keepFourAxisMode)
        {
            if (!hasPendingFourAxisPostCutState)
            {
                return;
            }

            CamVector2 startBottom = pendingFourAxisStartBottom;
            CamVector2 startTop = pendingFourAxisStartTop;
            CamVector2 endBottom = pendingFourAxisBottom;
            CamVector2 endTop = pendingFourAxisTop;
            bool compensationCanceled = pendingFourAxisCompensationCanceledBeforeCut;
            if (pendingFourAxisReturnBeforeCut)
            {
                string cancel = compensationCanceled ? string.Empty : "G40H000";
                if (pendingFourAxisReturnViaBeforeCut)
                {
                    AppendFourAxisLinearMove(sb, cancel, pendingFourAxisReturnViaBottom, pendingFourAxisReturnViaTop);
                    cancel = string.Empty;
                }
                AppendFourAxisLinearMove(sb, cancel, pendingFourAxisReturnBottom, pendingFourAxisReturnTop);
                compensationCanceled = true;
                startBottom = pendingFourAxisReturnBottom;
                startTop = pendingFourAxisReturnTop;
                endBottom = pendingFourAxisReturnBottom;
                endTop = pendingFourAxisReturnBottom;
            }

            bool skipMove = pendingFourAxisSkipPostCutVerticalize || keepFourAxisMode;
            EmitFourAxisPostCutVerticalize(
                sb,
                startBottom,
                startTop,
                endBottom,
                endTop,
                globalOrigin,
                pendingFourAxisEndMode && !keepFourAxisMode,
                compensationCanceled,
                skipMove);
            pendingFourAxisFeedRestore = !skipMove;

            AppendOptionalNcCode(sb, pendingFourAxisStopCodes);
            if (cutWire)
            {
                AppendOptionalNcCode(sb, pendingFourAxisCutCode);
            }

            currentFourAxisBottomPosition = skipMove ? startBottom : endBottom;
            currentFourAxisTopPosition = skipMove ? startTop : endBottom;
            hasPendingFourAxisPostCutState = false;
        }

        private static void AppendFourAxisLinearMove(StringBuilder sb, string prefix, CamVector2 bottom, CamVector2 top)
        {
            sb.AppendLine($"{prefix}G01X{FormatNcCoord(bottom.X - globalOrigin.X)}Y{FormatNcCoord(bottom.Y - globalOrigin.Y)}" +
                          $":G01X{FormatNcCoord(top.X - globalOrigin.X)}Y{FormatNcCoord(top.Y - globalOrigin.Y)};");
        }

        /// <summary>
        /// A serial connector keeps the wire: the pending four-axis or taper state is closed
        /// without a wire cut, so the connector starts from a vertical two-axis wire.
        /// </summary>
        private static void EmitDeferredPostCutBeforeTransition(StringBuilder sb, JobConfig config)
        {
            if (hasPendingFourAxisPostCutState)
            {
                pendingFourAxisStopCodes = string.Empty;
                pendingFourAxisEndMode = true;
                EmitFourAxisPostCutVerticalize(sb, config, false, false);
            }
            EmitTwoAxisPostCutBeforeTransition(sb, config);
        }

        /// <summary>
        /// After a rapid four-axis retract the modal motion is G00; the cutting feed (G01) is
        /// restored before the next block so its first move is not run as a rapid.
        /// </summary>
        private static void EmitFourAxisTransitionFeedRestore(StringBuilder sb, JobConfig config)
        {
            if (!pendingFourAxisFeedRestore)
            {
                return;
            }

            sb.AppendLine("G01;");
            pendingFourAxisFeedRestore = false;
        }

        /// <summary>
        /// A pinned slant index never cuts the wire: the wire stays slanted and in four-axis mode,
        /// and only the compensation is cancelled before the rotary index move.
        /// </summary>
        private static void EmitPinnedSlantPostCutBeforeTransition(StringBuilder sb, JobConfig config)
        {
            if (!hasPendingFourAxisPostCutState)
            {
                return;
            }

            if (!pendingFourAxisCompensationCanceledBeforeCut)
            {
                sb.AppendLine("G40H000;");
            }
            currentFourAxisBottomPosition = pendingFourAxisStartBottom;
            currentFourAxisTopPosition = pendingFourAxisStartTop;
            hasPendingFourAxisPostCutState = false;
        }

        /// <summary>
        /// A tapered two-axis cut leaves the taper active; it is switched off after the cut so
        /// the next part starts with a vertical wire.
        /// </summary>
        private static void EmitTwoAxisPostCutBeforeTransition(StringBuilder sb, JobConfig config)
        {
            if (!hasPendingTaperPostCutState)
            {
                return;
            }

            sb.AppendLine("G50A0.0;");
            hasPendingTaperPostCutState = false;
        }

        /// <summary>
        /// With return-to-threading-hole on the part's final pass, the wire goes back to the
        /// four-axis thread points before the cut; through the controller entry point when the
        /// lead has one, so the return retraces the lead-in instead of crossing the part.
        /// </summary>
        private static bool TryResolveFourAxisReturnBeforeCut(
            JobConfig globalConfig,
            CamPart part,
            CamPolyline bottomPath,
            CamPolyline topPath,
            JobConfig partConfig,
            bool isFinalPassForPart,
            out CamVector2 returnBottom,
            out CamVector2 returnTop,
            out CamVector2 returnViaBottom,
            out CamVector2 returnViaTop,
            out bool returnViaBeforeCut)
        {
            returnBottom = CamVector2.Zero;
            returnTop = CamVector2.Zero;
            returnViaBottom = CamVector2.Zero;
            returnViaTop = CamVector2.Zero;
            returnViaBeforeCut = false;
            if (!isFinalPassForPart || part == null || bottomPath == null || bottomPath.NumberOfVertices == 0
                || !(partConfig?.ReturnToThreadingHoleBeforeCut == true || globalConfig?.ReturnToThreadingHoleBeforeCut == true))
            {
                return false;
            }

            ResolveFourAxisThreadPoints(part, bottomPath, topPath, out returnBottom, out returnTop);
            if (bottomPath.ControllerEntryOuterPoint.HasValue)
            {
                returnViaBottom = bottomPath.ControllerEntryOuterPoint.Value;
                returnViaTop = topPath?.ControllerEntryOuterPoint ?? returnViaBottom + (returnTop - returnBottom);
                returnViaBeforeCut = CamVector2.DistanceSquared(returnViaBottom, returnBottom) > 1e-8f;
            }
            return true;
        }

        /// <summary>
        /// Writes one XY:UV block. Without a segment-for-segment top match, the explicit sync map
        /// splits the bottom segment into mapped ranges; with neither, the pass is refused.
        /// </summary>
        private static bool TryEmitFourAxisSegment(
            StringBuilder sb,
            CamPolyline bottomPath,
            CamPolyline topPath,
            int partIndex,
            int passIndex,
            int segCount,
            MainWindow.RuntimeSyncMapContext? botToTop,
            MainWindow.RuntimeSyncMapContext? topToBot,
            bool hasExplicitSyncMap,
            string prefix,
            int segmentIndex,
            bool isVirtualEdgeG00,
            string bottomCode,
            string topCode,
            bool topMatched,
            out string rejectReason)
        {
            rejectReason = string.Empty;
            if (topPath == null || segmentIndex < 0 || segmentIndex >= segCount)
            {
                rejectReason = $"; 错误：零件 {partIndex + 1} 的第 {passIndex + 1} 刀缺少四轴上层轨迹。";
                return false;
            }

            if (hasExplicitSyncMap && botToTop != null && !topMatched)
            {
                if (TryAppendExplicit4AxisMappedSegmentMoves(sb, prefix, bottomPath, topPath, segmentIndex, globalOrigin, isVirtualEdgeG00, botToTop, topToBot))
                {
                    return true;
                }
            }

            if (!topMatched)
            {
                rejectReason = $"; 错误：零件 {partIndex + 1} 的第 {passIndex + 1} 刀存在四轴 XY/UV 段不匹配。";
                return false;
            }

            AppendExplicit4AxisSegmentMove(sb, prefix, bottomCode, topCode);
            return true;
        }

        private static void AppendExplicit4AxisSegmentMove(StringBuilder sb, string prefix, string bottomCode, string topCode)
        {
            sb.AppendLine($"{prefix}{bottomCode}:{topCode};");
        }

        /// <summary>
        /// Splits bottom segment <paramref name="bottomSegmentIndex"/> where top vertices map into
        /// it, maps every break to the top path, and hands each piece to
        /// <paramref name="appendRange"/>; the prefix goes with the first piece only.
        /// </summary>
        private static bool TryAppendExplicit4AxisMappedSegmentMoveRanges(
            CamPolyline bottomPath,
            CamPolyline topPath,
            int bottomSegmentIndex,
            CamVector2 origin,
            MainWindow.RuntimeSyncMapContext botToTop,
            MainWindow.RuntimeSyncMapContext topToBot,
            Action<string, double, double, double, double> appendRange,
            string prefix)
        {
            if (bottomPath == null || topPath == null || botToTop == null || appendRange == null)
            {
                return false;
            }

            double bottomStart = bottomSegmentIndex;
            double bottomEnd = bottomSegmentIndex + 1.0;
            var breaks = new List<double> { bottomStart, bottomEnd };
            if (topToBot != null)
            {
                for (int topIndex = 0; topIndex < topPath.NumberOfVertices; topIndex++)
                {
                    if (!MainWindow.TryMapRuntimeSyncParam(topToBot, topIndex, out double bottomParam, out _))
                    {
                        continue;
                    }

                    // A closed bottom may report the parameter one lap off.
                    int lap = bottomPath.IsClosed ? bottomPath.NumberOfVertices : 0;
                    foreach (double candidate in new[] { bottomParam, bottomParam - lap, bottomParam + lap })
                    {
                        if (candidate > bottomStart + 1e-6 && candidate < bottomEnd - 1e-6)
                        {
                            breaks.Add(candidate);
                            break;
                        }
                    }
                }
            }

            breaks = SortExplicit4AxisBreaks(breaks);
            string currentPrefix = prefix ?? string.Empty;
            for (int k = 0; k + 1 < breaks.Count; k++)
            {
                if (!MainWindow.TryMapRuntimeSyncParam(botToTop, breaks[k], out double topStart, out _)
                    || !MainWindow.TryMapRuntimeSyncParam(botToTop, breaks[k + 1], out double topEnd, out _))
                {
                    return false;
                }

                appendRange(currentPrefix, breaks[k], breaks[k + 1], topStart, topEnd);
                currentPrefix = string.Empty;
            }
            return true;
        }

        /// <summary>
        /// G code of the path piece between two parameters: a straight or a sub-arc of the source
        /// segment. A piece that collapses to one formatted point is written as G01 when
        /// <paramref name="useCollapsedPointOutput"/> is set, so an arc never gets a zero radius.
        /// </summary>
        private static string BuildFourAxisNoCoreMappedRangeGCode(
            CamPolyline path,
            double startParam,
            double endParam,
            CamVector2 origin,
            bool isVirtualEdgeG00,
            bool useCollapsedPointOutput)
        {
            CamVector2 start = ResolveFourAxisNoCoreStage3MappedPoint(path, startParam);
            CamVector2 end = ResolveFourAxisNoCoreStage3MappedPoint(path, endParam);
            string x = FormatNcCoord(end.X - origin.X);
            string y = FormatNcCoord(end.Y - origin.Y);
            string linear = isVirtualEdgeG00 ? "G00" : "G01";
            bool collapsed = FormatNcCoord(start.X - origin.X) == x && FormatNcCoord(start.Y - origin.Y) == y;
            double bulge = Math.Abs(endParam - startParam) <= 1.0 + 1e-9
                ? GeometryHelper.GetSubBulgeBetweenParams(path, Math.Min(startParam, endParam), Math.Max(startParam, endParam)) * Math.Sign(endParam - startParam)
                : 0.0;
            if (Math.Abs(bulge) < 1e-6 || isVirtualEdgeG00 || (collapsed && useCollapsedPointOutput))
            {
                return $"{linear}X{x}Y{y}";
            }

            ArcParams arc = GeometryHelper.GetArcParams(start, end, bulge);
            string i = FormatNcCoord(arc.Center.X - start.X);
            string j = FormatNcCoord(arc.Center.Y - start.Y);
            if (collapsed || (i == "0.0000" && j == "0.0000"))
            {
                return $"{linear}X{x}Y{y}";
            }

            string mode = CorrectArcCommandForRoundedNcSweep(
                bulge > 0 ? "G03" : "G02",
                FormatNcCoord(start.X - origin.X),
                FormatNcCoord(start.Y - origin.Y),
                x,
                y,
                i,
                j);
            return $"{mode}X{x}Y{y}I{i}J{j}";
        }

        /// <summary>
        /// Writes one mapped XY:UV range unless both ends already stand, after formatting, where
        /// the last written block left them.
        /// </summary>
        private static void AppendFourAxisNoCoreStage3MappedRangeMove(
            StringBuilder sb,
            string prefix,
            CamPolyline bottom,
            double bottomStart,
            double bottomEnd,
            CamPolyline top,
            double topStart,
            double topEnd,
            CamVector2 origin,
            bool isVirtualEdgeG00,
            bool useCollapsedPointOutput,
            ref CamVector2? lastBottom,
            ref CamVector2? lastTop)
        {
            CamVector2 bottomEndPoint = ResolveFourAxisNoCoreStage3MappedPoint(bottom, bottomEnd);
            CamVector2 topEndPoint = ResolveFourAxisNoCoreStage3MappedPoint(top, topEnd);
            if (lastBottom.HasValue && lastTop.HasValue
                && !IsFormattedMoveBetween(lastBottom.Value, bottomEndPoint, origin)
                && !IsFormattedMoveBetween(lastTop.Value, topEndPoint, origin))
            {
                return;
            }

            string bottomCode = BuildFourAxisNoCoreMappedRangeGCode(bottom, bottomStart, bottomEnd, origin, isVirtualEdgeG00, useCollapsedPointOutput);
            string topCode = BuildFourAxisNoCoreMappedRangeGCode(top, topStart, topEnd, origin, isVirtualEdgeG00, useCollapsedPointOutput);
            AppendExplicit4AxisSegmentMove(sb, prefix, bottomCode, topCode);
            lastBottom = bottomEndPoint;
            lastTop = topEndPoint;
        }

        private static bool IsFormattedMoveBetween(CamVector2 from, CamVector2 to, CamVector2 origin)
        {
            return FormatNcCoord(from.X - origin.X) != FormatNcCoord(to.X - origin.X)
                || FormatNcCoord(from.Y - origin.Y) != FormatNcCoord(to.Y - origin.Y);
        }

        private static bool TryAppendFourAxisNoCoreStage3MappedSegmentMoves(
            StringBuilder sb,
            string prefix,
            CamPolyline bottom,
            CamPolyline top,
            int bottomSegmentIndex,
            CamVector2 origin,
            bool isVirtualEdgeG00,
            MainWindow.RuntimeSyncMapContext botToTop,
            MainWindow.RuntimeSyncMapContext topToBot,
            bool useCollapsedPointOutput,
            ref CamVector2? lastBottom,
            ref CamVector2? lastTop,
            out bool wroteAnyMove)
        {
            int lengthBefore = sb.Length;
            CamVector2? bottomPos = lastBottom;
            CamVector2? topPos = lastTop;
            bool mapped = TryAppendExplicit4AxisMappedSegmentMoveRanges(
                bottom,
                top,
                bottomSegmentIndex,
                origin,
                botToTop,
                topToBot,
                (currentPrefix, bottomStart, bottomEnd, topStart, topEnd) =>
                    AppendFourAxisNoCoreStage3MappedRangeMove(
                        sb, currentPrefix, bottom, bottomStart, bottomEnd, top, topStart, topEnd,
                        origin, isVirtualEdgeG00, useCollapsedPointOutput, ref bottomPos, ref topPos),
                prefix);
            lastBottom = bottomPos;
            lastTop = topPos;
            wroteAnyMove = sb.Length > lengthBefore;
            return mapped;
        }

        private static CamVector2 ResolveFourAxisNoCoreStage3MappedPoint(CamPolyline path, double param)
        {
            if (!path.IsClosed)
            {
                param = Math.Max(0.0, Math.Min(path.NumberOfVertices - 1, param));
            }
            return GeometryHelper.GetPointAtGlobalParam(path, param);
        }

        /// <summary>
        /// Ascending breaks with near-equal values (1e-9) merged, so no zero-length piece is cut.
        /// </summary>
        private static List<double> SortExplicit4AxisBreaks(List<double> breaks)
        {
            var sorted = new List<double>(breaks);
            sorted.Sort();
            var result = new List<double>(sorted.Count);
            foreach (double value in sorted)
            {
                if (result.Count == 0 || value - result[result.Count - 1] > 1e-9)
                {
                    result.Add(value);
                }
            }
            return result;
        }
    }
}

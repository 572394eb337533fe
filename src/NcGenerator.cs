/*
 * Builds pieces of wire-cut NC output and settles where the wire stands after each cut.
 * Coordinates are formatted to four decimals with the invariant culture, and arc words are checked
 * against their rounded text. The helpers also emit taper angle lines, decide whether a cut-wire
 * step is needed between passes or parts, and write serial connectors and four-axis rapid moves.
 * The ResolvePostCutOutputEndPosition overloads gather exit-line facts and pass them to the
 * fourteen-argument overload. That overload offsets anchors through BuildPostCutCancelCompTarget,
 * whose direction comes from an ordered search in TryResolvePostCutBaselineDirection. Every member
 * is static, and text goes into the caller's StringBuilder.
 */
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
        /// Fallback pause word that ResolveManualPauseCode returns when the config has no usable
        /// ManualPauseCode of its own.
        /// </summary>
        private const string DefaultManualPauseCode = "M00";

        internal const string FixedAwtPauseCode = "M21";

        internal const string FixedAwtRethreadCode = "M20";

        private const string FixedWireStartCodes = "T84 T86";

        private const string FixedWireStopCodes = "T85 T87";

        private const string HbManualCutWireComment = "(MANUAL CUT WIRE);";

        private const string HbManualThreadWireComment = "(MANUAL THREAD WIRE);";

        private const string BqManualCutWireComment = "(请拆丝);";

        private const string BqManualThreadWireComment = "(请穿丝);";

        /// <summary>
        /// Fixed four-decimal format, so 1.5 is written as 1.5000; the parser in
        /// CorrectArcCommandForRoundedNcSweep reads this text back with the same invariant culture.
        /// </summary>
        private const string NcCoordFormat = "F4";

        /// <summary>
        /// Base length of the compensation-cancel move. ResolvePostCutCancelCompLength adds the
        /// first offset to it, and the three-argument BuildPostCutCancelCompTarget uses it alone.
        /// </summary>
        private const float SoftwareCompCancelLen = 0.01f;

        private const string FourAxisNoCoreStage3ContinuousPolicy = "ContinuousSameThread";

        /// <summary>
        /// One degree in radians. If the opposite arc direction would sweep no more than this,
        /// CorrectArcCommandForRoundedNcSweep switches to that direction.
        /// </summary>
        private const double TinyArcSweepForRoundedDirectionFix = Math.PI / 180.0;

        /// <summary>
        /// The null-conditional makes a null part give false; otherwise the part must be four-axis
        /// no-core and hold at least one stage-3 export segment.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3Part(CamPart part)
        {
            return part?.IsFourAxisNoCore == true && part.FourAxisNoCoreStage3ExportSegments.Count > 0;
        }

        /// <summary>
        /// A part counts as no-core if its own config enables it or if it is a four-axis no-core
        /// part; a null part or a null config gives false.
        /// </summary>
        internal static bool IsNoCorePart(CamPart part)
        {
            if (part?.Config?.EnableNoCore == true)
                return true;

            return part?.IsFourAxisNoCore == true;
        }

        /// <summary>
        /// 0.00005 is half of the last printed digit, so any value that would round to zero at four
        /// decimals is forced to exactly zero first. This keeps a tiny negative residue from
        /// printing with a minus sign on runtimes that keep the sign of negative zero.
        /// </summary>
        private static string FormatNcCoord(double value)
        {
            if (Math.Abs(value) < 0.00005)
                value = 0;

            return value.ToString(NcCoordFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The C# % operator keeps the sign of the dividend, so a negative remainder is shifted up
        /// by a full turn. For example, -π/2 stays -π/2 after the modulo and becomes 3π/2. Results
        /// always fall in [0, 2π).
        /// </summary>
        private static double NormalizePositiveAngle(double angle)
        {
            const double twoPi = Math.PI * 2.0;
            angle %= twoPi;
            if (angle < 0)
                angle += twoPi;
            return angle;
        }

        /// <summary>
        /// Recomputes an arc's sweep from the rounded coordinate text that will actually be
        /// emitted. If rounding has turned a very short arc into a near-full circle in the stated
        /// direction, the opposite arc word is returned. Non-arc commands and text that fails to
        /// parse are returned unchanged.
        /// </summary>
        private static string CorrectArcCommandForRoundedNcSweep(
            string gCmd,
            string startXText,
            string startYText,
            string endXText,
            string endYText,
            string iText,
            string jText)
        {
            if (gCmd != "G02" && gCmd != "G03")
                return gCmd;

            bool TryParse(string text, out double value)
            {
                return double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            // Any unparsable field leaves the command as given instead of guessing a direction.
            if (!TryParse(startXText, out var startX) ||
                !TryParse(startYText, out var startY) ||
                !TryParse(endXText, out var endX) ||
                !TryParse(endYText, out var endY) ||
                !TryParse(iText, out var offsetX) ||
                !TryParse(jText, out var offsetY))
            {
                return gCmd;
            }

            var startAngle = Math.Atan2(-offsetY, -offsetX);
            var endAngle = Math.Atan2(endY - startY - offsetY, endX - startX - offsetX);
            // The sweep is measured counterclockwise (end minus start) for G03 and clockwise
            // (start minus end) for G02, both normalized to one positive turn.
            var oppositeCommand = gCmd == "G03" ? "G02" : "G03";
            double SweepFor(string command)
            {
                return command == "G03"
                    ? NormalizePositiveAngle(endAngle - startAngle)
                    : NormalizePositiveAngle(startAngle - endAngle);
            }

            var originalSweep = SweepFor(gCmd);
            // Arcs of up to half a turn are taken as written; only longer sweeps are checked.
            if (originalSweep <= Math.PI)
                return gCmd;

            var oppositeSweep = SweepFor(oppositeCommand);
            // Example: G02 with a 359.5° sweep has an opposite G03 sweep of 0.5°, which is under
            // 1°, so G03 is returned. A genuine 270° arc has a 90° opposite sweep and is kept.
            if (oppositeSweep <= TinyArcSweepForRoundedDirectionFix)
                return oppositeCommand;

            return gCmd;
        }

        /// <summary>
        /// The only condition checked is that a config exists.
        /// </summary>
        private static bool CanEmitAwtResumeCode(JobConfig config)
        {
            return config != null;
        }

        /// <summary>
        /// Die parts get H998 and all other part types get H999. The token is written after the A
        /// word in the taper line.
        /// </summary>
        private static string GetTaperCompAngleToken(JobConfig config)
        {
            return config.Type == PartType.Die ? "H998" : "H999";
        }

        /// <summary>
        /// Always writes at least one line. A primary angle above 0.0005 produces
        /// "{taperG}A&lt;angle&gt;;". Taper compensation adds the H-token line. With no
        /// compensation and a near-zero angle, an explicit A0.0000 line is written. Example: angle
        /// 1.5 without compensation writes only "{taperG}A1.5000;". Angle 0 with compensation
        /// writes only the H-token line.
        /// </summary>
        private static void AppendTaperAngleCommands(
            StringBuilder sb,
            string taperG,
            double primaryAngleAbs,
            bool useTaperComp,
            JobConfig config)
        {
            if (primaryAngleAbs > 0.0005)
            {
                sb.AppendLine($"{taperG}A{FormatNcCoord(primaryAngleAbs)};");
            }

            if (useTaperComp)
            {
                sb.AppendLine($"{taperG}A{GetTaperCompAngleToken(config)};");
            }
            else if (primaryAngleAbs <= 0.0005)
            {
                sb.AppendLine($"{taperG}A0.0000;");
            }
        }

        /// <summary>
        /// Clamps an index into [0, zoneCount - 1]. Callers need zoneCount of at least 1: with a
        /// count of 0, a non-negative index returns -1.
        /// </summary>
        private static int NormalizeTaperZoneIndex(int zoneIndex, int zoneCount)
        {
            if (zoneIndex < 0)
                return 0;
            if (zoneIndex >= zoneCount)
                return zoneCount - 1;
            return zoneIndex;
        }

        /// <summary>
        /// A serial transition is allowed only when all of these hold: the global switch is on,
        /// sorting is single-part, both parts exist, this is the first pass (index 0), both parts
        /// share a non-null cluster, and the connector has at least two vertices. Two vertices are
        /// the minimum for EmitSerialConnector to write a move.
        /// </summary>
        private static bool CanUseSerialCutTransition(
            JobConfig globalConfig,
            CamPart previousPart,
            CamPart currentPart,
            int currentPassIdx)
        {
            if (globalConfig == null || !globalConfig.AllowSerialPunchCut)
                return false;
            if (globalConfig.NcSortingMode != NcSortingMode.SinglePart)
                return false;
            if (previousPart == null || currentPart == null || currentPassIdx != 0)
                return false;
            // The HasValue check is needed because the lifted != treats two null cluster ids as
            // equal, which would otherwise let unclustered parts pass.
            if (!previousPart.SerialCutClusterId.HasValue ||
                previousPart.SerialCutClusterId != currentPart.SerialCutClusterId)
            {
                return false;
            }

            return currentPart.SerialConnectorFromPrevious != null &&
                   currentPart.SerialConnectorFromPrevious.NumberOfVertices >= 2;
        }

        /// <summary>
        /// Convenience form that forwards everything with forceNoCore set to false.
        /// </summary>
        internal static void ResolvePostCutOutputEndPosition(
            CamPolyline path,
            CamPolyline topPath,
            JobConfig config,
            int segCount,
            bool hasExitLine,
            int exitStartSeg,
            bool useControllerFixedExitPoint,
            CamVector2 controllerExitTarget,
            bool isLastPass,
            CamVector2? softwareCancelReference,
            CamVector2? softwareTopCancelReference,
            out CamVector2 bottom,
            out CamVector2 top)
        {
            ResolvePostCutOutputEndPosition(
                path,
                topPath,
                config,
                segCount,
                hasExitLine,
                exitStartSeg,
                useControllerFixedExitPoint,
                controllerExitTarget,
                isLastPass,
                softwareCancelReference,
                softwareTopCancelReference,
                false,
                out bottom,
                out top);
        }

        /// <summary>
        /// Derives the exit-line facts from the path alone. Because no part is given, this form
        /// never truncates at a post-contour tail and never forces no-core handling.
        /// </summary>
        internal static void ResolvePostCutOutputEndPosition(
            CamPolyline path,
            CamPolyline topPath,
            JobConfig config,
            bool isLastPass,
            out CamVector2 bottom,
            out CamVector2 top)
        {
            var segCountForOutput = GetNcSegmentCount(path);
            var contourTailSegmentIndex = -1;
            var hasContourTailSegment = false;
            // Closed paths never get a tail segment. An open path gets one only when
            // ContourEndIndex is a valid segment index below the output segment count.
            if (!path.IsClosed && segCountForOutput > 0)
            {
                var contourEndIndex = path.ContourEndIndex;
                if (contourEndIndex >= 0 && contourEndIndex < segCountForOutput)
                {
                    contourTailSegmentIndex = contourEndIndex;
                    hasContourTailSegment = true;
                }
            }

            var hasControllerHTailExitLine =
                config.CompensationMode == PathCompensationMode.ControllerH &&
                !path.IsClosed &&
                hasContourTailSegment;
            var targetExitInMotion = path.ControllerExitOuterPoint;
            // A fixed controller exit point is used only for ControllerH open paths with a tail.
            // It also needs either an explicit outer point or vertices past the contour end.
            var useControllerFixedExitPoint =
                hasControllerHTailExitLine &&
                (targetExitInMotion.HasValue ||
                 (path.ContourEndIndex >= 0 && path.NumberOfVertices - 1 > path.ContourEndIndex));
            // Target preference is the explicit outer point, then the last vertex if it lies past
            // the contour end, then the contour-end vertex clamped into range. A negative
            // ContourEndIndex clamps to vertex 0.
            var controllerExitTarget = targetExitInMotion ??
                (path.ContourEndIndex >= 0 && path.NumberOfVertices - 1 > path.ContourEndIndex
                    ? path.GetPointAt(path.NumberOfVertices - 1)
                    : path.GetPointAt(Math.Max(0, Math.Min(path.NumberOfVertices - 1, path.ContourEndIndex))));

                ResolvePostCutOutputEndPosition(
                path,
                topPath: topPath,
                config: config,
                segCount: segCountForOutput,
                hasExitLine: hasContourTailSegment,
                exitStartSeg: contourTailSegmentIndex,
                useControllerFixedExitPoint: useControllerFixedExitPoint,
                controllerExitTarget: controllerExitTarget,
                isLastPass: isLastPass,
                softwareCancelReference: null,
                softwareTopCancelReference: null,
                out bottom,
                out top);
        }

        /// <summary>
        /// Part-aware form. On the last pass, a post-contour cut tail that does not return to the
        /// thread point is treated as a switch point: segCount is cut at the end of that tail, so
        /// the core overload stops there without a cancel offset.
        /// </summary>
        internal static void ResolvePostCutOutputEndPosition(
            CamPart part,
            CamPolyline path,
            CamPolyline topPath,
            JobConfig config,
            bool isLastPass,
            out CamVector2 bottom,
            out CamVector2 top)
        {
            var segCount = GetNcSegmentCount(path);
            var hasSwitchablePostContourTail = false;
            var postContourTailSegmentIndex = -1;
            if (isLastPass &&
                TryResolvePostContourCutTailSegment(path, out postContourTailSegmentIndex) &&
                !PostContourTailEndsAtThreadPoint(part, path, topPath))
            {
                hasSwitchablePostContourTail = true;
                // Example: with 10 output segments and a tail at segment 6, segCount becomes 7,
                // which ends output on vertex 7.
                segCount = Math.Min(segCount, postContourTailSegmentIndex + 1);
            }

            // This full overload needs the routing facts too, so it locally rebuilds them before delegating.
            var segCountForOutput = segCount;
            var hasContourTailSegment = false;
            var contourTailSegmentIndex = -1;
            if (!path.IsClosed && segCountForOutput > 0)
            {
                var contourEndIndex = path.ContourEndIndex;
                if (contourEndIndex >= 0 && contourEndIndex < segCountForOutput)
                {
                    contourTailSegmentIndex = contourEndIndex;
                    hasContourTailSegment = true;
                }
            }

            // When present, the switchable tail replaces the contour-end index as the exit-line
            // start.
            if (hasSwitchablePostContourTail &&
                postContourTailSegmentIndex >= 0 &&
                postContourTailSegmentIndex < segCountForOutput)
            {
                contourTailSegmentIndex = postContourTailSegmentIndex;
                hasContourTailSegment = true;
            }

            var hasControllerHTailExitLine =
                config.CompensationMode == PathCompensationMode.ControllerH &&
                !path.IsClosed &&
                hasContourTailSegment;
            var targetExitInMotion = path.ControllerExitOuterPoint;
            var useControllerFixedExitPoint =
                hasControllerHTailExitLine &&
                (targetExitInMotion.HasValue ||
                 (path.ContourEndIndex >= 0 && path.NumberOfVertices - 1 > path.ContourEndIndex));
            var controllerExitTarget = targetExitInMotion ??
                (path.ContourEndIndex >= 0 && path.NumberOfVertices - 1 > path.ContourEndIndex
                    ? path.GetPointAt(path.NumberOfVertices - 1)
                    : path.GetPointAt(Math.Max(0, Math.Min(path.NumberOfVertices - 1, path.ContourEndIndex))));

            ResolvePostCutOutputEndPosition(
                path,
                topPath,
                config,
                segCountForOutput,
                hasContourTailSegment,
                contourTailSegmentIndex,
                useControllerFixedExitPoint,
                controllerExitTarget,
                isLastPass,
                null,
                null,
                IsNoCorePart(part) || path.HasLocalNoCoreBody,
                out bottom,
                out top);

            // For slant threading, the top end is moved by the same vector by which the bottom end
            // moved away from the bottom tail vertex, keeping the top/bottom offset. Example:
            // bottom tail (10,0), bottom end (10.5,0) and top tail (12,0) give a top end of
            // (12.5,0). The tail index follows the switch vertex when the last pass was truncated.
            if (part.UKeySlantThreading && topPath != null && topPath.NumberOfVertices > 0)
            {
                var tailIndex = path.NumberOfVertices - 1;
                if (isLastPass && segCountForOutput > 0 && segCountForOutput < GetNcSegmentCount(path))
                    tailIndex = Math.Min(segCountForOutput, tailIndex);
                var bottomTail = path.GetPointAt(tailIndex);
                var topTail = topPath.GetPointAt(Math.Min(tailIndex, topPath.NumberOfVertices - 1));
                top = topTail + (bottom - bottomTail);
            }
        }

        /// <summary>
        /// Cases are checked in order, and the first match returns: last-pass switch, closed path,
        /// last-pass lead-out after the contour, exit line, then last-pass open end. A non-last
        /// open pass with no exit line keeps the default last vertices.
        /// </summary>
        internal static void ResolvePostCutOutputEndPosition(
            CamPolyline path,
            CamPolyline topPath,
            JobConfig config,
            int segCount,
            bool hasExitLine,
            int exitStartSeg,
            bool useControllerFixedExitPoint,
            CamVector2 controllerExitTarget,
            bool isLastPass,
            CamVector2? softwareCancelReference,
            CamVector2? softwareTopCancelReference,
            bool forceNoCore,
            out CamVector2 bottom,
            out CamVector2 top)
        {
            // Default result is the final vertices. With no usable top path, top mirrors bottom.
            bottom = path.GetPointAt(path.NumberOfVertices - 1);
            top = topPath != null && topPath.NumberOfVertices > 0
                ? topPath.GetPointAt(topPath.NumberOfVertices - 1)
                : bottom;
            var cancelLength = ResolvePostCutCancelCompLength(config);

            // segCount below the path's segment count means the output was truncated. The wire
            // stops on vertex segCount, the end of segment segCount - 1, with no cancel offset;
            // for example, segCount 7 gives vertex 7.
            if (isLastPass && segCount > 0 && segCount < GetNcSegmentCount(path))
            {
                var switchIndex = Math.Min(segCount, path.NumberOfVertices - 1);
                bottom = path.GetPointAt(switchIndex);
                top = topPath != null && topPath.NumberOfVertices > switchIndex
                    ? topPath.GetPointAt(switchIndex)
                    : bottom;
                return;
            }

            if (path.IsClosed)
            {
                // Closed paths take this branch unless this is the last pass and vertices follow
                // the contour end. That case falls through to the lead-out branch below.
                if (!isLastPass || path.ContourEndIndex < 0 ||
                    path.NumberOfVertices - 1 <= path.ContourEndIndex)
                {
                    // The anchor is chosen in this order: the controller outer exit point for
                    // ControllerH; then, under ControllerH, the last vertex when it lies past
                    // ContourEndIndex (always true when the index is -1); otherwise vertex 0.
                    var closedModeExitReference = config.CompensationMode == PathCompensationMode.ControllerH &&
                                                  path.ControllerExitOuterPoint.HasValue
                        ? path.ControllerExitOuterPoint.Value
                        : (config.CompensationMode == PathCompensationMode.ControllerH &&
                           path.NumberOfVertices - 1 > path.ContourEndIndex
                            ? path.GetPointAt(path.NumberOfVertices - 1)
                            : path.GetPointAt(0));

                    bottom = BuildPostCutCancelCompTarget(
                        path,
                        segCount,
                        closedModeExitReference,
                        cancelLength,
                        config,
                        forceNoCore);
                    top = bottom;
                    // The top target is anchored at the top path's vertex 0. It is computed only
                    // when the top path has at least segCount vertices, and otherwise copies
                    // bottom.
                    if (topPath != null && topPath.NumberOfVertices >= segCount)
                    {
                        var closedTopReference = topPath.GetPointAt(0);
                        top = BuildPostCutCancelCompTarget(
                            topPath,
                            segCount,
                            closedTopReference,
                            cancelLength,
                            config,
                            forceNoCore);
                    }
                    return;
                }
            }

            // A lead-out drawn after the contour already leaves the part, so the wire ends on its
            // final vertex without a cancel offset.
            if (isLastPass && path.ContourEndIndex >= 0 && path.NumberOfVertices - 1 > path.ContourEndIndex)
            {
                bottom = path.GetPointAt(path.NumberOfVertices - 1);
                top = topPath != null && topPath.NumberOfVertices > path.ContourEndIndex + 1
                    ? topPath.GetPointAt(topPath.NumberOfVertices - 1)
                    : bottom;
                return;
            }

            // The exit target is the vertex after the exit start or the fixed controller point. If
            // it differs from the exit-start vertex, it is used as is. If the two coincide (a
            // zero-length lead-out), the anchor is pushed out by the cancel length instead.
            // cancelSegCount is clamped to at least 1: exitStartSeg 4 with segCount 10 gives 5.
            if (hasExitLine && exitStartSeg >= 0)
            {
                var midExitSeg = Math.Min(exitStartSeg + 1, path.NumberOfVertices - 1);
                var midExitTarget = useControllerFixedExitPoint
                    ? controllerExitTarget
                    : path.GetPointAt(midExitSeg);
                var cancelSegCount = Math.Max(1, Math.Min(exitStartSeg + 1, segCount));

                bottom = CamVector2.DistanceSquared(path.GetPointAt(exitStartSeg), midExitTarget) > 1e-8
                    ? midExitTarget
                    : BuildPostCutCancelCompTarget(
                        path,
                        cancelSegCount,
                        midExitTarget,
                        cancelLength,
                        config,
                        forceNoCore);

                top = bottom;
                // The top side uses the same vertex index on its own path, never the controller
                // target, and falls back to bottom when that index is out of range.
                if (topPath != null && topPath.NumberOfVertices > midExitSeg)
                {
                    var topMidTarget = topPath.GetPointAt(midExitSeg);
                    top = CamVector2.DistanceSquared(topPath.GetPointAt(exitStartSeg), topMidTarget) > 1e-8
                        ? topMidTarget
                        : BuildPostCutCancelCompTarget(
                            topPath,
                            cancelSegCount,
                            topMidTarget,
                            cancelLength,
                            config,
                            forceNoCore);
                }
                return;
            }

            // Open last pass without an exit line: the end vertex is offset by the cancel length.
            // The offset can be steered by the optional software reference point.
            if (isLastPass)
            {
                var endAnchorFromPath = path.GetPointAt(path.NumberOfVertices - 1);
                bottom = BuildPostCutCancelCompTarget(
                    path,
                    segCount,
                    endAnchorFromPath,
                    cancelLength,
                    config,
                    softwareCancelReference,
                    forceNoCore);

                top = bottom;
                if (topPath != null && topPath.NumberOfVertices > 0)
                {
                    var topEndAnchor = topPath.GetPointAt(topPath.NumberOfVertices - 1);
                    // The top side passes its own last segment index as segCount rather than the
                    // bottom's.
                    top = BuildPostCutCancelCompTarget(
                        topPath,
                        topPath.NumberOfVertices - 1,
                        topEndAnchor,
                        cancelLength,
                        config,
                        softwareTopCancelReference,
                        forceNoCore);
                }
            }
        }

        /// <summary>
        /// Default form: base cancel length, no config, no reference, no forced no-core.
        /// </summary>
        internal static CamVector2 BuildPostCutCancelCompTarget(
            CamPolyline path,
            int segCount,
            CamVector2 anchor)
        {
            return BuildPostCutCancelCompTarget(path, segCount, anchor, SoftwareCompCancelLen);
        }

        private static CamVector2 BuildPostCutCancelCompTarget(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            float cancelLength)
        {
            return BuildPostCutCancelCompTarget(path, segCount, anchor, cancelLength, null, null, false);
        }

        private static CamVector2 BuildPostCutCancelCompTarget(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            float cancelLength,
            JobConfig config,
            bool forceNoCore = false)
        {
            return BuildPostCutCancelCompTarget(
                path,
                segCount,
                anchor,
                cancelLength,
                config,
                null,
                forceNoCore);
        }

        /// <summary>
        /// Moves the anchor by cancelLength along the resolved direction. When no direction can be
        /// found, the anchor itself is returned, so no cancel move occurs.
        /// </summary>
        private static CamVector2 BuildPostCutCancelCompTarget(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            float cancelLength,
            JobConfig config,
            CamVector2? reference,
            bool forceNoCore = false)
        {
            if (TryResolvePostCutBaselineDirection(
                    path,
                    segCount,
                    anchor,
                    config,
                    reference,
                    forceNoCore,
                    out var direction))
            {
                return anchor + direction * cancelLength;
            }

            return anchor;
        }

        /// <summary>
        /// Tries the direction sources in a fixed order, and the first success wins. The local
        /// helpers store into resolvedDirection, which is then copied to the out parameter.
        /// </summary>
        private static bool TryResolvePostCutBaselineDirection(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            JobConfig config,
            CamVector2? reference,
            bool forceNoCore,
            out CamVector2 direction)
        {
            direction = CamVector2.Zero;
            var resolvedDirection = CamVector2.Zero;

            // The direction runs from the anchor toward the point. A point within about 1e-5 of
            // the anchor (squared distance at most 1e-10) is rejected as giving no direction.
            bool TryUsePoint(CamVector2? point)
            {
                if (!point.HasValue)
                    return false;

                var delta = point.Value - anchor;
                if (delta.LengthSquared() <= 1e-10)
                    return false;

                resolvedDirection = CamVector2.Normalize(delta);
                return true;
            }

            bool TryUseVector(CamVector2 dir)
            {
                if (dir.LengthSquared() <= 1e-10)
                    return false;

                resolvedDirection = CamVector2.Normalize(dir);
                return true;
            }

            // No-core paths first try the contour normal. A config is required here because the
            // normal resolver reads its EnableNoCore and Type.
            if ((forceNoCore || config?.EnableNoCore == true || path.HasLocalNoCoreBody) &&
                config != null &&
                TryResolveNormalExitDirection(path, segCount, anchor, config, out direction, forceNoCore))
            {
                return true;
            }

            // An explicit reference point takes priority over the controller's outer exit point.
            if (TryUsePoint(reference) || TryUsePoint(path.ControllerExitOuterPoint))
            {
                direction = resolvedDirection;
                return true;
            }

            // The lead-out segment runs from the contour end to the last vertex. Its direction is
            // used only when the anchor sits on one of its two ends.
            var endIndex = path.NumberOfVertices - 1;
            if (endIndex >= 0)
            {
                var exitEntryIndex = path.ContourEndIndex;
                // Example: an invalid ContourEndIndex with segCount 12 and 10 vertices gives
                // min(12, 9) = 9, which equals the end index, so no lead-out direction exists.
                if (exitEntryIndex < 0 || exitEntryIndex >= path.NumberOfVertices)
                    exitEntryIndex = Math.Min(Math.Max(0, segCount), endIndex);

                if (endIndex > exitEntryIndex)
                {
                    var exitEntry = path.GetPointAt(exitEntryIndex);
                    var exitPoint = path.GetPointAt(endIndex);

                    if (CamVector2.DistanceSquared(anchor, exitPoint) <= 1e-8 &&
                        TryUseVector(exitPoint - exitEntry))
                    {
                        direction = resolvedDirection;
                        return true;
                    }

                    if (CamVector2.DistanceSquared(anchor, exitEntry) <= 1e-8 &&
                        TryUseVector(exitPoint - exitEntry))
                    {
                        direction = resolvedDirection;
                        return true;
                    }
                }
            }

            if (TryUsePoint(path.ControllerEntryOuterPoint))
            {
                direction = resolvedDirection;
                return true;
            }

            if (config != null)
            {
                // Hand-drawn open leads point toward the threading hole first, then toward the
                // cut-in point.
                if (config.OpenLeadMode == OpenLeadMode.CustomDraw &&
                    (TryUsePoint(path.ExplicitThreadingHole) || TryUsePoint(path.ExplicitCutInPoint)))
                {
                    direction = resolvedDirection;
                    return true;
                }

                // NormalExtension and closed CustomDraw paths use the contour normal, this time
                // without forcing no-core. AntiCollision and ArcEntry use the tangent.
                if (config.OpenLeadMode == OpenLeadMode.NormalExtension ||
                    (path.IsClosed && config.OpenLeadMode == OpenLeadMode.CustomDraw))
                {
                    if (TryResolveNormalExitDirection(path, segCount, anchor, config, out direction))
                        return true;
                }
                else if (config.OpenLeadMode == OpenLeadMode.AntiCollision ||
                         config.OpenLeadMode == OpenLeadMode.ArcEntry)
                {
                    if (TryResolveTangentExitDirection(path, segCount, anchor, out direction))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the path normal near the exit and then picks its sign by one of three rules:
        /// no-core contour direction, the open-lead side flag, or a point-in-contour side test.
        /// Fewer than two vertices or a degenerate normal gives false.
        /// </summary>
        private static bool TryResolveNormalExitDirection(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            JobConfig config,
            out CamVector2 direction,
            bool forceNoCore = false)
        {
            direction = CamVector2.Zero;
            if (path.NumberOfVertices < 2)
                return false;

            var noCore = forceNoCore || config.EnableNoCore || path.HasLocalNoCoreBody;
            // Index of the last segment to inspect, limited by both segCount and the real segment
            // count; segCount 0 gives -1.
            var paramSegment = Math.Min(segCount - 1, path.NumberOfVertices - 2);
            if (noCore)
            {
                // Steps back over segments no longer than 1e-4 so the normal comes from a segment
                // with a real direction.
                while (paramSegment >= 0 &&
                       GeometryHelper.GetSegmentLength(
                           path.GetPointAt(paramSegment),
                           path.GetPointAt(paramSegment + 1),
                           path.GetBulgeAt(paramSegment)) <= 1e-4)
                {
                    paramSegment--;
                }
            }

            // Offsetting 0.999 into the segment samples the normal just before its end vertex
            // while staying on that segment; segment 5 gives parameter 5.999. If every segment is
            // degenerate, the general exit parameter is used.
            var paramT = noCore && paramSegment >= 0
                ? paramSegment + 0.999
                : ResolveExitDirectionParam(path, segCount, anchor);
            var normalDirection = GeometryHelper.GetNormalAtParam(path, paramT);
            if (normalDirection.LengthSquared() <= 1e-10)
                return false;

            // The normal from GeometryHelper is kept for a CCW contour on a Die or a CW contour on
            // any other type. In the two other combinations it is negated.
            if (noCore && path.ContourDirIsCCW.HasValue)
            {
                if (path.ContourDirIsCCW.Value != (config.Type == PartType.Die))
                {
                    normalDirection = -normalDirection;
                }
            }
            else if (!path.IsClosed && path.OpenCompIsLeft.HasValue)
            {
                // Open lead: use the authored lead-line side as the only side authority.
                if (!path.OpenCompIsLeft.Value)
                {
                    normalDirection = -normalDirection;
                }
            }
            else
            {
                // Probes a point 0.01 along the unit normal from the anchor. Die parts need the
                // normal to point inside the contour and other types need it to point outside, so
                // it is negated when the probe falls on the wrong side.
                var hasLocalContourDir = path.ContourDirIsCCW.HasValue;
                if (path.IsClosed || hasLocalContourDir)
                {
                    var contourForSideTest = BuildPostCutContourForSideTest(path);
                    var sideTestPoint = anchor + CamVector2.Normalize(normalDirection) * 0.01;
                    var normalPointsInside = GeometryHelper.IsPointInsidePolyline(
                        contourForSideTest,
                        sideTestPoint);

                    if (config.Type == PartType.Die)
                    {
                        if (!normalPointsInside)
                            normalDirection = -normalDirection;
                    }
                    else if (normalPointsInside)
                    {
                        normalDirection = -normalDirection;
                    }
                }
            }

            if (normalDirection.LengthSquared() <= 1e-10)
                return false;

            direction = CamVector2.Normalize(normalDirection);
            return true;
        }

        /// <summary>
        /// Same parameter choice as the normal case, but returns the unit tangent with no side
        /// correction.
        /// </summary>
        private static bool TryResolveTangentExitDirection(
            CamPolyline path,
            int segCount,
            CamVector2 anchor,
            out CamVector2 direction)
        {
            direction = CamVector2.Zero;
            if (path.NumberOfVertices < 2)
                return false;

            var paramT = ResolveExitDirectionParam(path, segCount, anchor);
            var tangentDirection = GeometryHelper.GetTangentAtParam(path, paramT);
            if (tangentDirection.LengthSquared() <= 1e-10)
                return false;

            direction = CamVector2.Normalize(tangentDirection);
            return true;
        }

        /// <summary>
        /// Starts from the contour-end vertex, or from segCount if ContourEndIndex is invalid, and
        /// backs off 0.001 so the sample lies on the segment leading into it. A closed path whose
        /// contour end and start differ moves one segment on, to the closing segment; for example,
        /// end 8 gives 8.999. The result is never below 0.
        /// </summary>
        private static double ResolveExitDirectionParam(
            CamPolyline path,
            int segCount,
            CamVector2 anchor)
        {
            if (path.NumberOfVertices < 2)
                return 0.0;

            var paramT = (double)segCount;
            if (path.ContourEndIndex >= 0 && path.ContourEndIndex < path.NumberOfVertices)
            {
                paramT = path.ContourEndIndex;

                if (path.IsClosed &&
                    path.ContourStartIndex >= 0 &&
                    path.ContourStartIndex < path.NumberOfVertices &&
                    CamVector2.DistanceSquared(
                        path.GetPointAt(path.ContourEndIndex),
                        path.GetPointAt(path.ContourStartIndex)) > 1e-8)
                {
                    paramT += 1.0;
                }
            }

            return Math.Max(0.0, paramT - 0.001);
        }

        /// <summary>
        /// Copies the contour vertices from start to end into a closed polyline for the inside
        /// test. The last bulge is zeroed so the closing edge is straight. Fewer than three
        /// vertices or invalid indices fall back to the whole path.
        /// </summary>
        private static CamPolyline BuildPostCutContourForSideTest(CamPolyline path)
        {
            if (path.ContourStartIndex >= 0 &&
                path.ContourEndIndex >= path.ContourStartIndex &&
                path.ContourEndIndex < path.NumberOfVertices)
            {
                var contourForSideTest = new CamPolyline
                {
                    IsClosed = true,
                    ContourDirIsCCW = path.ContourDirIsCCW
                };

                for (var i = path.ContourStartIndex; i <= path.ContourEndIndex; i++)
                {
                    var point = path.GetPointAt(i);
                    var bulge = i < path.ContourEndIndex ? path.GetBulgeAt(i) : 0.0;
                    contourForSideTest.AddVertex(point.X, point.Y, bulge);
                }

                if (contourForSideTest.NumberOfVertices >= 3)
                    return contourForSideTest;
            }

            return path;
        }

        /// <summary>
        /// Reference-only form that passes a null config, so the no-core and lead-mode branches of
        /// the direction search are skipped.
        /// </summary>
        private static CamVector2 BuildPostCutCancelCompTarget(
        CamPolyline path,
        int segCount,
        CamVector2 anchor,
        float cancelLength,
        CamVector2? reference)
        {
            return BuildPostCutCancelCompTarget(
                path,
                segCount,
                anchor,
                cancelLength,
                null,
                reference);
        }

        /// <summary>
        /// The cancel length is 0.01 plus the absolute first offset. Example: Offsets [-0.12] gives
        /// 0.13, and a null or empty list gives 0.01.
        /// </summary>
        private static float ResolvePostCutCancelCompLength(JobConfig config)
        {
            var offsetValue = config.Offsets != null && config.Offsets.Count > 0
                ? Math.Abs(config.Offsets[0])
                : 0.0;
            return (float)(SoftwareCompCancelLen + offsetValue);
        }

        /// <summary>
        /// Moving to a different part always needs a cut-wire step, and passes within a no-core
        /// part never do. Two-stage sorting cuts only when crossing the stage boundary. Pass-first
        /// grouping cuts between different passes unless a die pre-cut remaining main pass flows
        /// into the next pass, or both passes are residual. All other modes never cut.
        /// </summary>
        internal static bool RequiresCutWireTransition(
            IReadOnlyList<CamPart> parts,
            JobConfig globalConfig,
            (int PartIndex, int PassIndex) current,
            (int PartIndex, int PassIndex) next)
        {
            if (current.PartIndex != next.PartIndex)
                return true;

            if (IsNoCorePart(parts[current.PartIndex]))
            {
                return false;
            }

            if (globalConfig.NcSortingMode == NcSortingMode.TwoStageByPart)
            {
                var part = parts[current.PartIndex];
                var currentFirstStage = IsTwoStageFirstStagePass(part, current.PassIndex);
                var nextFirstStage = IsTwoStageFirstStagePass(part, next.PassIndex);
                return currentFirstStage != nextFirstStage;
            }

            if (globalConfig.NcSortingMode == NcSortingMode.PassFirstGrouping)
            {
                if (current.PassIndex == next.PassIndex)
                    return false;

                if (IsDiePreCutRemainingMainPass(parts[current.PartIndex], current.PassIndex) &&
                    next.PassIndex == current.PassIndex + 1)
                {
                    return false;
                }

                // Past the first check both indices name the same part, so both residual tests
                // read that part.
                return !IsResidualPass(parts[current.PartIndex], current.PassIndex) ||
                       !IsResidualPass(parts[next.PartIndex], next.PassIndex);
            }

            return false;
        }

        /// <summary>
        /// Four-axis mode is kept only between two different parts that require a cut-wire step,
        /// both at their given pass. Each part must be a four-axis Die with slant threading,
        /// distinct B and T thread points, and non-empty bottom and top paths at that pass.
        /// </summary>
        internal static bool CanKeepFourAxisModeBetweenSlantDieCuts(
            IReadOnlyList<CamPart> parts,
            JobConfig globalConfig,
            (int PartIndex, int PassIndex) current,
            (int PartIndex, int PassIndex) next)
        {
            bool IsEligible(CamPart part, int passIdx)
            {
                return part.Config.Type == PartType.Die &&
                       (part.IsExplicit4Axis || part.Config.Use4Axis) &&
                       part.UKeySlantThreading &&
                       part.UKeyBottomThreadPointB.HasValue &&
                       part.UKeyTopThreadPointT.HasValue &&
                       CamVector2.DistanceSquared(
                           part.UKeyBottomThreadPointB.Value,
                           part.UKeyTopThreadPointT.Value) > 1e-8 &&
                       passIdx >= 0 &&
                       passIdx < part.Paths.Count &&
                       part.Paths[passIdx].NumberOfVertices > 0 &&
                       part.TopPaths != null &&
                       passIdx < part.TopPaths.Count &&
                       part.TopPaths[passIdx].NumberOfVertices > 0;
            }

            if (current.PartIndex == next.PartIndex ||
                !RequiresCutWireTransition(parts, globalConfig, current, next))
            {
                return false;
            }

            return IsEligible(parts[current.PartIndex], current.PassIndex) &&
                   IsEligible(parts[next.PartIndex], next.PassIndex);
        }

        /// <summary>
        /// Writes a marker comment with both orders, then one straight G01 move per vertex after
        /// the first, relative to the global origin. The wire is taken to start at vertex 0.
        /// Straight-line distances are added to the running feed length even if the connector
        /// carries bulges.
        /// </summary>
        private static void EmitSerialConnector(
            StringBuilder sb,
            CamPolyline connector,
            CamVector2 globalOrigin,
            int fromOrder,
            int toOrder,
            ref double totalCuttingFeedLength)
        {
            sb.AppendLine($"(手动串接：{fromOrder} -> {toOrder});");
            for (var k = 1; k < connector.NumberOfVertices; k++)
            {
                var prev = connector.GetPointAt(k - 1);
                var curr = connector.GetPointAt(k);
                totalCuttingFeedLength += CamVector2.Distance(prev, curr);
                sb.AppendLine($"G01X{FormatNcCoord(curr.X - globalOrigin.X)}Y{FormatNcCoord(curr.Y - globalOrigin.Y)};");
            }
        }

        /// <summary>
        /// Thread point precedence: the UKey bottom point B for slant threading or a stage-3
        /// preview center source, then ThreadingHolePoint, then the first vertex of path 0. The
        /// method returns false only when there is no first path with vertices.
        /// </summary>
        private static bool TryGetPartThreadPoint(CamPart part, out CamVector2 point)
        {
            point = CamVector2.Zero;
            if (part == null || part.Paths == null || part.Paths.Count == 0)
                return false;

            var path = part.Paths[0];
            if (path == null || path.NumberOfVertices == 0)
                return false;

            var preferStage3Preview = part.IsFourAxisNoCore &&
                                      string.Equals(
                                          part.FourAxisNoCoreCenterSource,
                                          "Stage3Preview",
                                          StringComparison.Ordinal);

            point = (part.UKeySlantThreading || preferStage3Preview) && part.UKeyBottomThreadPointB.HasValue
                ? part.UKeyBottomThreadPointB.Value
                : part.ThreadingHolePoint ?? path.GetPointAt(0);
            return true;
        }

        /// <summary>
        /// True when the bottom path has a post-contour tail that ends on the bottom thread point.
        /// If the top path has its own tail, its end must also hit the top thread point.
        /// </summary>
        private static bool PostContourTailEndsAtThreadPoint(
            CamPart part,
            CamPolyline path,
            CamPolyline topPath)
        {
            if (path == null ||
                path.ContourEndIndex < 0 ||
                path.NumberOfVertices - 1 <= path.ContourEndIndex ||
                !TryGetPartThreadPoint(part, out var bottomThreadPoint))
            {
                return false;
            }

            if (CamVector2.DistanceSquared(path.GetPointAt(path.NumberOfVertices - 1), bottomThreadPoint) > 1e-8)
                return false;

            // && binds tighter than ||, so the top check runs when the top path has vertices past
            // its contour end, or when a tail segment resolves on it.
            if (topPath != null &&
                (topPath.ContourEndIndex >= 0 &&
                 topPath.NumberOfVertices - 1 > topPath.ContourEndIndex ||
                 TryResolvePostContourCutTailSegment(topPath, out _)))
            {
                ResolveFourAxisThreadPoints(part, path, topPath, out _, out var topThreadPoint);
                return CamVector2.DistanceSquared(
                    topPath.GetPointAt(topPath.NumberOfVertices - 1),
                    topThreadPoint) <= 1e-8;
            }

            return true;
        }

        /// <summary>
        /// A null config or a blank ManualPauseCode falls back to the default pause word.
        /// </summary>
        private static string ResolveManualPauseCode(JobConfig config)
        {
            return string.IsNullOrWhiteSpace(config?.ManualPauseCode)
                ? DefaultManualPauseCode
                : config.ManualPauseCode;
        }

        /// <summary>
        /// The bottom point follows the same precedence as TryGetPartThreadPoint, but without null
        /// checks, so bottomPath must have a vertex when both other sources are missing. The top
        /// point is T under slant threading, die-center reference or stage-3 preview, and otherwise
        /// equals the bottom point.
        /// </summary>
        private static void ResolveFourAxisThreadPoints(
            CamPart part,
            CamPolyline bottomPath,
            CamPolyline topPath,
            out CamVector2 bottomThread,
            out CamVector2 topThread)
        {
            var preferStage3Preview = part.IsFourAxisNoCore &&
                                      string.Equals(
                                          part.FourAxisNoCoreCenterSource,
                                          "Stage3Preview",
                                          StringComparison.Ordinal);

            bottomThread = (part.UKeySlantThreading || preferStage3Preview) && part.UKeyBottomThreadPointB.HasValue
                ? part.UKeyBottomThreadPointB.Value
                : (part.ThreadingHolePoint ?? bottomPath.GetPointAt(0));
            topThread = bottomThread;
            if ((part.UKeySlantThreading || part.UKeyDieCenterReference || preferStage3Preview) &&
                part.UKeyTopThreadPointT.HasValue)
            {
                topThread = part.UKeyTopThreadPointT.Value;
            }
        }

        /// <summary>
        /// Writes one line: M05, a rapid to the bottom position, a colon, and a rapid to the top
        /// position, all relative to the origin. Example: bottom (5,3), top (6,3) and origin (1,1)
        /// give "M05G00X4.0000Y2.0000:G00X5.0000Y2.0000;".
        /// </summary>
        private static void EmitFourAxisRapidPosition(
            StringBuilder sb,
            CamVector2 bottomThread,
            CamVector2 topThread,
            CamVector2 origin)
        {
            var bottomX = bottomThread.X - origin.X;
            var bottomY = bottomThread.Y - origin.Y;
            var topX = topThread.X - origin.X;
            var topY = topThread.Y - origin.Y;
            sb.AppendLine($"M05G00X{FormatNcCoord(bottomX)}Y{FormatNcCoord(bottomY)}:G00X{FormatNcCoord(topX)}Y{FormatNcCoord(topY)};");
        }
    }
}

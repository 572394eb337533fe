using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    public partial class MainWindow
    {
        private static LeadRouteState ResolveLeadRouteState(bool useRefLineRouting, bool isExitPass, double offset, double? nextOffset, bool reverse, bool? nextReverse, bool missingLeadLine)
        {
            bool offsetChanges = nextOffset.HasValue && Math.Abs(nextOffset.Value - offset) > 1e-9;
            if (!useRefLineRouting)
            {
                return new LeadRouteState(LeadRouteState.RouteKind.Standalone, offsetChanges);
            }
            if (missingLeadLine)
            {
                return new LeadRouteState(LeadRouteState.RouteKind.MissingLeadLine, offsetChanges);
            }
            if (isExitPass || !nextReverse.HasValue)
            {
                return new LeadRouteState(LeadRouteState.RouteKind.ExitAlongLine, offsetChanges);
            }
            return new LeadRouteState(
                nextReverse.Value != reverse ? LeadRouteState.RouteKind.ContinueReversed : LeadRouteState.RouteKind.ContinueSameDirection,
                offsetChanges);
        }

        /// <summary>
        /// Only a pass whose successor runs back from this contour end drops its lead-out; the
        /// wire then turns on the contour instead of leaving it.
        /// </summary>
        private static bool ShouldTrimLeadOutByRoute(LeadRouteState state)
        {
            return state.Kind == LeadRouteState.RouteKind.ContinueReversed;
        }

        /// <summary>
        /// Signed offset (positive = left of travel, the OffsetPolylineRaw convention) that puts a
        /// punch pass outside and a die pass inside a closed contour, and an open pass on the
        /// default side.
        /// </summary>
        private static double SignedPassOffset(CamPolyline source, JobConfig config, double offset)
        {
            double magnitude = Math.Abs(offset);
            if (!source.IsClosed)
            {
                return config.OpenDefaultSide == OpenOffsetSide.Left ? magnitude : -magnitude;
            }

            bool ccw = GeometryHelper.IsCounterClockwise(source);
            return config.Type == PartType.Die
                ? (ccw ? magnitude : -magnitude)
                : (ccw ? -magnitude : magnitude);
        }

        /// <summary>
        /// Offset of an implicit (taper) top pass relative to the bottom contour: the taper shift
        /// Height·tan(Taper) plus the pass offset on the pass side.
        /// </summary>
        private static double ComputeNonUKeyTopPassSignedOffset(JobConfig config, CamPolyline ent, double offset)
        {
            double taperShift = config.Height * Math.Tan(config.Taper * Math.PI / 180.0);
            double taperSigned = ent.IsClosed
                ? (GeometryHelper.IsCounterClockwise(ent) ? taperShift : -taperShift)
                : (config.OpenDefaultSide == OpenOffsetSide.Left ? taperShift : -taperShift);
            return taperSigned + SignedPassOffset(ent, config, offset);
        }

        private static bool ShouldCreateImplicitTopSourceForGeneration(JobConfig config)
        {
            return Math.Abs(config.Taper) > 0.0001 && (config.Use4Axis || config.TaperZones == null || config.TaperZones.Count == 0);
        }

        private static bool RequiresTaperSafeExitLen(JobConfig config, bool treatTaperAsExplicit4Axis)
        {
            return treatTaperAsExplicit4Axis || Math.Abs(config.Taper) > 0.0001;
        }

        /// <summary>
        /// A pre-drawn custom lead is used only in lead mode 3 and when the entity carries both
        /// the cut-in point and the threading hole.
        /// </summary>
        private static bool ShouldUsePreDrawnLeadForCurrentRun(CamPolyline ent, int openLeadModeIndex)
        {
            return openLeadModeIndex == 3 &&
                   ent != null &&
                   ent.HasPreDrawnLead &&
                   ent.ExplicitCutInPoint.HasValue &&
                   ent.ExplicitThreadingHole.HasValue;
        }

        private static double ResolveStayStartParam(CamPolyline ent, CamVector2 startPt, JobConfig config)
        {
            if (config.OpenLeadMode == OpenLeadMode.CustomDraw && ent.HasPreDrawnLead && ent.ExplicitCutInPoint.HasValue)
            {
                startPt = ent.ExplicitCutInPoint.Value;
            }
            GeometryHelper.GetClosestPointToPolyline(ent, startPt, out double param);
            return param;
        }

        /// <summary>
        /// The tab (stay) left uncut on a protected closed contour: StayLen (mm, or percent of the
        /// contour in EndSegmentPercent mode), at most half the
        /// contour from the stay start, and 0 when tab protection does not apply.
        /// </summary>
        private static double GetEffectiveStayLen(CamPolyline ent, JobConfig config, double stayStartParam)
        {
            if (ent == null || !ent.IsClosed || !config.EnableTabProtection || config.StayLen <= 1e-9)
            {
                return 0.0;
            }

            double length = ent.Length;
            // EndSegmentPercent: the stay is StayLen percent of the contour length.
            double stay = config.StayLengthMode == StayLengthMode.EndSegmentPercent ? length * config.StayLen / 100.0 : config.StayLen;
            return length <= 1e-9 ? 0.0 : Math.Min(stay, length * 0.5);
        }

        /// <summary>
        /// Returns a copy of the config whose exit length fits the geometry: no longer than the
        /// distance from the contour to the entry point (the exit must not reach the threading
        /// hole) and, with a taper, no longer than the contour allows. Null when the contour is
        /// degenerate.
        /// </summary>
        private JobConfig ResolveEffectiveExitLenForGeneration(
            JobConfig config,
            CamPolyline contour,
            CamVector2? entryPoint,
            bool requiresTaperSafeExitLen,
            string scope,
            CamPolyline top,
            bool treatTaperAsExplicit4Axis)
        {
            if (config == null || contour == null || contour.NumberOfVertices < 2 || contour.Length <= 1e-9)
            {
                return null;
            }

            JobConfig resolved = config.Clone();
            double exitLen = Math.Max(0.0, config.ExitLen);
            if (entryPoint.HasValue)
            {
                CamVector2 foot = GeometryHelper.GetClosestPointToPolyline(contour, entryPoint.Value, out _);
                double toEntry = CamVector2.Distance(foot, entryPoint.Value);
                if (toEntry > 1e-6)
                {
                    exitLen = Math.Min(exitLen, Math.Max(0.0, toEntry - ExitLenHoleSafetyMargin));
                }
            }

            if (requiresTaperSafeExitLen)
            {
                // With a taper the top runs Height·tan(Taper) aside; the exit must clear that
                // shift so the upper guide leaves the kerf as well.
                double taperShift = Math.Abs(config.Height * Math.Tan(config.Taper * Math.PI / 180.0));
                if (top != null && treatTaperAsExplicit4Axis)
                {
                    taperShift = Math.Max(taperShift, GeometryHelper.GetMinDistanceBetweenPolylines(contour, top));
                }
                exitLen = Math.Max(exitLen, Math.Min(config.ExitLen, taperShift + ExitLenHoleSafetyMargin));
            }

            resolved.ActualExitLen = exitLen;
            Debug4AxisExit($"[ExitLen] scope={scope} exit={config.ExitLen:F3} actual={exitLen:F3}");
            return resolved;
        }

        private void NormalizeNoCoreConfigForGeneration(JobConfig config)
        {
            // Coreless cutting has no tab and no cutoff: the whole core is eroded.
            config.EnableTabProtection = false;
            config.CutoffEnabled = false;
            config.AntiDropEnabled = false;
            if (config.NoCoreKerf <= 1e-9)
            {
                // The main offset already holds the wire radius and spark gap, so the kerf is
                // twice it; without offsets the wire diameter stands in.
                config.NoCoreKerf = config.Offsets.Count > 0 ? 2.0 * Math.Abs(config.Offsets[0]) : config.WireDia;
            }
            config.NcSortingMode = NcSortingMode.PerPartComplete;
        }

        /// <summary>
        /// Builds one pass: the source offset to the pass side, cut from the start nearest the
        /// target (or the forced start, or on the bisector of a corner start) in the pass direction,
        /// with the first pass's tab left out of main passes and cut by residual passes, a lead-in
        /// from the entry and a lead-out along the exit line.
        /// Returns null and requests a safety abort when the offset collapses.
        /// </summary>
        private CamPolyline ProcessUnifiedPass(
            CamPolyline source,
            CamVector2 targetStart,
            double offset,
            int passIndex,
            JobConfig config,
            CamVector2 prevPassEnd,
            bool reverse,
            CamVector2? leadLineStart,
            CamVector2? leadLineEnd,
            bool isUserSource,
            bool isResidual,
            CamVector2? holeEntryPoint,
            out double startParam,
            out CamVector2 contourEnd,
            out double endParam,
            out CamVector2 contourStart,
            out CamVector2 passEnd,
            out double contourLength,
            out bool usedLeadLine,
            double? forcedStartParam,
            CamVector2? secondPointHint,
            double? nextOffset,
            CamVector2? exitLineStart,
            CamVector2? exitLineEnd,
            CamVector2? exitLineArc,
            CamVector2? masterLeadDir,
            CamVector2? cornerNormal,
            CamVector2? cornerUp,
            double? sourceStartParam,
            bool needReverse,
            CamVector2? exitArcCenter,
            CamVector2? exitArcEnd,
            double firstOffset,
            CamVector2? entryOverride,
            CamVector2? exitOverride,
            double? leadLengthOverride,
            double? exitLengthOverride,
            bool keepLeadOut,
            double? forcedEndParam,
            bool clipExitToLine,
            bool useClosedRefRouting,
            bool continuesToNextPass,
            CamVector2? forcedContourEnd,
            CamVector2? forcedContourStart,
            CamVector2? holeLeadTarget,
            CamVector2? leadSegmentStart,
            bool isTopPath,
            double? signedOffsetOverride,
            CamPolyline offsetBase,
            bool? reverseOverride,
            List<CornerStrategyMeta> cornerMeta,
            bool keepVertexPairing,
            bool bypassCornerStrategies,
            CamPolyline referenceSection,
            double? exitLengthLimit)
        {
            startParam = 0;
            endParam = 0;
            contourEnd = CamVector2.Zero;
            contourStart = CamVector2.Zero;
            passEnd = prevPassEnd;
            contourLength = 0;
            usedLeadLine = false;
            if (source == null || source.NumberOfVertices < 2)
            {
                return null;
            }

            CamPolyline baseContour = offsetBase ?? source;
            double signed = signedOffsetOverride ?? SignedPassOffset(source, config, offset);
            CamPolyline contour = Math.Abs(signed) < 1e-9
                ? GeometryHelper.ClonePolyline(baseContour)
                : GeometryHelper.OffsetPolylineRaw(baseContour, signed);
            if (contour == null || contour.NumberOfVertices < 2 || contour.Length <= 1e-9 ||
                (baseContour.IsClosed && Math.Abs(baseContour.Area) > 1e-9 && Math.Sign(baseContour.Area) != Math.Sign(contour.Area)))
            {
                NotifySafetyAbort("补偿值过大，导致局部或整体图形退化。");
                _safetyAbortRequested = true;
                return null;
            }
            contour.IsClosed = baseContour.IsClosed;
            // "大补偿时的自交修剪": a large offset may cross itself; the loops are cut off unless
            // the pass must keep its vertices paired with the other layer.
            if (config.EnableSelfIntersectionTrim && contour.IsClosed && !keepVertexPairing)
            {
                contour = TrimSelfIntersections(contour, passIndex, isTopPath ? "top" : "bot") ?? contour;
            }

            if (cornerMeta != null && !bypassCornerStrategies)
            {
                RecordCornerStrategyMeta(contour, config, cornerMeta);
            }

            double length = contour.Length;
            int n = contour.NumberOfVertices;
            double ParamAtDistance(double d)
            {
                if (contour.IsClosed)
                {
                    d %= length;
                    if (d < 0) d += length;
                }
                else
                {
                    d = Math.Max(0.0, Math.Min(length, d));
                }
                return contour.GetParamAtDist(d);
            }

            // The source start parameter lies on the bottom contour; it applies to the bottom and
            // to an implicit top offset from it, not to a user-drawn top.
            bool sourceParamApplies = sourceStartParam.HasValue && (!isTopPath || offsetBase != null);

            // The source start on an offset contour. A start on a corner enters where the corner's
            // bisector (cornerNormal) crosses the contour next to it: around an offset corner the
            // nearest point is ambiguous. The bottom of a user-drawn pair (isUserSource, offset
            // from itself) keeps the nearest point, by which its top is matched.
            double SourceStartOn(CamPolyline c)
            {
                CamVector2 sourceStart = GeometryHelper.GetPointAtGlobalParam(source, sourceStartParam.Value);
                GeometryHelper.GetClosestPointToPolyline(c, sourceStart, out double nearParam);
                // The bisector was taken at the picked point; it applies only when the source start
                // is that same corner (a cut-in point may lie on another one).
                bool atCorner = !(isUserSource && offsetBase == null) && cornerNormal.HasValue &&
                                TryGetCornerBisectorLine(source, sourceStart, config.Type, out CamVector2 startNormal, out _) &&
                                CamVector2.Dot(startNormal, cornerNormal.Value) > 0.99f;
                if (!atCorner ||
                    !TryGetIntersectionHitNearLine(c, sourceStart, sourceStart + cornerNormal.Value, nearParam, out ContourIntersectionHit cornerHit))
                {
                    return nearParam;
                }
                int count = c.NumberOfVertices;
                return c.IsClosed ? ((cornerHit.Param % count) + count) % count : cornerHit.Param;
            }

            // Start on the contour: the forced parameter, else where the lead line meets the
            // contour, else the point nearest the forced start, the source start or the target.
            double sParam;
            if (forcedStartParam.HasValue && contour.NumberOfVertices == source.NumberOfVertices)
            {
                sParam = forcedStartParam.Value;
            }
            else if (forcedContourStart.HasValue)
            {
                GeometryHelper.GetClosestPointToPolyline(contour, forcedContourStart.Value, out sParam);
            }
            else if (leadLineStart.HasValue && leadLineEnd.HasValue &&
                     TryGetIntersectionHitNearLine(contour, leadLineStart.Value, leadLineEnd.Value, contour.GetParameterAtPoint(leadLineEnd.Value), out ContourIntersectionHit leadHit))
            {
                sParam = leadHit.Param;
                usedLeadLine = true;
            }
            else if (sourceParamApplies && passIndex == 0 && !isResidual)
            {
                sParam = SourceStartOn(contour);
            }
            else
            {
                GeometryHelper.GetClosestPointToPolyline(contour, entryOverride ?? targetStart, out sParam);
            }

            // The call sites give the implicit top's direction along the contour turned to have
            // the wire on its left (reverse flipped by the side sign, or by the winding at a nil
            // offset); this contour keeps the source's orientation, so it is turned back.
            bool runReverse = reverseOverride.HasValue
                ? reverseOverride.Value ^ (Math.Abs(offset) < ExitLenConstraintTolerance
                    ? GeometryHelper.IsCounterClockwise(source)
                    : SignedPassOffset(source, config, offset) < 0)
                : reverse;
            double sDist = contour.GetDistAtParam(sParam);
            double cutLength = length;
            double fromDist;
            double toDist;
            if (contour.IsClosed)
            {
                // The tab is the last stretch the first cut reaches before returning to the stay
                // start (before it along the contour, or after it when the first cut runs
                // reversed), so it stays in one place whichever way a later pass runs. Main passes
                // leave it, residual passes cut only it. A punch keeps its tab through all main
                // passes; a die keeps it only on the first cut, whose remainder is cut after the
                // slug pause.
                bool hasTab = isResidual || config.Type == PartType.Punch || passIndex == 0;
                double sourceStay = hasTab ? GetEffectiveStayLen(source, config, sourceStartParam ?? 0.0) : 0.0;
                double stay = sourceStay * (length / Math.Max(1e-9, source.Length));
                double stayStart = sourceParamApplies ? contour.GetDistAtParam(SourceStartOn(contour)) : sDist;
                double tabStart = needReverse ? stayStart : stayStart - stay;

                // At another offset than the first pass (firstOffset), the far end of the tab is
                // that of the first pass's tab taken over by nearest point, so later and residual
                // passes leave and cut the very bridge the first cut left.
                double firstSigned = signed - SignedPassOffset(source, config, offset) + SignedPassOffset(source, config, firstOffset);
                CamPolyline first = stay > 1e-6 && Math.Abs(firstSigned - signed) > 1e-9
                    ? (Math.Abs(firstSigned) < 1e-9 ? GeometryHelper.ClonePolyline(baseContour) : GeometryHelper.OffsetPolylineRaw(baseContour, firstSigned))
                    : null;
                if (first != null && first.NumberOfVertices >= 2 && first.Length > 1e-9)
                {
                    first.IsClosed = true;
                    double firstLength = first.Length;
                    double firstStay = sourceStay * (firstLength / Math.Max(1e-9, source.Length));
                    double firstStartParam;
                    if (sourceParamApplies)
                    {
                        firstStartParam = SourceStartOn(first);
                    }
                    else
                    {
                        GeometryHelper.GetClosestPointToPolyline(first, GeometryHelper.GetPointAtGlobalParam(contour, sParam), out firstStartParam);
                    }
                    double firstFar = first.GetDistAtParam(firstStartParam) + (needReverse ? firstStay : -firstStay);
                    firstFar = ((firstFar % firstLength) + firstLength) % firstLength;
                    GeometryHelper.GetClosestPointToPolyline(contour, GeometryHelper.GetPointAtGlobalParam(first, first.GetParamAtDist(firstFar)), out double farParam);
                    double farDist = contour.GetDistAtParam(farParam);
                    double alignedStay = needReverse ? farDist - stayStart : stayStart - farDist;
                    alignedStay = ((alignedStay % length) + length) % length;
                    if (alignedStay > 1e-6 && alignedStay <= length * 0.5 + 1e-6)
                    {
                        stay = alignedStay;
                        tabStart = needReverse ? stayStart : stayStart - stay;
                    }
                }
                if (stay > 1e-6 && isResidual)
                {
                    fromDist = tabStart;
                    toDist = tabStart + stay;
                }
                else if (stay > 1e-6)
                {
                    fromDist = tabStart + stay;
                    toDist = tabStart + length;
                }
                else
                {
                    fromDist = sDist;
                    toDist = sDist + length;
                }
                cutLength = toDist - fromDist;
            }
            else
            {
                fromDist = 0.0;
                toDist = length;
            }

            if (forcedEndParam.HasValue && contour.NumberOfVertices == source.NumberOfVertices)
            {
                double forcedEnd = contour.GetDistAtParam(Math.Max(0.0, Math.Min(n, forcedEndParam.Value)));
                while (contour.IsClosed && forcedEnd <= fromDist + 1e-9) forcedEnd += length;
                toDist = Math.Min(fromDist + length, forcedEnd);
            }
            else if (forcedContourEnd.HasValue)
            {
                GeometryHelper.GetClosestPointToPolyline(contour, forcedContourEnd.Value, out double endP);
                double forcedEnd = contour.GetDistAtParam(endP);
                while (contour.IsClosed && forcedEnd <= fromDist + 1e-9) forcedEnd += length;
                toDist = Math.Min(fromDist + length, forcedEnd);
            }
            cutLength = toDist - fromDist;

            var section = new CamPolyline();
            double p0 = ParamAtDistance(fromDist);
            double p1 = ParamAtDistance(toDist);
            section.AddVertex(GeometryHelper.GetPointAtGlobalParam(contour, p0).X, GeometryHelper.GetPointAtGlobalParam(contour, p0).Y);
            if (contour.IsClosed && cutLength >= length - 1e-9)
            {
                GeometryHelper.ExtractPartialPolyline(section, contour, p0, p0 + n);
            }
            else
            {
                GeometryHelper.ExtractPartialPolyline(section, contour, p0, p1);
            }
            if (runReverse)
            {
                section = GeometryHelper.ReversePolyline(section);
            }
            if (section.NumberOfVertices < 2)
            {
                return null;
            }

            // Lead-in: from the entry (hole, lead line start or where the wire stands) through an
            // optional hole target to the contour start.
            CamVector2 cStart = section.GetPointAt(0);
            // Only the first pass comes from the threading side; later passes and residuals come
            // from where the wire stands (a hole entry is given for every pass only when each
            // pass enters from the hole).
            bool firstCut = passIndex == 0 && !isResidual;
            CamVector2? entry = holeEntryPoint ?? (firstCut ? leadSegmentStart ?? (usedLeadLine ? leadLineStart : null) : null);
            if (!entry.HasValue && CamVector2.DistanceSquared(prevPassEnd, cStart) > 1e-8f)
            {
                entry = prevPassEnd;
            }
            if (!entry.HasValue && masterLeadDir.HasValue)
            {
                entry = cStart + masterLeadDir.Value * (float)(leadLengthOverride ?? Math.Max(config.ExitLen, 1.0));
            }

            var pass = new CamPolyline { IsClosed = source.IsClosed };
            if (entry.HasValue && CamVector2.DistanceSquared(entry.Value, cStart) > 1e-8f)
            {
                pass.AddVertex(entry.Value.X, entry.Value.Y);
                if (holeLeadTarget.HasValue &&
                    CamVector2.DistanceSquared(holeLeadTarget.Value, entry.Value) > 1e-8f &&
                    CamVector2.DistanceSquared(holeLeadTarget.Value, cStart) > 1e-8f)
                {
                    pass.AddVertex(holeLeadTarget.Value.X, holeLeadTarget.Value.Y);
                }
            }
            int contourStartIndex = pass.NumberOfVertices;
            for (int i = 0; i < section.NumberOfVertices; i++)
            {
                CamVector2 p = section.GetPointAt(i);
                pass.AddVertex(p.X, p.Y, i < section.NumberOfVertices - 1 ? section.GetBulgeAt(i) : 0.0);
            }
            int contourEndIndex = pass.NumberOfVertices - 1;
            CamVector2 cEnd = pass.GetPointAt(contourEndIndex);

            // Lead-out: along the exit line (towards its arc/solve point) or back towards the
            // entry, never longer than the exit length or its limit.
            double exitLen = exitLengthOverride ?? ResolveActualExitLengthLimit(config);
            if (exitLengthLimit.HasValue) exitLen = Math.Min(exitLen, exitLengthLimit.Value);
            CamVector2? exitTarget = exitOverride;
            if (!exitTarget.HasValue && exitLineStart.HasValue && exitLineEnd.HasValue)
            {
                exitTarget = exitLineArc ?? exitLineEnd;
                // The end snaps onto the exit line only when it is already there within the hole
                // margin; a farther hit would cut into the tab.
                if (clipExitToLine && TryGetIntersectionHitNearLine(contour, exitLineStart.Value, exitLineEnd.Value, contour.GetParameterAtPoint(cEnd), out ContourIntersectionHit exitHit)
                    && CamVector2.Distance(exitHit.Point, cEnd) <= ExitLenHoleSafetyMargin)
                {
                    cEnd = exitHit.Point;
                    pass.SetPointAt(contourEndIndex, cEnd);
                }
            }
            if (!exitTarget.HasValue && entry.HasValue)
            {
                exitTarget = entry;
            }
            if (exitTarget.HasValue && exitLen > 1e-6 && (keepLeadOut || !continuesToNextPass || exitOverride.HasValue || exitLineStart.HasValue))
            {
                CamVector2 dir = exitTarget.Value - cEnd;
                double dirLen = dir.Length();
                if (dirLen > 1e-6)
                {
                    CamVector2 exitPoint = cEnd + dir / (float)dirLen * (float)Math.Min(exitLen, dirLen);
                    pass.AddVertex(exitPoint.X, exitPoint.Y);
                }
            }

            pass.ContourStartIndex = contourStartIndex;
            pass.ContourEndIndex = contourEndIndex;
            pass.ContourDirIsCCW = source.IsClosed ? (GeometryHelper.IsCounterClockwise(contour) ^ runReverse) : null;
            if (isTopPath && referenceSection != null && keepVertexPairing &&
                referenceSection.NumberOfVertices == contourEndIndex - contourStartIndex + 1 &&
                section.NumberOfVertices != referenceSection.NumberOfVertices)
            {
                Debug4AxisExit($"[TopPairing] section verts={section.NumberOfVertices} ref={referenceSection.NumberOfVertices}");
            }

            if (!bypassCornerStrategies)
            {
                // The wire runs on the offset side of the travel direction.
                bool wireLeft = ((Math.Abs(signed) > 1e-9 ? signed : SignedPassOffset(source, config, 1.0)) > 0) ^ runReverse;
                AddCornerDwellEvents(pass, config, passIndex, wireLeft, ResolveSelectedCornerTemplate());
            }

            _passOffsetContours.AddOrUpdate(pass, contour);
            startParam = contour.GetParameterAtPoint(cStart);
            endParam = contour.GetParameterAtPoint(cEnd);
            contourStart = cStart;
            contourEnd = cEnd;
            passEnd = pass.GetPointAt(pass.NumberOfVertices - 1);
            contourLength = cutLength;
            return pass;
        }

        /// <summary>
        /// Notes every contour corner whose pass strategy is on (convex corners take the external
        /// strategy, concave ones the relief), so the top pass can keep its vertices in step.
        /// </summary>
        private static void RecordCornerStrategyMeta(CamPolyline contour, JobConfig config, List<CornerStrategyMeta> meta)
        {
            if (config.ExtCornerType == CornerStrategy.None && config.IntCornerType == ReliefStrategy.None)
            {
                return;
            }

            bool ccw = GeometryHelper.IsCounterClockwise(contour);
            int n = contour.NumberOfVertices;
            for (int i = contour.IsClosed ? 0 : 1; i < (contour.IsClosed ? n : n - 1); i++)
            {
                CamVector2 prev = contour.GetPointAt((i - 1 + n) % n);
                CamVector2 cur = contour.GetPointAt(i);
                CamVector2 next = contour.GetPointAt((i + 1) % n);
                double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                if (Math.Abs(cross) < 1e-9)
                {
                    continue;
                }

                bool isOuter = (cross > 0) == ccw;
                if ((isOuter && config.ExtCornerType == CornerStrategy.None) || (!isOuter && config.IntCornerType == ReliefStrategy.None))
                {
                    continue;
                }

                meta.Add(new CornerStrategyMeta
                {
                    VertexIndex = i,
                    OriginalVertexIndex = i,
                    IsOuter = isOuter,
                    ExtStrategy = config.ExtCornerType,
                    IntStrategy = config.IntCornerType,
                    Param = i,
                    InsertedPointCount = 0,
                    WasSkipped = true
                });
            }
        }

        /// <summary>
        /// The dwell strategy is the one corner strategy the path itself carries: a corner whose
        /// template selection (by corner angle and pass) is TrueDwell gets a CornerDwell event
        /// that the NC writes as G04. The other strategies reach the controller through the corner
        /// control block of the NC (AngleStrategyPostBridge).
        /// </summary>
        private static void AddCornerDwellEvents(CamPolyline pass, JobConfig config, int passIndex, bool wireLeft, AngleStrategyConfig? template)
        {
            // The pass's outer-corner box gates it (ExtCornerType is also None when the template's
            // default is, as the editor saves it); the zones then decide per corner.
            if (template == null || !config.PassExtEnabled.ElementAtOrDefault(passIndex) || pass.ContourStartIndex < 0)
            {
                return;
            }

            int first = pass.ContourStartIndex + 1;
            int last = pass.ContourEndIndex - 1;
            for (int i = first; i <= last; i++)
            {
                CamVector2 prev = pass.GetPointAt(i - 1);
                CamVector2 cur = pass.GetPointAt(i);
                CamVector2 next = pass.GetPointAt(i + 1);
                CamVector2 d0 = cur - prev;
                CamVector2 d1 = next - cur;
                double l0 = d0.Length(), l1 = d1.Length();
                // Arc joints are not corners; only a sharp turn between straight pieces is.
                if (l0 < 1e-9 || l1 < 1e-9 || Math.Abs(pass.GetBulgeAt(i - 1)) > 1e-9 || Math.Abs(pass.GetBulgeAt(i)) > 1e-9)
                {
                    continue;
                }

                double cross = (d0.X * d1.Y) - (d0.Y * d1.X);
                double turn = Math.Abs(Math.Atan2(cross, CamVector2.Dot(d0, d1))) * 180.0 / Math.PI;
                // An outer corner of the part turns the wire away from its own side.
                bool isOuter = wireLeft ? cross < 0 : cross > 0;
                if (turn < 1.0 || !isOuter)
                {
                    continue;
                }

                // The template measures the corner itself: 0 = sharp, 180 = straight.
                AngleStrategySelection sel = AngleStrategyEvaluator.Select(180.0 - turn, template, passIndex);
                if (!sel.OuterEnabled || sel.OuterStrategy != CornerStrategy.TrueDwell || sel.OuterParam <= 1e-9)
                {
                    continue;
                }

                pass.Events.Add(new MachineEvent
                {
                    Position = cur,
                    Code = "G04X" + sel.OuterParam.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    Description = "角部驻留",
                    VertexIndex = i,
                    Reason = MachineEventReason.CornerDwell,
                    Anchor = WithVertexHint(PathAnchor.None, i)
                });
            }
        }

        /// <summary>
        /// The pass without its lead-out: vertices after the contour end are dropped.
        /// </summary>
        private static CamPolyline TrimPassLeadOutByContourEnd(CamPolyline path)
        {
            if (path == null || path.ContourEndIndex < 0 || path.ContourEndIndex >= path.NumberOfVertices - 1)
            {
                return path;
            }

            var trimmed = GeometryHelper.ClonePolyline(path);
            var rebuilt = new CamPolyline { IsClosed = path.IsClosed };
            for (int i = 0; i <= path.ContourEndIndex; i++)
            {
                CamVector2 p = trimmed.GetPointAt(i);
                rebuilt.AddVertex(p.X, p.Y, i < path.ContourEndIndex ? trimmed.GetBulgeAt(i) : 0.0);
            }
            CopyPassMarks(path, rebuilt);
            rebuilt.ControllerExitOuterPoint = null;
            return rebuilt;
        }

        private static void CopyPassMarks(CamPolyline from, CamPolyline to)
        {
            to.ContourStartIndex = from.ContourStartIndex;
            to.ContourEndIndex = Math.Min(from.ContourEndIndex, to.NumberOfVertices - 1);
            to.ContourDirIsCCW = from.ContourDirIsCCW;
            to.OpenCompIsLeft = from.OpenCompIsLeft;
            to.OpenLogicalIndex = from.OpenLogicalIndex;
            to.OpenUseLeadCondition = from.OpenUseLeadCondition;
            to.SuppressPause = from.SuppressPause;
            to.HasLocalNoCoreBody = from.HasLocalNoCoreBody;
            to.HasPreDrawnLead = from.HasPreDrawnLead;
            to.ExplicitThreadingHole = from.ExplicitThreadingHole;
            to.ExplicitCutInPoint = from.ExplicitCutInPoint;
            to.ControllerEntryOuterPoint = from.ControllerEntryOuterPoint;
            to.ControllerExitOuterPoint = from.ControllerExitOuterPoint;
            to.Events.AddRange(from.Events.Where(e => e.VertexIndex < to.NumberOfVertices));
            if (_passOffsetContours.TryGetValue(from, out CamPolyline contour))
            {
                _passOffsetContours.AddOrUpdate(to, contour);
            }
        }

        /// <summary>
        /// Pins a routed pass to its reference lines: the lead starts on the lead line start, and
        /// the lead-out ends on the baseline (its end when the final exit becomes the next lead,
        /// else the foot of the generated end on the baseline).
        /// </summary>
        private static void EnforcePassBaselineEndpoints(CamPolyline path, CamVector2? baselineStart, CamVector2? baselineEnd, CamVector2? leadStart, CamVector2? leadEnd, bool reuseFinalExitAsLead)
        {
            if (path == null || path.NumberOfVertices < 2)
            {
                return;
            }

            if (leadStart.HasValue && path.ContourStartIndex > 0)
            {
                path.SetPointAt(0, leadStart.Value);
            }

            int last = path.NumberOfVertices - 1;
            if (baselineEnd.HasValue && path.ContourEndIndex >= 0 && path.ContourEndIndex < last)
            {
                if (reuseFinalExitAsLead || !baselineStart.HasValue)
                {
                    path.SetPointAt(last, baselineEnd.Value);
                }
                else
                {
                    CamVector2 a = baselineStart.Value;
                    CamVector2 d = baselineEnd.Value - a;
                    double len2 = d.LengthSquared();
                    if (len2 > 1e-12)
                    {
                        double t = Math.Max(0.0, Math.Min(1.0, CamVector2.Dot(path.GetPointAt(last) - a, d) / len2));
                        path.SetPointAt(last, a + d * (float)t);
                    }
                }
            }
        }

        private void CaptureExitLineFromPass(ref CamVector2? exitInner, ref CamVector2? exitOuter, CamVector2 contourEnd, CamVector2 passEnd, string scope, int pass)
        {
            if (CamVector2.DistanceSquared(contourEnd, passEnd) <= 1e-8f)
            {
                return;
            }

            exitInner = contourEnd;
            exitOuter = passEnd;
            Debug4AxisExit($"[ExitCapture] scope={scope} k={pass} inner={FormatVec(contourEnd)} outer={FormatVec(passEnd)}");
        }

        /// <summary>
        /// Residual passes alternate between the lead line and the exit line: a pass enters along
        /// one and the previous pass left along the other. The previous line runs from where the
        /// previous pass ended (its free end, where this pass starts and its own exit heads) back
        /// to the contour.
        /// </summary>
        private static void ResolveResidualPassLines(
            int residualIndex,
            int residualCount,
            bool firstEntersAlongLead,
            CamVector2? leadInner,
            CamVector2? leadOuter,
            CamVector2? exitOuter,
            CamVector2? exitInner,
            out CamVector2? targetStart,
            out CamVector2? targetEnd,
            out CamVector2? prevStart,
            out CamVector2? prevEnd)
        {
            targetStart = targetEnd = prevStart = prevEnd = null;
            if (residualIndex < 0 || residualIndex >= residualCount)
            {
                return;
            }

            bool enterAlongLead = (residualIndex % 2 == 0) == firstEntersAlongLead;
            if (enterAlongLead)
            {
                targetStart = leadInner;
                targetEnd = leadOuter;
                prevStart = exitOuter;
                prevEnd = exitInner;
            }
            else
            {
                targetStart = exitOuter;
                targetEnd = exitInner;
                prevStart = leadInner;
                prevEnd = leadOuter;
            }
        }

        private static List<RefLine> BuildRefLines(
            CamVector2? leadBotInner,
            CamVector2? leadBotOuter,
            CamVector2? exitBotInner,
            CamVector2? exitBotOuter,
            CamVector2? leadTopInner,
            CamVector2? leadTopOuter,
            CamVector2? exitTopInner,
            CamVector2? exitTopOuter,
            double height)
        {
            var lines = new List<RefLine>();
            void Add(CamVector2? a, CamVector2? b, string label)
            {
                if (a.HasValue && b.HasValue && CamVector2.DistanceSquared(a.Value, b.Value) > 1e-12f)
                {
                    lines.Add(new RefLine { Start = a.Value, End = b.Value, Label = label });
                }
            }

            Add(leadBotInner, leadBotOuter, "L_in_bottom");
            Add(exitBotInner, exitBotOuter, "L_out_bottom");
            // A part without thickness has no top layer.
            if (height > 1e-9)
            {
                Add(leadTopInner, leadTopOuter, "L_in_top");
                Add(exitTopInner, exitTopOuter, "L_out_top");
            }
            return lines;
        }

        private void SetRefLinesForPart(CamPart part, List<RefLine> lines)
        {
            if (part == null)
            {
                return;
            }

            if (lines == null || lines.Count == 0)
            {
                _refLineMap.Remove(part);
            }
            else
            {
                _refLineMap[part] = lines;
            }
        }

        /// <summary>
        /// Lead and exit reference lines of the bottom and top: the lead runs from the entry point
        /// (hole or a point ExitLen off the contour on the pass side) to the contour entry, the
        /// exit from the entry back toward it. The top entry follows the fixed parameter, the
        /// explicit hole, the sync map or the nearest top point.
        /// </summary>
        private bool TryInit4AxisReferenceLines(
            CamPolyline bottom,
            CamPolyline top,
            CamVector2 startPt,
            JobConfig config,
            bool preferUserEntry,
            bool reversedClosed,
            out CamVector2? leadBotInner,
            out CamVector2? leadBotOuter,
            out CamVector2? exitBotInner,
            out CamVector2? exitBotOuter,
            out CamVector2? leadTopInner,
            out CamVector2? leadTopOuter,
            out CamVector2? exitTopInner,
            out CamVector2? exitTopOuter,
            out List<SyncLink> syncLinks,
            CamVector2? explicitHoleTopEntryPoint,
            double? fixedTopEntryParam,
            List<SyncLink> userSyncs)
        {
            leadBotInner = leadBotOuter = exitBotInner = exitBotOuter = null;
            leadTopInner = leadTopOuter = exitTopInner = exitTopOuter = null;
            syncLinks = null;
            if (bottom == null || bottom.NumberOfVertices < 2)
            {
                return false;
            }

            CamVector2 entryB = GeometryHelper.GetClosestPointToPolyline(bottom, startPt, out double entryParam);
            if (TrySnapStartToCornerIntersection(bottom, bottom, startPt, entryParam, out double snapped, out CamVector2 snappedPoint))
            {
                entryParam = snapped;
                entryB = snappedPoint;
            }

            double leadLength = Math.Max(config.ExitLen, 1.0);
            CamVector2 innerB;
            if (preferUserEntry || CamVector2.Distance(entryB, startPt) > 1e-4)
            {
                innerB = startPt;
            }
            else
            {
                CamVector2 normal = bottom.GetNormalAtParam(entryParam);
                if (normal.LengthSquared() < 1e-12) return false;
                normal = CamVector2.Normalize(normal);
                // The side test uses a probe: the lead stands outside a punch and inside a die.
                CamVector2 probe = entryB + normal * 0.01f;
                bool probeInside = bottom.IsClosed && GeometryHelper.IsPointInsidePolyline(bottom, probe);
                bool wantInside = config.Type == PartType.Die;
                if (bottom.IsClosed && probeInside != wantInside) normal = -normal;
                innerB = entryB + normal * (float)leadLength;
            }
            if (CamVector2.DistanceSquared(innerB, entryB) <= 1e-12f)
            {
                return false;
            }

            double exitLen = Math.Min(ResolveActualExitLengthLimit(config), CamVector2.Distance(innerB, entryB));
            CamVector2 exitDirB = CamVector2.Normalize(innerB - entryB);
            leadBotInner = innerB;
            leadBotOuter = entryB;
            exitBotInner = entryB;
            exitBotOuter = entryB + exitDirB * (float)Math.Max(exitLen, 1e-3);

            if (top != null && top.NumberOfVertices >= 2)
            {
                CamVector2 entryT;
                if (fixedTopEntryParam.HasValue)
                {
                    entryT = GeometryHelper.GetPointAtGlobalParam(top, fixedTopEntryParam.Value);
                }
                else if (userSyncs != null && userSyncs.Count >= 2 &&
                         TryGetContourRangeOrWhole(bottom, out int bs, out int be) && TryGetContourRangeOrWhole(top, out int ts, out int te) &&
                         TryBuildRuntimeSyncMapContext(bottom, top, userSyncs, bottom.IsClosed && top.IsClosed, bs, be, ts, te, out RuntimeSyncMapContext map) &&
                         TryMapRuntimeSyncParam(map, entryParam, out double topParam, out _))
                {
                    entryT = GeometryHelper.GetPointAtGlobalParam(top, topParam);
                }
                else
                {
                    entryT = GeometryHelper.GetClosestPointToPolyline(top, entryB, out _);
                }

                CamVector2 innerT = explicitHoleTopEntryPoint ?? (entryT + (innerB - entryB));
                leadTopInner = innerT;
                leadTopOuter = entryT;
                exitTopInner = entryT;
                CamVector2 exitDirT = innerT - entryT;
                exitTopOuter = exitDirT.LengthSquared() > 1e-12f
                    ? entryT + CamVector2.Normalize(exitDirT) * (float)Math.Max(exitLen, 1e-3)
                    : entryT + exitDirB * (float)Math.Max(exitLen, 1e-3);

                if ((userSyncs == null || userSyncs.Count == 0) && bottom.IsClosed && top.IsClosed &&
                    bottom.NumberOfVertices == top.NumberOfVertices)
                {
                    syncLinks = BuildRuntimeDefaultSyncLines(bottom, top, true);
                }
            }

            Debug4AxisExit($"[RefInit] reversedClosed={reversedClosed} entry={FormatVec(entryB)} inner={FormatVec(innerB)}");
            return true;
        }

        private static bool TryGetContourRangeOrWhole(CamPolyline path, out int start, out int end)
        {
            if (TryGetContourRange(path, out start, out end))
            {
                return true;
            }

            start = 0;
            end = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            return end > start;
        }

        /// <summary>
        /// The lead direction at the start: from the contour foot toward the start point when the
        /// start lies off the contour, else the outward (punch) or inward (die) normal there.
        /// </summary>
        private static bool TryComputeMasterLeadDir(CamPolyline ent, CamVector2 startPt, PartType type, out CamVector2 dir)
        {
            dir = CamVector2.Zero;
            if (ent == null || ent.NumberOfVertices < 2)
            {
                return false;
            }

            CamVector2 foot = GeometryHelper.GetClosestPointToPolyline(ent, startPt, out double param);
            CamVector2 away = startPt - foot;
            if (away.LengthSquared() > 1e-8f)
            {
                dir = CamVector2.Normalize(away);
                return true;
            }

            CamVector2 normal = ent.GetNormalAtParam(param);
            if (normal.LengthSquared() < 1e-12f || !ent.IsClosed)
            {
                return false;
            }

            normal = CamVector2.Normalize(normal);
            bool inside = GeometryHelper.IsPointInsidePolyline(ent, foot + normal * 0.01f);
            dir = inside == (type == PartType.Die) ? normal : -normal;
            return true;
        }

        /// <summary>
        /// At a sharp vertex near the point, the bisector of the corner: Normal points to the lead
        /// side (outside a punch, inside a die), Up along the bisector's perpendicular.
        /// </summary>
        private static bool TryGetCornerBisectorLine(CamPolyline ent, CamVector2 point, PartType type, out CamVector2 normal, out CamVector2 up)
        {
            normal = CamVector2.Zero;
            up = CamVector2.Zero;
            if (ent == null || ent.NumberOfVertices < 3)
            {
                return false;
            }

            int n = ent.NumberOfVertices;
            GeometryHelper.GetClosestPointToPolyline(ent, point, out double param);
            int vertex = (int)Math.Round(param);
            if (Math.Abs(param - vertex) > 1e-3 || (!ent.IsClosed && (vertex <= 0 || vertex >= n - 1)))
            {
                return false;
            }

            vertex = ((vertex % n) + n) % n;
            CamVector2 tin = ent.GetTangentAtParam(Math.Max(0.0, vertex - 1e-4));
            CamVector2 tout = ent.GetTangentAtParam(vertex + 1e-4);
            if (tin.LengthSquared() < 1e-12f || tout.LengthSquared() < 1e-12f)
            {
                return false;
            }

            tin = CamVector2.Normalize(tin);
            tout = CamVector2.Normalize(tout);
            if (CamVector2.Dot(tin, tout) > 0.999)
            {
                return false;
            }

            CamVector2 bisector = tout - tin;
            if (bisector.LengthSquared() < 1e-12f)
            {
                bisector = new CamVector2(-tin.Y, tin.X);
            }
            bisector = CamVector2.Normalize(bisector);
            CamVector2 corner = ent.GetPointAt(vertex);
            bool inside = ent.IsClosed && GeometryHelper.IsPointInsidePolyline(ent, corner + bisector * 0.01f);
            normal = inside == (type == PartType.Die) ? bisector : -bisector;
            up = new CamVector2(-normal.Y, normal.X);
            return true;
        }

        /// <summary>
        /// Snaps a start parameter to the vertex (corner) of the contour when the pick lies within
        /// 1% of a segment of it.
        /// </summary>
        private static bool TrySnapStartToCornerIntersection(CamPolyline contour, CamPolyline reference, CamVector2 pick, double param, out double snappedParam, out CamVector2 snappedPoint)
        {
            snappedParam = param;
            snappedPoint = CamVector2.Zero;
            if (contour == null || reference == null || contour.NumberOfVertices < 2)
            {
                return false;
            }

            int n = contour.NumberOfVertices;
            int vertex = (int)Math.Round(param);
            if (!contour.IsClosed && (vertex < 0 || vertex > n - 1))
            {
                return false;
            }

            CamVector2 corner = contour.GetPointAt(((vertex % n) + n) % n);
            int seg = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(param)));
            double segLen = GeometryHelper.GetSegmentLength(contour.GetPointAt(seg), contour.GetPointAt((seg + 1) % n), contour.GetBulgeAt(seg));
            if (Math.Abs(param - vertex) <= 1e-9 || CamVector2.Distance(GeometryHelper.GetPointAtGlobalParam(contour, param), corner) > Math.Max(1e-4, segLen * 0.01))
            {
                return false;
            }

            snappedParam = contour.IsClosed ? ((vertex % n) + n) % n : vertex;
            snappedPoint = corner;
            return true;
        }

        /// <summary>
        /// The first lead vertex after the hole on a pass that starts at the hole: the corner of
        /// a two-part lead, or the contour start.
        /// </summary>
        private static CamVector2? GetHoleLeadTargetFromPass(CamPolyline pass, CamVector2? holeEntryPoint)
        {
            if (pass == null || !holeEntryPoint.HasValue || pass.ContourStartIndex < 1 || pass.NumberOfVertices < 2)
            {
                return null;
            }

            if (CamVector2.DistanceSquared(pass.GetPointAt(0), holeEntryPoint.Value) > 1e-8f)
            {
                return null;
            }

            return pass.GetPointAt(1);
        }

        /// <summary>
        /// Keeps the last straight segment before the contour end when dropping it would turn
        /// the path back on itself (the two segments fold back by more than 90 degrees) or when it
        /// is an arc.
        /// </summary>
        private static bool ShouldKeepIntersectionSegmentStart(CamVector2 before, CamVector2 start, CamVector2 end, double bulge)
        {
            if (Math.Abs(bulge) > 1e-6)
            {
                return true;
            }

            CamVector2 a = start - before;
            CamVector2 b = end - start;
            if (a.LengthSquared() < 1e-12f || b.LengthSquared() < 1e-12f)
            {
                return false;
            }

            return CamVector2.Dot(CamVector2.Normalize(a), CamVector2.Normalize(b)) < 0.0;
        }

        /// <summary>
        /// Makes the top lead-out end where the bottom one does (a vertical wire at the exit),
        /// or, for a tangent exit, at the top contour end moved by the bottom exit vector.
        /// Returns the new top pass end.
        /// </summary>
        private static CamVector2 AlignTopExitToBottom(CamPolyline topPath, CamVector2 bottomLast, CamVector2 topContourEnd, CamVector2? tangentExitAnchor)
        {
            if (topPath == null || topPath.NumberOfVertices == 0)
            {
                return bottomLast;
            }

            int last = topPath.NumberOfVertices - 1;
            CamVector2 target = tangentExitAnchor.HasValue ? topContourEnd + (bottomLast - tangentExitAnchor.Value) : bottomLast;
            if (topPath.ContourEndIndex >= 0 && topPath.ContourEndIndex < last)
            {
                topPath.SetPointAt(last, target);
            }
            else
            {
                topPath.AddVertex(target.X, target.Y);
            }
            return topPath.GetPointAt(topPath.NumberOfVertices - 1);
        }

        /// <summary>
        /// An explicit die top skim can lose its last contour vertex against the bottom one; the
        /// vertex is restored from the top contour end so the top keeps the bottom's count.
        /// </summary>
        private static CamPolyline TryRestoreExplicitTopSkimExitOffsetTail(CamPolyline bottomPath, CamPolyline topPath, CamVector2 bottomContourEnd, out CamVector2 restoredTopContourEnd)
        {
            restoredTopContourEnd = CamVector2.Zero;
            if (bottomPath == null || topPath == null || topPath.ContourEndIndex < 1 || bottomPath.ContourEndIndex < 1)
            {
                return null;
            }

            int topCe = topPath.ContourEndIndex;
            CamVector2 bottomPrev = bottomPath.GetPointAt(bottomPath.ContourEndIndex - 1);
            CamVector2 topEnd = topPath.GetPointAt(topCe);
            // The tail is the bottom's last contour step carried over to the top.
            CamVector2 tail = topEnd + (bottomContourEnd - bottomPrev);
            var restored = new CamPolyline { IsClosed = topPath.IsClosed };
            for (int i = 0; i < topPath.NumberOfVertices; i++)
            {
                CamVector2 p = topPath.GetPointAt(i);
                restored.AddVertex(p.X, p.Y, topPath.GetBulgeAt(i));
                if (i == topCe)
                {
                    restored.SetBulgeAt(restored.NumberOfVertices - 1, 0.0);
                    restored.AddVertex(tail.X, tail.Y);
                }
            }
            CopyPassMarks(topPath, restored);
            restored.ContourEndIndex = topCe + 1;
            restoredTopContourEnd = tail;
            return restored;
        }

        /// <summary>
        /// Intersections of the infinite line with each contour segment as (param, point).
        /// </summary>
        private static List<ContourIntersectionHit> CollectLineHits(CamPolyline contour, CamVector2 a, CamVector2 b)
        {
            var hits = new List<ContourIntersectionHit>();
            if (contour == null || contour.NumberOfVertices < 2 || CamVector2.DistanceSquared(a, b) < 1e-12f)
            {
                return hits;
            }

            int n = contour.NumberOfVertices;
            int segCount = contour.IsClosed ? n : n - 1;
            for (int i = 0; i < segCount; i++)
            {
                CamVector2 p1 = contour.GetPointAt(i);
                CamVector2 p2 = contour.GetPointAt((i + 1) % n);
                double bulge = contour.GetBulgeAt(i);
                foreach (CamVector2 pt in GeometryHelper.GetSegmentLineIntersections(p1, p2, bulge, a, b))
                {
                    double t = GeometryHelper.GetParamOnSegment(p1, p2, bulge, pt);
                    hits.Add(new ContourIntersectionHit(i + Math.Max(0.0, Math.Min(1.0, t)), pt));
                }
            }
            return hits;
        }

        private static double ParamDistance(CamPolyline contour, double a, double b)
        {
            double d = Math.Abs(a - b);
            if (contour.IsClosed)
            {
                int n = contour.NumberOfVertices;
                d %= n;
                d = Math.Min(d, n - d);
            }
            return d;
        }

        /// <summary>
        /// Param nearest the seed in the seed's lap, so an unwrapped seed gets an unwrapped hit.
        /// </summary>
        private static double LiftToSeedLap(CamPolyline contour, double param, double seed)
        {
            if (!contour.IsClosed)
            {
                return param;
            }

            int n = contour.NumberOfVertices;
            return param + Math.Round((seed - param) / n) * n;
        }

        private static bool TryPickHit(CamPolyline contour, IEnumerable<ContourIntersectionHit> hits, double seed, out ContourIntersectionHit hit)
        {
            hit = default;
            bool found = false;
            double best = double.MaxValue;
            foreach (var h in hits)
            {
                double d = ParamDistance(contour, h.Param, seed);
                if (d < best)
                {
                    best = d;
                    hit = new ContourIntersectionHit(LiftToSeedLap(contour, h.Param, seed), h.Point);
                    found = true;
                }
            }
            return found;
        }

        private static bool TryGetIntersectionHitNearLine(CamPolyline contour, CamVector2 lineStart, CamVector2 lineEnd, double seedParam, out ContourIntersectionHit hit)
        {
            return TryGetIntersectionHitNearLine(contour, lineStart, lineEnd, seedParam, null, out hit);
        }

        /// <summary>
        /// Where the line through the two points meets the contour, nearest the seed parameter;
        /// with a range, only hits within that distance of the line start count.
        /// </summary>
        private static bool TryGetIntersectionHitNearLine(CamPolyline contour, CamVector2 lineStart, CamVector2 lineEnd, double seedParam, double? maxRange, out ContourIntersectionHit hit)
        {
            var hits = CollectLineHits(contour, lineStart, lineEnd)
                .Where(h => !maxRange.HasValue || CamVector2.Distance(h.Point, lineStart) <= maxRange.Value + 1e-6);
            return TryPickHit(contour, hits, seedParam, out hit);
        }

        private static bool TryGetIntersectionHitNearRay(CamPolyline contour, CamVector2 origin, CamVector2 direction, double seedParam, out ContourIntersectionHit hit)
        {
            return TryGetIntersectionHitNearRay(contour, origin, direction, seedParam, null, out hit);
        }

        /// <summary>
        /// Like the line search, but only hits ahead of the origin along the direction count.
        /// </summary>
        private static bool TryGetIntersectionHitNearRay(CamPolyline contour, CamVector2 origin, CamVector2 direction, double seedParam, double? maxRange, out ContourIntersectionHit hit)
        {
            hit = default;
            if (direction.LengthSquared() < 1e-12f)
            {
                return false;
            }

            CamVector2 dir = CamVector2.Normalize(direction);
            var hits = CollectLineHits(contour, origin, origin + dir)
                .Where(h =>
                {
                    double along = CamVector2.Dot(h.Point - origin, dir);
                    return along >= -1e-6 && (!maxRange.HasValue || along <= maxRange.Value + 1e-6);
                });
            return TryPickHit(contour, hits, seedParam, out hit);
        }

        /// <summary>
        /// Param where the line meets the contour nearest the seed, -1 when it does not.
        /// </summary>
        private static double GetIntersectionParamNearLine(CamPolyline contour, CamVector2 a, CamVector2 b, double seedParam)
        {
            return TryGetIntersectionHitNearLine(contour, a, b, seedParam, out ContourIntersectionHit hit) ? hit.Param : -1.0;
        }

        /// <summary>
        /// Like GetIntersectionParamNearLine, but only hits where the contour runs along the given
        /// direction (tangent dot direction at least minDot) count.
        /// </summary>
        private static double GetIntersectionParamNearLineWithDir(CamPolyline contour, CamVector2 a, CamVector2 b, double seedParam, CamVector2 direction, double minDot)
        {
            if (direction.LengthSquared() < 1e-12f)
            {
                return GetIntersectionParamNearLine(contour, a, b, seedParam);
            }

            CamVector2 dir = CamVector2.Normalize(direction);
            var hits = CollectLineHits(contour, a, b).Where(h =>
            {
                CamVector2 t = contour.GetTangentAtParam(h.Param);
                return t.LengthSquared() > 1e-12f && CamVector2.Dot(CamVector2.Normalize(t), dir) >= minDot;
            });
            return TryPickHit(contour, hits, seedParam, out ContourIntersectionHit hit) ? hit.Param : -1.0;
        }

        /// <summary>
        /// Intersection of the two infinite lines through (a1, a2) and (b1, b2); null when they
        /// are parallel.
        /// </summary>
        private static CamVector2? TryIntersectLines(CamVector2 a1, CamVector2 a2, CamVector2 b1, CamVector2 b2)
        {
            return GeometryHelper.TryIntersectRayRay(a1, a2 - a1, b1, b2 - b1, out CamVector2 hit) ? hit : null;
        }
    }
}

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Open contours go through the open generator, which serves every open lead mode.
        /// </summary>
        private CamPart GenerateOpenPart(CamPolyline ent, JobConfig config, bool reverse, bool baseLeft, CamVector2 startPt, bool isHole)
        {
            if (ent == null || ent.IsClosed || ent.NumberOfVertices < 2 || config == null)
            {
                return null;
            }

            CamPart part = GenerateOpenPartTangent(ent, config.Clone(), reverse, baseLeft, startPt, isHole);
            if (part != null && isHole)
            {
                part.ThreadingHolePoint = startPt;
            }
            return part;
        }

        /// <summary>
        /// Without cutoff and finish cut an open contour has no residual pass, so nothing may stay
        /// uncut: the stay length goes to 0 and the anti-drop pause with it.
        /// </summary>
        private static void NormalizeOpenConfigForNoResidual(JobConfig config)
        {
            if (!config.CutoffEnabled && !config.UseFinishCut)
            {
                config.StayLen = 0.0;
                config.AntiDropEnabled = false;
            }
        }

        private static CamPolyline OffsetOpenContour(CamPolyline baseSegment, double offset, bool baseIsLeft)
        {
            double signed = baseIsLeft ? Math.Abs(offset) : -Math.Abs(offset);
            CamPolyline result = Math.Abs(signed) < 1e-9
                ? GeometryHelper.ClonePolyline(baseSegment)
                : NcGenerator.OffsetPolylineSharp(baseSegment, signed, closeGaps: false, clearSourceMarks: true);
            if (result != null)
            {
                result.IsClosed = false;
            }
            return result ?? new CamPolyline();
        }

        private double ResolveLeadLength(JobConfig config)
        {
            return TxtLeadLen != null && double.TryParse(TxtLeadLen.Text, out double lead) && lead > 1e-6
                ? lead
                : Math.Max(ResolveActualExitLengthLimit(config), 1.0);
        }

        /// <summary>
        /// One open pass on the offset contour between two distances: a lead-in by the lead mode
        /// (or from the hole/override), the section with an optional pause vertex, and a
        /// lead-out by the same mode.
        /// </summary>
        private CamPolyline BuildOpenPassSegment(
            CamPolyline compPoly,
            JobConfig config,
            int passIndex,
            bool compIsLeft,
            double startDist,
            double endDist,
            bool leadIn,
            bool exit,
            double? pauseDist,
            CamVector2? forceStart,
            CamVector2? forceEnd,
            CamVector2? prevTangent,
            CamVector2? leadMatchTangent,
            OpenLeadMode effMode,
            OpenLeadMode configMode,
            CamVector2? leadInOverride,
            double leadExtraShift,
            CamVector2? pauseCompPoint,
            CamVector2? holeEntryAnchor)
        {
            if (compPoly == null || compPoly.NumberOfVertices < 2 || endDist - startDist <= 1e-6)
            {
                return null;
            }

            double ps = compPoly.GetParamAtDist(startDist);
            double pe = compPoly.GetParamAtDist(endDist);
            double? pp = pauseDist.HasValue && pauseDist.Value > startDist + 1e-6 && pauseDist.Value < endDist - 1e-6
                ? compPoly.GetParamAtDist(pauseDist.Value)
                : (double?)null;
            var section = new CamPolyline();
            CamVector2 s = forceStart ?? GeometryHelper.GetPointAtGlobalParam(compPoly, ps);
            section.AddVertex(s.X, s.Y);
            int pauseIndex = -1;
            if (pp.HasValue)
            {
                GeometryHelper.ExtractPartialPolyline(section, compPoly, ps, pp.Value);
                pauseIndex = section.NumberOfVertices - 1;
                if (pauseCompPoint.HasValue) section.SetPointAt(pauseIndex, pauseCompPoint.Value);
                GeometryHelper.ExtractPartialPolyline(section, compPoly, pp.Value, pe);
            }
            else
            {
                GeometryHelper.ExtractPartialPolyline(section, compPoly, ps, pe);
            }
            if (forceEnd.HasValue)
            {
                section.SetPointAt(section.NumberOfVertices - 1, forceEnd.Value);
            }
            if (section.NumberOfVertices < 2)
            {
                return null;
            }

            CamVector2 SideNormal(CamVector2 tangent) => compIsLeft ? new CamVector2(-tangent.Y, tangent.X) : new CamVector2(tangent.Y, -tangent.X);
            CamVector2 Unit(CamVector2 v, CamVector2 fallback) => v.LengthSquared() > 1e-12f ? CamVector2.Normalize(v) : fallback;

            var pass = new CamPolyline { IsClosed = false };
            CamVector2 start = section.GetPointAt(0);
            CamVector2 tStart = Unit(leadMatchTangent ?? prevTangent ?? compPoly.GetTangentAtParam(ps), CamVector2.UnitX);
            CamVector2 nStart = SideNormal(tStart);
            double leadLen = ResolveLeadLength(config);
            if (leadIn)
            {
                CamVector2? entry = holeEntryAnchor ?? leadInOverride;
                if (!entry.HasValue && effMode == OpenLeadMode.ArcEntry)
                {
                    double r = Math.Max(1e-3, leadLen * 0.5);
                    CamVector2 center = start + nStart * (float)r;
                    CamVector2 arcStart = center - tStart * (float)r;
                    CamVector2 lineStart = arcStart + nStart * (float)(r + leadExtraShift);
                    pass.AddVertex(lineStart.X, lineStart.Y);
                    pass.AddVertex(arcStart.X, arcStart.Y, ComputeArcBulge(arcStart, start, center));
                }
                else
                {
                    if (!entry.HasValue)
                    {
                        entry = effMode == OpenLeadMode.TangentExtension
                            ? start - tStart * (float)leadLen
                            : start + nStart * (float)leadLen;
                    }
                    CamVector2 e = entry.Value + nStart * (float)leadExtraShift;
                    if (CamVector2.DistanceSquared(e, start) > 1e-10f)
                    {
                        pass.AddVertex(e.X, e.Y);
                    }
                }
            }

            int contourStart = pass.NumberOfVertices;
            for (int i = 0; i < section.NumberOfVertices; i++)
            {
                CamVector2 p = section.GetPointAt(i);
                pass.AddVertex(p.X, p.Y, i < section.NumberOfVertices - 1 ? section.GetBulgeAt(i) : 0.0);
            }
            int contourEnd = pass.NumberOfVertices - 1;

            double exitLen = ResolveActualExitLengthLimit(config);
            if (exit && exitLen > 1e-6)
            {
                CamVector2 end = pass.GetPointAt(contourEnd);
                CamVector2 tEnd = Unit(compPoly.GetTangentAtParam(Math.Max(0.0, pe - 1e-3)), tStart);
                CamVector2 nEnd = SideNormal(tEnd);
                if (effMode == OpenLeadMode.ArcEntry)
                {
                    double r = exitLen;
                    CamVector2 center = end + nEnd * (float)r;
                    CamVector2 arcEnd = center + tEnd * (float)r;
                    pass.SetBulgeAt(contourEnd, ComputeArcBulge(end, arcEnd, center));
                    pass.AddVertex(arcEnd.X, arcEnd.Y);
                }
                else
                {
                    CamVector2 exitPoint = effMode == OpenLeadMode.TangentExtension ? end + tEnd * (float)exitLen : end + nEnd * (float)exitLen;
                    pass.AddVertex(exitPoint.X, exitPoint.Y);
                }
            }

            pass.ContourStartIndex = contourStart;
            pass.ContourEndIndex = contourEnd;
            pass.OpenPauseIndex = pauseIndex >= 0 ? pauseIndex + contourStart : -1;
            pass.OpenCompIsLeft = compIsLeft;
            pass.OpenLogicalIndex = passIndex;
            return pass;
        }

        /// <summary>
        /// Joins a reciprocating pass to where the previous pass ended: the link leaves along the
        /// previous end tangent for a short stretch, then runs to this pass's first vertex.
        /// </summary>
        private static void PrependOpenLink(CamPolyline pass, CamVector2 previousEnd, CamVector2? previousTangent)
        {
            if (pass == null || pass.NumberOfVertices == 0 || CamVector2.DistanceSquared(pass.GetPointAt(0), previousEnd) <= 1e-10f)
            {
                return;
            }

            var vertices = new List<(CamVector2 Point, double Bulge)> { (previousEnd, 0.0) };
            double gap = CamVector2.Distance(pass.GetPointAt(0), previousEnd);
            if (previousTangent.HasValue && gap > 1e-3)
            {
                CamVector2 run = previousEnd + previousTangent.Value * (float)Math.Min(0.1, gap * 0.5);
                vertices.Add((run, 0.0));
            }
            int shift = vertices.Count;
            for (int i = 0; i < pass.NumberOfVertices; i++)
            {
                vertices.Add((pass.GetPointAt(i), pass.GetBulgeAt(i)));
            }

            int contourStart = pass.ContourStartIndex + shift;
            int contourEnd = pass.ContourEndIndex + shift;
            int pause = pass.OpenPauseIndex >= 0 ? pass.OpenPauseIndex + shift : -1;
            RebuildPolylineInPlace(pass, vertices, contourStart, contourEnd, pause, -1, old => old + shift);
        }

        /// <summary>
        /// The contour span of a pass (no lead-in, no lead-out) as a new polyline in the same
        /// direction; the caller reverses it to retrace the pass.
        /// </summary>
        private static CamPolyline CopyContourSpan(CamPolyline pass)
        {
            if (pass == null || pass.NumberOfVertices < 2)
            {
                return null;
            }

            int from = Math.Max(0, pass.ContourStartIndex);
            int to = pass.ContourEndIndex >= from ? pass.ContourEndIndex : pass.NumberOfVertices - 1;
            var span = new CamPolyline { IsClosed = false };
            for (int i = from; i <= to; i++)
            {
                CamVector2 p = pass.GetPointAt(i);
                span.AddVertex(p.X, p.Y, i < to ? pass.GetBulgeAt(i) : 0.0);
            }
            span.ContourStartIndex = 0;
            span.ContourEndIndex = span.NumberOfVertices - 1;
            return span;
        }

        /// <summary>
        /// Largest arc radius for a lead at the base parameter: half the clearance to the base
        /// vertices away from the point (so the arc cannot reach the contour), at most 2 mm.
        /// </summary>
        private static double ComputeSmartArcRadius(CamPolyline baseSegment, double param, bool atStart)
        {
            if (baseSegment == null || baseSegment.NumberOfVertices < 2)
            {
                return 0.0;
            }

            CamVector2 point = GeometryHelper.GetPointAtGlobalParam(baseSegment, param);
            int seg = Math.Max(0, Math.Min(baseSegment.NumberOfVertices - 2, (int)Math.Floor(param)));
            double clearance = double.MaxValue;
            for (int i = 0; i < baseSegment.NumberOfVertices; i++)
            {
                // The vertices of the segment holding the point are its own, not obstacles.
                if (i == seg || i == seg + 1 || (atStart && i == 0)) continue;
                clearance = Math.Min(clearance, CamVector2.Distance(point, baseSegment.GetPointAt(i)));
            }
            if (clearance == double.MaxValue)
            {
                clearance = baseSegment.Length;
            }
            return Math.Min(2.0, clearance * 0.5);
        }

        /// <summary>
        /// Bulge of the arc from start to end around center, turning the short way.
        /// </summary>
        private static double ComputeArcBulge(CamVector2 start, CamVector2 end, CamVector2 center)
        {
            double cross = (start.X - center.X) * (double)(end.Y - center.Y) - (start.Y - center.Y) * (double)(end.X - center.X);
            return GeometryHelper.BulgeForArc(center, start, end, cross > 0);
        }

        /// <summary>
        /// The open part from its passes. A tapered open part gets a top: each pass moved sideways
        /// by Height·tan(Taper) toward the base side, and the base likewise as top source.
        /// </summary>
        private CamPart AssembleOpenCamPart(List<CamPolyline> passes, JobConfig config, bool baseIsLeft, int? antiDropPassIndex, CamPolyline baseSegment)
        {
            List<CamPolyline> tops = null;
            CamPolyline sourceTop = null;
            if (Math.Abs(config.Taper) > 0.0001)
            {
                double shift = config.Height * Math.Tan(config.Taper * Math.PI / 180.0) * (baseIsLeft ? 1.0 : -1.0);
                tops = new List<CamPolyline>();
                foreach (var pass in passes)
                {
                    CamPolyline top = NcGenerator.OffsetPolylineSharp(pass, shift, closeGaps: false, clearSourceMarks: true);
                    if (top == null || top.NumberOfVertices != pass.NumberOfVertices)
                    {
                        tops = null;
                        break;
                    }
                    CopyPassMarks(pass, top);
                    tops.Add(top);
                }
                sourceTop = NcGenerator.OffsetPolylineSharp(baseSegment, shift, closeGaps: false, clearSourceMarks: true);
            }

            var part = new CamPart(passes, config, tops)
            {
                AntiDropPassIndex = antiDropPassIndex,
                TaperAngle = config.Taper,
                UseTaperComp = config.UseTaperComp,
                TaperCompValue = config.TaperCompValue,
                Height = config.Height
            };
            if (tops != null)
            {
                part.SourceTop = sourceTop;
            }
            return part;
        }

        /// <summary>
        /// Replaces the vertices and pass indices of a path in place; its events move with their
        /// vertices (map), or to the fallback vertex, or are dropped.
        /// </summary>
        private static void RebuildPolylineInPlace(
            CamPolyline path,
            List<(CamVector2 Point, double Bulge)> vertices,
            int contourStart,
            int contourEnd,
            int openPauseIndex,
            int fallbackEventVertex,
            Func<int, int?> mapOldVertex)
        {
            path.Clear();
            foreach (var (point, bulge) in vertices)
            {
                path.AddVertex(point.X, point.Y, bulge);
            }
            path.ContourStartIndex = contourStart;
            path.ContourEndIndex = contourEnd;
            path.OpenPauseIndex = openPauseIndex;

            for (int i = path.Events.Count - 1; i >= 0; i--)
            {
                MachineEvent ev = path.Events[i];
                if (ev.VertexIndex < 0)
                {
                    continue;
                }

                int? mapped = mapOldVertex?.Invoke(ev.VertexIndex);
                int target = mapped ?? fallbackEventVertex;
                if (target < 0 || target >= path.NumberOfVertices)
                {
                    path.Events.RemoveAt(i);
                    continue;
                }

                ev.VertexIndex = target;
                ev.Position = path.GetPointAt(target);
                if (ev.Anchor.VertexHint.HasValue)
                {
                    ev.Anchor = WithVertexHint(ev.Anchor, target);
                }
            }
        }
    }
}

/*
 * Works out how the offset copies of two neighbouring polyline segments meet at each corner, and
 * recomputes the bulges of offset arcs. ResolveOffsetCorner tries four methods in turn: the
 * crossing points of the two offset circles, a retry for nearly tangent circles, a crossing of the
 * segment tangent rays, and finally a gap left for a round join. The other helpers share one
 * OffsetBuildState passed by reference. Its per-vertex arrays record each corner's incoming and
 * outgoing offset points, whether those points are valid, and whether a round join closes the
 * corner. TryApplyBridgeJoin needs corners that have already collapsed to a single point and uses
 * TryGetCornerOffsetPoints and ComputeCornerRoundBulge to turn them into round joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CalneDex
{
    public static partial class GeometryHelper
    {
        private sealed class FitSegmentGroup
        {
            public System.Collections.Generic.List<int> SegmentIndices { get; } = new System.Collections.Generic.List<int>();
        }

        // Unified resolve (Step1/2/3/4) for offset corner intersection.
        internal static bool ResolveOffsetCorner(int idx, CamVector2 pCurr, CamVector2 inCenter, double inRadius, CamVector2 inStart, double inSweep, CamVector2 inEnd,
            bool inCcw, CamVector2 outCenter, double outRadius, CamVector2 outStart, double outSweep, CamVector2 outEnd, bool outCcw,
            CamVector2 vInLocal, CamVector2 vOutLocal, double nearTangentCosLocal, double trimLimitLocal,
            bool allowBackwardLocal, bool allowBridgeJoinLocal, bool preferBridgeJoinLocal,
            out CamVector2 best, out bool useTangentBridge, out CamVector2 pairInLocal, out CamVector2 pairOutLocal)
        {
            // Every path returns true, so callers tell the outcomes apart by the outputs.
            // useTangentBridge marks the tangent-ray result, and only the fallback sets the pair
            // to two separate points, inEnd and outStart. All outputs start at the origin so they
            // are assigned before any early return.
            best = new CamVector2(0, 0);
            useTangentBridge = false;
            pairInLocal = new CamVector2(0, 0);
            pairOutLocal = new CamVector2(0, 0);

            // Set when the near-tangent retry fails, so the tangent-ray step is skipped and the
            // corner goes straight to the round-join fallback.
            bool skipTangentBridge = false;

            // Exact crossings with zero tolerance. Both candidates share best and bestDist, so the
            // second replaces the first only if TryPromoteCandidate promotes it.
            if (TryGetCircleCircleIntersections(inCenter, inRadius, outCenter, outRadius, 0.0, out var i1, out var i2))
            {
                double bestDist = double.PositiveInfinity;
                bool hit = false;
                hit |= TryAcceptCandidate(i1, true, false, false, ref best, ref bestDist);
                hit |= TryAcceptCandidate(i2, true, false, false, ref best, ref bestDist);
                LogOffsetDiagnostic($"[OffsetAA] i={idx} step=1 hasInt=True c1={FormatCandidate(pCurr, i1, trimLimitLocal)} c2={FormatCandidate(pCurr, i2, trimLimitLocal)} ok={hit}");
                if (hit)
                {
                    pairInLocal = best;
                    pairOutLocal = best;
                    LogOffsetDiagnostic($"[OffsetAA-RESOLVE] i={idx} result=hit step=1 best={FormatPoint(best)}");
                    return true;
                }

                // Relaxed pass with bestDist reset. The point may lie past the arcs within
                // IsOnArcWithExtension's margin, and the direction check is skipped.
                bestDist = double.PositiveInfinity;
                bool extendedHit = false;
                extendedHit |= TryAcceptCandidate(i1, false, true, true, ref best, ref bestDist);
                extendedHit |= TryAcceptCandidate(i2, false, true, true, ref best, ref bestDist);
                LogOffsetDiagnostic($"[OffsetAA] i={idx} step=1-relaxed hasInt=True c1={FormatCandidate(pCurr, i1, trimLimitLocal)} c2={FormatCandidate(pCurr, i2, trimLimitLocal)} ok={extendedHit}");
                if (extendedHit)
                {
                    pairInLocal = best;
                    pairOutLocal = best;
                    LogOffsetDiagnostic($"[OffsetAA-RESOLVE] i={idx} result=hit step=1-relaxed best={FormatPoint(best)}");
                    return true;
                }
            }
            else
            {
                LogOffsetDiagnostic($"[OffsetAA] i={idx} step=1 hasInt=False");
            }

            // The near-tangent gate opens if the circles touch or cross within 1e-6, or if
            // IsNearStraight accepts the two directions against nearTangentCosLocal.
            bool tangentByDistance = CirclesShareIntersectionOrTangency(inCenter, inRadius, outCenter, outRadius, 1e-6);
            bool tangentBySoft = IsNearStraight(vInLocal, vOutLocal, nearTangentCosLocal);

            bool nearGate = tangentByDistance || tangentBySoft;
            LogOffsetDiagnostic($"[OffsetAA] i={idx} step=2 nearGate={nearGate} byDistance={tangentByDistance} bySoft={tangentBySoft}");
            if (nearGate)
            {
                bool s2Hit = false;
                // The 1e-6 tolerance lets circles that only just touch still give a point. The
                // relaxed pass runs only if the strict one finds nothing, and bestDist carries
                // over between them.
                if (TryGetCircleCircleIntersections(inCenter, inRadius, outCenter, outRadius, 1e-6, out var p1, out var p2))
                {
                    double bestDist = double.PositiveInfinity;
                    s2Hit |= TryAcceptCandidate(p1, true, false, false, ref best, ref bestDist);
                    s2Hit |= TryAcceptCandidate(p2, true, false, false, ref best, ref bestDist);
                    if (!s2Hit)
                    {
                        s2Hit |= TryAcceptCandidate(p1, false, true, true, ref best, ref bestDist);
                        s2Hit |= TryAcceptCandidate(p2, false, true, true, ref best, ref bestDist);
                    }
                }
                LogOffsetDiagnostic($"[OffsetAA-RESOLVE] i={idx} result={(s2Hit ? "hit" : "fail")} step=2 best={FormatPoint(best)}");
                if (s2Hit)
                {
                    pairInLocal = best;
                    pairOutLocal = best;
                    return true;
                }
                skipTangentBridge = true;
            }

            // Runs only when neither bridge-join flag is set; otherwise the corner falls through
            // to the round-join fallback.
            if (!skipTangentBridge && !allowBridgeJoinLocal && !preferBridgeJoinLocal)
            {
                // A zero-length direction is replaced by the arc tangent at the incoming arc's
                // end, or at the outgoing arc's start for the outgoing side.
                var vTangentUse = vInLocal;
                if (vTangentUse.LengthSquared() < 1e-12)
                {
                    vTangentUse = GetArcTangent(inCenter, inEnd, inCcw);
                }

                var wTangentUse = vOutLocal;
                if (wTangentUse.LengthSquared() < 1e-12)
                {
                    wTangentUse = GetArcTangent(outCenter, outStart, outCcw);
                }

                if (vTangentUse.LengthSquared() > 1e-12 && wTangentUse.LengthSquared() > 1e-12 &&
                    TryIntersectRayRay(inEnd, vTangentUse, outStart, wTangentUse, out var cand))
                {
                    // The ray crossing is kept only if it lies within 0.005 of both circles
                    // radially. For example, errors of 0.003 and 0.001 pass, while 0.006 on either
                    // side is logged and rejected.
                    double cIn = Math.Abs(CamVector2.Distance(cand, inCenter) - inRadius);
                    double cOut = Math.Abs(CamVector2.Distance(cand, outCenter) - outRadius);
                    if (cIn <= 0.005 && cOut <= 0.005)
                    {
                        double cand2Dist = double.PositiveInfinity;
                        if (IsDirectionAllowed(cand) &&
                            TryPromoteCandidate(pCurr, cand, trimLimitLocal, ref best, ref cand2Dist))
                        {
                            useTangentBridge = true;
                            pairInLocal = best;
                            pairOutLocal = best;
                            LogOffsetDiagnostic($"[OffsetAA-RESOLVE] i={idx} result=hit step=3 tangent={FormatPoint(best)}");
                            return true;
                        }
                    }
                    else
                    {
                        LogOffsetDiagnostic($"[OffsetAA] i={idx} step=3 tangentReject cand={FormatPoint(cand)} " +
                                       $"inErr={cIn:F6} outErr={cOut:F6}");
                    }
                }
            }
            // Round-join fallback: the incoming end and outgoing start stay apart, and best is the
            // incoming end.
            best = inEnd;
            pairInLocal = inEnd;
            pairOutLocal = outStart;
            LogOffsetDiagnostic($"[OffsetAA-RESOLVE] i={idx} result=hit step=4 roundJoin best={FormatPoint(best)}");
            return true;

            // The candidate passes if allowBackwardLocal is set, or if the step from pCurr to it
            // does not point backward along vIn or vOut (dot product at least -1e-6). A
            // zero-length direction counts as passing. Example: with vIn (1,0), vOut (0,1) and a
            // step of (-1,-1), both dot products are -1, so it fails.
            bool IsDirectionAllowed(CamVector2 candPt)
            {
                if (allowBackwardLocal)
                {
                    return true;
                }
                var dir = candPt - pCurr;
                bool dirOk = vInLocal.LengthSquared() <= 1e-12 || CamVector2.Dot(dir, vInLocal) >= -1e-6;
                bool dirOkOut = vOutLocal.LengthSquared() <= 1e-12 || CamVector2.Dot(dir, vOutLocal) >= -1e-6;
                return dirOk || dirOkOut;
            }

            // Strict mode needs the point on both actual arc sweeps. Extension mode checks that
            // the incoming arc reaches the point from inStart, and that the outgoing arc reaches
            // outEnd from the point. Then the optional direction check runs, and
            // TryPromoteCandidate decides whether the point replaces bestLocal.
            bool TryAcceptCandidate(
                CamVector2 candPt,
                bool requireOnSweep,
                bool allowFiniteExtension,
                bool relaxDirectionGate,
                ref CamVector2 bestLocal,
                ref double bestDistLocal)
            {
                if (requireOnSweep)
                {
                    bool onIn = IsPointOnArcPath(inCenter, inStart, inSweep, candPt);
                    bool onOut = IsPointOnArcPath(outCenter, outStart, outSweep, candPt);
                    if (!onIn || !onOut) return false;
                }
                else if (allowFiniteExtension)
                {
                    bool onInLocal = IsOnArcWithExtension(inCenter, inStart, inSweep, candPt);
                    bool onOutLocal = IsOnArcWithExtension(outCenter, candPt, outSweep, outEnd);
                    if (!onInLocal || !onOutLocal) return false;
                }

                if (!relaxDirectionGate && !IsDirectionAllowed(candPt)) return false;
                return TryPromoteCandidate(pCurr, candPt, trimLimitLocal, ref bestLocal, ref bestDistLocal);
            }
        }

        /// <summary>
        /// Tells whether end lies reachable from start around center, turning in expectedSweep's
        /// direction, up to a quarter turn past the expected sweep. An endpoint on the center
        /// fails. Example: expectedSweep 1.0 with end 2.2 rad from start gives sweep 2.2, which is
        /// within the margin 1.0 + π/2 ≈ 2.571, so true; 3.0 rad would be false.
        /// </summary>
        internal static bool IsOnArcWithExtension(CamVector2 center, CamVector2 start, double expectedSweep, CamVector2 end)
        {
            var vStart = start - center;
            var vEnd = end - center;
            if (vStart.LengthSquared() < 1e-12 || vEnd.LengthSquared() < 1e-12)
            {
                return false;
            }

            double angleStart = Math.Atan2(vStart.Y, vStart.X);
            double angleEnd = Math.Atan2(vEnd.Y, vEnd.X);
            double sweep = angleEnd - angleStart;

            if (expectedSweep > 0)
            {
                while (sweep < 0) sweep += 2 * Math.PI;
                while (sweep > 2 * Math.PI) sweep -= 2 * Math.PI;
            }
            else
            {
                while (sweep > 0) sweep -= 2 * Math.PI;
                while (sweep < -2 * Math.PI) sweep += 2 * Math.PI;
            }

            // Uses the full-turn alternative when it is closer to the expected sweep. For example,
            // expected 0.3 with a wrapped sweep of 6.28 becomes about -0.003, which the next check
            // rejects as lying behind start.
            double expectedSweepEquivalent = sweep - Math.Sign(expectedSweep) * 2 * Math.PI;
            if (Math.Abs(expectedSweepEquivalent - expectedSweep) < Math.Abs(sweep - expectedSweep))
            {
                sweep = expectedSweepEquivalent;
            }

            double margin = Math.Abs(expectedSweep) + 0.5 * Math.PI;
            if ((expectedSweep > 0 && sweep < -1e-5) || (expectedSweep < 0 && sweep > Epsilon)) return false;
            return Math.Abs(sweep) <= margin;
        }

        /// <summary>
        /// Gives the bulge of segment segIndex's offset copy between the given endpoints, or 0 for
        /// a straight line. A positive source bulge shrinks the radius by offsetDist and a negative
        /// one grows it. Below the larger of 0.01 and 5% of the source radius, the arc counts as
        /// collapsed. Example: R 2 with offsetDist 1.95 on a positive bulge gives a target of 0.05,
        /// which is under 0.1, so the result is 0.
        /// </summary>
        private static double RecomputeOffsetBulge(int segIndex, ref CamVector2 start, ref CamVector2 end, ref OffsetBuildState state)
        {
            double bulge = state.source.GetBulgeAt(segIndex);
            if (Math.Abs(bulge) < 1e-6)
            {
                return 0.0;
            }
            int nextIndex = (segIndex + 1) % state.count;
            var p1 = state.source.GetPointAt(segIndex);
            var p2 = state.source.GetPointAt(nextIndex);
            var arc = GetArcParams(p1, p2, bulge);
            double sign = bulge > 0 ? -1.0 : 1.0;
            double targetR = Math.Max(0, arc.Radius + sign * state.offsetDist);
            double minR = Math.Max(0.01, arc.Radius * 0.05);
            if (targetR < minR)
            {
                LogOffsetDiagnostic($"[ArcOffsetCheck] stage=bulge-degenerate seg={segIndex} bulge0={bulge:F6} " +
                            $"R0={arc.Radius:F6} targetR={targetR:F6} start={FormatPoint(start)} end={FormatPoint(end)}");
                return 0.0;
            }

            var center = arc.Center;
            double expectedSweep = arc.SweepAngle;

            // On an open polyline, the first segment's start and the last segment's end (index
            // count - 2, as count counts vertices) are moved radially from the source endpoints
            // onto the offset circle. start and end are ref, so the caller sees the moved points.
            if (!state.source.IsClosed)
            {
                if (segIndex == 0) start = ProjectPointToCircle(center, state.source.GetPointAt(segIndex), targetR);
                if (segIndex == state.count - 2) end = ProjectPointToCircle(center, state.source.GetPointAt(nextIndex), targetR);
            }

            var vStart = start - center;
            var vEnd = end - center;
            if (vStart.LengthSquared() < 1e-12 || vEnd.LengthSquared() < 1e-12)
            {
                return bulge; 
            }

            double angleStart = Math.Atan2(vStart.Y, vStart.X);
            double angleEnd = Math.Atan2(vEnd.Y, vEnd.X);
            double sweep = angleEnd - angleStart;

            if (expectedSweep > 0)
            {
                while (sweep < 0) sweep += 2 * Math.PI;
                while (sweep > 2 * Math.PI) sweep -= 2 * Math.PI;
            }
            else
            {
                while (sweep > 0) sweep -= 2 * Math.PI;
                while (sweep < -2 * Math.PI) sweep += 2 * Math.PI;
            }

            double expectedSweepEquivalent = sweep - Math.Sign(expectedSweep) * 2 * Math.PI;
            if (Math.Abs(expectedSweepEquivalent - expectedSweep) < Math.Abs(sweep - expectedSweep))
            {
                sweep = expectedSweepEquivalent;
            }

            // A sweep in the wrong turning direction turns the arc into a line. A sweep more than
            // a quarter turn past the expected one is replaced by the expected sweep.
            double margin = Math.Abs(expectedSweep) + 0.5 * Math.PI;
            if ((expectedSweep > 0 && sweep < -1e-5) || (expectedSweep < 0 && sweep > Epsilon))
            {
                return 0.0;
            }
            if (Math.Abs(sweep) > margin)
            {
                sweep = expectedSweep;
            }

            if (Math.Abs(sweep) < 1e-9) return 0.0;
            // Bulge is tan(sweep/4); for example, a sweep of π/2 gives about 0.4142.
            double newBulge = Math.Tan(sweep / 4.0);

            LogOffsetDiagnostic($"[ArcOffsetCheck] stage=bulge-recompute seg={segIndex} bulge0={bulge:F6} " +
                        $"expectedSweep={expectedSweep:F6} actualSweep={sweep:F6} newBulge={newBulge:F6} " +
                        $"center={FormatPoint(center)} start={FormatPoint(start)} end={FormatPoint(end)}");
            return newBulge;
        }

        /// <summary>
        /// Stores a corner's incoming and outgoing offset points and marks them valid; an
        /// out-of-range index is ignored.
        /// </summary>
        private static void SetJoinPair(int idx, CamVector2 inPt, CamVector2 outPt, ref OffsetBuildState state)
        {
            if (idx < 0 || idx >= state.count) return;
            state.joinPairIn[idx] = inPt;
            state.joinPairOut[idx] = outPt;
            state.joinPairValid[idx] = true;
        }

        /// <summary>
        /// Flags the corner only when bridge joins are preferred but not allowed.
        /// </summary>
        private static void MarkPreferRoundJoin(int idx, ref OffsetBuildState state)
        {
            if (idx < 0 || idx >= state.count) return;
            if (!state.allowBridgeJoin && state.preferBridgeJoin)
            {
                state.preferRoundJoinCorner[idx] = true;
            }
        }

        /// <summary>
        /// Gives the raw offset points at vertex cornerIdx without intersecting them: inPt on the
        /// offset of the segment ending there, outPt on the offset of the segment starting there.
        /// Returns false for an open polyline's first or last vertex, a degenerate arc on either
        /// side, or a zero-length line.
        /// </summary>
        private static bool TryGetCornerOffsetPoints(int cornerIdx, out CamVector2 inPt, out CamVector2 outPt, ref OffsetBuildState state)
        {
            inPt = new CamVector2(0, 0);
            outPt = new CamVector2(0, 0);
            if (cornerIdx < 0 || cornerIdx >= state.count) return false;

            int prevIdx = state.source.IsClosed ? (cornerIdx - 1 + state.count) % state.count : cornerIdx - 1;
            int currIdx = cornerIdx;
            if (!state.source.IsClosed)
            {
                if (prevIdx < 0 || currIdx >= state.count - 1) return false;
            }
            if (prevIdx < 0 || currIdx < 0 || prevIdx >= state.count || currIdx >= state.count) return false;
            if (state.isDegenArc[prevIdx] || state.isDegenArc[currIdx]) return false;

            CamVector2 p0 = state.source.GetPointAt(cornerIdx);
            var p1 = state.source.GetPointAt(prevIdx);
            var p2 = state.source.GetPointAt((cornerIdx + 1) % state.count);

            double prevBulge = state.source.GetBulgeAt(prevIdx);
            // Arcs project the vertex radially onto the offset circle, whose radius is clamped at
            // 0.
            if (Math.Abs(prevBulge) > 1e-6)
            {
                var prevArc = GetArcParams(p1, p0, prevBulge);
                double sign = prevBulge > 0 ? -1.0 : 1.0;
                double r = Math.Max(0, prevArc.Radius + sign * state.offsetDist);
                inPt = ProjectPointToCircle(prevArc.Center, p0, r);
            }
            else
            {
                CamVector2 dIn = p0 - p1;
                if (dIn.LengthSquared() < 1e-12) return false;
                dIn = CamVector2.Normalize(dIn);
                // Rotating the unit direction a quarter turn counterclockwise gives the left
                // normal. For example, direction (1,0) with offsetDist 2 gives p0 + (0,2).
                CamVector2 nIn = new CamVector2(-dIn.Y, dIn.X);
                inPt = p0 + nIn * (float)state.offsetDist;
            }

            double currBulge = state.source.GetBulgeAt(currIdx);
            if (Math.Abs(currBulge) > 1e-6)
            {
                var currArc = GetArcParams(p0, p2, currBulge);
                double sign = currBulge > 0 ? -1.0 : 1.0;
                double r = Math.Max(0, currArc.Radius + sign * state.offsetDist);
                outPt = ProjectPointToCircle(currArc.Center, p0, r);
            }
            else
            {
                CamVector2 dOut = p2 - p0;
                if (dOut.LengthSquared() < 1e-12) return false;
                dOut = CamVector2.Normalize(dOut);
                CamVector2 nOut = new CamVector2(-dOut.Y, dOut.X);
                outPt = p0 + nOut * (float)state.offsetDist;
            }
            return true;
        }

        /// <summary>
        /// Bulge of the round arc from inPt to outPt at the corner. The turn is counterclockwise
        /// when the cross product of the tangents is zero or more; for example, (1,0) then (0,1)
        /// gives 1. Returns 0 for a bad index or an open polyline's first vertex.
        /// </summary>
        private static double ComputeCornerRoundBulge(int cornerIdx, CamVector2 inPt, CamVector2 outPt, ref OffsetBuildState state)
        {
            if (cornerIdx < 0 || cornerIdx >= state.count) return 0.0;
            int prevIdx = state.source.IsClosed ? (cornerIdx - 1 + state.count) % state.count : cornerIdx - 1;
            if (prevIdx < 0) return 0.0;
            CamVector2 inTan = GetSegmentTangentForJoin(prevIdx, true, ref state);
            CamVector2 outTan = GetSegmentTangentForJoin(cornerIdx, false, ref state);
            bool ccw = inTan.X * outTan.Y - inTan.Y * outTan.X >= 0.0;
            return BulgeForArc(state.source.GetPointAt(cornerIdx), inPt, outPt, ccw);
        }

        /// <summary>
        /// Turns two corners that each resolved to one point (pair points within 1e-5) into round
        /// joins. This happens only when lineOutPt and arcInPt both lie within 0.005 of the given
        /// arc circle. Every check runs before any write, so a false return leaves state unchanged.
        /// </summary>
        private static bool TryApplyBridgeJoin(int segIdx, int nextSegIdx, CamVector2 arcCenter, double targetRadius, ref OffsetBuildState state)
        {
            if (!state.allowBridgeJoin && !state.preferBridgeJoin) return false;
            if (segIdx < 0 || segIdx >= state.count || nextSegIdx < 0 || nextSegIdx >= state.count) return false;
            if (state.useRoundJoin[segIdx] || state.useRoundJoin[nextSegIdx]) return false;

            if (!state.joinPairValid[segIdx] || !state.joinPairValid[nextSegIdx]) return false;
            double pairInDist = CamVector2.DistanceSquared(state.joinPairIn[segIdx], state.joinPairOut[segIdx]);
            double pairOutDist = CamVector2.DistanceSquared(state.joinPairIn[nextSegIdx], state.joinPairOut[nextSegIdx]);
            if (pairInDist > 1e-10 || pairOutDist > 1e-10) return false;

            CamVector2 lineInPt, lineOutPt;
            if (!TryGetCornerOffsetPoints(segIdx, out lineInPt, out lineOutPt, ref state))
                return false;

            CamVector2 arcInPt, arcOutPt;
            if (!TryGetCornerOffsetPoints(nextSegIdx, out arcInPt, out arcOutPt, ref state))
                return false;

            double outOnArcDist = CamVector2.Distance(lineOutPt, arcCenter);
            double inOnArcDist = CamVector2.Distance(arcInPt, arcCenter);
            double outErr = Math.Abs(outOnArcDist - targetRadius);
            double inErr = Math.Abs(inOnArcDist - targetRadius);
            if (outErr > 0.005 || inErr > 0.005) return false;

            // Both corners switch together: the gap points replace the single join points, the
            // round-join data and bulges are filled in, and each new vertex moves to its incoming
            // offset point.
            SetJoinPair(segIdx, lineInPt, lineOutPt, ref state);
            SetJoinPair(nextSegIdx, arcInPt, arcOutPt, ref state);
            state.useRoundJoin[segIdx] = true;
            state.useRoundJoin[nextSegIdx] = true;
            state.roundLinePt[segIdx] = lineInPt;
            state.roundArcPt[segIdx] = lineOutPt;
            state.roundLinePt[nextSegIdx] = arcInPt;
            state.roundArcPt[nextSegIdx] = arcOutPt;
            state.roundLineIsPrev[segIdx] = true;
            state.roundLineIsPrev[nextSegIdx] = true;
            state.roundBulge[segIdx] = ComputeCornerRoundBulge(segIdx, lineInPt, lineOutPt, ref state);
            state.roundBulge[nextSegIdx] = ComputeCornerRoundBulge(nextSegIdx, arcInPt, arcOutPt, ref state);
            MarkPreferRoundJoin(segIdx, ref state);
            MarkPreferRoundJoin(nextSegIdx, ref state);
            state.newVertices[segIdx] = lineInPt;
            state.newVertices[nextSegIdx] = arcInPt;
            return true;
        }

        /// <summary>
        /// True only for a round-joined corner whose valid pair points are more than 1e-5 apart,
        /// that is, a gap that the join arc must span.
        /// </summary>
        private static bool HasRoundJoinGap(int cornerIdx, ref OffsetBuildState state)
        {
            if (cornerIdx < 0 || cornerIdx >= state.count) return false;
            bool allowBridgeJoinLocal = state.allowBridgeJoin || state.preferRoundJoinCorner[cornerIdx] || state.useRoundJoin[cornerIdx];
            if (!allowBridgeJoinLocal) return false;
            if (!state.useRoundJoin[cornerIdx] || !state.joinPairValid[cornerIdx]) return false;
            double pairDist = CamVector2.DistanceSquared(state.joinPairIn[cornerIdx], state.joinPairOut[cornerIdx]);
            return pairDist > 1e-10;
        }

        /// <summary>
        /// Passed by ref so that each helper's writes reach the others. The arrays are indexed by
        /// source vertex, and count is the vertex count; indices wrap modulo count on closed
        /// polylines.
        /// </summary>
        private struct OffsetBuildState
        {
            public double absOffset;
            public CamPolyline source;
            public int count;
            public double offsetDist;
            /// <summary>
            /// Per corner, the end of the incoming offset and the start of the outgoing one. They
            /// are equal when the corner resolved to one point and apart when a round join spans a
            /// gap.
            /// </summary>
            public CamVector2[] joinPairIn;
            public CamVector2[] joinPairOut;
            public bool[] joinPairValid;
            public bool allowBridgeJoin;
            public bool preferBridgeJoin;
            public bool[] preferRoundJoinCorner;
            public bool[] isDegenArc;
            /// <summary>
            /// Marks corners closed by a round join; the round* arrays hold that join's endpoints
            /// and bulge.
            /// </summary>
            public bool[] useRoundJoin;
            public CamVector2[] roundLinePt;
            public CamVector2[] roundArcPt;
            public bool[] roundLineIsPrev;
            public double[] roundBulge;
            public CamVector2[] newVertices;
        }

        private enum PrimType { Line, Arc }

        private class FittedPrim
        {
            public GeometryHelper.PrimType Type;
            public CamVector2 LStart; public CamVector2 LDir;
            public CamVector2 Center; public double R; public bool IsCcw;
            public CamVector2 ActualStart; public CamVector2 ActualEnd; public double ActualBulge;
            public System.Collections.Generic.List<CamVector2> Pts = new();
        }
    }
}

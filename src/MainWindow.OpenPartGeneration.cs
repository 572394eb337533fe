/*
 * Builds a multi-pass toolpath for an open polyline and returns it as a CamPart, or null when
 * nothing usable can be produced. The source contour is cloned, optionally reversed and opened,
 * and the job config is replaced by a resolved copy. For each offset pass, the main loop offsets
 * the contour and finds start and end points on it by crossing it with normals taken from the base
 * contour. It then hands those points to BuildOpenPassSegment. If a stay length leaves an uncut
 * tail and cutoff or finish cut is on, a second loop cuts that tail with residual passes, which
 * can add a reversed back pass and a hand-built exit polyline. All passes go into one ordered
 * list, with the last end point and direction carried between passes, and AssembleOpenCamPart
 * joins them; the config's corner types are rewritten before each build call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;


namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null when the input has fewer than two vertices or zero length, when config
        /// resolution returns null, or when an offset collapses. The collapse case also sets
        /// _safetyAbortRequested. reverse flips the working copy before any geometry is measured,
        /// and baseLeft picks the compensation side for even passes. startPt is used only when
        /// isHole is true.
        /// </summary>
        private CamPart GenerateOpenPartTangent(CamPolyline ent, JobConfig config, bool reverse, bool baseLeft, CamVector2 startPt, bool isHole)
        {
            // Formats a point to three decimals for the diagnostic log lines below.
            string V(CamVector2 pt) => $"({pt.X:F3},{pt.Y:F3})";
            // Accepts a candidate point only if both coordinates are finite and it lies within
            // maxAdjust of refPt. Callers pass tol = max(_safetyClipperScale, 5 × contour length),
            // so with a 10-unit contour a line hit up to 50 units from the current end is still
            // accepted (or farther, if _safetyClipperScale is larger).
            bool IsSanePoint(CamVector2 dp, CamVector2 refPt, double maxAdjust)
            {
                if (double.IsNaN(dp.X) || double.IsNaN(dp.Y)) return false;
                if (double.IsInfinity(dp.X) || double.IsInfinity(dp.Y)) return false;
                return CamVector2.Distance(dp, refPt) <= maxAdjust;
            }

            // A path needs at least one segment; with fewer than two vertices there is nothing to
            // offset or measure.
            if (ent.NumberOfVertices < 2) return null;
            NormalizeOpenConfigForNoResidual(config);
            // Cleared at the start of every run so that only a degenerate offset in this call (see
            // the main loop) leaves it set.
            _safetyAbortRequested = false;
            // Stays null unless anti-drop is on and a first residual overlap pass is added; it
            // then holds that pass's index in passes for AssembleOpenCamPart.
            int? antiDropInsertIndex = null;
            // Works on a copy, so the Reverse and IsClosed changes below do not touch ent, which
            // is later stored unchanged as SourceBottom.
            CamPolyline baseSegment = GeometryHelper.ClonePolyline(ent);
            if (reverse) baseSegment.Reverse();
            baseSegment.IsClosed = false;
            // The hole start point is forwarded only for holes. A null result aborts, and a
            // non-null result replaces config for the rest of the method.
            var resolvedConfig = ResolveEffectiveExitLenForGeneration(
                config,
                baseSegment,
                isHole ? startPt : null,
                RequiresTaperSafeExitLen(config, false),
                "open-tangent",
                null,
                false);
            if (resolvedConfig == null) return null;
            config = resolvedConfig;
            // An empty or null offset list becomes a single zero offset, so pass 0 always has an
            // offset to read.
            if (config.Offsets == null || config.Offsets.Count == 0) config.Offsets = new List<double> { 0.0 };

            var passes = new List<CamPolyline>();
            // Highest pass index, capped by both SkimCount and the offsets available. For example,
            // SkimCount 3 with two offsets gives min(3, 1) = 1, so passes k = 0 and k = 1 run. A
            // negative SkimCount gives −1, and then no main pass runs.
            int passKMax = Math.Min(config.SkimCount, Math.Max(0, config.Offsets.Count - 1));
            // In reciprocating mode every odd pass runs backwards and compensates on the opposite
            // side.
            bool isReciprocating = config.OpenSkimMode == OpenSkimMode.Reciprocating;
            bool isExitRamp = config.ExitLen > 1e-6;
            bool finishCutStrategy = false;
            CamVector2? lastPassEnd = null;
            CamVector2? lastPassEndTangent = null;
            bool diagEnabled = false;
            double baseLen = baseSegment.Length;
            if (baseLen < 1e-6) return null;
            // StayLen is clamped to [0, baseLen], and a stop counts only when it lies strictly
            // inside the contour. For example, baseLen 100 with StayLen 5 gives stopDist 5 and
            // throughLen 95: main passes cut the first 95 and residual passes cut 95..100.
            double stopDist = Math.Max(0, Math.Min(config.StayLen, baseLen));
            bool hasStop = stopDist > 1e-6 && stopDist < baseLen - 1e-6;
            double throughLen = baseLen - stopDist;
            bool cutoffLike = config.CutoffEnabled || config.UseFinishCut;
            // An unfinished stop (a stop plus cutoff or finish cut) is the only condition that
            // enables the residual loop after the main passes.
            bool isUnfinishedStop = hasStop && cutoffLike;
            finishCutStrategy = isUnfinishedStop;
            // Lead-in style modes are Default and ArcEntry. This flag gates exit ramps, links
            // between reciprocating passes and residual exits.
            bool effLeadIn = config.OpenLeadMode == OpenLeadMode.Default || config.OpenLeadMode == OpenLeadMode.ArcEntry;
            // Stays equal to baseLen for every pass and is the side given to OffsetOpenContour and
            // to assembly. compIsLeft, by contrast, flips on reversed passes.
            bool openBaseIsLeft = baseLeft;
            for (int k = 0; k <= passKMax; k++)
            {
                // The offset may be signed. It goes signed into OffsetOpenContour, but only its
                // absolute value is used to place points along normals.
                double mag = config.Offsets[k];
                bool isRev = isReciprocating && k % 2 != 0;
                bool compIsLeft = isRev ? !baseLeft : baseLeft;
                // The offset is always built from the forward base and only reversed afterwards,
                // so both directions share the same offset geometry.
                var compPoly = OffsetOpenContour(baseSegment, mag, openBaseIsLeft);
                // A collapsed offset stops the whole part, not just this pass, and records the
                // abort in the shared flag.
                if (compPoly.NumberOfVertices < 2)
                {
                    NotifySafetyAbort("补偿值过大，导致局部或整体图形退化。");
                    _safetyAbortRequested = true;
                    return null;
                }
                if (isRev) compPoly.Reverse();
                compPoly.IsClosed = false;
                double compLen = compPoly.Length;
                // A zero-length offset pass is skipped without adding anything or touching
                // lastPassEnd.
                if (compLen < 1e-6) continue;

                bool isLastPass = (k == passKMax);
                bool fullLength = !hasStop;
                double baseStartDist = 0.0;
                // A pass runs to the full length when there is no stop; otherwise it runs to
                // throughLen.
                double baseEndDist = fullLength ? baseLen : throughLen;
                // A reversed partial pass measures along the reversed polyline. With baseLen 100
                // and throughLen 95 it spans 5..100 there, which is the same forward stretch 0..95
                // cut backwards.
                if (isRev && !fullLength)
                {
                    baseStartDist = Math.Max(0.0, baseLen - baseEndDist);
                    baseEndDist = baseLen;
                }

                double? localPauseDist = null;
                bool localExit = false;
                var effMode = config.OpenLeadMode;
                bool localLeadIn = true;

                // Logging runs only while diagEnabled is true, which it is not when set above, and
                // then only for the first two passes.
                bool shouldLog = diagEnabled && (k <= 1);
                if (shouldLog)
                {
                    RuntimeDebugLog.WriteLine(
                        $"[OpenDiag] k={k}, reverse={isRev}, compLeft={compIsLeft}, leadMode={effMode}, " +
                        $"leadIn={localLeadIn}, exit={localExit}, stay={stopDist:F3}, stopDist={throughLen:F3}, " +
                        $"baseStartDist={baseStartDist:F3}, baseEndDist={baseEndDist:F3}, baseLen={baseLen:F3}, contourLen={compLen:F3}");
                }

                if (fullLength && hasStop)
                {
                    localPauseDist = throughLen;
                }
                // An exit ramp is added only when ExitLen is positive and either a lead-in mode is
                // active or the pass runs to the full length.
                localExit = isExitRamp && (effLeadIn || fullLength);

                // baseBoundary -> compensated boundary arc-length scale.
                double scaleFactor = compLen / baseLen;
                // These are first estimates only; after the normal intersections below they are
                // overwritten with real distances. For example, compLen 110 against baseLen 100
                // gives a scale of 1.1, so a base end of 95 is estimated at 104.5.
                double startDistScaled = baseStartDist * scaleFactor;
                double endDistScaled = baseEndDist * scaleFactor;
                double? pauseDistScaled = localPauseDist.HasValue ? (localPauseDist.Value * scaleFactor) : (double?)null;
                // The base is walked in the same direction as compPoly, so start and end
                // parameters and tangents match the pass direction.
                var baseForBoundary = isRev ? GeometryHelper.ReversePolyline(baseSegment) : baseSegment;
                double baseStartParam = GeometryHelper.GetParamAtDist(baseForBoundary, baseStartDist);
                double baseEndParam = GeometryHelper.GetParamAtDist(baseForBoundary, baseEndDist);
                // The segment is taken at the end parameter, not the start, and clamped to the
                // last real segment. endSegmentIsStraight is true only when that segment's bulge is
                // about zero.
                int endSeg = (int)Math.Floor(baseEndParam);
                if (endSeg < 0) endSeg = 0;
                if (endSeg >= baseForBoundary.NumberOfVertices - 1) endSeg = baseForBoundary.NumberOfVertices - 2;
                bool endSegmentIsStraight = (endSeg >= 0 && Math.Abs(baseForBoundary.GetBulgeAt(endSeg)) < 1e-6);
                var baseStartPt = GeometryHelper.GetPointAtGlobalParam(baseForBoundary, baseStartParam);
                var baseEndPt = GeometryHelper.GetPointAtGlobalParam(baseForBoundary, baseEndParam);
                // A zero tangent falls back to +X. tEnd is sampled 0.001 before the end parameter,
                // so an end that lands on a vertex takes the direction of the incoming segment.
                var tStart = GeometryHelper.GetTangentAtParam(baseForBoundary, baseStartParam);
                if (tStart.LengthSquared() < 1e-8) tStart = CamVector2.UnitX;
                var tEnd = GeometryHelper.GetTangentAtParam(baseForBoundary, Math.Max(0.0, baseEndParam - 0.001));
                if (tEnd.LengthSquared() < 1e-8) tEnd = tStart;
                // Rotating the tangent by 90° counterclockwise gives the left normal; for example,
                // tangent (1,0) gives (0,1). Both normals are negated for right-side compensation.
                var nStart = new CamVector2(-tStart.Y, tStart.X);
                var nEnd = new CamVector2(-tEnd.Y, tEnd.X);
                if (!compIsLeft)
                {
                    nStart = -nStart;
                    nEnd = -nEnd;
                }
                // forceStart and forceEnd are the base points pushed out along the normals by the
                // offset magnitude, which is where the offset contour is expected to pass.
                float offMag = (float)Math.Abs(mag);
                var forceStart = baseStartPt + nStart * offMag;
                var forceEnd = baseEndPt + nEnd * offMag;

                // Projecting the expected points onto compPoly gives seed parameters for the
                // intersection searches that follow.
                double startParamC = compPoly.GetParameterAtPoint(forceStart);
                double endParamC = compPoly.GetParameterAtPoint(forceEnd);

                var tempP1 = baseStartPt - nStart * 50000.0;
                var tempP2 = baseStartPt + nStart * 50000.0;
                var tempQ1 = baseEndPt - nEnd * 50000.0;
                var tempQ2 = baseEndPt + nEnd * 50000.0;

                double startParamFixed;
                // Later passes take the start only from the nearest-point projection. Pass 0 tries
                // a direction-checked intersection first, then any intersection near the seed,
                // then the projection; a negative return means no hit.
                if (k > 0)
                {
                    startParamFixed = compPoly.GetParameterAtPoint(forceStart);
                }
                else
                {
                    startParamFixed = GetIntersectionParamNearLineWithDir(compPoly, tempP1, tempP2, startParamC, tStart, 0.5);
                    if (startParamFixed < 0) startParamFixed = GetIntersectionParamNearLine(compPoly, tempP1, tempP2, startParamC);
                    if (startParamFixed < 0) startParamFixed = compPoly.GetParameterAtPoint(forceStart);
                }

                // The end always goes through the full three-step fallback chain, whatever the
                // pass index.
                double endParamFixed = GetIntersectionParamNearLineWithDir(compPoly, tempQ1, tempQ2, endParamC, tEnd, 0.5);
                if (endParamFixed < 0) endParamFixed = GetIntersectionParamNearLine(compPoly, tempQ1, tempQ2, endParamC);
                if (endParamFixed < 0) endParamFixed = compPoly.GetParameterAtPoint(forceEnd);

                // The estimated distances are replaced by arc lengths measured at the resolved
                // parameters, and the force points are moved onto the contour.
                startDistScaled = compPoly.GetDistanceAtParameter(startParamFixed);
                endDistScaled = compPoly.GetDistanceAtParameter(endParamFixed);
                forceStart = GeometryHelper.GetPointAtGlobalParam(compPoly, startParamFixed);
                forceEnd = GeometryHelper.GetPointAtGlobalParam(compPoly, endParamFixed);

                // When the cut starts at the base start, the pass starts at exactly parameter 0 of
                // the offset, with no intersection error.
                if (Math.Abs(baseStartDist) <= 1e-6)
                {
                    startParamFixed = 0.0;
                    startDistScaled = 0.0;
                    forceStart = GeometryHelper.GetPointAtGlobalParam(compPoly, startParamFixed);
                }
                // A full-length pass ends at the last vertex parameter, NumberOfVertices − 1, and
                // at the full offset length.
                if (fullLength && Math.Abs(baseEndDist - baseLen) <= 1e-6)
                {
                    endParamFixed = compPoly.NumberOfVertices - 1;
                    endDistScaled = compPoly.Length;
                    forceEnd = GeometryHelper.GetPointAtGlobalParam(compPoly, endParamFixed);
                }

                bool useTaperExtend = fullLength;
                // For a straight end, the offset tangent line through forceEnd is intersected with
                // the base end normal. A finite hit within tolerance replaces forceEnd; otherwise
                // forceEnd falls back to the base end plus the normal times the offset. Only the
                // point moves here, and the parameter and distance keep their snapped values.
                if (useTaperExtend && endSegmentIsStraight)
                {
                    var pickTan = GeometryHelper.GetTangentAtParam(compPoly, endParamFixed);
                    if (pickTan.LengthSquared() < 1e-8) pickTan = tEnd;
                    pickTan = CamVector2.Normalize(pickTan);
                    var t1 = baseEndPt - nEnd * 50000.0;
                    var t2 = baseEndPt + nEnd * 50000.0;
                    var pickP0 = forceEnd;
                    var pickP1 = forceEnd + pickTan;
                    var hitPick = TryIntersectLines(pickP0, pickP1, t1, t2);
                    double tol = Math.Max(_safetyClipperScale, compLen * 5.0);
                    if (hitPick.HasValue && IsSanePoint(hitPick.Value, forceEnd, tol))
                        forceEnd = hitPick.Value;
                    else
                        forceEnd = baseEndPt + nEnd * offMag;
                }
                else if (useTaperExtend && !endSegmentIsStraight)
                {
                    var pickTan = tEnd;
                    if (pickTan.LengthSquared() < 1e-8) pickTan = tStart;
                    var pickN = new CamVector2(-pickTan.Y, pickTan.X);
                    if (!compIsLeft) pickN = -pickN;
                    pickN = CamVector2.Normalize(pickN);
                    var l1 = baseEndPt - pickN * 50000.0;
                    var l2 = baseEndPt + pickN * 50000.0;
                    double endParamCur = compPoly.GetParameterAtPoint(forceEnd);
                    double endParamLine = GetIntersectionParamNearLineWithDir(compPoly, l1, l2, endParamCur, pickTan, 0.5);
                    if (endParamLine < 0) endParamLine = GetIntersectionParamNearLine(compPoly, l1, l2, endParamCur);
                    if (endParamLine >= 0)
                    {
                        var ptLine = GeometryHelper.GetPointAtGlobalParam(compPoly, endParamLine);
                        double tol = Math.Max(_safetyClipperScale, compLen * 5.0);
                        if (IsSanePoint(ptLine, forceEnd, tol))
                        {
                            forceEnd = ptLine;
                            endParamFixed = endParamLine;
                            endDistScaled = compPoly.GetDistanceAtParameter(endParamFixed);
                        }
                    }
                }

                if (shouldLog)
                {
                    RuntimeDebugLog.WriteLine($"[OpenDiag] baseStartPt={V(baseStartPt)}, baseEndPt={V(baseEndPt)}, " +
                        $"tStart={V(tStart)}, tEnd={V(tEnd)}, nStart={V(nStart)}, nEnd={V(nEnd)}");
                    RuntimeDebugLog.WriteLine($"[OpenDiag] forceStart={V(forceStart)}, forceEnd={V(forceEnd)}, " +
                        $"startParam={startParamFixed:F3}, endParam={endParamFixed:F3}, " +
                        $"startDist={startDistScaled:F3}, endDist={endDistScaled:F3}");
                    CamVector2 endTanProbe = GeometryHelper.GetTangentAtParam(compPoly, endParamFixed);
                    double endDotProbe = 0.0;
                    if (endTanProbe.LengthSquared() > 1e-8 && tEnd.LengthSquared() > 1e-8)
                    {
                        endTanProbe = CamVector2.Normalize(endTanProbe);
                        var tEndN = CamVector2.Normalize(tEnd);
                        endDotProbe = Math.Abs(CamVector2.Dot(endTanProbe, tEndN));
                    }
                    // The 2D cross product of (forceEnd − baseEndPt) with nEnd is proportional to
                    // how far forceEnd lies from the end-normal line; zero means it lies on it.
                    double endLineDistProbe = Math.Abs((forceEnd.X - baseEndPt.X) * nEnd.Y - (forceEnd.Y - baseEndPt.Y) * nEnd.X);
                    RuntimeDebugLog.WriteLine($"[OpenDiag] endDot={endDotProbe:F3}, endDistToPerp={endLineDistProbe:F3}");
                }

                CamVector2? pauseCompPt = null;
                if (localPauseDist.HasValue)
                {
                    double pauseParam = GeometryHelper.GetParamAtDist(baseForBoundary, localPauseDist.Value);
                    var pausePt = GeometryHelper.GetPointAtGlobalParam(baseForBoundary, pauseParam);
                    var pauseTan = GeometryHelper.GetTangentAtParam(baseForBoundary, pauseParam);
                    if (pauseTan.LengthSquared() < 1e-8) pauseTan = tStart;
                    var pauseN = new CamVector2(-pauseTan.Y, pauseTan.X);
                    if (!compIsLeft) pauseN = -pauseN;
                    var pauseGuess = pausePt + pauseN * offMag;
                    double pCur = compPoly.GetParameterAtPoint(pauseGuess);
                    var p1 = pausePt - pauseN * 50000.0;
                    var p2 = pausePt + pauseN * 50000.0;
                    double pParamLine = GetIntersectionParamNearLineWithDir(compPoly, p1, p2, pCur, pauseTan, 0.5);
                    if (pParamLine < 0) pParamLine = GetIntersectionParamNearLine(compPoly, p1, p2, pCur);
                    if (pParamLine < 0) pParamLine = compPoly.GetParameterAtPoint(pauseGuess);
                    pauseDistScaled = compPoly.GetDistanceAtParameter(pParamLine);
                    if (shouldLog) RuntimeDebugLog.WriteLine($"[OpenDiag] pause base={localPauseDist.Value:F3}, pauseParam={pParamLine:F3}, pauseDistScaled={pauseDistScaled:F3}");
                    if (k == 0 && useTaperExtend && endSegmentIsStraight)
                    {
                        var pauseDir = tEnd;
                        if (pauseDir.LengthSquared() < 1e-8) pauseDir = tStart;
                        pauseDir = CamVector2.Normalize(pauseDir);
                        var q1 = pausePt - nEnd * 50000.0;
                        var q2 = pausePt + nEnd * 50000.0;
                        var hitPause = TryIntersectLines(forceEnd, forceEnd + pauseDir, q1, q2);
                        double tol = Math.Max(_safetyClipperScale, compLen * 5.0);
                        if (hitPause.HasValue && IsSanePoint(hitPause.Value, forceEnd, tol)) pauseCompPt = hitPause.Value;
                    }
                }

                if (pauseDistScaled.HasValue)
                {
                    double eps = 1e-6;
                    double span = Math.Max(1e-6, baseEndDist - baseStartDist);
                    double pauseRatio = localPauseDist.GetValueOrDefault(startDistScaled);
                    double pauseFallback = startDistScaled + (pauseRatio - baseStartDist) / span * (endDistScaled - startDistScaled);
                    if (pauseDistScaled.Value < startDistScaled + eps || pauseDistScaled.Value > endDistScaled - eps)
                        pauseDistScaled = pauseFallback;
                }

                // Later passes hand the base start tangent to the builder as the previous
                // direction, while pass 0 passes null.
                CamVector2? prevTan = k != 0 ? tStart : null;
                CamVector2? leadMatchTangent = null;
                // A lead-match tangent is set only for a straight base end. It applies to every
                // later pass, but to pass 0 only when the pass runs full length with no pause.
                if (endSegmentIsStraight)
                {
                    if (k > 0)
                        leadMatchTangent = tEnd;
                    else if (useTaperExtend && !localPauseDist.HasValue)
                        leadMatchTangent = tEnd;
                }

                CamVector2? leadInOverride = null;
                // With normal-extension leads, later passes enter from the previous offset's point
                // on the base start normal. For example, offsets 0.2 and 0.1 put pass 1's override
                // at baseStartPt + nStart × 0.2. The override is dropped when it coincides with
                // forceStart.
                if (k > 0 && effMode == OpenLeadMode.NormalExtension)
                {
                    double prevOff = Math.Abs(config.Offsets[Math.Max(0, k - 1)]);
                    leadInOverride = baseStartPt + nStart * (float)prevOff;
                    if (leadInOverride.HasValue && (leadInOverride.Value - forceStart).LengthSquared() < 1e-8)
                        leadInOverride = null;
                    if (shouldLog && k <= 1 && leadInOverride.HasValue)
                        RuntimeDebugLog.WriteLine("[OpenDiag] leadInOverride=" + V(leadInOverride.Value));
                }

                // Per-pass corner flags, where an index past either list counts as disabled.
                // Because the choice is written into the shared config, it must be set before each
                // build call, and it stays in config after the call.
                bool passExt = k < config.PassExtEnabled.Count && config.PassExtEnabled[k];
                bool passInt = k < config.PassIntEnabled.Count && config.PassIntEnabled[k];
                config.ExtCornerType = passExt ? config.GlobalExtStrategy : CornerStrategy.Original;
                config.IntCornerType = passInt ? config.GlobalIntStrategy : ReliefStrategy.Original;

                // A hole gets the entry anchor on pass 0 and, in one-direction mode with Default
                // or ArcEntry leads, on every pass.
                bool skipPassLeadIn = !isReciprocating && (effMode == OpenLeadMode.Default || effMode == OpenLeadMode.ArcEntry);
                CamVector2? holeEntryAnchor = (isHole && (k == 0 || skipPassLeadIn)) ? startPt : (CamVector2?)null;
                var passData = BuildOpenPassSegment(compPoly, config, k, compIsLeft, startDistScaled, endDistScaled, localLeadIn, localExit, pauseDistScaled, forceStart, forceEnd, prevTan, leadMatchTangent, effMode, config.OpenLeadMode, leadInOverride, 0.0, pauseCompPt, holeEntryAnchor);
                // A failed or degenerate build adds nothing, and lastPassEnd keeps the end of the
                // previous good pass.
                if (passData == null || passData.NumberOfVertices < 2)
                {
                    if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenPassDrop] k={k}, verts={passData?.NumberOfVertices ?? 0}, startDist={startDistScaled:F3}, endDist={endDistScaled:F3}, contourLen={compLen:F3}");
                }
                else
                {
                    // The guard length is max(5000, 20 × compLen); for example, compLen 300 gives
                    // 6000. An over-long pass is rebuilt without forced points, tangents, override
                    // or pause point. The rebuild is used only if it fits the limit; otherwise the
                    // long pass is kept.
                    double passMaxLen = Math.Max(5000.0, compLen * 20.0);
                    if (passData.Length > passMaxLen)
                    {
                        if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenPassWarn] k={k}, len={passData.Length:F3} > {passMaxLen:F3}, try safe rebuild");
                        var safeData = BuildOpenPassSegment(compPoly, config, k, compIsLeft, startDistScaled, endDistScaled, localLeadIn, localExit, pauseDistScaled, null, null, null, null, effMode, config.OpenLeadMode, null, 0.0, null, holeEntryAnchor);
                        if (safeData != null && safeData.NumberOfVertices >= 2 && safeData.Length <= passMaxLen)
                        {
                            passData = safeData;
                            if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenPassSafe] k={k}, len={passData.Length:F3}, verts={passData.NumberOfVertices}");
                        }
                    }
                    // Reciprocating passes with lead-in modes get a linking move prepended from
                    // where the previous pass ended.
                    if (effLeadIn && isReciprocating && lastPassEnd.HasValue && k > 0) PrependOpenLink(passData, lastPassEnd.Value, lastPassEndTangent);
                    passData.OpenCompIsLeft = compIsLeft;
                    passData.OpenLogicalIndex = k;
                    // An end pause is attached only to pass 0, only in EndPause mode, and only
                    // without anti-drop.
                    if (k == 0 && config.OpenStopMode == OpenStopMode.EndPause && !config.AntiDropEnabled)
                    {
                        passData.OpenPauseAtEnd = true;
                        passData.OpenPauseAnchor = BuildPassEndAnchor();
                    }
                    passes.Add(passData);
                    if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenPassOk] k={k}, verts={passData.NumberOfVertices}, len={passData.Length:F3}, leadIn={localLeadIn}, exit={localExit}");

                    // The end point and final direction are saved for the next pass's link. The
                    // direction comes from the last two vertices and becomes null when that
                    // segment is shorter than about 1e-5.
                    lastPassEnd = passData.GetPointAt(passData.NumberOfVertices - 1);
                    if (passData.NumberOfVertices >= 2)
                    {
                        var e = passData.GetPointAt(passData.NumberOfVertices - 1);
                        var s = passData.GetPointAt(passData.NumberOfVertices - 2);
                        var d = e - s;
                        lastPassEndTangent = d.LengthSquared() > 1e-10 ? CamVector2.Normalize(d) : (CamVector2?)null;
                    }
                    else lastPassEndTangent = null;

                    // When the last main pass is reversed in reciprocating mode with an unfinished
                    // stop, a reversed copy of its contour span is appended, so the tool runs back
                    // along the cut. That copy is flagged to use the lead condition.
                    if (isUnfinishedStop && hasStop && isReciprocating && isRev && isLastPass)
                    {
                        var back = CopyContourSpan(passData);
                        if (back != null && back.NumberOfVertices >= 2)
                        {
                            back.Reverse();
                            back.OpenCompIsLeft = compIsLeft;
                            back.OpenLogicalIndex = k;
                            back.OpenUseLeadCondition = true;
                            passes.Add(back);
                            lastPassEnd = back.GetPointAt(back.NumberOfVertices - 1);
                            if (back.NumberOfVertices >= 2)
                            {
                                var e = back.GetPointAt(back.NumberOfVertices - 1);
                                var s = back.GetPointAt(back.NumberOfVertices - 2);
                                var d = e - s;
                                lastPassEndTangent = d.LengthSquared() > 1e-10 ? CamVector2.Normalize(d) : (CamVector2?)null;
                            }
                            else lastPassEndTangent = null;
                        }
                    }
                }
            }

            // Residual passes need an unfinished stop and at least one main pass added, since
            // lastPassEnd is set only when a pass is added.
            if (finishCutStrategy && lastPassEnd.HasValue && hasStop)
            {
                // Finish cut repeats every offset up to passKMax over the tail, while plain cutoff
                // runs only residual pass 0.
                int resPassK = config.UseFinishCut ? passKMax : 0;
                // The main offset magnitude is used later to shift residual leads and exits back
                // out to the first pass's offset line.
                double offMain = Math.Abs(config.Offsets != null && config.Offsets.Count > 0 ? config.Offsets[0] : 0.0);
                for (int rk = 0; rk <= resPassK; rk++)
                {
                    if (config.Offsets == null || rk >= config.Offsets.Count) break;
                    double off = config.Offsets[rk];
                    double offMag = Math.Abs(off);
                    bool isRev = isReciprocating && rk % 2 != 0;
                    bool isFinal = (rk == resPassK);
                    bool compIsLeft = isRev ? !baseLeft : baseLeft;

                    // Unlike the main loop, an offset that collapses here just skips the residual
                    // pass without aborting.
                    var compPolyRes = OffsetOpenContour(baseSegment, off, openBaseIsLeft);
                    if (compPolyRes.NumberOfVertices >= 2)
                    {
                        if (isRev) compPolyRes.Reverse();
                        compPolyRes.IsClosed = false;
                        var compResLen = compPolyRes.Length;
                        if (compResLen <= 1e-6) continue;

                        // The residual covers the uncut tail, forward from throughLen to baseLen.
                        // Reversed, it runs from 0 to baseLen − throughLen on the reversed base;
                        // with baseLen 100 and throughLen 95 that is 0..5, the same tail cut
                        // backwards.
                        double baseStartDist = throughLen;
                        double baseEndDist = baseLen;
                        if (isRev)
                        {
                            baseStartDist = 0.0;
                            baseEndDist = Math.Max(0.0, baseLen - throughLen);
                        }

                        // The start and end are placed by proportional arc length on the offset,
                        // then checked against the normal-projected expected start below.
                        double scaleRes = baseLen > 1e-6 ? (compResLen / baseLen) : 1.0;
                        double startDistRes = baseStartDist * scaleRes;
                        double endDistRes = baseEndDist * scaleRes;
                        var baseForBoundaryRes = isRev ? GeometryHelper.ReversePolyline(baseSegment) : baseSegment;
                        double baseStartParamRes = GeometryHelper.GetParamAtDist(baseForBoundaryRes, baseStartDist);
                        double baseEndParamRes = GeometryHelper.GetParamAtDist(baseForBoundaryRes, baseEndDist);
                        int endSegRes = (int)Math.Floor(baseEndParamRes);
                        if (endSegRes < 0) endSegRes = 0;
                        if (endSegRes >= baseForBoundaryRes.NumberOfVertices - 1) endSegRes = baseForBoundaryRes.NumberOfVertices - 2;
                        bool endSegmentIsStraightRes = (endSegRes >= 0 && Math.Abs(baseForBoundaryRes.GetBulgeAt(endSegRes)) < 1e-6);
                        var baseStartPtRes = GeometryHelper.GetPointAtGlobalParam(baseForBoundaryRes, baseStartParamRes);
                        var baseEndPtRes = GeometryHelper.GetPointAtGlobalParam(baseForBoundaryRes, baseEndParamRes);
                        var tStartRes = GeometryHelper.GetTangentAtParam(baseForBoundaryRes, baseStartParamRes);
                        if (tStartRes.LengthSquared() < 1e-8) tStartRes = CamVector2.UnitX;
                        var tEndRes = GeometryHelper.GetTangentAtParam(baseForBoundaryRes, Math.Max(0.0, baseEndParamRes - 0.001));
                        if (tEndRes.LengthSquared() < 1e-8) tEndRes = tStartRes;
                        var nStartRes = new CamVector2(-tStartRes.Y, tStartRes.X);
                        var nEndRes = new CamVector2(-tEndRes.Y, tEndRes.X);
                        if (!compIsLeft)
                        {
                            nStartRes = -nStartRes;
                            nEndRes = -nEndRes;
                        }
                        float offMagF = (float)Math.Abs(off);
                        var forceStart = baseStartPtRes + nStartRes * offMagF;
                        var forceEnd = baseEndPtRes + nEndRes * offMagF;

                        if (diagEnabled)
                        {
                            RuntimeDebugLog.WriteLine($"[OpenResDiag] rk={rk}, reverse={isRev}, compLeft={compIsLeft}, " +
                                $"baseStartDist={baseStartDist:F3}, baseEndDist={baseEndDist:F3}, " +
                                $"off={off:F3}, offMag={offMag:F3}, offMainMag={offMain:F3}");
                            RuntimeDebugLog.WriteLine($"[OpenResDiag] baseStartPt={V(baseStartPtRes)}, baseEndPt={V(baseEndPtRes)}, " +
                                $"tStart={V(tStartRes)}, tEnd={V(tEndRes)}, nStart={V(nStartRes)}, nEnd={V(nEndRes)}");
                        }

                        // Boundary-driven residual snapping: force start/end on compensated boundary.
                        double startParamRes = GeometryHelper.GetParamAtDist(compPolyRes, startDistRes);
                        double endParamRes = GeometryHelper.GetParamAtDist(compPolyRes, endDistRes);
                        forceStart = GeometryHelper.GetPointAtGlobalParam(compPolyRes, startParamRes);
                        forceEnd = GeometryHelper.GetPointAtGlobalParam(compPolyRes, endParamRes);

                        // If the snapped start lies more than max(0.001, offset ×
                        // DefaultGapMarkerTolerance) from the expected normal point, a reversed
                        // pass jumps to whichever offset endpoint is nearer. A forward pass takes
                        // the expected point and re-projects it. A negative projection leaves the
                        // parameter and distance unchanged, but the point is still moved.
                        var expectedStart = baseStartPtRes + nStartRes * offMagF;
                        double startDev = CamVector2.Distance(expectedStart, forceStart);
                        double startTol = Math.Max(0.001, offMagF * DefaultGapMarkerTolerance);
                        if (startDev > startTol)
                        {
                            if (isRev)
                            {
                                var firstPt = compPolyRes.GetPointAt(0);
                                var lastPt = compPolyRes.GetPointAt(compPolyRes.NumberOfVertices - 1);
                                double distFirst = CamVector2.Distance(expectedStart, firstPt);
                                double distLast = CamVector2.Distance(expectedStart, lastPt);
                                if (distFirst <= distLast)
                                {
                                    forceStart = firstPt;
                                    startParamRes = 0.0;
                                    startDistRes = 0.0;
                                }
                                else
                                {
                                    forceStart = lastPt;
                                    startParamRes = compPolyRes.NumberOfVertices - 1;
                                    startDistRes = compPolyRes.Length;
                                }
                            }
                            else
                            {
                                forceStart = expectedStart;
                                double fixParam = compPolyRes.GetParameterAtPoint(forceStart);
                                if (fixParam >= 0)
                                {
                                    startParamRes = fixParam;
                                    startDistRes = compPolyRes.GetDistanceAtParameter(startParamRes);
                                }
                            }
                            if (diagEnabled)
                            {
                                RuntimeDebugLog.WriteLine($"[OpenResDiag] startFix dev={startDev:F3}, tol={startTol:F3}, fixParam={startParamRes:F3}");
                            }
                        }

                        // Later reversed residual passes re-cross their end with the base end
                        // normal, using a tighter direction tolerance of 0.2 instead of 0.5.
                        if (rk > 0 && isRev)
                        {
                            var e1 = baseEndPtRes - nEndRes * 50000.0;
                            var e2 = baseEndPtRes + nEndRes * 50000.0;
                            double endParamCur = endParamRes;
                            double endParamLine = GetIntersectionParamNearLineWithDir(compPolyRes, e1, e2, endParamCur, tEndRes, 0.2);
                            if (endParamLine < 0) endParamLine = GetIntersectionParamNearLine(compPolyRes, e1, e2, endParamCur);
                            if (endParamLine >= 0)
                            {
                                endParamRes = endParamLine;
                                endDistRes = compPolyRes.GetDistanceAtParameter(endParamRes);
                                forceEnd = GeometryHelper.GetPointAtGlobalParam(compPolyRes, endParamRes);
                            }
                        }

                        if (diagEnabled)
                        {
                            RuntimeDebugLog.WriteLine($"[OpenResDiag] forceStart={V(forceStart)}, forceEnd={V(forceEnd)}, " +
                                $"startParam={startParamRes:F3}, endParam={endParamRes:F3}, " +
                                $"startDist={startDistRes:F3}, endDist={endDistRes:F3}");
                        }

                        // Residual pass 0 overlaps the stop point and gets the same end adjustment
                        // that full-length main passes get, using the straight-line or curved-end
                        // branch.
                        bool isOverlapPass = (rk == 0);

                        if (isOverlapPass && endSegmentIsStraightRes)
                        {
                            var pickTanRes = GeometryHelper.GetTangentAtParam(compPolyRes, endParamRes);
                            if (pickTanRes.LengthSquared() < 1e-8) pickTanRes = tEndRes;
                            pickTanRes = CamVector2.Normalize(pickTanRes);
                            var t1 = baseEndPtRes - nEndRes * 50000.0;
                            var t2 = baseEndPtRes + nEndRes * 50000.0;
                            var pickP0 = forceEnd;
                            var pickP1 = forceEnd + pickTanRes;
                            var hitPick = TryIntersectLines(pickP0, pickP1, t1, t2);
                            double tol = Math.Max(_safetyClipperScale, compResLen * 5.0);
                            if (hitPick.HasValue && IsSanePoint(hitPick.Value, forceEnd, tol))
                                forceEnd = hitPick.Value;
                            else
                                forceEnd = baseEndPtRes + nEndRes * offMagF;
                        }
                        else if (isOverlapPass && !endSegmentIsStraightRes)
                        {
                            var pickTanRes = tEndRes;
                            if (pickTanRes.LengthSquared() < 1e-8) pickTanRes = tStartRes;
                            var pickNRes = new CamVector2(-pickTanRes.Y, pickTanRes.X);
                            if (!compIsLeft) pickNRes = -pickNRes;
                            pickNRes = CamVector2.Normalize(pickNRes);
                            var l1 = baseEndPtRes - pickNRes * 50000.0;
                            var l2 = baseEndPtRes + pickNRes * 50000.0;
                            double endParamCur = compPolyRes.GetParameterAtPoint(forceEnd);
                            double endParamLine = GetIntersectionParamNearLineWithDir(compPolyRes, l1, l2, endParamCur, pickTanRes, 0.5);
                            if (endParamLine < 0) endParamLine = GetIntersectionParamNearLine(compPolyRes, l1, l2, endParamCur);
                            if (endParamLine >= 0)
                            {
                                var ptLine = GeometryHelper.GetPointAtGlobalParam(compPolyRes, endParamLine);
                                double tol = Math.Max(_safetyClipperScale, compResLen * 5.0);
                                if (IsSanePoint(ptLine, forceEnd, tol))
                                {
                                    forceEnd = ptLine;
                                    endParamRes = endParamLine;
                                    endDistRes = compPolyRes.GetDistanceAtParameter(endParamRes);
                                }
                            }
                        }

                        // The residual lead-match tangent is set whenever the base end segment is
                        // straight, with no extra pass-index condition.
                        CamVector2? prevTan = rk != 0 ? tStartRes : (CamVector2?)null;
                        CamVector2? leadMatchTangent = null;
                        if (endSegmentIsStraightRes) leadMatchTangent = tEndRes;

                        CamVector2? leadInOverride = null;
                        // Residual passes always use normal-extension leads, whatever the
                        // configured mode. The configured mode is still passed separately as the
                        // second mode argument.
                        var effMode = OpenLeadMode.NormalExtension;
                        if (rk > 0 && effMode == OpenLeadMode.NormalExtension)
                        {
                            // The override is kept only if it lies within max(0.5, 2 × |prevOff −
                            // offMag| + 0.001) of the start. For example, offsets 0.3 then 0.1
                            // give a shift of 0.2 and a limit of 0.5, so the expected 0.2 gap is
                            // accepted.
                            double prevOff = Math.Abs(config.Offsets[Math.Max(0, rk - 1)]);
                            var prevResPt = baseStartPtRes + nStartRes * (float)prevOff;
                            double distToStart = CamVector2.Distance(prevResPt, forceStart);
                            double extShift = Math.Abs(prevOff - offMag);
                            double maxDist = Math.Max(0.5, extShift * 2.0 + 0.001);
                            if (distToStart > 1e-6 && distToStart <= maxDist)
                                leadInOverride = prevResPt;
                        }
                        if (diagEnabled)
                        {
                            string prevEndStr = lastPassEnd.HasValue ? V(lastPassEnd.Value) : "null";
                            string leadOverrideStr = leadInOverride.HasValue ? V(leadInOverride.Value) : "null";
                            RuntimeDebugLog.WriteLine($"[OpenResDiag] prevEnd={prevEndStr}, leadInOverride={leadOverrideStr}");
                        }

                        // The final reversed residual pass in reciprocating mode gets no builder
                        // exit. Instead, a back pass and an exit polyline are added after it.
                        bool isCutoffZigZag = isFinal && isReciprocating && isRev;
                        bool isResExit = (isExitRamp && !isCutoffZigZag) && (effLeadIn || isFinal);
                        
                        // The final non-zigzag residual lead is pushed out by the difference from
                        // the main offset. For example, main 0.3 and final 0.05 give a shift of
                        // 0.25.
                        double resLeadExtraShift = isFinal && !isCutoffZigZag 
                            ? (offMain - offMag) 
                            : 0.0;

                        bool resExt = rk < config.PassExtEnabled.Count && config.PassExtEnabled[rk];
                        bool resInt = rk < config.PassIntEnabled.Count && config.PassIntEnabled[rk];
                        config.ExtCornerType = resExt ? config.GlobalExtStrategy : CornerStrategy.Original;
                        config.IntCornerType = resInt ? config.GlobalIntStrategy : ReliefStrategy.Original;

                        // Residual passes always request a lead-in and never get a pause distance,
                        // pause point or hole anchor.
                        var passRes = BuildOpenPassSegment(
                            compPolyRes, config, rk, compIsLeft,
                            startDistRes, endDistRes,
                            true,
                            isResExit,
                            null,
                            forceStart, forceEnd,
                            prevTan,
                            leadMatchTangent,
                            effMode,
                            config.OpenLeadMode,
                            leadInOverride,
                            resLeadExtraShift,
                            null,
                            null);
                        if (passRes != null && passRes.NumberOfVertices >= 2)
                        {
                            // The same length guard and conditional safe rebuild apply as in the
                            // main loop.
                            double passMaxLen = Math.Max(5000.0, compResLen * 20.0);
                            if (passRes.Length > passMaxLen)
                            {
                                if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenResPassWarn] rk={rk}, len={passRes.Length:F3} > {passMaxLen:F3}, try safe rebuild");
                                var safeRes = BuildOpenPassSegment(
                                    compPolyRes, config, rk, compIsLeft,
                                    startDistRes, endDistRes,
                                    true,
                                    isResExit,
                                    null, null, null,
                                    null,
                                    null,
                                    effMode,
                                    config.OpenLeadMode,
                                    null,
                                    resLeadExtraShift,
                                    null,
                                    null);
                                if (safeRes != null && safeRes.NumberOfVertices >= 2 && safeRes.Length <= passMaxLen)
                                {
                                    passRes = safeRes;
                                    if (diagEnabled) RuntimeDebugLog.WriteLine($"[OpenResPassSafe] rk={rk}, len={passRes.Length:F3}, verts={passRes.NumberOfVertices}");
                                }
                            }
                            passRes.OpenCompIsLeft = compIsLeft;
                            passRes.OpenLogicalIndex = rk;
                            if (rk == 0 && config.OpenStopMode == OpenStopMode.EndPause && !config.AntiDropEnabled)
                            {
                                passRes.OpenPauseAtEnd = true;
                                passRes.OpenPauseAnchor = BuildPassEndAnchor();
                            }
                            passes.Add(passRes);
                            // Only the first residual pass 0 added while anti-drop is on sets the
                            // insertion index, and it points at that pass's position in passes.
                            if (rk == 0 && config.AntiDropEnabled && !antiDropInsertIndex.HasValue)
                                antiDropInsertIndex = passes.Count - 1;
                            // Only the end point is updated here; lastPassEndTangent keeps its
                            // value from the main loop.
                            lastPassEnd = passRes.GetPointAt(passRes.NumberOfVertices - 1);
                            if (diagEnabled)
                            {
                                RuntimeDebugLog.WriteLine($"[OpenResPassOk] rk={rk}, verts={passRes.NumberOfVertices}, len={passRes.Length:F3}, leadIn=true, exit={isResExit}, shift={resLeadExtraShift:F3}");
                            }

                            if (isCutoffZigZag)
                            {
                                var back = CopyContourSpan(passRes);
                                if (back != null && back.NumberOfVertices >= 2)
                                {
                                    back.Reverse();
                                    back.OpenCompIsLeft = compIsLeft;
                                    back.OpenLogicalIndex = rk;
                                    back.OpenUseLeadCondition = true;
                                    passes.Add(back);
                                    lastPassEnd = back.GetPointAt(back.NumberOfVertices - 1);

                                    // The exit is built by hand from the back pass's end point T
                                    // rather than by BuildOpenPassSegment.
                                    if (isExitRamp && config.ExitLen > 1e-6)
                                    {
                                        CamVector2 T = lastPassEnd.Value;
                                        
                                        // The base tangent at T's projection gives the exit
                                        // direction; a negative projection result is replaced with
                                        // baseLen before the lookup.
                                        double baseTParam = baseSegment.GetParameterAtPoint(T);
                                        if (baseTParam < 0) baseTParam = baseLen; // 退化保护
                                        
                                        var baseTan = GeometryHelper.GetTangentAtParam(baseSegment, Math.Max(0.0, baseTParam - 0.001));
                                        if (baseTan.LengthSquared() < 1e-8) baseTan = CamVector2.UnitX;
                                        
                                        // The outward normal follows baseLeft, not compIsLeft, so
                                        // it points to the original compensation side even though
                                        // this pass is reversed.
                                        var baseOuterN = new CamVector2(-baseTan.Y, baseTan.X);
                                        if (!baseLeft) baseOuterN = -baseOuterN;
                                        
                                        var exitPoly = new CamPolyline { IsClosed = false };
                                        exitPoly.AddVertex(T.X, T.Y, 0);
                                        
                                        var Tshift = T;
                                        // The exit first steps sideways by offMain − offMag back
                                        // to the main offset line, for example 0.3 − 0.05 = 0.25.
                                        // That step is skipped when the difference is about zero.
                                        double resResShift = offMain - offMag;
                                        
                                        if (Math.Abs(resResShift) > 1e-6)
                                        {
                                            Tshift = T + baseOuterN * (float)resResShift;
                                            exitPoly.AddVertex(Tshift.X, Tshift.Y, 0);
                                        }

                                        var exitMode = config.OpenLeadMode;
                                        bool useArcExit = (exitMode == OpenLeadMode.ArcEntry);
                                        double arcRExit = Math.Max(0.0, config.ExitLen);
                                        
                                        if (useArcExit)
                                        {
                                            // In arc mode the radius comes from
                                            // ComputeSmartArcRadius, not from ExitLen. Tn1 lies
                                            // one radius out along the normal and Tc one radius
                                            // further along the tangent, and the bulge set on the
                                            // last vertex, computed from Tshift, Tc and Tn1, turns
                                            // the segment to Tc into an arc.
                                            double distMax = ComputeSmartArcRadius(baseSegment, baseTParam, false);
                                            if (distMax > 0.001)
                                            {
                                                var Tn1 = Tshift + baseOuterN * (float)distMax;
                                                var Tc = Tn1 + baseTan * (float)distMax;
                                                int iIdx = exitPoly.NumberOfVertices - 1;
                                                if (iIdx >= 0)
                                                {
                                                    double bulge = ComputeArcBulge(Tshift, Tc, Tn1);
                                                    exitPoly.SetBulgeAt(iIdx, bulge);
                                                }
                                                exitPoly.AddVertex(Tc.X, Tc.Y, 0);
                                            }
                                            else
                                            {
                                                useArcExit = false; // 极小回退保底
                                            }
                                        }

                                        // A straight exit of ExitLen goes along the outward normal
                                        // in normal-extension mode and along the base tangent
                                        // otherwise.
                                        if (!useArcExit)
                                        {
                                            if (exitMode == OpenLeadMode.NormalExtension)
                                            {
                                                // 垂直向外平移出长度
                                                var L1 = Tshift + baseOuterN * (float)arcRExit;
                                                exitPoly.AddVertex(L1.X, L1.Y, 0);
                                            }
                                            else 
                                            {
                                                // 沿切线单折直线出长度
                                                var L1 = Tshift + baseTan * (float)arcRExit;
                                                exitPoly.AddVertex(L1.X, L1.Y, 0);
                                            }
                                        }
                                        
                                        // The contour index range is set to cover every segment
                                        // but the last, the part is tagged as logical pass 0 on
                                        // the base side, and it is appended after the back pass.
                                        if (exitPoly.NumberOfVertices >= 2)
                                        {
                                            exitPoly.ContourStartIndex = 0;
                                            exitPoly.ContourEndIndex = exitPoly.NumberOfVertices - 2;
                                            exitPoly.OpenCompIsLeft = baseLeft;
                                            exitPoly.OpenLogicalIndex = 0;
                                            passes.Add(exitPoly);
                                            lastPassEnd = exitPoly.GetPointAt(exitPoly.NumberOfVertices - 1);
                                        }
                                    }
                                }
                            }
                        }
                        else if (diagEnabled)
                        {
                            RuntimeDebugLog.WriteLine($"[OpenResPassDrop] rk={rk}, verts={passRes?.NumberOfVertices ?? 0}, startDist={startDistRes:F3}, endDist={endDistRes:F3}, contourLen={compResLen:F3}");
                        }
                    }
                }
            }

            // With no passes from either loop there is no part, and the caller gets null.
            if (passes.Count == 0) return null;
            if (diagEnabled)
            {
                RuntimeDebugLog.WriteLine($"[OpenPassSum] total={passes.Count}");
                for (int i = 0; i < passes.Count; i++)
                {
                    var p = passes[i];
                    RuntimeDebugLog.WriteLine($"[OpenPassSum] idx={i}, logical={p.OpenLogicalIndex}, verts={p.NumberOfVertices}, len={p.Length:F3}");
                }
            }
            // The passes are joined in list order. SourceBottom keeps the caller's unreversed
            // polyline, and when reverse was requested, an assembled SourceTop is reversed as
            // well.
            var part = AssembleOpenCamPart(passes, config, openBaseIsLeft, antiDropInsertIndex, baseSegment);
            part.SourceBottom = ent;
            if (reverse && part.SourceTop != null) part.SourceTop.Reverse();
            return part;
        }
    }
}

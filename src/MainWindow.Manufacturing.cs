/*
 * Post-processes multi-pass wire toolpaths so that finish passes join the rough pass, and supplies
 * related helpers for toolpath generation. ApplyPassFirstFinishEntryPathReuse walks a part's
 * passes in order. Each finish pass either gets a new lead from the threading point through a
 * rough-derived baseline point (TryReuseRoughEntryForFirstFinishPass), or is chained onto the
 * previous pass's last vertex (AlignTwoStageFollowPassToPreviousEnd). Either step may first
 * reverse the pass with ReverseTwoStageMainPassInPlace. Every rewrite goes through
 * RebuildPolylineInPlace with a remap of the pause index. TopPaths are mirrored only when they
 * pair one-to-one with Paths, and they reuse the bottom pass's reversal decision. The remaining
 * members check for runs of tiny segments against UI settings, resolve partial no-core
 * configurations, and collect zone vertices that lie on a contour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Every use compares this against a squared distance, so two points count as coincident
        /// when they are closer than about 1e-4 units.
        /// </summary>
        private const double TwoStagePointEpsilon = 1e-8f;

        /// <summary>
        /// 两阶段“连切”中，粗割未整体反向时，第二道精割首段可复用粗割下轨迹进行对接。
        /// 复用后再执行一次 fresh ending 收尾，恢复与常规“反程补尾”一致的 exit 结构。
        /// </summary>
        internal static bool ApplyPassFirstFinishEntryPathReuse(CamPart part)
        {
            // At least a rough pass and one further pass are needed before anything can be
            // spliced.
            if (part.Paths == null || part.Paths.Count < 2)
            {
                return false;
            }

            if (part.UKeySlantThreading)
            {
                // U 型/斜切引线段的起点导入点（ImportGuideStraightToStart 的 GuideStartPoint）
                // 必须与主轮廓起始点保持一致，任何基于相邻轮廓的几何复用/对齐都会把
                // 引线段端点换成相邻轮廓的末点，使引线段不再由 G01 直行生成。禁止对齐。
                return false;
            }

            // When the die pre-cut handling reports a change, the general splicing below is not
            // run at all.
            if (ApplyDiePreCutPassFirstEntryPathReuse(part))
            {
                return true;
            }

            // Paths with an index below roughPassCount are treated as rough passes. The path at
            // index roughPassCount is the first finish pass, and the paths after it are later
            // finish passes.
            int roughPassCount = NcGenerator.GetMainPassCount(part);
            bool changed = false;

            // The exits of all rough passes are reset before any splicing. That way Paths[0],
            // which every later splice reads as its rough reference, already carries its reset
            // exit.
            for (int i = 0; i < Math.Min(roughPassCount, part.Paths.Count); i++)
            {
                changed |= ResetPassExitToMainOffsetNormal(part.Paths[i], part.Config, false);
                // Top paths are touched only when they pair one-to-one with the bottom paths;
                // otherwise only the bottom passes change.
                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= ResetPassExitToMainOffsetNormal(part.TopPaths[i], part.Config, false);
                }
            }

            // Rough passes 2..N also re-enter through rough pass 0's lead. Their exits are reset
            // again afterwards because the splice rebuilt them.
            for (int i = 1; i < Math.Min(roughPassCount, part.Paths.Count); i++)
            {
                changed |= TryReuseRoughEntryForFirstFinishPass(
                    part.Paths[0],
                    part.Paths[i],
                    part.ThreadingHolePoint,
                    preserveEntryBaseline: true,
                    preferRoughEntryBaseline: true,
                    preferRoughExitBaseline: true,
                    forceUseContourEnd: null,
                    out bool reversedFirstFinish);

                // The top pass does not choose its own direction. It is forced to follow the
                // bottom pass's reversal so that both contours run the same way. Because no
                // threading point is given, the top lead starts at the top rough pass's first
                // vertex.
                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= TryReuseRoughEntryForFirstFinishPass(
                        part.TopPaths[0],
                        part.TopPaths[i],
                        threadingHolePoint: null,
                        preserveEntryBaseline: true,
                        preferRoughEntryBaseline: true,
                        preferRoughExitBaseline: true,
                        forceUseContourEnd: reversedFirstFinish,
                        out _);
                }

                // The splice replaced the vertex list, so the exit has to be normalised again.
                changed |= ResetPassExitToMainOffsetNormal(part.Paths[i], part.Config, false);
                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= ResetPassExitToMainOffsetNormal(part.TopPaths[i], part.Config, false);
                }
            }

            // A first finish pass exists only when there are more paths than rough passes.
            if (roughPassCount < part.Paths.Count)
            {
                changed |= TryReuseRoughEntryForFirstFinishPass(
                    part.Paths[0],
                    part.Paths[roughPassCount],
                    part.ThreadingHolePoint,
                    preserveEntryBaseline: true,
                    preferRoughEntryBaseline: true,
                    preferRoughExitBaseline: true,
                    forceUseContourEnd: null,
                    out bool firstFinishReversed);

                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= TryReuseRoughEntryForFirstFinishPass(
                        part.TopPaths[0],
                        part.TopPaths[roughPassCount],
                        threadingHolePoint: null,
                        preserveEntryBaseline: true,
                        preferRoughEntryBaseline: true,
                        preferRoughExitBaseline: true,
                        forceUseContourEnd: firstFinishReversed,
                        out _);
                }

                // Same exit reset as above, but called with an extra trailing flag set only for
                // the first finish pass.
                changed |= ResetPassExitToMainOffsetNormal(part.Paths[roughPassCount], part.Config, false, true);
                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= ResetPassExitToMainOffsetNormal(part.TopPaths[roughPassCount], part.Config, false, true);
                }
            }

            // 当粗割存在多刀、而这里只覆盖首刀精割时，仍要让第 2..N 刀精割
            // 续接前一刀精割的收尾，避免 rough3 / finish3 这类多刀工件
            // 在精割阶段把入刀点重新扯回 simple offset 起点。
            for (int i = roughPassCount + 1; i < part.Paths.Count; i++)
            {
                // The previous pass's exit is trimmed first, because its last vertex is the point
                // the current pass will be joined to.
                changed |= TrimTwoStageIntermediateMainExit(part.Paths[i - 1]);
                changed |= AlignTwoStageFollowPassToPreviousEnd(
                    part.Paths[i - 1],
                    part.Paths[i],
                    forceUseContourEnd: null,
                    out bool followUsedContourEnd);

                // This is checked after alignment. When the bottom pair's indices are invalid,
                // followUsedContourEnd keeps its default false without a real decision being made,
                // so the top pair gets null and decides on geometry itself.
                bool followEndpointResolvable = IsTwoStagePassEndpointResolvable(part.Paths[i - 1], part.Paths[i]);

                if (part.TopPaths != null && part.TopPaths.Count == part.Paths.Count)
                {
                    changed |= TrimTwoStageIntermediateMainExit(part.TopPaths[i - 1]);
                    changed |= AlignTwoStageFollowPassToPreviousEnd(
                        part.TopPaths[i - 1],
                        part.TopPaths[i],
                        forceUseContourEnd: followEndpointResolvable ? followUsedContourEnd : (bool?)null,
                        out _);
                }
            }

            // True if any reset, splice, trim or alignment above reported a change.
            return changed;
        }

        /// <summary>
        /// Convenience overload with every baseline preference off. No baseline point is inserted,
        /// so the new lead runs straight from the threading point (or the rough pass's first
        /// vertex) to the finish contour start. The direction is chosen geometrically and the
        /// reversal result is discarded.
        /// </summary>
        internal static bool TryReuseRoughEntryForFirstFinishPass(
            CamPolyline roughPass,
            CamPolyline finishPass,
            CamVector2? threadingHolePoint = null)
        {
            return TryReuseRoughEntryForFirstFinishPass(
                roughPass,
                finishPass,
                threadingHolePoint,
                false,
                false,
                false,
                null,
                out _);
        }

        /// <summary>
        /// Chains currentPass onto the last vertex of previousPass. It optionally reverses
        /// currentPass so its contour starts at whichever end is nearer. It then drops the old
        /// lead-in (vertices before ContourStartIndex) and prepends the previous exit point.
        /// useContourEnd reports the reversal decision; the return value is false when indices are
        /// invalid or the reversal fails.
        /// </summary>
        internal static bool AlignTwoStageFollowPassToPreviousEnd(
            CamPolyline previousPass,
            CamPolyline currentPass,
            bool? forceUseContourEnd,
            out bool useContourEnd)
        {
            useContourEnd = false;
            if (previousPass == null || currentPass == null)
            {
                return false;
            }

            int previousEndIndex = previousPass.NumberOfVertices - 1;
            int currentStartIndex = currentPass.ContourStartIndex;
            // A ContourEndIndex below the start, such as an unset -1, means the contour runs to
            // the last vertex. For example, start 2 and end -1 with 10 vertices give end 9.
            int currentEndIndex = currentPass.ContourEndIndex >= currentStartIndex
                ? currentPass.ContourEndIndex
                : currentPass.NumberOfVertices - 1;
            if (previousEndIndex < 0 ||
                currentStartIndex < 0 || currentStartIndex >= currentPass.NumberOfVertices ||
                currentEndIndex < currentStartIndex || currentEndIndex >= currentPass.NumberOfVertices)
            {
                return false;
            }

            CamVector2 previousExitPoint = previousPass.GetPointAt(previousEndIndex);
            // Worked example: with the previous exit at (0,0), contour start at (10,0) and contour
            // end at (1,0), the squared distances are 1 + eps < 100, so the pass is reversed. The
            // epsilon makes exact ties keep the forward direction.
            useContourEnd = forceUseContourEnd ??
                CamVector2.DistanceSquared(previousExitPoint, currentPass.GetPointAt(currentEndIndex)) + TwoStagePointEpsilon
                < CamVector2.DistanceSquared(previousExitPoint, currentPass.GetPointAt(currentStartIndex));

            if (useContourEnd && !ReverseTwoStageMainPassInPlace(currentPass))
            {
                return false;
            }

            // The indices are re-read because a reversal mirrors them. The new start is
            // n-1-oldEnd.
            currentStartIndex = currentPass.ContourStartIndex;
            currentEndIndex = currentPass.ContourEndIndex >= currentStartIndex
                ? currentPass.ContourEndIndex
                : currentPass.NumberOfVertices - 1;
            if (currentStartIndex < 0 || currentStartIndex >= currentPass.NumberOfVertices ||
                currentEndIndex < currentStartIndex || currentEndIndex >= currentPass.NumberOfVertices)
            {
                return false;
            }

            CamVector2 currentStartPoint = currentPass.GetPointAt(currentStartIndex);
            // Capacity covers one prepended connector vertex plus every vertex from the contour
            // start to the end.
            List<(CamVector2 Point, double Bulge)> vertices =
                new List<(CamVector2 Point, double Bulge)>(1 + currentPass.NumberOfVertices - currentStartIndex);

            // When the previous exit already sits on the contour start, the lead-in is dropped and
            // the contour begins at index 0 with no connector vertex.
            if (CamVector2.DistanceSquared(previousExitPoint, currentStartPoint) <= TwoStagePointEpsilon)
            {
                vertices.Add((currentStartPoint, currentPass.GetBulgeAt(currentStartIndex)));
                for (int i = currentStartIndex + 1; i < currentPass.NumberOfVertices; i++)
                {
                    vertices.Add((currentPass.GetPointAt(i), currentPass.GetBulgeAt(i)));
                }

                return RewriteFirstFinishPass(currentPass, vertices, currentStartIndex, currentEndIndex, 0);
            }

            // A bulge belongs to the segment leaving its vertex, so bulge 0 makes the move from
            // the previous exit to the contour start a straight line.
            vertices.Add((previousExitPoint, 0.0));
            // Always 1 here: the contour follows directly after the single connector vertex.
            int newContourStart = vertices.Count;
            for (int i = currentStartIndex; i < currentPass.NumberOfVertices; i++)
            {
                vertices.Add((currentPass.GetPointAt(i), currentPass.GetBulgeAt(i)));
            }

            return RewriteFirstFinishPass(
                currentPass,
                vertices,
                currentStartIndex,
                currentEndIndex,
                newContourStart);
        }

        /// <summary>
        /// Applies the same index checks as AlignTwoStageFollowPassToPreviousEnd without changing
        /// anything. It tells the caller whether that method's out value came from a real decision.
        /// </summary>
        private static bool IsTwoStagePassEndpointResolvable(CamPolyline previousPass, CamPolyline currentPass)
        {
            int previousEndIndex = previousPass.NumberOfVertices - 1;
            int currentStartIndex = currentPass.ContourStartIndex;
            int currentEndIndex = currentPass.ContourEndIndex >= currentStartIndex
                ? currentPass.ContourEndIndex
                : currentPass.NumberOfVertices - 1;

            return previousEndIndex >= 0 &&
                currentStartIndex >= 0 && currentStartIndex < currentPass.NumberOfVertices &&
                currentEndIndex >= currentStartIndex && currentEndIndex < currentPass.NumberOfVertices;
        }

        /// <summary>
        /// Rebuilds finishPass so that its lead becomes threading point, then an optional baseline
        /// point, then the finish contour start, replacing the finish pass's old lead-in. The
        /// finish pass may be reversed first. The baseline point comes from the rough exit, the
        /// rough entry, or the finish pass's own lead-in, chosen by the preference flags.
        /// </summary>
        private static bool TryReuseRoughEntryForFirstFinishPass(
            CamPolyline roughPass,
            CamPolyline finishPass,
            CamVector2? threadingHolePoint,
            bool preserveEntryBaseline,
            bool preferRoughEntryBaseline,
            bool preferRoughExitBaseline,
            bool? forceUseContourEnd,
            out bool reversedFirstFinish)
        {
            reversedFirstFinish = false;
            if (roughPass == null || finishPass == null)
            {
                return false;
            }

            int roughContourStart = roughPass.ContourStartIndex;
            int roughContourEnd = roughPass.ContourEndIndex >= roughContourStart
                ? roughPass.ContourEndIndex
                : roughPass.NumberOfVertices - 1;
            int finishContourStart = finishPass.ContourStartIndex;
            int finishContourEnd = finishPass.ContourEndIndex >= finishContourStart
                ? finishPass.ContourEndIndex
                : finishPass.NumberOfVertices - 1;

            // The rough contour must start after index 0, i.e. the rough pass needs at least one
            // lead-in vertex. This also guarantees roughContourStart > 0 in the local functions
            // below.
            if (roughContourStart <= 0 || roughContourStart >= roughPass.NumberOfVertices)
            {
                return false;
            }

            if (roughContourEnd < roughContourStart || roughContourEnd >= roughPass.NumberOfVertices)
            {
                return false;
            }

            if (finishContourStart < 0 || finishContourStart >= finishPass.NumberOfVertices)
            {
                return false;
            }

            if (finishContourEnd < finishContourStart || finishContourEnd >= finishPass.NumberOfVertices)
            {
                return false;
            }

            List<(CamVector2 Point, double Bulge)> vertices =
                new List<(CamVector2 Point, double Bulge)>(1 + finishPass.NumberOfVertices - finishContourStart);
            // Top passes pass a null threading point, so their lead starts at the first vertex of
            // their own rough pass.
            CamVector2 threadStart = threadingHolePoint ?? roughPass.GetPointAt(0);

            // A forced value, taken from the bottom pass's decision, overrides the geometric test.
            bool shouldUseContourEndAsEntry = forceUseContourEnd ?? ShouldUseContourEndAsTwoStageEntry(
                roughPass,
                roughContourStart,
                roughContourEnd,
                threadStart,
                finishPass.GetPointAt(finishContourStart),
                finishPass.GetPointAt(finishContourEnd),
                preferRoughExitBaseline);

            if (shouldUseContourEndAsEntry)
            {
                // If the reversal fails, the pass keeps its original direction and
                // reversedFirstFinish stays false.
                if (ReverseTwoStageMainPassInPlace(finishPass))
                {
                    reversedFirstFinish = true;
                    finishContourStart = finishPass.ContourStartIndex;
                    finishContourEnd = finishPass.ContourEndIndex >= finishContourStart
                        ? finishPass.ContourEndIndex
                        : finishPass.NumberOfVertices - 1;

                    if (finishContourStart < 0 || finishContourStart >= finishPass.NumberOfVertices ||
                        finishContourEnd < finishContourStart || finishContourEnd >= finishPass.NumberOfVertices)
                    {
                        return false;
                    }
                }
            }

            // Read after any reversal, so the baseline checks below compare against the start that
            // the rewritten pass will actually use.
            CamVector2 finishStart = finishPass.GetPointAt(finishContourStart);

            // Prefers the rough pass's stored exit outer point. Otherwise it takes the last
            // vertex, but only when that vertex lies beyond the contour end (an exit tail exists).
            // A point that coincides with the threading point or the finish start is rejected,
            // since it would add a zero-length segment to the lead.
            CamVector2? ResolveRoughExitBaselinePoint()
            {
                CamVector2? roughExitResidentPoint = roughPass.ControllerExitOuterPoint;
                if (!roughExitResidentPoint.HasValue && roughPass.NumberOfVertices - 1 > roughContourEnd)
                {
                    roughExitResidentPoint = roughPass.GetPointAt(roughPass.NumberOfVertices - 1);
                }

                if (roughExitResidentPoint.HasValue &&
                    CamVector2.DistanceSquared(roughExitResidentPoint.Value, threadStart) > TwoStagePointEpsilon &&
                    CamVector2.DistanceSquared(roughExitResidentPoint.Value, finishStart) > TwoStagePointEpsilon)
                {
                    return roughExitResidentPoint;
                }

                return null;
            }

            // Prefers the stored entry outer point, otherwise the vertex just before the rough
            // contour start. If neither is present, or the result equals the threading point, it
            // falls back to the rough contour start itself. The same coincidence rejection as the
            // exit version then applies.
            CamVector2? ResolveRoughBaselinePoint()
            {
                CamVector2? roughResidentPoint = roughPass.ControllerEntryOuterPoint;
                if (!roughResidentPoint.HasValue && roughContourStart > 0)
                {
                    roughResidentPoint = roughPass.GetPointAt(roughContourStart - 1);
                }
                if ((!roughResidentPoint.HasValue || CamVector2.DistanceSquared(roughResidentPoint.Value, threadStart) <= TwoStagePointEpsilon) &&
                    roughContourStart >= 0 && roughContourStart < roughPass.NumberOfVertices)
                {
                    roughResidentPoint = roughPass.GetPointAt(roughContourStart);
                }

                if (roughResidentPoint.HasValue &&
                    CamVector2.DistanceSquared(roughResidentPoint.Value, threadStart) > TwoStagePointEpsilon &&
                    CamVector2.DistanceSquared(roughResidentPoint.Value, finishStart) > TwoStagePointEpsilon)
                {
                    return roughResidentPoint;
                }

                return null;
            }

            // When the threading point already lies on the finish start, no lead is needed; see
            // the branch at the bottom.
            bool threadMatchesFinishStart = CamVector2.DistanceSquared(threadStart, finishStart) <= TwoStagePointEpsilon;
            CamVector2? baselineFromRough = null;
            bool useExitPlusClosing = false;
            // Order of preference is rough exit point, then rough entry point, then the finish
            // pass's own lead-in point. The final block below retries the rough points if all of
            // these gave null.
            if (preserveEntryBaseline && preferRoughExitBaseline)
            {
                baselineFromRough = ResolveRoughExitBaselinePoint();
                // Records that the exit point was used. The exit-based lead flag is set later only
                // in this case.
                useExitPlusClosing = baselineFromRough.HasValue;
            }

            if (preserveEntryBaseline && preferRoughEntryBaseline && baselineFromRough == null)
            {
                baselineFromRough = ResolveRoughBaselinePoint();
            }

            // Reached only when rough entry is not preferred. It uses the finish pass's own stored
            // entry outer point or the vertex before its contour start, and discards that point if
            // it coincides with either end of the lead.
            if (preserveEntryBaseline && !preferRoughEntryBaseline && baselineFromRough == null && finishContourStart > 0)
            {
                baselineFromRough = finishPass.ControllerEntryOuterPoint ?? finishPass.GetPointAt(finishContourStart - 1);
                if (baselineFromRough.HasValue &&
                    (CamVector2.DistanceSquared(baselineFromRough.Value, threadStart) <= TwoStagePointEpsilon ||
                     CamVector2.DistanceSquared(baselineFromRough.Value, finishStart) <= TwoStagePointEpsilon))
                {
                    baselineFromRough = null;
                }
            }

            // This can reach rough points that the earlier blocks skipped, for example the rough
            // entry point when preferRoughEntryBaseline is false and the finish lead-in was
            // rejected. useExitPlusClosing ends up true only if the exit point is the one taken.
            if (preserveEntryBaseline && baselineFromRough == null)
            {
                if (preferRoughExitBaseline)
                {
                    baselineFromRough = ResolveRoughExitBaselinePoint();
                    useExitPlusClosing = baselineFromRough.HasValue;
                    baselineFromRough ??= ResolveRoughBaselinePoint();
                }
                else
                {
                    baselineFromRough = ResolveRoughBaselinePoint();
                }
            }

            // The old lead-in is dropped and the contour starts at index 0. Any baseline point
            // found above is ignored here.
            if (threadMatchesFinishStart)
            {
                vertices.Add((finishStart, finishPass.GetBulgeAt(finishContourStart)));
                for (int i = finishContourStart + 1; i < finishPass.NumberOfVertices; i++)
                {
                    vertices.Add((finishPass.GetPointAt(i), finishPass.GetBulgeAt(i)));
                }

                return RewriteFirstFinishPass(
                    finishPass,
                    vertices,
                    finishContourStart,
                    finishContourEnd,
                    0);
            }

            // Lead vertices carry bulge 0, so they form straight moves. Example: threading point T
            // and baseline B give [T, B, contour...] with newContourStart 2; without a baseline
            // the result is [T, contour...] with newContourStart 1.
            vertices.Add((threadStart, 0.0));
            if (baselineFromRough.HasValue)
            {
                vertices.Add((baselineFromRough.Value, 0.0));
            }
            int newContourStart = vertices.Count;
            for (int i = finishContourStart; i < finishPass.NumberOfVertices; i++)
            {
                vertices.Add((finishPass.GetPointAt(i), finishPass.GetBulgeAt(i)));
            }

            bool rewritten = RewriteFirstFinishPass(
                finishPass,
                vertices,
                finishContourStart,
                finishContourEnd,
                newContourStart);

            // Set only when the rough exit point was used and the lead really contains both the
            // threading point and that point.
            if (useExitPlusClosing && newContourStart >= 2)
            {
                finishPass.PreserveThreadGuideLeadInForNc = true;
            }

            return rewritten;
        }

        /// <summary>
        /// Decides whether to reverse the finish pass. It builds a direction from a baseline start
        /// towards the rough entry (or exit) point and scores both finish contour ends against it.
        /// The score weights perpendicular offset by 1000, adds a large penalty for points behind
        /// the baseline start, and adds the forward distance. It returns true only when the end
        /// scores clearly lower than the start.
        /// </summary>
        private static bool ShouldUseContourEndAsTwoStageEntry(
            CamPolyline roughPass,
            int roughContourStart,
            int roughContourEnd,
            CamVector2 threadStart,
            CamVector2 finishStart,
            CamVector2 finishEnd,
            bool useRoughExitBaseline)
        {
            // In exit mode the reference point is the rough contour end. The baseline then starts
            // at the stored exit outer point, else at an exit-tail last vertex, else at the
            // threading point.
            CamVector2 roughEntryPoint = useRoughExitBaseline
                ? roughPass.GetPointAt(roughContourEnd)
                : roughPass.GetPointAt(roughContourStart);
            CamVector2 baselineStart = useRoughExitBaseline
                ? roughPass.ControllerExitOuterPoint ??
                  (roughPass.NumberOfVertices - 1 > roughContourEnd
                      ? roughPass.GetPointAt(roughPass.NumberOfVertices - 1)
                      : threadStart)
                : (roughContourStart > 0 ? roughPass.GetPointAt(roughContourStart - 1) : threadStart);
            // In entry mode a stored entry outer point replaces the vertex before the contour, but
            // only when it is distinct from the rough entry point.
            if (!useRoughExitBaseline &&
                roughPass.ControllerEntryOuterPoint.HasValue &&
                CamVector2.DistanceSquared(roughPass.ControllerEntryOuterPoint.Value, roughEntryPoint) > TwoStagePointEpsilon)
            {
                baselineStart = roughPass.ControllerEntryOuterPoint.Value;
            }
            CamVector2 baselineDir = roughEntryPoint - baselineStart;

            // Score captures baselineStart and baselineDir as variables, so it sees the
            // replacement and normalisation applied below. Example with start (0,0) and direction
            // (1,0): the point (5,0.1) scores 0.1*1000+5 = 105, while (-2,0) scores 10000+200 =
            // 10200.
            double Score(CamVector2 pt)
            {
                CamVector2 relative = pt - baselineStart;
                double along = CamVector2.Dot(relative, baselineDir);
                double across = Math.Abs(relative.X * baselineDir.Y - relative.Y * baselineDir.X);
                double penalty = along < -1e-4
                    ? 10000.0 + Math.Abs(along) * 100.0
                    : 0.0;
                return across * 1000.0 + penalty + Math.Max(0.0, along);
            }

            // rough 入口与其基线起点重合（baselineDir≈0）时，改用穿丝点到 rough 入口的方向作为基线。
            if (baselineDir.LengthSquared() <= 1e-10 && roughContourStart > 0)
            {
                // Used only when the rough pass has a lead-in vertex, so the direction from the
                // threading point to the rough entry point is meaningful.
                baselineDir = roughEntryPoint - threadStart;
                baselineStart = threadStart;
            }

            // The 1e-10 threshold applies to squared length, i.e. to directions shorter than 1e-5.
            if (baselineDir.LengthSquared() <= 1e-10)
            {
                // 仍无法确定入刀方向：一律不翻转，保持 finish 自身为平行切线入刀，绝不走 Score。
                return false;
            }

            // Normalising makes along a true distance and across the perpendicular distance from
            // the baseline line.
            baselineDir = CamVector2.Normalize(baselineDir);
            // Use contour end only when the entry (finish start) point clearly deviates from the
            // baseline direction, i.e. strictly greater; ties/near-ties keep the default entry.
            return Score(finishEnd) + 1e-6 < Score(finishStart);
        }

        /// <summary>
        /// Reverses the polyline in place. It mirrors the contour and pause indices, flips the
        /// direction and compensation flags, and swaps the entry and exit outer points. It returns
        /// false, leaving the path unchanged, when there are fewer than two vertices or the contour
        /// indices are invalid.
        /// </summary>
        private static bool ReverseTwoStageMainPassInPlace(CamPolyline path)
        {
            int n = path?.NumberOfVertices ?? 0;
            if (n < 2)
            {
                return false;
            }

            int oldContourStart = path.ContourStartIndex;
            int oldContourEnd = path.ContourEndIndex >= oldContourStart
                ? path.ContourEndIndex
                : n - 1;
            if (oldContourStart < 0 || oldContourStart >= n ||
                oldContourEnd < oldContourStart || oldContourEnd >= n)
            {
                return false;
            }

            int oldOpenPauseIndex = path.OpenPauseIndex;
            bool? oldContourDir = path.ContourDirIsCCW;
            bool? oldOpenComp = path.OpenCompIsLeft;
            CamVector2? oldEntryOuter = path.ControllerEntryOuterPoint;
            CamVector2? oldExitOuter = path.ControllerExitOuterPoint;

            var reversedVertices = new List<(CamVector2 Point, double Bulge)>(n);
            // Each bulge moves to the segment that now starts at its vertex, and its sign flips.
            // Example with open vertices A(b0) B(b1) C(b2): the result is C(-b1) B(-b0) A(0). If
            // the path is closed, A gets -b2 because the closing segment C→A becomes A→C.
            for (int oldIdx = n - 1; oldIdx >= 0; oldIdx--)
            {
                int outgoingBulgeIdx = oldIdx - 1;
                if (outgoingBulgeIdx < 0)
                {
                    outgoingBulgeIdx = path.IsClosed ? n - 1 : -1;
                }

                double bulge = outgoingBulgeIdx >= 0 ? -path.GetBulgeAt(outgoingBulgeIdx) : 0.0;
                CamVector2 point = path.GetPointAt(oldIdx);
                reversedVertices.Add((point, bulge));
            }

            // Example: with n = 10 and contour 3..8, the new contour is 1..6.
            int newContourStart = n - 1 - oldContourEnd;
            int newContourEnd = n - 1 - oldContourStart;
            // An unset or out-of-range pause index maps to -1.
            int newOpenPauseIndex = FindNewPauseVertex(oldOpenPauseIndex) ?? -1;

            RebuildPolylineInPlace(
                path,
                reversedVertices,
                newContourStart,
                newContourEnd,
                newOpenPauseIndex,
                -1,
                FindNewPauseVertex);

            if (oldContourDir.HasValue)
            {
                path.ContourDirIsCCW = !oldContourDir.Value;
            }
            if (oldOpenComp.HasValue)
            {
                path.OpenCompIsLeft = !oldOpenComp.Value;
            }
            // The old exit becomes the new entry and vice versa. Missing values fall back to the
            // vertex just before the new contour start and to the new last vertex.
            path.ControllerEntryOuterPoint = oldExitOuter ??
                (newContourStart > 0 ? (CamVector2?)path.GetPointAt(newContourStart - 1) : null);
            path.ControllerExitOuterPoint = oldEntryOuter ??
                (path.NumberOfVertices > 0 ? (CamVector2?)path.GetPointAt(path.NumberOfVertices - 1) : null);

            // Without a pause vertex and without a pause at the end, a leftover anchor would point
            // at nothing, so it is cleared.
            if (newOpenPauseIndex < 0 && !path.OpenPauseAtEnd)
            {
                path.OpenPauseAnchor = PathAnchor.None;
            }

            return true;

            int? FindNewPauseVertex(int oldIdx)
            {
                // Map an old vertex index to its corresponding vertex in the reversed polyline.
                return oldIdx >= 0 && oldIdx < n ? n - 1 - oldIdx : (int?)null;
            }
        }

        /// <summary>
        /// Replaces the polyline with the given vertex list, in which the contour vertices were
        /// copied contiguously starting at oldContourStart. It keeps the contour length and remaps
        /// the pause index. It always returns true.
        /// </summary>
        private static bool RewriteFirstFinishPass(
            CamPolyline finishPass,
            List<(CamVector2 Point, double Bulge)> vertices,
            int oldContourStart,
            int oldContourEnd,
            int newContourStart)
        {
            int oldOpenPauseIndex = finishPass.OpenPauseIndex;
            bool hadEntryResidentPoint = finishPass.ControllerEntryOuterPoint.HasValue;

            // Example: old contour 3..8 with newContourStart 2 gives a new end of 7.
            int newContourEnd = newContourStart + (oldContourEnd - oldContourStart);
            // A pause that sat in the dropped lead-in (below oldContourStart) maps to null and
            // becomes -1.
            int? newOpenPauseIndex = FindNewPauseVertex(oldOpenPauseIndex);
            int openPauseIndexInVertices = newOpenPauseIndex ?? -1;

            RebuildPolylineInPlace(
                finishPass,
                vertices,
                newContourStart,
                newContourEnd,
                openPauseIndexInVertices,
                -1,
                FindNewPauseVertex);

            if (openPauseIndexInVertices < 0 && !finishPass.OpenPauseAtEnd)
            {
                finishPass.OpenPauseAnchor = PathAnchor.None;
            }

            // Only a path that already had an entry point gets it refreshed, to the vertex just
            // before the contour (the baseline or the threading point). When the contour starts at
            // 0, the old value is kept.
            if (hadEntryResidentPoint && newContourStart > 0)
            {
                finishPass.ControllerEntryOuterPoint = finishPass.GetPointAt(newContourStart - 1);
            }

            return true;

            int? FindNewPauseVertex(int oldIdx)
            {
                // Map an old vertex index (original polyline) to its corresponding vertex in the new polyline.
                // Returns null if the old vertex was trimmed away (e.g. vertices before contourStart).
                if (oldIdx < oldContourStart) return null;          // trimmed away
                return newContourStart + (oldIdx - oldContourStart);
            }
        }

        /// <summary>
        /// Removes events whose reason is OpenEndPause, plus M00 events whose description carries
        /// the end-pause text. Iterating backwards keeps RemoveAt from shifting indices that have
        /// not been visited yet.
        /// </summary>
        private void RemoveOpenEndPauseEvents(CamPolyline path)
        {
            if (path?.Events == null || path.Events.Count == 0)
            {
                return;
            }

            for (int i = path.Events.Count - 1; i >= 0; i--)
            {
                var evt = path.Events[i];
                if (evt == null)
                {
                    continue;
                }

                if (evt.Reason == MachineEventReason.OpenEndPause ||
                    (string.Equals(evt.Code, "M00", StringComparison.OrdinalIgnoreCase) &&
                     !string.IsNullOrEmpty(evt.Description) &&
                     evt.Description.Contains("末端暂停")))
                {
                    path.Events.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Looks for runs of consecutive straight segments shorter than the configured threshold.
        /// On the first run that reaches the count limit, it posts a red preview with a diamond
        /// marker, shows a warning, logs the event and stops scanning.
        /// </summary>
        private void AlertIfHighlyDiscretized(CamPolyline ent)
        {
            if (ent == null || ent.NumberOfVertices < 20) return; // 防御性：恒定轮廓频度判断需少量样本

            bool alertEnabled = false;
            double threshold = 0.02;
            int countLimit = 3;
            // Invoke waits until the UI controls have been read, so the values below are settled
            // before the scan. Unparsable text leaves the defaults of 0.02 and 3 in place.
            Application.Current.Dispatcher.Invoke(() =>
            {
                alertEnabled = ChkAlertMicro.IsChecked ?? false;
                if (double.TryParse(TxtAlertMicroTol.Text, out double parsedThreshold))
                {
                    threshold = parsedThreshold;
                }
                if (int.TryParse(TxtAlertMicroCount.Text, out int parsedCountLimit))
                {
                    countLimit = parsedCountLimit;
                }
            });

            if (!alertEnabled) return;

            int consecutiveMicroCount = 0;
            // Open polylines skip the last vertex because it has no outgoing segment. Closed ones
            // include the closing segment through the modulo below.
            for (int i = 0; i < ent.NumberOfVertices - (ent.IsClosed ? 0 : 1); i++)
            {
                double bulge = ent.GetBulgeAt(i);
                // The distance is computed in float precision on System.Numerics.Vector2.
                double dist = System.Numerics.Vector2.Distance((System.Numerics.Vector2)ent.GetPointAt(i), (System.Numerics.Vector2)ent.GetPointAt((i + 1) % ent.NumberOfVertices));
                
                // Only straight, non-degenerate segments count. Arcs, zero-length segments and
                // segments at or above the threshold reset the run.
                if (Math.Abs(bulge) < 1e-6 && dist > 1e-5 && dist < threshold)
                {
                    consecutiveMicroCount++;
                    if (consecutiveMicroCount >= countLimit)
                    {
                        var riskPath = new CamPolyline { IsClosed = false };
                        // Copies the vertices spanned by the run. Example: countLimit 3 with the
                        // run ending at i = 7 gives j = 5..8, i.e. the three segments' four
                        // vertices.
                        for (int j = i - consecutiveMicroCount + 1; j <= i + 1; j++)
                        {
                            var pt = ent.GetPointAt(j);
                            riskPath.AddVertex(pt.X, pt.Y);
                        }
                        // Posted asynchronously and not awaited, so the scan and the log below do
                        // not wait for the drawing. The marker is a closed diamond of five points
                        // around the run's midpoint, sized by GetWorldToleranceByPixel(12.0).
                        _ = Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var midPoint = (riskPath.GetPointAt(0) + riskPath.GetPointAt(riskPath.NumberOfVertices - 1)) * 0.5;
                            float tolWorld = (float)GetWorldToleranceByPixel(12.0);
                            var diamond = new CamPolyline { IsClosed = false };
                            diamond.AddVertex(midPoint.X, midPoint.Y - tolWorld);
                            diamond.AddVertex(midPoint.X + tolWorld, midPoint.Y);
                            diamond.AddVertex(midPoint.X, midPoint.Y + tolWorld);
                            diamond.AddVertex(midPoint.X - tolWorld, midPoint.Y);
                            diamond.AddVertex(midPoint.X, midPoint.Y - tolWorld);

                            SetTopologyRiskPreview(new[] { riskPath, diamond }, new[] { riskPath, diamond }, "首组高危微段已用红色菱形标出。");
                            DrawResults();
                            ShowTopWarning($"侦测到高度离散图元段\n图纸中存在短于当前微短线告警阈值 ({threshold}mm) 的高危线段，强行生成可能导致持续点位降速及工件过烧！\n首组风险位置已用红色菱形标出；可在【重构与安全诊断】中关闭告警或调整阈值。", 8000);
                        });
                        WriteLog($"\n[系统守护] 已触发安全性重构拦截：检测到极短微小线段(阈值:{threshold}mm)，正以大字报通知用户。", true);
                        // Only the first qualifying run is reported.
                        break;
                    }
                }
                else
                {
                    consecutiveMicroCount = 0;
                }
            }
        }
        /// <summary>
        /// The micro-segment check runs before generation in both branches. Open entities go to
        /// GenerateOpenPart; everything else goes to GenerateSinglePart.
        /// </summary>
        private CamPart GenerateToolpathLegacy(ToolpathRequest request)
        {
            AlertIfHighlyDiscretized(request.Entity);
            if (request.IsOpen)
            {
                return GenerateOpenPart(
                    request.Entity,
                    request.Config,
                    request.OpenReverse,
                    request.OpenBaseLeft,
                    request.StartPoint,
                    request.IsHole);
            }

            return GenerateSinglePart(
                request.Entity,
                request.StartPoint,
                request.Config,
                request.IsHole,
                request.RawTop,
                request.UseExplicitHoleLeadRouting,
                request.HasAutoResolvedHoleStart);
        }
        /// <summary>
        /// The quick-generate promotion map is checked first, and it applies to open entities as
        /// well. Otherwise only closed entities fall through to the configuration stored on the
        /// document's operation for the entity's id.
        /// </summary>
        private PartialNoCoreConfig ResolveStoredPartialNoCoreConfigForGeneration(CamPolyline ent)
        {
            if (ent == null)
            {
                return null;
            }

            if (_quickGeneratePromotedPartialNoCoreConfigMap != null &&
                _quickGeneratePromotedPartialNoCoreConfigMap.TryGetValue(ent, out PartialNoCoreConfig quickGenerateCfg))
            {
                return quickGenerateCfg;
            }

            if (!ent.IsClosed)
            {
                return null;
            }

            Guid entityId = ActiveDocument.EnsureEntityId(ent);
            if (ActiveDocument.TryGetOperation(entityId, out CamOperation op) &&
                op?.PartialNoCoreConfig != null)
            {
                return op.PartialNoCoreConfig;
            }

            return null;
        }

        private bool HasEnabledPartialNoCoreConfigForGeneration(CamPolyline ent)
        {
            return IsEnabledPartialNoCoreConfig(ent != null
                ? ResolveStoredPartialNoCoreConfigForGeneration(ent)
                : null);
        }

        /// <summary>
        /// type is set to the no-hole default even when false is returned. The call to First cannot
        /// fail here, because the enabled check guarantees at least one zone with three or more
        /// boundary vertices. A start point inside the entity makes the part a hole; otherwise it
        /// is a rectangular outer part.
        /// </summary>
        private bool TryResolvePartialNoCorePartType(CamPolyline ent, out PartType type)
        {
            type = GetNoHoleDefaultPartType();
            PartialNoCoreConfig partialCfg = ResolveStoredPartialNoCoreConfigForGeneration(ent);
            if (!IsEnabledPartialNoCoreConfig(partialCfg))
            {
                return false;
            }

            // 单危险区诊断需要与实际的出刀方向一致。
            // 先取危险区轮廓意上的合法起点，再用原始图元判断该起点属于外轮廓还是孔。
            CamPolyline zone = partialCfg.Zones.First(z => z.Boundary != null && z.Boundary.NumberOfVertices >= 3).Boundary;
            CamVector2 start = GetCachedNoCoreAutoStartPoint(zone);
            type = GeometryHelper.IsPointInsidePolyline(ent, start) ? PartType.Hole : PartType.RectOuter;
            return true;
        }

        /// <summary>
        /// Unlike HasEnabledPartialNoCoreConfigForGeneration, this ignores the quick-generate map
        /// and does not require a closed entity; only the stored operation counts.
        /// </summary>
        private bool HasEnabledStoredPartialNoCoreConfig(CamPolyline ent)
        {
            if (ent == null)
            {
                return false;
            }

            Guid entityId = ActiveDocument.EnsureEntityId(ent);
            return ActiveDocument.TryGetOperation(entityId, out CamOperation op) &&
                   IsEnabledPartialNoCoreConfig(op?.PartialNoCoreConfig);
        }

        /// <summary>
        /// Adds every loaded entity whose id is in VirtualEdgeIds to the exclusion set. The set is
        /// created when null, and because it is passed by ref the caller receives the new set.
        /// </summary>
        private void AddPartialNoCoreVirtualEdgesToExcludes(CamPolyline owner, ref HashSet<CamPolyline> excludes)
        {
            PartialNoCoreConfig partialCfg = owner != null
                ? ResolveStoredPartialNoCoreConfigForGeneration(owner)
                : null;
            if (!IsEnabledPartialNoCoreConfig(partialCfg) || partialCfg.VirtualEdgeIds.Count == 0)
            {
                return;
            }

            excludes ??= new HashSet<CamPolyline>();
            foreach (CamPolyline candidate in _loadedEntities)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (partialCfg.VirtualEdgeIds.Contains(ActiveDocument.EnsureEntityId(candidate)))
                {
                    excludes.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Reads the configuration already attached to the part rather than the stored or
        /// quick-generate lookup.
        /// </summary>
        private bool IsPartialNoCoreVirtualEdgeForPart(CamPart part, CamPolyline candidate)
        {
            PartialNoCoreConfig partialCfg = part?.PartialNoCore;
            if (!IsEnabledPartialNoCoreConfig(partialCfg) || partialCfg.VirtualEdgeIds.Count == 0 || candidate == null)
            {
                return false;
            }

            return partialCfg.VirtualEdgeIds.Contains(ActiveDocument.EnsureEntityId(candidate));
        }

        private static bool IsEnabledPartialNoCoreConfig(PartialNoCoreConfig cfg)
        {
            // Enabled means the flag is set and at least one zone has a boundary of three or more
            // vertices.
            return cfg != null &&
                   cfg.IsEnabled &&
                   cfg.Zones.Any(z => z.Boundary != null && z.Boundary.NumberOfVertices >= 3);
        }

        /// <summary>
        /// 查找唯一一个包含穿丝点（或穿丝点落在其边界上）的危险区，
        /// 供外部无芯件把该危险区复用为起刀桥梁。
        /// </summary>
        private static bool TryGetSingleCenteredPartialNoCoreStartZone(
            PartialNoCoreConfig partialNoCoreConfig,
            CamVector2 threadingHolePoint,
            out DestructionZone zone)
        {
            zone = null;
            if (partialNoCoreConfig == null ||
                !partialNoCoreConfig.IsEnabled ||
                partialNoCoreConfig.Zones == null ||
                partialNoCoreConfig.Zones.Count == 0)
            {
                return false;
            }

            // The threading point qualifies when it lies inside a zone or on its boundary within
            // 1e-6.
            var candidates = partialNoCoreConfig.Zones
                .Where(z => z != null &&
                            z.Boundary != null &&
                            z.Boundary.NumberOfVertices >= 3 &&
                            (GeometryHelper.IsPointInsidePolyline(z.Boundary, threadingHolePoint) ||
                             IsPointOnPolyline(z.Boundary, threadingHolePoint, 1e-6)))
                .ToList();
            // Zero or several matching zones are both treated as no usable start zone.
            if (candidates.Count != 1)
            {
                return false;
            }

            zone = candidates[0];
            return true;
        }

        /// <summary>
        /// Records each zone-boundary vertex that lies on the contour section, together with its
        /// contour parameter, snapped point and boundary index. The list is de-duplicated and
        /// sorted along the contour. It is empty when either input is null or too small.
        /// </summary>
        private static List<SharedContourCandidate> CollectSharedContourCandidates(
            CamPolyline contourSection,
            CamPolyline zoneBoundary)
        {
            var candidates = new List<SharedContourCandidate>();
            if (contourSection == null || zoneBoundary == null ||
                contourSection.NumberOfVertices < 2 || zoneBoundary.NumberOfVertices < 3)
            {
                return candidates;
            }

            for (int i = 0; i < zoneBoundary.NumberOfVertices; i++)
            {
                CamVector2 boundaryPoint = zoneBoundary.GetPointAt(i);
                CamVector2 snapped = GeometryHelper.GetClosestPointToPolyline(contourSection, boundaryPoint, out double contourParam);
                // A squared distance above 1e-8 means the vertex is more than about 1e-4 away from
                // the contour and is not shared.
                if (CamVector2.DistanceSquared(boundaryPoint, snapped) > 1e-8)
                {
                    continue;
                }

                // When two boundary vertices land on the same contour location (by parameter or by
                // point), only the first one encountered is kept.
                if (candidates.Any(c => Math.Abs(c.ContourParam - contourParam) <= 1e-6 ||
                                         CamVector2.DistanceSquared(c.ContourPoint, snapped) <= 1e-8))
                {
                    continue;
                }

                candidates.Add(new SharedContourCandidate(contourParam, snapped, i));
            }

            // Ordered along the contour. Equal parameters fall back to boundary vertex order, so
            // the result is deterministic.
            candidates.Sort((a, b) =>
            {
                int cmp = a.ContourParam.CompareTo(b.ContourParam);
                if (cmp != 0)
                {
                    return cmp;
                }

                return a.BoundaryVertexIndex.CompareTo(b.BoundaryVertexIndex);
            });

            return candidates;
        }
    }
}

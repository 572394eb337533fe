/*
 * Plans which parts and passes get emitted, and in what order, and resolves each pass's C
 * condition code and H offset code. BuildTraversalPlan is the entry point: it resolves part
 * configs and then lists (part, pass) steps according to the sorting mode. The main-pass count,
 * die pre-cut detection and the logical/physical index conversions decide which passes fall into
 * which group. FindRoughFinishBoundaryPreviousStepIndex and GetRoughFinishTransitionGroup then
 * read that plan to locate the rough-to-finish split. The remaining helpers serve four-axis
 * no-core Stage3 export: they validate metadata, map cutting segments to main passes, choose
 * G41/G42 and its prefix placement, and classify degenerate bottom/top path pairs for proportional
 * parameter mapping.
 */
using netDxf;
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
        /// Checks run in order of precedence: the die pre-cut remaining main pass first, then the
        /// lead condition, then the regular pass. For non-BQ parts the code is base plus offset,
        /// zero-padded to three digits. For example, baseCCode 100 at logicalIndex 2 gives "C103",
        /// and the pre-cut pass gives "C101".
        /// </summary>
        private static string ResolvePassConditionCode(JobConfig config, bool isBQ, int baseCCode, int logicalIndex, bool isDiePreCutRemainingMain, bool useLeadCondition)
        {
            if (isDiePreCutRemainingMain)
            {
                if (!isBQ)
                    return $"C{(baseCCode + 1):D3}";
                // BQ pre-cut reads PassDetails[1], the same entry the regular branch uses for
                // logicalIndex 0. It falls back to base+1 when that entry is missing or blank.
                if (config.PassDetails == null || config.PassDetails.Count <= 1 || string.IsNullOrEmpty(config.PassDetails[1].ConditionCode))
                    return $"C{(baseCCode + 1):D3}";
                return config.PassDetails[1].ConditionCode;
            }

            if (useLeadCondition)
            {
                if (isBQ)
                {
                    // 起刀段沿用第一刀条件。
                    string leadCond = "";
                    if (config.PassDetails != null && config.PassDetails.Count > 0)
                        leadCond = config.PassDetails[0].ConditionCode;
                    if (string.IsNullOrEmpty(leadCond))
                        leadCond = $"C{baseCCode:D3}";
                    return leadCond;
                }
                return $"C{baseCCode:D3}";
            }

            if (isBQ)
            {
                // BQ 工厂：条件代码由 UI 中用户设置的刀路条件决定。
                int condIdx = logicalIndex + 1;
                if (config.PassDetails != null && condIdx < config.PassDetails.Count)
                {
                    string cond = config.PassDetails[condIdx].ConditionCode;
                    if (!string.IsNullOrEmpty(cond)) return cond;
                    // An entry that exists but is blank falls back to the numbered code, matching
                    // the non-BQ result.
                    return $"C{(baseCCode + logicalIndex + 1):D3}";
                }
                // With no PassDetails entry at all, BQ returns an empty string rather than a
                // computed code.
                return string.Empty;
            }
            return $"C{(baseCCode + logicalIndex + 1):D3}";
        }

        /// <summary>
        /// Main pass n normally maps to H(base+n+1). For BQ with baseHCode 0, the value 5 is
        /// skipped: logical 0..3 give 1..4, logical 4 gives 6, and logical 5 gives 7.
        /// </summary>
        private static int ResolvePassHCode(bool isBQ, int baseHCode, int logicalIndex)
        {
            int hIdx = logicalIndex + 1;
            if (isBQ && baseHCode == 0 && hIdx >= 5)
                hIdx++;
            return baseHCode + hIdx;
        }

        /// <summary>
        /// Only the last mainPassCount combined cutting segments count as main passes, numbered
        /// from 0. The pass count comes from Offsets, or from SkimCount+1 when Offsets is empty.
        /// For example, with 5 combined segments and 3 offsets, the first main ordinal is 3: the
        /// 3rd combined segment gets logical 0 and the 5th gets 2, while the 1st and 2nd return
        /// false.
        /// </summary>
        private static bool TryResolveFourAxisNoCoreStage3MainPassLogicalIndex(CamPart part, int segmentIndex,
            JobConfig config, out int logicalIndex)
        {
            logicalIndex = -1;
            if (part.FourAxisNoCoreStage3ExportSegments == null
                || segmentIndex < 0
                || segmentIndex >= part.FourAxisNoCoreStage3ExportSegments.Count)
                return false;

            if (!IsFourAxisNoCoreStage3CombinedCuttingSegment(part.FourAxisNoCoreStage3ExportSegments[segmentIndex]))
                return false;

            int combinedCount = part.FourAxisNoCoreStage3ExportSegments.Count(IsFourAxisNoCoreStage3CombinedCuttingSegment);
            int configuredPassCount = config.Offsets != null && config.Offsets.Count > 0
                ? config.Offsets.Count
                : config.SkimCount + 1;
            int mainPassCount = Math.Max(1, Math.Min(combinedCount, configuredPassCount));
            int firstMainPassSegmentOrdinal = combinedCount - mainPassCount + 1;

            // The ordinal is 1-based and counts combined segments up to and including
            // segmentIndex. Other segment kinds in between are not counted.
            int combinedOrdinal = 0;
            for (int i = 0; i <= segmentIndex; i++)
            {
                if (IsFourAxisNoCoreStage3CombinedCuttingSegment(part.FourAxisNoCoreStage3ExportSegments[i]))
                    combinedOrdinal++;
            }

            if (combinedOrdinal < firstMainPassSegmentOrdinal)
                return false;

            logicalIndex = combinedOrdinal - firstMainPassSegmentOrdinal;
            return true;
        }

        /// <summary>
        /// A lead-in segment takes the main pass of the segment immediately after it. The method
        /// fails when there is no next segment or when that segment is not a main pass.
        /// </summary>
        private static bool TryResolveFourAxisNoCoreStage3LeadInTargetMainPass(CamPart part, int segmentIndex,
            JobConfig config, out int targetSegmentIndex, out int logicalIndex)
        {
            targetSegmentIndex = -1;
            logicalIndex = -1;
            if (part.FourAxisNoCoreStage3ExportSegments == null
                || segmentIndex < 0
                || segmentIndex + 1 >= part.FourAxisNoCoreStage3ExportSegments.Count)
                return false;

            if (!IsFourAxisNoCoreStage3LeadInSegment(part.FourAxisNoCoreStage3ExportSegments[segmentIndex]))
                return false;

            int nextSegmentIndex = segmentIndex + 1;
            if (!TryResolveFourAxisNoCoreStage3MainPassLogicalIndex(part, nextSegmentIndex, config, out logicalIndex))
                return false;

            targetSegmentIndex = nextSegmentIndex;
            return true;
        }

        private static bool IsFourAxisNoCoreStage3LeadInSegment(FourAxisNoCoreStage3ExportSegmentMetadata meta)
        {
            return meta.IsLeadOrTransition
                || string.Equals(meta.NcSemantic, "LeadTransition", StringComparison.Ordinal)
                || string.Equals(meta.NcSemantic, "ConnectorTransition", StringComparison.Ordinal);
        }

        /// <summary>
        /// Both conditions must hold: the source kind is CombinedContour, and the segment is either
        /// flagged as cutting or labelled "Cutting".
        /// </summary>
        private static bool IsFourAxisNoCoreStage3CombinedCuttingSegment(FourAxisNoCoreStage3ExportSegmentMetadata meta)
        {
            return string.Equals(meta.SourceKind, "CombinedContour", StringComparison.Ordinal)
                && (meta.IsCutting || string.Equals(meta.NcSemantic, "Cutting", StringComparison.Ordinal));
        }

        /// <summary>
        /// An open path with OpenCompIsLeft set overrides direction: left gives G41 and right gives
        /// G42. Otherwise the winding decides, taken from ContourDirIsCCW or, when that is null,
        /// from the sign of Area. Non-punch parts get G41 for CCW, and punch parts get the opposite
        /// side.
        /// </summary>
        private static string ResolveFourAxisNoCoreStage3CompCommand(JobConfig config, CamPolyline path)
        {
            bool isPunch = config.Type == PartType.Punch;
            bool? overrideComp = path.IsClosed ? null : path.OpenCompIsLeft;
            bool isCcw = path.ContourDirIsCCW ?? path.Area > 0;

            if (overrideComp.HasValue)
            {
                if (!overrideComp.Value)
                    return "G42";
                return "G41";
            }

            if (!isPunch)
            {
                if (!isCcw)
                    return "G42";
                return "G41";
            }

            if (!isCcw)
                return "G41";
            return "G42";
        }

        /// <summary>
        /// When the contour starts inside the segment range and the prefix begins with G41H or G42H
        /// with a non-zero H, the prefix is split. The lead segments get the same side with H000,
        /// and the full prefix is deferred to ContourStartIndex. For example, "G41H003" with
        /// ContourStartIndex 2 gives a lead prefix of "G41H000" and a contour prefix of "G41H003"
        /// at segment 2.
        /// </summary>
        private static void ResolveFourAxisNoCoreStage3PrefixPlan(string firstMovePrefix, CamPolyline path,
            int segmentCount, out string leadPrefix, out string contourPrefix, out int contourPrefixSegmentIndex)
        {
            leadPrefix = firstMovePrefix;
            contourPrefix = string.Empty;
            contourPrefixSegmentIndex = -1;

            // A contour starting at 0 or past the end leaves nothing to split, so the whole prefix
            // goes on the first move.
            if (path.ContourStartIndex <= 0 || path.ContourStartIndex >= segmentCount)
                return;

            string compOnlyPrefix = firstMovePrefix.StartsWith("G41H", StringComparison.Ordinal) ? "G41H000"
                : firstMovePrefix.StartsWith("G42H", StringComparison.Ordinal) ? "G42H000"
                : null;
            // Prefixes without a compensation word, or already using H000, are left unsplit.
            if (compOnlyPrefix == null || firstMovePrefix.Contains("H000", StringComparison.Ordinal))
                return;

            leadPrefix = compOnlyPrefix;
            contourPrefix = firstMovePrefix;
            contourPrefixSegmentIndex = path.ContourStartIndex;
        }

        /// <summary>
        /// Returns the prefix due for this segment without marking it as used, so each of the two
        /// prefixes comes out at most once. When no split was planned (index -1), only the lead
        /// prefix applies.
        /// </summary>
        private static string PreviewFourAxisNoCoreStage3PrefixForSegment(int segmentIndex,
            string leadPrefix, string contourPrefix, int contourPrefixSegmentIndex,
            bool leadPrefixEmitted, bool contourPrefixEmitted)
        {
            if (contourPrefixSegmentIndex >= 0)
            {
                if (segmentIndex < contourPrefixSegmentIndex)
                    return leadPrefixEmitted ? string.Empty : leadPrefix;
                return contourPrefixEmitted ? string.Empty : contourPrefix;
            }

            return leadPrefixEmitted ? string.Empty : leadPrefix;
        }

        /// <summary>
        /// Uses the same segmentIndex test as the preview, so the flag it sets belongs to the
        /// prefix the preview returned for that segment.
        /// </summary>
        private static void CommitFourAxisNoCoreStage3PrefixForSegment(int segmentIndex,
            int contourPrefixSegmentIndex, ref bool leadPrefixEmitted, ref bool contourPrefixEmitted)
        {
            if (contourPrefixSegmentIndex >= 0)
            {
                if (segmentIndex < contourPrefixSegmentIndex)
                    leadPrefixEmitted = true;
                else
                    contourPrefixEmitted = true;
                return;
            }

            leadPrefixEmitted = true;
        }

        private static bool HasFourAxisNoCoreStage3FormattedMove(CamPolyline bottomPath, double bottomStart,
            double bottomEnd, CamPolyline topPath, double topStart, double topEnd, CamVector2 origin)
        {
            return HasFormattedNcMove(bottomPath, bottomStart, bottomEnd, origin)
                || HasFormattedNcMove(topPath, topStart, topEnd, origin);
        }

        /// <summary>
        /// The move is judged on formatted text relative to origin. A move shorter than the NC
        /// output precision formats to the same X and Y and counts as no move.
        /// </summary>
        private static bool HasFormattedNcMove(CamPolyline path, double startParam, double endParam, CamVector2 origin)
        {
            CamVector2 start = ResolveFourAxisNoCoreStage3MappedPoint(path, startParam);
            CamVector2 end = ResolveFourAxisNoCoreStage3MappedPoint(path, endParam);
            return FormatNcCoord(start.X - origin.X) != FormatNcCoord(end.X - origin.X)
                || FormatNcCoord(start.Y - origin.Y) != FormatNcCoord(end.Y - origin.Y);
        }

        /// <summary>
        /// Takes the text between the first X and the following Y, and between Y and the next I, J,
        /// ';' or ':' (or the string end). For example, "G02X1.5Y-2.0I0.5J0" gives "1.5" and
        /// "-2.0". It fails when there is no X or no Y after it.
        /// </summary>
        private static bool TryParseNcMoveEnd(string command, out string xText, out string yText)
        {
            xText = string.Empty;
            yText = string.Empty;

            int xIndex = command.IndexOf('X');
            int yIndex = command.IndexOf('Y', xIndex + 1);
            if (xIndex < 0 || yIndex <= xIndex)
                return false;

            int end = command.IndexOfAny(new[] { 'I', 'J', ';', ':' }, yIndex + 1);
            if (end < 0)
                end = command.Length;

            xText = command.Substring(xIndex + 1, yIndex - xIndex - 1);
            yText = command.Substring(yIndex + 1, end - yIndex - 1);
            return true;
        }

        /// <summary>
        /// True when the command's end coordinates, as text, equal the formatted start point,
        /// meaning the move would not change position.
        /// </summary>
        private static bool IsFormattedNcMoveToSamePoint(string command, CamVector2 start, CamVector2 origin)
        {
            return TryParseNcMoveEnd(command, out string xText, out string yText)
                && xText == FormatNcCoord(start.X - origin.X)
                && yText == FormatNcCoord(start.Y - origin.Y);
        }

        private static bool TryValidateFourAxisNoCoreStage3Part(CamPart part, JobConfig globalConfig,
            out JobConfig headerConfig, out double height, out string error)
        {
            // headerConfig is set before any check, so the caller still gets a config on failure:
            // the part's own config, then the global one, then a new default.
            headerConfig = part?.Config ?? globalConfig ?? new JobConfig();
            height = 0;
            error = string.Empty;

            if (part == null)
            {
                error = "缺少 Stage3 正式零件。";
                return false;
            }
            if (!part.IsFourAxisNoCore || !part.IsExplicit4Axis || part.Config == null || !part.Config.Use4Axis)
            {
                error = "Stage3 正式零件标志不完整。";
                return false;
            }
            if (part.Paths == null || part.Paths.Count == 0)
            {
                error = "缺少 Stage3 正式下层轨迹。";
                return false;
            }
            // Bottom and top paths are paired by index, so their counts must match exactly.
            if (part.TopPaths == null || part.Paths.Count != part.TopPaths.Count)
            {
                error = $"Stage3 正式下层/上层轨迹数量不一致（下层={part.Paths.Count}，上层={part.TopPaths?.Count ?? 0}）。";
                return false;
            }
            if (part.FourAxisNoCoreStage3ExportSegments.Count != part.Paths.Count)
            {
                error = $"Stage3 正式源元数据数量不一致（轨迹={part.Paths.Count}，元数据={part.FourAxisNoCoreStage3ExportSegments.Count}）。";
                return false;
            }

            // A positive part height wins; otherwise the config height is used, and a zero or
            // negative result fails.
            height = part.Height > 0 ? part.Height : part.Config.Height;
            if (height <= 0)
            {
                error = "缺少 Stage3 正式高度。";
                return false;
            }
            if (!part.FourAxisNoCoreBottomCenter.HasValue
                || !part.FourAxisNoCoreTopCenter.HasValue
                || !part.ThreadingHolePoint.HasValue
                || string.IsNullOrWhiteSpace(part.FourAxisNoCoreCenterSource))
            {
                error = "缺少 Stage3 正式穿丝元数据。";
                return false;
            }

            for (int i = 0; i < part.Paths.Count; i++)
            {
                CamPolyline bottom = part.Paths[i];
                CamPolyline top = part.TopPaths[i];
                FourAxisNoCoreStage3ExportSegmentMetadata meta = part.FourAxisNoCoreStage3ExportSegments[i];
                if (bottom.NumberOfVertices == 0 || top.NumberOfVertices == 0)
                {
                    error = $"Stage3 正式段 {i + 1} 的轨迹为空。";
                    return false;
                }
                // Each metadata entry must carry its own list position as Index, plus a non-blank
                // SourceKind and NcSemantic.
                if (meta.Index != i || string.IsNullOrWhiteSpace(meta.SourceKind) || string.IsNullOrWhiteSpace(meta.NcSemantic))
                {
                    error = $"Stage3 正式段 {i + 1} 的导出元数据不完整。";
                    return false;
                }
            }

            return true;
        }

        private static bool IsFourAxisNoCoreStage3ContinuousTransition(FourAxisNoCoreStage3ExportSegmentMetadata meta)
        {
            return meta.SourceKind == "ThreadingLead"
                || meta.SourceKind == "Route"
                || meta.SourceKind == "Connector"
                || meta.NcSemantic == "LeadTransition"
                || meta.NcSemantic == "RouteTransition"
                || meta.NcSemantic == "ConnectorTransition";
        }

        /// <summary>
        /// Every vertex sits at the single given point, with the template's open/closed flag. The
        /// vertex count is the template's, plus one when the template is closed and
        /// HasExplicitClosureVertex reports false.
        /// </summary>
        private static CamPolyline BuildFourAxisNoCoreStage3StationaryNcPath(CamVector2 point, CamPolyline template)
        {
            var path = new CamPolyline { IsClosed = template.IsClosed };
            int vertexCount = template.NumberOfVertices;
            if (template.IsClosed && !HasExplicitClosureVertex(template))
                vertexCount++;
            for (int i = 0; i < vertexCount; i++)
                path.AddVertex(point.X, point.Y, 0);
            return path;
        }

        private static bool IsFourAxisNoCoreStage3SinglePointPath(CamPolyline path)
        {
            return path.NumberOfVertices == 1;
        }

        /// <summary>
        /// True when every vertex lies within 1e-5 of the first (squared distance 1e-10). An empty
        /// path is not treated as collapsed.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3CollapsedPointPath(CamPolyline path)
        {
            if (path.NumberOfVertices == 0)
                return false;

            CamVector2 first = path.GetPointAt(0);
            for (int i = 1; i < path.NumberOfVertices; i++)
            {
                if (CamVector2.DistanceSquared(first, path.GetPointAt(i)) > 1e-10f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Requires SuppressPause and exactly two vertices. A closed one also needs both bulges
        /// near zero, so neither closing side is an arc.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3CollapsedSweepPath(CamPolyline path)
        {
            return path.SuppressPause
                && path.NumberOfVertices == 2
                && (!path.IsClosed || (Math.Abs(path.GetBulgeAt(0)) <= 1e-8
                    && Math.Abs(path.GetBulgeAt(1)) <= 1e-8));
        }

        /// <summary>
        /// The first path must be a pause-suppressed open run of 3 to 8 vertices, and the second
        /// must span at least 1. For example, a second path with span 10 and length 40 allows the
        /// first a span of up to 2.5 and a length of up to 10. Small partners use the floors of
        /// 0.75 and 2.0.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3TinyResidualPair(CamPolyline first, CamPolyline second)
        {
            if (!first.SuppressPause || first.IsClosed || first.NumberOfVertices < 3 || first.NumberOfVertices > 8)
                return false;

            double secondSpan = GetFourAxisNoCoreStage3BoundsSpan(second);
            if (secondSpan < 1.0)
                return false;

            double firstSpan = GetFourAxisNoCoreStage3BoundsSpan(first);
            double secondLength = second.Length;
            double firstLength = first.Length;
            return firstSpan <= Math.Max(0.75, secondSpan * 0.25)
                && firstLength <= Math.Max(2.0, secondLength * 0.25);
        }

        /// <summary>
        /// The larger of the bounding box's width and height, computed from vertices only. An empty
        /// path gives 0.
        /// </summary>
        private static double GetFourAxisNoCoreStage3BoundsSpan(CamPolyline path)
        {
            if (path.NumberOfVertices == 0)
                return 0.0;

            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            for (int i = 0; i < path.NumberOfVertices; i++)
            {
                CamVector2 point = path.GetPointAt(i);
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }

            return Math.Max(maxX - minX, maxY - minY);
        }

        /// <summary>
        /// A pause-suppressed open path of at least 3 vertices whose contour covers every vertex
        /// and whose ends coincide within 1e-4.
        /// </summary>
        private static bool IsFourAxisNoCoreStage3AnchoredOpenLoop(CamPolyline path)
        {
            return path.SuppressPause
                && !path.IsClosed
                && path.NumberOfVertices >= 3
                && path.ContourStartIndex == 0
                && path.ContourEndIndex == path.NumberOfVertices - 1
                && CamVector2.DistanceSquared(path.GetPointAt(0), path.GetPointAt(path.NumberOfVertices - 1)) <= 1e-8f;
        }

        /// <summary>
        /// Ratios are spaced by vertex index, not by length. Five vertices give 0, 0.25, 0.5, 0.75
        /// and 1, and each interior link pairs bottom vertex i with top vertex i. Endpoint links
        /// carry NaN points.
        /// </summary>
        private static List<SyncLink> BuildFourAxisNoCoreStage3AnchoredOpenLoopSyncLinks(CamPolyline bottom,
            CamPolyline top)
        {
            // When vertex counts differ, only the two end links at ratios 0 and 1 are returned,
            // both with NaN points.
            if (bottom.NumberOfVertices != top.NumberOfVertices)
            {
                return new List<SyncLink>
                {
                    new SyncLink { BottomRatio = 0, TopRatio = 0, BottomPoint = new CamVector2(double.NaN, double.NaN), TopPoint = new CamVector2(double.NaN, double.NaN) },
                    new SyncLink { BottomRatio = 1, TopRatio = 1, BottomPoint = new CamVector2(double.NaN, double.NaN), TopPoint = new CamVector2(double.NaN, double.NaN) }
                };
            }

            var links = new List<SyncLink>(bottom.NumberOfVertices);
            double denom = bottom.NumberOfVertices - 1.0;
            for (int i = 0; i < bottom.NumberOfVertices; i++)
            {
                double ratio = i / denom;
                links.Add(new SyncLink
                {
                    BottomRatio = ratio,
                    TopRatio = ratio,
                    BottomPoint = i == 0 || i == bottom.NumberOfVertices - 1
                        ? new CamVector2(double.NaN, double.NaN)
                        : bottom.GetPointAt(i),
                    TopPoint = i == 0 || i == top.NumberOfVertices - 1
                        ? new CamVector2(double.NaN, double.NaN)
                        : top.GetPointAt(i)
                });
            }
            return links;
        }

        /// <summary>
        /// Allowed when either side is degenerate (one vertex, all vertices coincident, or a
        /// two-vertex collapsed sweep), or when the two form a tiny residual pair in either order.
        /// </summary>
        private static bool CanUseFourAxisNoCoreStage3ProportionalPair(CamPolyline bottom, CamPolyline top)
        {
            return IsFourAxisNoCoreStage3SinglePointPath(bottom)
                || IsFourAxisNoCoreStage3SinglePointPath(top)
                || IsFourAxisNoCoreStage3CollapsedPointPath(bottom)
                || IsFourAxisNoCoreStage3CollapsedPointPath(top)
                || IsFourAxisNoCoreStage3CollapsedSweepPath(bottom)
                || IsFourAxisNoCoreStage3CollapsedSweepPath(top)
                || IsFourAxisNoCoreStage3TinyResidualPair(bottom, top)
                || IsFourAxisNoCoreStage3TinyResidualPair(top, bottom);
        }

        private static double GetFourAxisNoCoreStage3PathMaxParam(CamPolyline path)
        {
            return Math.Max(0, GetNcSegmentCount(path));
        }

        /// <summary>
        /// The bottom parameter is turned into a fraction of the bottom segment count and applied
        /// to the top. For example, with 4 bottom segments, 8 top segments and bottom param 1, the
        /// ratio is 0.25 and the top param is 2. A bottom path with no segments maps to 0.
        /// </summary>
        private static double MapFourAxisNoCoreStage3ProportionalParam(CamPolyline bottom, CamPolyline top,
            double bottomParam)
        {
            double bottomMax = GetFourAxisNoCoreStage3PathMaxParam(bottom);
            if (bottomMax <= 1e-9)
                return 0;

            double bottomRatio = Math.Clamp(bottomParam / bottomMax, 0.0, 1.0);
            return GetFourAxisNoCoreStage3PathMaxParam(top) * bottomRatio;
        }

        /// <summary>
        /// Adds a bottom-side break wherever a whole top vertex index falls strictly inside the
        /// mapped span. For example, with 4 bottom and 6 top segments over 0..4, top indices 1..6
        /// map to 0.667, 1.333, 2, 2.667 and 3.333, and 4 is dropped because it equals the end.
        /// </summary>
        private static List<double> BuildFourAxisNoCoreStage3ProportionalBreaks(CamPolyline bottom, CamPolyline top,
            double bottomStart, double bottomEnd)
        {
            var breaks = new List<double> { bottomStart, bottomEnd };
            double bottomMax = GetFourAxisNoCoreStage3PathMaxParam(bottom);
            double topMax = GetFourAxisNoCoreStage3PathMaxParam(top);
            if (bottomMax <= 1e-9 || topMax <= 1e-9)
                return breaks;

            int firstTopIndex = (int)Math.Floor(MapFourAxisNoCoreStage3ProportionalParam(bottom, top, bottomStart)) + 1;
            int lastTopIndex = (int)Math.Floor(MapFourAxisNoCoreStage3ProportionalParam(bottom, top, bottomEnd));
            for (int topIndex = firstTopIndex; topIndex <= lastTopIndex; topIndex++)
            {
                double ratio = topIndex / topMax;
                double bottomBreak = bottomMax * ratio;
                if (bottomBreak > bottomStart + 1e-6 && bottomBreak < bottomEnd - 1e-6)
                    breaks.Add(bottomBreak);
            }

            return SortExplicit4AxisBreaks(breaks);
        }

        /// <summary>
        /// No-core parts are all-or-nothing: every pass unless the scope is FinishOnly. For other
        /// parts, pass 0 is rough and any later pass is finish.
        /// </summary>
        private static bool ShouldEmitPass(JobConfig config, CamPart part, int passIdx)
        {
            if (IsNoCorePart(part))
            {
                return config.NcPassOutputScope != NcPassOutputScope.FinishOnly;
            }

            switch (config.NcPassOutputScope)
            {
                case NcPassOutputScope.RoughOnly:
                    return passIdx == 0;
                case NcPassOutputScope.FinishOnly:
                    return passIdx > 0;
                case NcPassOutputScope.Both:
                default:
                    return true;
            }
        }

        /// <summary>
        /// No-core parts are entirely first stage. Punch parts put every main pass in the first
        /// stage, and other parts only pass 0.
        /// </summary>
        internal static bool IsTwoStageFirstStagePass(CamPart part, int passIdx)
        {
            if (IsNoCorePart(part))
                return true;
            if (part?.Config?.Type == PartType.Punch)
                return passIdx < GetMainPassCount(part);
            return passIdx == 0;
        }

        private static bool ShouldEmitTwoStagePass(JobConfig config, CamPart part, int passIdx)
        {
            bool firstStage = IsTwoStageFirstStagePass(part, passIdx);
            switch (config.NcPassOutputScope)
            {
                case NcPassOutputScope.RoughOnly:
                    return firstStage;
                case NcPassOutputScope.FinishOnly:
                    return !firstStage;
                case NcPassOutputScope.Both:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Starts from SkimCount+1, with a minimum of 1. Punch parts with tab protection and cutoff
        /// (outside Stage3) cap it at paths-1, keeping the last path out of the main passes. A die
        /// pre-cut adds one. For example, SkimCount 2 on a pre-cut die with 5 paths gives 4. The
        /// result never exceeds the path count.
        /// </summary>
        internal static int GetMainPassCount(CamPart part)
        {
            if (part == null || part.Paths == null || part.Paths.Count == 0)
                return 0;

            JobConfig cfg = part.Config;
            int passCount = Math.Max(1, (cfg?.SkimCount ?? 0) + 1);
            if (cfg != null
                && cfg.Type == PartType.Punch
                && !IsFourAxisNoCoreStage3Part(part)
                && cfg.EnableTabProtection
                && cfg.CutoffEnabled
                && part.Paths.Count > 1)
            {
                passCount = Math.Min(passCount, part.Paths.Count - 1);
            }
            else if (cfg != null && cfg.Type == PartType.Die
                && IsDiePreCutRemainingMainPass(part, 1))
            {
                passCount++;
            }

            return Math.Min(part.Paths.Count, passCount);
        }

        /// <summary>
        /// Only physical pass 1 of a die can qualify. It must be an open path with OpenLogicalIndex
        /// 0 that carries an AntiDrop event accepted by IsDieMainEndPauseEvent.
        /// </summary>
        internal static bool IsDiePreCutRemainingMainPass(CamPart part, int passIdx)
        {
            if (part == null || part.Config == null || part.Config.Type != PartType.Die
                || part.Paths == null || passIdx != 1 || part.Paths.Count <= passIdx)
                return false;

            CamPolyline path = part.Paths[passIdx];
            if (path.IsClosed || path.OpenLogicalIndex != 0)
                return false;

            return path.Events.Any(e =>
                e.Reason == MachineEventReason.AntiDrop
                && IsDieMainEndPauseEvent(e));
        }

        /// <summary>
        /// With a pre-cut, physical 1 and 2 together form logical group 1. So logical 0 stays 0,
        /// logical 1 becomes 2 and logical 2 becomes 3.
        /// </summary>
        private static int ToPhysicalDiePreCutPassIndex(CamPart part, int logicalPassIdx)
        {
            if (!IsDiePreCutRemainingMainPass(part, 1) || logicalPassIdx <= 0)
                return logicalPassIdx;
            return logicalPassIdx + 1;
        }

        /// <summary>
        /// The pre-cut pair counts as one logical group, so the group count is one less than the
        /// physical main count, with a minimum of 1.
        /// </summary>
        private static int GetPassFirstLogicalMainGroupCount(CamPart part)
        {
            int physicalCount = GetMainPassCount(part);
            if (!IsDiePreCutRemainingMainPass(part, 1))
                return physicalCount;
            return Math.Max(1, physicalCount - 1);
        }

        /// <summary>
        /// The inverse mapping under a pre-cut: physical 0, 1, 2 and 3 give groups 0, 1, 1 and 2.
        /// </summary>
        private static int GetPassFirstLogicalGroupIndex(CamPart part, int physicalPassIdx)
        {
            if (!IsDiePreCutRemainingMainPass(part, 1))
                return physicalPassIdx;
            if (physicalPassIdx == 1)
                return 1;
            return physicalPassIdx <= 1 ? physicalPassIdx : physicalPassIdx - 1;
        }

        /// <summary>
        /// A residual pass is any existing path at or beyond the main count, apart from the pre-cut
        /// pass.
        /// </summary>
        internal static bool IsResidualPass(CamPart part, int passIdx)
        {
            int mainCount = GetMainPassCount(part);
            return mainCount > 0
                && passIdx >= mainCount
                && !IsDiePreCutRemainingMainPass(part, passIdx)
                && part.Paths != null
                && passIdx < part.Paths.Count;
        }

        internal static List<(int PartIndex, int PassIndex)> BuildTraversalPlan(IReadOnlyList<CamPart> parts,
            JobConfig globalConfig)
        {
            var traversalPlan = new List<(int PartIndex, int PassIndex)>();

            // 扫描所有零件检测 BQ 工厂状态。
            bool anyBq = IsBqFactory(globalConfig.Factory) ||
                         parts.Any(p => p?.Config != null && IsBqFactory(p.Config.Factory));
            ResolveNcPartConfigs(parts, globalConfig, anyBq);

            bool isPassFirstSorting = globalConfig.NcSortingMode == NcSortingMode.PassFirstGrouping;
            bool isTwoStageBySort = globalConfig.NcSortingMode == NcSortingMode.TwoStageByPart;

            // Pass-first mode walks logical groups across all parts, so group 0 of every part
            // comes before group 1 of any part. Residual passes follow afterwards.
            if (isPassFirstSorting)
            {
                int maxPasses = 0;
                foreach (var part in parts)
                {
                    if (part.Paths != null && GetPassFirstLogicalMainGroupCount(part) > maxPasses)
                        maxPasses = GetPassFirstLogicalMainGroupCount(part);
                }
                for (int passIdx = 0; passIdx < maxPasses; passIdx++)
                {
                    for (int pIdx = 0; pIdx < parts.Count; pIdx++)
                    {
                        var part = parts[pIdx];
                        // A no-core part emits all its paths together in group 0 and nothing in
                        // later groups.
                        if (IsNoCorePart(part))
                        {
                            if (passIdx == 0 && part.Paths != null && ShouldEmitPass(globalConfig, part, passIdx))
                            {
                                for(int i=0; i<part.Paths.Count; i++)
                                    traversalPlan.Add((pIdx, i));
                            }
                        }
                        else
                        {
                            int physicalPassIdx = ToPhysicalDiePreCutPassIndex(part, passIdx);
                            // ShouldEmitPass receives the logical index, so for a pre-cut die,
                            // group 1 is tested as pass 1.
                            if (part.Paths != null && passIdx < GetPassFirstLogicalMainGroupCount(part)
                                && physicalPassIdx < part.Paths.Count
                                && ShouldEmitPass(globalConfig, part, passIdx))
                            {
                                // In group 1 of a pre-cut die, physical pass 1 is queued right
                                // before physical pass 2, keeping the pair adjacent.
                                if (passIdx == 1 && IsDiePreCutRemainingMainPass(part, 1))
                                    traversalPlan.Add((pIdx, 1));

                                traversalPlan.Add((pIdx, physicalPassIdx));
                            }
                        }
                    }
                }
                // Residual passes come after all main groups, part by part, with the pre-cut pass
                // skipped because it was already placed.
                for (int pIdx = 0; pIdx < parts.Count; pIdx++)
                {
                    var part = parts[pIdx];
                    if (IsNoCorePart(part))
                        continue;
                    int mainCount = GetMainPassCount(part);
                    if (part.Paths != null && mainCount < part.Paths.Count)
                    {
                        for (int passIdx = mainCount; passIdx < part.Paths.Count; passIdx++)
                        {
                            if (IsDiePreCutRemainingMainPass(part, passIdx))
                                continue;
                            if (ShouldEmitPass(globalConfig, part, passIdx))
                                traversalPlan.Add((pIdx, passIdx));
                        }
                    }
                }
            }
            else if (isTwoStageBySort)
            {
                // Two-stage mode makes two sweeps over the parts: first every first-stage pass of
                // every part, then all remaining passes.
                for (int pIdx = 0; pIdx < parts.Count; pIdx++)
                {
                    var part = parts[pIdx];
                    if (part.Paths == null)
                        continue;
                    for (int passIdx = 0; passIdx < part.Paths.Count; passIdx++)
                    {
                        if (IsTwoStageFirstStagePass(part, passIdx)
                            && ShouldEmitTwoStagePass(globalConfig, part, passIdx))
                            traversalPlan.Add((pIdx, passIdx));
                    }
                }
                for (int pIdx = 0; pIdx < parts.Count; pIdx++)
                {
                    var part = parts[pIdx];
                    if (part.Paths == null)
                        continue;
                    for (int passIdx = 0; passIdx < part.Paths.Count; passIdx++)
                    {
                        if (!IsTwoStageFirstStagePass(part, passIdx)
                            && ShouldEmitTwoStagePass(globalConfig, part, passIdx))
                            traversalPlan.Add((pIdx, passIdx));
                    }
                }
            }
            else
            {
                // Default ordering emits each part's passes in order before moving to the next
                // part.
                for (int pIdx = 0; pIdx < parts.Count; pIdx++)
                {
                    if (parts[pIdx].Paths != null)
                    {
                        for (int passIdx = 0; passIdx < parts[pIdx].Paths.Count; passIdx++)
                        {
                            if (ShouldEmitPass(globalConfig, parts[pIdx], passIdx))
                                traversalPlan.Add((pIdx, passIdx));
                        }
                    }
                }
            }

            return traversalPlan;
        }

        /// <summary>
        /// Returns the plan index of the last step in group 0 when the next step starts a later
        /// group. This only applies to rough/finish sorting with both scopes and separate-file
        /// output; otherwise, or when no boundary exists, it returns -1.
        /// </summary>
        private static int FindRoughFinishBoundaryPreviousStepIndex(IReadOnlyList<CamPart> parts,
            IReadOnlyList<(int PartIndex, int PassIndex)> traversalPlan, JobConfig config)
        {
            if (!IsRoughFinishSorting(config.NcSortingMode) || config.NcPassOutputScope != NcPassOutputScope.Both
                || config.RoughFinishNcOutputMode != RoughFinishNcOutputMode.SeparateFiles)
                return -1;

            for (int i = 1; i < traversalPlan.Count; i++)
            {
                int previousGroup = GetRoughFinishTransitionGroup(parts, traversalPlan[i - 1], config.NcSortingMode);
                int currentGroup = GetRoughFinishTransitionGroup(parts, traversalPlan[i], config.NcSortingMode);
                if (previousGroup == 0 && currentGroup > 0)
                    return i - 1;
            }

            return -1;
        }

        /// <summary>
        /// Group 0 means rough. In two-stage mode a step is 0 or 1. In pass-first mode a no-core
        /// part is 0 and others use their logical group. Any other mode, or an out-of-range part in
        /// pass-first mode, falls back to the raw pass index.
        /// </summary>
        private static int GetRoughFinishTransitionGroup(IReadOnlyList<CamPart> parts,
            (int PartIndex, int PassIndex) step, NcSortingMode mode)
        {
            if (mode == NcSortingMode.TwoStageByPart)
                return step.PartIndex >= 0 && step.PartIndex < parts.Count
                    && IsTwoStageFirstStagePass(parts[step.PartIndex], step.PassIndex)
                    ? 0
                    : 1;
            if (mode == NcSortingMode.PassFirstGrouping
                && step.PartIndex >= 0 && step.PartIndex < parts.Count)
            {
                return IsNoCorePart(parts[step.PartIndex])
                    ? 0
                    : GetPassFirstLogicalGroupIndex(parts[step.PartIndex], step.PassIndex);
            }
            return step.PassIndex;
        }

        /// <summary>
        /// Scans steps in plan order and returns the first thread point any referenced part
        /// provides. Otherwise it returns the zero vector and false.
        /// </summary>
        private static bool TryGetFirstThreadPointForPlan(IReadOnlyList<CamPart> parts,
            IReadOnlyList<(int PartIndex, int PassIndex)> traversalPlan, out CamVector2 point)
        {
            foreach (var step in traversalPlan)
            {
                if (step.PartIndex >= 0 && step.PartIndex < parts.Count && TryGetPartThreadPoint(parts[step.PartIndex], out point))
                    return true;
            }

            point = CamVector2.Zero;
            return false;
        }

        private static bool ShouldUseSingleRoughFinishPause(JobConfig config)
        {
            return IsRoughFinishSorting(config.NcSortingMode) && config.NcPassOutputScope == NcPassOutputScope.Both
                && config.RoughFinishNcOutputMode == RoughFinishNcOutputMode.SingleFileWithRoughPause;
        }

        private static bool IsRoughFinishSorting(NcSortingMode mode)
        {
            return mode == NcSortingMode.PassFirstGrouping || mode == NcSortingMode.TwoStageByPart;
        }

        /// <summary>
        /// Writes a single parenthesised comment line telling the operator to clear scrap after
        /// roughing.
        /// </summary>
        private static void EmitRoughCleanupPause(StringBuilder sb, JobConfig config)
        {
            sb.AppendLine("(粗加工完成 - 请清理废料);");
        }

        /// <summary>
        /// Applies only when the previous pass ends where the current one starts (within 1e-4). The
        /// target is the component of the current pass's first segment that is perpendicular to the
        /// previous pass's last non-degenerate segment. For example, with inbound direction (1,0),
        /// start (0,0) and next vertex (2,3), the target is (0,3).
        /// </summary>
        private static bool TryGetTwoStageResidualLeadInTarget(CamPolyline previousPass, CamPolyline currentPass,
            out CamVector2 leadTarget, out bool consumesFirstSegment)
        {
            leadTarget = CamVector2.Zero;
            consumesFirstSegment = false;

            if (previousPass == null || currentPass == null || previousPass.NumberOfVertices < 2 || currentPass.NumberOfVertices < 2)
                return false;

            CamVector2 previousEnd = previousPass.GetPointAt(previousPass.NumberOfVertices - 1);
            CamVector2 currentStart = currentPass.GetPointAt(0);
            if (CamVector2.DistanceSquared(previousEnd, currentStart) > 1e-8f)
                return false;

            CamVector2 inboundDir = CamVector2.Zero;
            // Walks back past zero-length segments to find a real inbound direction. If every
            // point coincides with the end, the method fails.
            for (int i = previousPass.NumberOfVertices - 2; i >= 0; i--)
            {
                inboundDir = previousEnd - previousPass.GetPointAt(i);
                if (inboundDir.LengthSquared() > 1e-10f)
                    break;
            }
            if (inboundDir.LengthSquared() <= 1e-10f)
                return false;

            inboundDir = CamVector2.Normalize(inboundDir);
            // Rotating the direction by +90° gives the left-hand normal. The sign of
            // projectedOffset then says which side the target lies on.
            CamVector2 normal = new CamVector2(-inboundDir.Y, inboundDir.X);
            CamVector2 currentNext = currentPass.GetPointAt(1);
            float projectedOffset = (float)CamVector2.Dot(currentNext - currentStart, normal);
            if (Math.Abs(projectedOffset) <= 1e-5f)
                return false;

            CamVector2 target = currentStart + normal * projectedOffset;
            if (CamVector2.DistanceSquared(target, currentStart) <= 1e-8f)
                return false;

            leadTarget = target;
            // The first segment counts as consumed when the target lands on its end vertex, that
            // is, when the segment was already perpendicular to the inbound direction.
            consumesFirstSegment = CamVector2.DistanceSquared(target, currentNext) <= 1e-8f;
            return true;
        }
    }
}

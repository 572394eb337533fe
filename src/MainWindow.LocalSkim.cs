using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    public partial class MainWindow
    {
        private const string LocalSkimDieTabPauseDescription = "局部精修凹模留料暂停";

        /// <summary>
        /// Reasons a part cannot be cut with local skims; empty when it can.
        /// </summary>
        private static string GetLocalSkimSkipReason(ToolpathRequest request, CamPart basePart)
        {
            if (basePart == null || basePart.Paths == null || basePart.Paths.Count == 0)
            {
                return "基础轨迹为空";
            }
            if (NcGenerator.IsNoCorePart(basePart))
            {
                return "无芯零件的轨迹由无芯路线决定";
            }
            if (basePart.PartialNoCore?.IsEnabled == true)
            {
                return "局部无芯零件的首刀含清角路线";
            }
            if (request.IsOpen && request.Config.OpenSkimMode == OpenSkimMode.OneWay)
            {
                return "单向精修的开口件每刀都从同一端进刀";
            }
            return string.Empty;
        }

        /// <summary>
        /// The local skim job settings: the local skim pass table (main cut and three skims) when
        /// it was edited for these settings, else the current pass table; every pass is cut as
        /// part of one local part.
        /// </summary>
        private bool TryPrepareLocalSkimConfig(JobConfig config, out JobConfig localConfig, out string reason)
        {
            localConfig = config.Clone();
            reason = string.Empty;
            if (TryGetLocalSkimRuntimeRows(config, out List<PassUiModel> punchRows, out List<PassUiModel> dieRows))
            {
                var rows = config.Type == PartType.Die ? dieRows : punchRows;
                (localConfig.Offsets, localConfig.PassDetails) = PassUiModel.ToJobConfigTables(rows);
            }
            else
            {
                ApplyPassRowsForType(localConfig, allPasses: true);
            }

            if (localConfig.Offsets == null || localConfig.Offsets.Count < 4)
            {
                reason = "局部精修需要主割加三刀修刀的偏移量";
                return false;
            }

            localConfig.SkimCount = 0;
            localConfig.NcSortingMode = NcSortingMode.PerPartComplete;
            return true;
        }

        private static bool RequiresLocalSkimTaperTopPaths(JobConfig config)
        {
            return Math.Abs(config.Taper) > 0.0001 || config.Use4Axis;
        }

        /// <summary>
        /// An explicit four-axis local skim works on copies of the bottom and top sources, turned
        /// like the request; the marks are taken from the bottom source.
        /// </summary>
        private bool TryBuildExplicit4AxisLocalSkimSources(
            ToolpathRequest request,
            CamPart basePart,
            out CamPolyline source,
            out CamPolyline explicitTopSource,
            out CamPolyline sourceBottom,
            out CamPolyline sourceTop,
            out string reason)
        {
            sourceBottom = basePart.SourceBottom ?? request.Entity;
            sourceTop = basePart.SourceTop;
            source = null;
            explicitTopSource = null;
            reason = string.Empty;
            if (sourceBottom == null || sourceTop == null || sourceBottom.LocalSkimSegmentIndices.Count == 0)
            {
                return false;
            }

            source = GeometryHelper.ClonePolyline(sourceBottom);
            source.LocalSkimSegmentIndices.Clear();
            source.LocalSkimSegmentIndices.UnionWith(sourceBottom.LocalSkimSegmentIndices);
            explicitTopSource = GeometryHelper.ClonePolyline(sourceTop);
            if (request.IsOpen && request.OpenReverse)
            {
                source.Reverse();
                explicitTopSource.Reverse();
            }

            if (source.NumberOfVertices != explicitTopSource.NumberOfVertices && (basePart.UserSyncLines == null || basePart.UserSyncLines.Count < 2))
            {
                reason = "U 键上下轮廓点数不一致且无同步线";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The entry of the local part: the base part's threading point and entry lead, and the
        /// point on the source where that lead reaches it.
        /// </summary>
        private static LocalSkimEntryContext ResolveLocalSkimEntryContext(
            ToolpathRequest request,
            CamPart basePart,
            CamPolyline source,
            CamVector2? entryOuterPoint,
            CamVector2? referenceLeadEnd,
            IReadOnlyList<CamVector2> entryLeadPrefix)
        {
            CamVector2 physicalStart = basePart.ThreadingHolePoint ?? request.PhysicalThreadingPoint ?? request.StartPoint;
            CamPolyline firstPass = basePart.Paths.FirstOrDefault();
            CamVector2 towards = referenceLeadEnd
                ?? (firstPass != null && firstPass.ContourStartIndex >= 0 && firstPass.ContourStartIndex < firstPass.NumberOfVertices
                    ? firstPass.GetPointAt(firstPass.ContourStartIndex)
                    : request.StartPoint);
            CamVector2 entry = GeometryHelper.GetClosestPointToPolyline(source, towards, out double entryParam);
            return new LocalSkimEntryContext(physicalStart, entryOuterPoint, entry, entryParam, entryLeadPrefix);
        }

        /// <summary>
        /// The top entry of the first local pass, matching the bottom one: the point on the top
        /// contour nearest the top lead end (or the bottom pass start).
        /// </summary>
        private static LocalSkimEntryContext BuildLocalSkimTopEntryContext(
            CamPolyline bottomPass,
            CamPolyline topContour,
            LocalSkimEntryContext bottomContext,
            CamVector2? topEntryOuterPoint,
            CamVector2? topLeadEnd,
            IReadOnlyList<CamVector2> topLeadPrefix)
        {
            CamVector2 bottomStart = bottomPass.GetPointAt(bottomPass.ContourStartIndex >= 0 ? bottomPass.ContourStartIndex : 0);
            CamVector2 entry = GeometryHelper.GetClosestPointToPolyline(topContour, topLeadEnd ?? bottomStart, out double entryParam);
            CamVector2 physical = topLeadPrefix != null && topLeadPrefix.Count > 0
                ? topLeadPrefix[0]
                : topEntryOuterPoint ?? bottomContext.PhysicalStart;
            return new LocalSkimEntryContext(physical, topEntryOuterPoint, entry, entryParam, topLeadPrefix);
        }

        /// <summary>
        /// Runs of consecutive segments with the same mark; on a closed contour a run crossing
        /// vertex 0 stays one run.
        /// </summary>
        private static List<LocalSkimSegmentGroup> BuildLocalSkimSegmentGroups(CamPolyline source)
        {
            var groups = new List<LocalSkimSegmentGroup>();
            int segments = source.IsClosed ? source.NumberOfVertices : source.NumberOfVertices - 1;
            if (segments <= 0)
            {
                return groups;
            }

            int runStart = 0;
            for (int i = 1; i <= segments; i++)
            {
                if (i == segments || source.LocalSkimSegmentIndices.Contains(i) != source.LocalSkimSegmentIndices.Contains(runStart))
                {
                    groups.Add(new LocalSkimSegmentGroup(runStart, i, source.LocalSkimSegmentIndices.Contains(runStart)));
                    runStart = i;
                }
            }

            if (source.IsClosed && groups.Count > 1 && groups[0].IsSkim == groups[^1].IsSkim)
            {
                var last = groups[^1];
                var first = groups[0];
                groups[0] = new LocalSkimSegmentGroup(last.StartParam, first.EndParam + segments, first.IsSkim);
                groups.RemoveAt(groups.Count - 1);
            }
            return groups;
        }

        /// <summary>
        /// Closed contours start cutting at the entry: the group holding it is split there, its
        /// tail comes first and its head last.
        /// </summary>
        private static List<LocalSkimSegmentGroup> OrderLocalSkimGroupsForGeneration(CamPolyline source, List<LocalSkimSegmentGroup> groups, double entryParam)
        {
            if (!source.IsClosed || groups.Count == 0)
            {
                return groups;
            }

            int n = source.NumberOfVertices;
            int holder = groups.FindIndex(g => IsParamInGroup(g, entryParam, n));
            if (holder < 0)
            {
                return groups;
            }

            var ordered = new List<LocalSkimSegmentGroup>();
            LocalSkimSegmentGroup entryGroup = groups[holder];
            double entry = entryParam < entryGroup.StartParam ? entryParam + n : entryParam;
            ordered.Add(new LocalSkimSegmentGroup(entry, entryGroup.EndParam, entryGroup.IsSkim));
            for (int k = 1; k < groups.Count; k++)
            {
                ordered.Add(groups[(holder + k) % groups.Count]);
            }
            if (entry - entryGroup.StartParam > 1e-9)
            {
                ordered.Add(new LocalSkimSegmentGroup(entryGroup.StartParam, entry, entryGroup.IsSkim));
            }
            return ordered.Where(g => g.EndParam - g.StartParam > 1e-9).ToList();
        }

        private static bool IsParamInGroup(LocalSkimSegmentGroup group, double param, int n)
        {
            return (param >= group.StartParam - 1e-9 && param < group.EndParam - 1e-9) ||
                   (param + n >= group.StartParam - 1e-9 && param + n < group.EndParam - 1e-9);
        }

        /// <summary>
        /// Tab protection on a closed local part: the tab (stay length) is held back at the end
        /// of the last group; S is where the cut stops and S0 where the tab ends.
        /// </summary>
        private bool ApplyLocalSkimTabProtection(
            CamPolyline source,
            JobConfig config,
            ref List<LocalSkimSegmentGroup> groups,
            out double? tabProtectionS,
            out double tabProtectionS0,
            out string reason)
        {
            tabProtectionS = null;
            tabProtectionS0 = 0.0;
            reason = string.Empty;
            if (!source.IsClosed || groups.Count == 0 || config.Type != PartType.Punch)
            {
                return true;
            }

            double stay = GetEffectiveStayLen(source, config, groups[0].StartParam);
            if (stay <= 0.001)
            {
                return true;
            }

            int n = source.NumberOfVertices;
            LocalSkimSegmentGroup last = groups[^1];
            double endDist = source.GetDistAtParam(last.EndParam % n) + Math.Floor(last.EndParam / n) * source.Length;
            double startDist = source.GetDistAtParam(last.StartParam % n) + Math.Floor(last.StartParam / n) * source.Length;
            if (endDist - startDist <= stay + 1e-6)
            {
                reason = "留料长度超过最后一段局部精修区段";
                return false;
            }

            double stopDist = endDist - stay;
            double stopParam = source.GetParamAtDist(stopDist % source.Length) + Math.Floor(stopDist / source.Length) * n;
            groups[^1] = new LocalSkimSegmentGroup(last.StartParam, stopParam, last.IsSkim);
            tabProtectionS = stopParam;
            tabProtectionS0 = last.EndParam;
            return true;
        }

        /// <summary>
        /// The offset contour of local pass logicalIndex (its offset from the pass table, on the
        /// pass side), cached per index.
        /// </summary>
        private bool TryGetLocalSkimOffsetContour(
            CamPolyline source,
            JobConfig config,
            bool explicit4Axis,
            int logicalIndex,
            Dictionary<int, LocalSkimOffsetContour> cache,
            out LocalSkimOffsetContour contour,
            out string reason)
        {
            reason = string.Empty;
            if (cache.TryGetValue(logicalIndex, out contour))
            {
                return true;
            }

            if (logicalIndex < 0 || logicalIndex >= config.Offsets.Count)
            {
                reason = $"缺少第 {logicalIndex + 1} 刀偏移量";
                return false;
            }

            double signed = SignedPassOffset(source, config, config.Offsets[logicalIndex]);
            CamPolyline offset = source.IsClosed
                ? (Math.Abs(signed) < 1e-9 ? GeometryHelper.ClonePolyline(source) : GeometryHelper.OffsetPolylineRaw(source, signed))
                : OffsetOpenContour(source, signed, signed >= 0);
            if (offset == null || offset.NumberOfVertices < 2 ||
                (source.IsClosed && Math.Abs(source.Area) > 1e-9 && Math.Sign(source.Area) != Math.Sign(offset.Area)))
            {
                reason = explicit4Axis ? "U 键局部精修偏移退化" : "局部精修偏移退化";
                return false;
            }

            offset.IsClosed = source.IsClosed;
            contour = new LocalSkimOffsetContour(source, offset, signed);
            cache[logicalIndex] = contour;
            return true;
        }

        /// <summary>
        /// The taper top of local pass logicalIndex: the source moved by the taper shift and the
        /// pass offset.
        /// </summary>
        private bool TryGetLocalSkimTaperTopContour(
            CamPolyline source,
            JobConfig config,
            int logicalIndex,
            Dictionary<int, LocalSkimOffsetContour> cache,
            out LocalSkimOffsetContour contour,
            out string reason)
        {
            reason = string.Empty;
            if (cache.TryGetValue(logicalIndex, out contour))
            {
                return true;
            }

            if (logicalIndex < 0 || logicalIndex >= config.Offsets.Count)
            {
                reason = $"缺少第 {logicalIndex + 1} 刀偏移量";
                return false;
            }

            double signed = ComputeNonUKeyTopPassSignedOffset(config, source, config.Offsets[logicalIndex]);
            CamPolyline top = source.IsClosed
                ? GeometryHelper.OffsetPolylineRaw(source, signed)
                : NcGenerator.OffsetPolylineSharp(source, signed, closeGaps: false, clearSourceMarks: true);
            if (top == null || top.NumberOfVertices < 2)
            {
                reason = "锥度顶层偏移退化";
                return false;
            }

            top.IsClosed = source.IsClosed;
            contour = new LocalSkimOffsetContour(source, top, signed);
            cache[logicalIndex] = contour;
            return true;
        }

        /// <summary>
        /// A source parameter on the offset contour: the offset point nearest the source point,
        /// searched forward from a section start and backward from a section end so a corner
        /// joint goes to the right side.
        /// </summary>
        private static double ResolveLocalSkimOffsetSectionParam(LocalSkimOffsetContour offsetContour, double sourceParam, bool isStart)
        {
            CamPolyline source = offsetContour.Source;
            int n = source.NumberOfVertices;
            double lap = source.IsClosed ? Math.Floor(sourceParam / n) : 0.0;
            double local = source.IsClosed ? sourceParam - lap * n : Math.Max(0.0, Math.Min(n - 1, sourceParam));
            double probe = isStart ? local + 1e-4 : local - 1e-4;
            if (source.IsClosed)
            {
                probe = (probe % n + n) % n;
            }
            else
            {
                probe = Math.Max(0.0, Math.Min(n - 1, probe));
            }

            CamVector2 point = GeometryHelper.GetPointAtGlobalParam(source, probe);
            GeometryHelper.GetClosestPointToPolyline(offsetContour.Contour, point, out double param);
            // Back from the probe to the exact point, unless the exact point's nearest offset
            // point lies on the other side of the corner.
            CamVector2 exact = GeometryHelper.GetPointAtGlobalParam(source, source.IsClosed ? (local % n + n) % n : local);
            GeometryHelper.GetClosestPointToPolyline(offsetContour.Contour, exact, out double exactParam);
            if (Math.Abs(exactParam - param) < 0.5)
            {
                param = exactParam;
            }
            return param + (offsetContour.Contour.IsClosed ? lap * offsetContour.Contour.NumberOfVertices : 0.0);
        }

        /// <summary>
        /// The offset contour between two parameters (the end may pass the vertex count on a
        /// closed contour) as an open polyline.
        /// </summary>
        private static bool TryExtractLocalSkimOffsetSection(LocalSkimOffsetContour offsetContour, double startParam, double endParam, out CamPolyline pass)
        {
            pass = null;
            CamPolyline contour = offsetContour.Contour;
            int n = contour.NumberOfVertices;
            if (endParam - startParam <= 1e-9 || n < 2)
            {
                return false;
            }

            if (contour.IsClosed)
            {
                double shift = Math.Floor(startParam / n) * n;
                startParam -= shift;
                endParam -= shift;
                if (endParam - startParam > n) endParam = startParam + n;
            }
            else
            {
                startParam = Math.Max(0.0, startParam);
                endParam = Math.Min(n - 1, endParam);
                if (endParam - startParam <= 1e-9) return false;
            }

            pass = new CamPolyline { IsClosed = false };
            CamVector2 start = GeometryHelper.GetPointAtGlobalParam(contour, startParam);
            pass.AddVertex(start.X, start.Y);
            GeometryHelper.ExtractPartialPolyline(pass, contour, startParam, endParam);
            return pass.NumberOfVertices >= 2;
        }

        /// <summary>
        /// With tab protection the held-back tab is cut last, at the main offset, from where the
        /// last local pass ended; the index of that pass is returned for the anti-drop pause.
        /// </summary>
        private bool TryAppendLocalSkimResidualFromLocalConfig(
            ToolpathRequest request,
            CamPart basePart,
            CamPolyline source,
            CamPolyline explicitTopSource,
            JobConfig localConfig,
            List<LocalSkimSegmentGroup> residualGroups,
            double tabProtectionS,
            double tabProtectionS0,
            CamVector2? previousEnd,
            CamVector2? previousTopEnd,
            PartType type,
            bool antiDropEnabled,
            List<CamPolyline> localPaths,
            List<CamPolyline> localTopPaths,
            out int? residualPassIndex,
            out string reason)
        {
            residualPassIndex = null;
            reason = string.Empty;
            if (tabProtectionS0 - tabProtectionS <= 1e-9)
            {
                return true;
            }

            bool isSkim = residualGroups.Count > 0 && residualGroups[^1].IsSkim;
            var tab = new LocalSkimSegmentGroup(tabProtectionS, tabProtectionS0, isSkim);
            bool baseLeft = ResolveLocalSkimBaseLeft(source, localConfig);
            var cache = new Dictionary<int, LocalSkimOffsetContour>();
            if (!TryGetLocalSkimOffsetContour(source, localConfig, explicitTopSource != null, 0, cache, out LocalSkimOffsetContour contour, out reason))
            {
                return false;
            }

            CamPolyline residual = BuildLocalSkimPassPath(contour, tab, 0, false, baseLeft, previousEnd, null, !antiDropEnabled, out _);
            if (residual == null)
            {
                reason = "留料段提取失败";
                return false;
            }

            CamPolyline residualTop = null;
            if (localTopPaths != null)
            {
                var topCache = new Dictionary<int, LocalSkimOffsetContour>();
                LocalSkimOffsetContour topContour;
                bool ok = explicitTopSource != null
                    ? TryGetLocalSkimOffsetContour(explicitTopSource, localConfig, true, 0, topCache, out topContour, out reason)
                    : TryGetLocalSkimTaperTopContour(source, localConfig, 0, topCache, out topContour, out reason);
                if (!ok)
                {
                    return false;
                }

                residualTop = BuildLocalSkimPassPath(topContour, tab, 0, false, baseLeft, previousTopEnd, null, !antiDropEnabled, out _);
                if (residualTop == null)
                {
                    reason = "顶层留料段提取失败";
                    return false;
                }
            }

            residualPassIndex = localPaths.Count;
            localPaths.Add(residual);
            if (residualTop != null)
            {
                localTopPaths.Add(residualTop);
            }
            Debug4AxisExit($"[LocalSkimResidual] type={type} S={tabProtectionS:F4} S0={tabProtectionS0:F4} request={request.Entity?.NumberOfVertices} base={basePart.Paths.Count}");
            return true;
        }

        /// <summary>
        /// Four-axis local parts keep the reference lines of the base part: the first pass starts
        /// on the lead line and the last ends on the exit line, bottom and top alike.
        /// </summary>
        private static void ApplyLocalSkimReferenceBaselines(
            List<CamPolyline> localPaths,
            List<CamPolyline> localTopPaths,
            RefLine leadLine,
            RefLine exitLine,
            RefLine topLeadLine,
            RefLine topExitLine)
        {
            void Pin(List<CamPolyline> paths, RefLine lead, RefLine exit)
            {
                if (paths == null || paths.Count == 0)
                {
                    return;
                }

                if (lead != null && paths[0].NumberOfVertices > 0 && paths[0].ContourStartIndex > 0)
                {
                    paths[0].SetPointAt(0, lead.Start);
                }
                CamPolyline last = paths[^1];
                if (exit != null && last.NumberOfVertices > 0 && last.ContourEndIndex < last.NumberOfVertices - 1)
                {
                    last.SetPointAt(last.NumberOfVertices - 1, exit.End);
                }
            }

            Pin(localPaths, leadLine, exitLine);
            Pin(localTopPaths, topLeadLine, topExitLine);
        }

        /// <summary>
        /// A local die part held by its tab stops for the slug at the end of the last pass that
        /// leaves only the tab.
        /// </summary>
        private static bool TryInjectLocalSkimDiePauseEvents(CamPart localPart, double dieStayLen, out string reason)
        {
            reason = string.Empty;
            if (dieStayLen <= 0.001)
            {
                return true;
            }

            CamPolyline pass = localPart?.Paths?.LastOrDefault(p => p != null && p.NumberOfVertices > 1);
            if (pass == null)
            {
                reason = "局部凹模没有可停顿的刀路";
                return false;
            }

            int vertex = pass.ContourEndIndex >= 0 ? Math.Min(pass.ContourEndIndex, pass.NumberOfVertices - 1) : pass.NumberOfVertices - 1;
            pass.SuppressPause = false;
            pass.Events.Add(new MachineEvent
            {
                Position = pass.GetPointAt(vertex),
                Code = "M00",
                Description = LocalSkimDieTabPauseDescription,
                VertexIndex = vertex,
                Reason = MachineEventReason.AntiDrop,
                Anchor = WithVertexHint(BuildPassEndAnchor(), vertex)
            });
            return true;
        }
    }
}

/*
 * Writes a plain-text job sheet beside an NC file, built from a list of CAM parts and the job
 * configuration. GenerateJobSheet first totals pass counts and path lengths, using only the passes
 * that ShouldCountPass admits under the configured output scope. It then calls
 * BuildThreadingHoleRecords, which gathers each part's start points with duplicates merged, and
 * prints them as a table. Last, it estimates consumables and time from the total length and the
 * first pass's feed, and saves everything as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace CalneDex
{
    public static class JobSheetGenerator
    {
        /// <summary>
        /// Pass index 0 is treated as the rough cut and every later index as a finish pass. The
        /// scope decides which of these count, and any scope other than the two named ones admits
        /// all.
        /// </summary>
        private static bool ShouldCountPass(JobConfig config, int passIdx)
        {
            return config.NcPassOutputScope switch
            {
                NcPassOutputScope.RoughOnly => passIdx == 0,
                NcPassOutputScope.FinishOnly => passIdx > 0,
                _ => true
            };
        }

        /// <summary>
        /// Uses one running sequence across all parts, so Seq and NcOrder are always equal and keep
        /// rising from 1 across part boundaries. PartId is the one-based position of the part in
        /// the list.
        /// </summary>
        public static List<ThreadingHoleRecord> BuildThreadingHoleRecords(List<CamPart> parts, JobConfig config)
        {
            var records = new List<ThreadingHoleRecord>();
            int seq = 1;

            for (int pIdx = 0; pIdx < parts.Count; pIdx++)
            {
                var p = parts[pIdx];
                var orderedStarts = new List<(CamVector2 point, string holeKind, bool needPreDrill, string remark)>();

                // Drops any point within 0.01 of one already kept, so the first arrival wins and
                // its kind and remark are the ones recorded.
                void AddStart(CamVector2 point, string holeKind, bool needPreDrill, string remark)
                {
                    for (int i = 0; i < orderedStarts.Count; i++)
                    {
                        if (IsSamePoint(orderedStarts[i].point, point, 0.01))
                        {
                            return;
                        }
                    }

                    orderedStarts.Add((point, holeKind, needPreDrill, remark));
                }

                // The explicit point is added before any path start, so a path start at the same
                // place is discarded in its favour.
                if (p.ThreadingHolePoint.HasValue)
                {
                    AddStart(p.ThreadingHolePoint.Value, "Explicit", needPreDrill: false, string.Empty);
                }

                if (p.Paths != null)
                {
                    bool hasExplicitStart = orderedStarts.Count > 0;
                    for (int i = 0; i < p.Paths.Count; i++)
                    {
                        var path = p.Paths[i];
                        if (path == null || path.NumberOfVertices == 0)
                        {
                            continue;
                        }

                        // With no explicit point, only the first non-empty path adds its start, as
                        // Fallback, because the flag turns true right after it. With an explicit
                        // point, a path start is added only when EnableNoCore is set and the
                        // path's OpenLogicalIndex is 0, and it is marked Virtual.
                        bool shouldUsePathStart = !hasExplicitStart || (config.EnableNoCore && hasExplicitStart && path.OpenLogicalIndex == 0);
                        if (!shouldUsePathStart)
                        {
                            continue;
                        }

                        var pathStart = path.GetPointAt(0);
                        string holeKind = !hasExplicitStart ? "Fallback" : "Virtual";
                        string remark = !hasExplicitStart
                            ? "编程参考孔，上机前确认预钻孔"
                            : "无芯独立区域追加穿丝孔，上机前确认预钻孔";

                        AddStart(pathStart, holeKind, needPreDrill: true, remark);
                        if (!hasExplicitStart)
                        {
                            hasExplicitStart = true;
                        }
                    }
                }

                // A part with neither an explicit point nor a non-empty path still gets one record
                // at the default vector, so every part appears in the list.
                if (orderedStarts.Count == 0)
                {
                    orderedStarts.Add((default(CamVector2), "Fallback", needPreDrill: true, "编程参考孔，上机前确认预钻孔"));
                }

                bool isDie = p.Config.Type == PartType.Die;
                // An open source bottom takes precedence over the die/punch type. A null
                // SourceBottom falls through to the die check.
                string partType = p.SourceBottom != null && !p.SourceBottom.IsClosed
                    ? "Open"
                    : (isDie ? "Die" : "Punch");

                foreach (var start in orderedStarts)
                {
                    records.Add(new ThreadingHoleRecord
                    {
                        Seq = seq,
                        PartId = pIdx + 1,
                        PartType = partType,
                        HoleX = start.point.X,
                        HoleY = start.point.Y,
                        HoleDia = "预钻",
                        HoleKind = start.holeKind,
                        NeedPreDrill = start.needPreDrill,
                        BindingMode = "Single",
                        BoundEntityCount = 1,
                        NcOrder = seq,
                        Remark = start.remark
                    });
                    seq++;
                }
            }

            return records;
        }

        public static void GenerateJobSheet(string ncFilePath, string dxfFilePath, List<CamPart> parts, JobConfig config)
        {
            // The sheet name is the full NC path plus a suffix, so the extension stays inside the
            // name: "a.nc" becomes "a.nc_jobsheet.txt".
            if (string.IsNullOrWhiteSpace(ncFilePath)) return;

            string sheetPath = ncFilePath + "_jobsheet.txt";
            var sb = new StringBuilder();
            sb.AppendLine("═══════════════════════════════════════════");
            sb.AppendLine("  ArtemisCam 加工单 (Job Sheet)");
            sb.AppendLine($"  生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("═══════════════════════════════════════════");
            sb.AppendLine();

            // 基本信息
            int roughPassCount = 0;
            int finishPassCount = 0;
            double totalLength = 0;
            foreach (var p in parts)
            {
                if (p.Paths != null && p.Paths.Count > 0)
                {
                    for (int i = 0; i < p.Paths.Count; i++)
                    {
                        // The index alone decides rough versus finish, so under FinishOnly the
                        // rough count stays 0. Excluded passes also add nothing to totalLength.
                        if (!ShouldCountPass(config, i))
                        {
                            continue;
                        }

                        if (i == 0)
                        {
                            roughPassCount++;
                        }
                        else
                        {
                            finishPassCount++;
                        }

                        var path = p.Paths[i];
                        totalLength += path.Length;
                    }
                }
            }
            int totalPassCount = roughPassCount + finishPassCount;

            sb.AppendLine("▸ 文件信息");
            sb.AppendLine($"  NC 文件: {Path.GetFileName(ncFilePath)}");
            sb.AppendLine($"  源 DXF:  {(string.IsNullOrWhiteSpace(dxfFilePath) ? "无" : Path.GetFileName(dxfFilePath))}");
            sb.AppendLine($"  零件数:  {parts.Count}");
            sb.AppendLine($"  总刀次:  {totalPassCount} (粗割 {roughPassCount} + 精修 {finishPassCount})");
            sb.AppendLine();

            // 穿丝点
            var holeRecords = BuildThreadingHoleRecords(parts, config);

            sb.AppendLine("▸ 穿丝点清单");
            sb.AppendLine($"  {"#",-2} | {"类型",-4} | {"穿丝孔 X",-10} | {"穿丝孔 Y",-10} | {"孔径"}");
            foreach (var hr in holeRecords)
            {
                // Unrecognised part types are printed as stored.
                string typeText = hr.PartType switch
                {
                    "Die" => "凹模",
                    "Punch" => "凸模",
                    "Open" => "开放",
                    _ => hr.PartType
                };

                sb.AppendLine($"  {hr.Seq,-2} | {typeText,-4} | {hr.HoleX,10:F3}  | {hr.HoleY,10:F3}  | {hr.HoleDia}");
            }
            sb.AppendLine();

            // 预估耗材
            double estWire = (totalLength * 1.2) / 1000.0;
            double feedRate = 3.0;
            // Uses the first PassDetails entry's feed only when it exceeds 0.1; otherwise the feed
            // stays at 3.0.
            if (config.PassDetails != null && config.PassDetails.Count > 0 && config.PassDetails[0].F > 0.1)
            {
                feedRate = config.PassDetails[0].F;
            }
            if (feedRate <= 0.1) feedRate = 3.0;

            // Adds half a minute per part to length divided by feed. For example, length 900 at
            // feed 3.0 with 2 parts gives 300 + 1 = 301 minutes. Hours and minutes are both
            // truncated, so this prints as 5h 1min.
            double estTimeMin = totalLength / feedRate + (parts.Count * 0.5);
            int hrs = (int)(estTimeMin / 60.0);
            int mins = (int)(estTimeMin % 60.0);

            sb.AppendLine("▸ 预估消耗");
            sb.AppendLine($"  线丝用量:   约 {estWire:F1} m");
            sb.AppendLine($"  加工时间:   约 {hrs}h {mins}min (按进给 {feedRate:F1}mm/min)");
            sb.AppendLine();

            // 注意事项
            sb.AppendLine("▸ 注意事项");
            sb.AppendLine("  • 若 NC 包含 M00 暂停，请操作员在机床旁值守并按工艺要求处理废料");
            sb.AppendLine("  • 加工前请检查所有穿丝孔位置是否已预钻");
            sb.AppendLine();

            sb.AppendLine("═══════════════════════════════════════════");

            // Overwrites any existing sheet with the same name.
            File.WriteAllText(sheetPath, sb.ToString(), Encoding.UTF8);
        }

        internal static bool IsSamePoint(CamVector2 a, CamVector2 b, double tol = 0.01)
        {
            // Comparing squared distance with the squared tolerance avoids a square root. A point
            // exactly tol away counts as the same point.
            return CamVector2.DistanceSquared(a, b) <= tol * tol;
        }
    }
}

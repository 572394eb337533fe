using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace CalneDex
{
    public partial class MainWindow
    {
        private const string PostConfigFileName = "PostConfig.json";

        // The NC file written last in this session; the NC viewer opens it.
        private string _lastSavedNcPath = string.Empty;

        // PostConfigIO names no file; the post settings sit with the other runtime files in the
        // program's Config folder (TechRuntimeFiles). Without the file PostConfigIO gives defaults.
        private static string PostConfigPath => Path.Combine(AppContext.BaseDirectory, "Config", PostConfigFileName);

        private void BtnSaveNc_Click(object sender, RoutedEventArgs e)
        {
            bool wrapMode = IsCylindricalWrapFunctionSelected();
            if (!wrapMode && (_generatedParts == null || _generatedParts.Count == 0))
            {
                MessageBox.Show("没有已生成的轨迹，请先生成轨迹。", "保存 NC", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string baseName = string.IsNullOrWhiteSpace(_currentDxfPath) ? "program" : Path.GetFileNameWithoutExtension(_currentDxfPath);
            var dlg = new SaveFileDialog
            {
                Filter = "NC Files|*.nc;*.iso|All Files|*.*",
                FileName = baseName + ".nc"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            string nc;
            JobConfig config = GetJobConfigFromUI();
            List<CamPart> parts = _generatedParts?.Where(p => p != null && p.Paths != null && p.Paths.Count > 0).ToList() ?? new List<CamPart>();
            try
            {
                if (wrapMode)
                {
                    ConfigureCylindricalWrapPanel(false);
                    if (!CylindricalWrapPanel.TryGenerateNc(out nc))
                    {
                        MessageBox.Show("圆柱展开 NC 生成失败，请检查展开参数与预览。", "保存 NC", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                {
                    ApplyRotaryPosesBeforeNcExport(parts);
                    // The program is written in the active work coordinate system: its offset and
                    // start tool point on the config, the parts moved into its coordinates.
                    ApplyActiveCoordinateSystemToJobConfig(config);
                    var coordinateSystem = ActiveDocument?.ActiveCoordinateSystem;
                    if (HasCoordinateSystemTransform(coordinateSystem))
                    {
                        parts = BuildNcOutputParts(parts, coordinateSystem!);
                    }
                    PostConfig postConfig = PostConfigIO.LoadJson(PostConfigPath);
                    postConfig.RotaryIndexing = BuildRotaryIndexingConfigFromUi();
                    postConfig.SubroutineMode = (CmbSubroutineMode?.SelectedIndex ?? 0) > 0 ? SubroutineMode.GeometryReuse : SubroutineMode.None;
                    AngleStrategyConfig? angleConfig = ResolveSelectedCornerTemplate();
                    string Generate(JobConfig jobConfig) => angleConfig != null
                        ? NcGenerator.GenerateIsoGCode(parts, jobConfig, postConfig, angleConfig)
                        : NcGenerator.GenerateIsoGCode(parts, jobConfig, postConfig);

                    // "粗精分两个文件": the rough passes and the finish passes go to two programs,
                    // A and B (UserConfig: "按 A.NC/B.NC 分别输出"), each with its own job sheet.
                    if (IsRoughFinishSortingMode(config.NcSortingMode) && config.RoughFinishNcOutputMode == RoughFinishNcOutputMode.SplitRoughAndFinishFiles)
                    {
                        string dir = Path.GetDirectoryName(dlg.FileName) ?? string.Empty;
                        string name = Path.GetFileNameWithoutExtension(dlg.FileName);
                        string ext = Path.GetExtension(dlg.FileName);
                        var outputs = new List<(string Path, string Text, JobConfig Config)>();
                        foreach (var (suffix, scope) in new[] { ("_A", NcPassOutputScope.RoughOnly), ("_B", NcPassOutputScope.FinishOnly) })
                        {
                            var scopedConfig = config.Clone();
                            scopedConfig.NcPassOutputScope = scope;
                            string text = Generate(scopedConfig);
                            string? scopedError = FindNcGenerationError(text);
                            if (scopedError != null)
                            {
                                MessageBox.Show(scopedError, "保存 NC", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                            outputs.Add((Path.Combine(dir, name + suffix + ext), text, scopedConfig));
                        }

                        foreach (var output in outputs)
                        {
                            File.WriteAllText(output.Path, output.Text, System.Text.Encoding.UTF8);
                            JobSheetGenerator.GenerateJobSheet(output.Path, _currentDxfPath, parts, WithJobNoCore(output.Config, parts));
                        }
                        _lastSavedNcPath = outputs[0].Path;
                        WriteLog($"\n[NC] 粗割/精割已分别保存: {Path.GetFileName(outputs[0].Path)}, {Path.GetFileName(outputs[1].Path)}");
                        WriteHoleList(outputs[0].Path, parts, WithJobNoCore(config, parts));
                        return;
                    }

                    nc = Generate(config);
                }

                string? error = FindNcGenerationError(nc);
                if (error != null)
                {
                    MessageBox.Show(error, "保存 NC", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                File.WriteAllText(dlg.FileName, nc, System.Text.Encoding.UTF8);
                _lastSavedNcPath = dlg.FileName;
                WriteLog($"\n[NC] 已保存: {Path.GetFileName(dlg.FileName)}");

                if (!wrapMode)
                {
                    JobConfig sheetConfig = WithJobNoCore(config, parts);
                    JobSheetGenerator.GenerateJobSheet(dlg.FileName, _currentDxfPath, parts, sheetConfig);
                    WriteHoleList(dlg.FileName, parts, sheetConfig);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存 NC 失败：" + ex.Message, "保存 NC", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The generator reports a refusal as a comment line "; 错误…"; the POST header, the corner
        /// block or line numbers may stand before it, so the line is looked for anywhere. Null when
        /// the text is a program.
        /// </summary>
        private static string? FindNcGenerationError(string nc)
        {
            if (string.IsNullOrWhiteSpace(nc))
            {
                return "NC 生成结果为空。";
            }

            int at = nc.IndexOf("; 错误", StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }

            int end = nc.IndexOf('\n', at);
            return (end < 0 ? nc.Substring(at) : nc.Substring(at, end - at)).Trim();
        }

        /// <summary>
        /// The job sheet and hole list add the extra threading holes of coreless parts when the
        /// job-wide config says coreless; the panel has no such switch (coreless is per part), so
        /// a copy says it when every part is coreless (in a mixed job the rule would also list the
        /// first-path starts of ordinary parts). The NC itself keeps the panel's config.
        /// </summary>
        private static JobConfig WithJobNoCore(JobConfig config, List<CamPart> parts)
        {
            JobConfig copy = config.Clone();
            copy.EnableNoCore = parts.Count > 0 && parts.All(NcGenerator.IsNoCorePart);
            return copy;
        }

        /// <summary>
        /// The threading-hole list beside the NC file when the settings ask for it (format 0 =
        /// CSV, 1 = text, 2 = both).
        /// </summary>
        private void WriteHoleList(string ncPath, List<CamPart> parts, JobConfig config)
        {
            if (!_exportHoleList)
            {
                return;
            }

            var records = JobSheetGenerator.BuildThreadingHoleRecords(parts, config);
            if (_holeListFormatIndex != 1) ThreadingHoleExporter.ExportCsv(ncPath, records);
            if (_holeListFormatIndex != 0) ThreadingHoleExporter.ExportTxt(ncPath, records);
        }

        /// <summary>
        /// The corner template chosen in the template list (loaded when it was picked); null when
        /// no corner strategy is selected.
        /// </summary>
        private AngleStrategyConfig? ResolveSelectedCornerTemplate()
        {
            return IsAngleStrategyUiSelected() ? _angleStrategyConfig : null;
        }

        private void BtnOpenNcViewer_Click(object sender, RoutedEventArgs e)
        {
            string viewer = ExternalToolPathResolver.ResolveNcViewer(_ncViewerPath);
            if (string.IsNullOrWhiteSpace(viewer))
            {
                MessageBox.Show("未找到 NC 查看器 (NcViewer.exe)。请把它放在程序目录下，或在 AppUserConfig.xml 的 NcViewerPath（或环境变量 NC_VIEWER）中指定其路径。", "NC 查看器", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool hasFile = !string.IsNullOrWhiteSpace(_lastSavedNcPath) && File.Exists(_lastSavedNcPath);
            try
            {
                var psi = new ProcessStartInfo(viewer) { UseShellExecute = false };
                if (hasFile)
                {
                    psi.ArgumentList.Add(_lastSavedNcPath);
                }
                Process.Start(psi);
                WriteLog(hasFile ? $"\n[NC] 已在查看器中打开: {Path.GetFileName(_lastSavedNcPath)}" : "\n[NC] 尚未保存 NC 文件，已打开查看器。");
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动 NC 查看器失败：" + ex.Message, "NC 查看器", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The stored contour range of a pass (ContourStartIndex..ContourEndIndex); false when the
        /// path stores none.
        /// </summary>
        internal static bool TryGetContourRange(CamPolyline path, out int contourStart, out int contourEnd)
        {
            contourStart = 0;
            contourEnd = 0;
            if (path == null || path.NumberOfVertices < 2 || (path.ContourStartIndex < 0 && path.ContourEndIndex < 0))
            {
                return false;
            }

            contourStart = Math.Max(0, path.ContourStartIndex);
            contourEnd = path.ContourEndIndex >= 0 ? Math.Min(path.ContourEndIndex, path.NumberOfVertices - 1) : path.NumberOfVertices - 1;
            return contourEnd > contourStart;
        }

        /// <summary>
        /// Point-to-point default sync: vertex i of the bottom source pairs with vertex i of the
        /// top, which needs the default sync mode and equal vertex counts.
        /// </summary>
        internal static bool UsesDefaultPointToPointUKeySync(CamPart part)
        {
            return part != null &&
                   part.UKeySyncMode == UKeySyncMode.DefaultSync &&
                   part.SourceBottom != null &&
                   part.SourceTop != null &&
                   part.SourceBottom.NumberOfVertices == part.SourceTop.NumberOfVertices;
        }

        /// <summary>
        /// Default links between two paths: vertex to vertex when the counts match and
        /// <paramref name="pairVerticesWhenCountsMatch"/> is set, otherwise one link per bottom
        /// vertex at the same length ratio on both.
        /// </summary>
        internal static List<SyncLink> BuildRuntimeDefaultSyncLines(CamPolyline bottom, CamPolyline top, bool pairVerticesWhenCountsMatch)
        {
            var links = new List<SyncLink>();
            if (bottom == null || top == null || bottom.NumberOfVertices < 2 || top.NumberOfVertices < 2)
            {
                return links;
            }

            double bottomLength = bottom.Length;
            double topLength = top.Length;
            bool paired = pairVerticesWhenCountsMatch && bottom.NumberOfVertices == top.NumberOfVertices;
            var nan = new CamVector2(float.NaN, float.NaN);
            for (int i = 0; i < bottom.NumberOfVertices; i++)
            {
                double bottomRatio = bottomLength > 1e-9 ? bottom.GetDistAtParam(i) / bottomLength : 0.0;
                double topRatio = paired
                    ? (topLength > 1e-9 ? top.GetDistAtParam(i) / topLength : 0.0)
                    : bottomRatio;
                links.Add(new SyncLink
                {
                    BottomRatio = bottomRatio,
                    TopRatio = topRatio,
                    BottomPoint = bottom.GetPointAt(i),
                    TopPoint = paired ? top.GetPointAt(i) : nan
                });
            }
            return links;
        }

        /// <summary>
        /// Builds the source-to-target parameter map of a sync-linked pair inside the given
        /// contour ranges. Each link is placed by its point when it has one, else by its length
        /// ratio along the range. Needs two anchors at least.
        /// </summary>
        internal static bool TryBuildRuntimeSyncMapContext(
            CamPolyline source,
            CamPolyline target,
            IReadOnlyList<SyncLink> links,
            bool isClosed,
            int sourceCs,
            int sourceCe,
            int targetCs,
            int targetCe,
            out RuntimeSyncMapContext context)
        {
            context = null;
            if (source == null || target == null || links == null || links.Count < 2 ||
                sourceCe <= sourceCs || targetCe <= targetCs)
            {
                return false;
            }

            var anchors = new List<(double Source, double Target)>();
            foreach (var link in links)
            {
                if (link == null)
                {
                    continue;
                }

                double s = ResolveSyncLinkParam(source, link.BottomPoint, link.BottomRatio, sourceCs, sourceCe);
                double t = ResolveSyncLinkParam(target, link.TopPoint, link.TopRatio, targetCs, targetCe);
                if (!anchors.Any(a => Math.Abs(a.Source - s) <= 1e-9))
                {
                    anchors.Add((s, t));
                }
            }

            if (anchors.Count < 2)
            {
                return false;
            }

            anchors.Sort((a, b) => a.Source.CompareTo(b.Source));
            // One lap of a closed target is its vertex count in parameters.
            double targetPeriod = target.IsClosed ? target.NumberOfVertices : targetCe - targetCs;
            // A closed pair may wrap on the target: each target parameter is lifted by whole laps
            // until it follows the previous one.
            for (int i = 1; i < anchors.Count; i++)
            {
                double t = anchors[i].Target;
                if (isClosed)
                {
                    while (t < anchors[i - 1].Target - 1e-9)
                    {
                        t += targetPeriod;
                    }
                }
                else if (t < anchors[i - 1].Target - 1e-9)
                {
                    return false;
                }
                anchors[i] = (anchors[i].Source, t);
            }

            context = new RuntimeSyncMapContext
            {
                SourceCs = sourceCs,
                SourceCe = sourceCe,
                TargetCs = targetCs,
                TargetCe = targetCe
            };
            context.Anchors.AddRange(anchors);
            return true;
        }

        private static double ResolveSyncLinkParam(CamPolyline path, CamVector2 point, double ratio, int contourStart, int contourEnd)
        {
            if (!float.IsNaN(point.X) && !float.IsNaN(point.Y))
            {
                GeometryHelper.GetClosestPointToPolyline(path, point, out double param);
                return Math.Max(contourStart, Math.Min(contourEnd, param));
            }

            double d0 = path.GetDistAtParam(contourStart);
            double d1 = path.GetDistAtParam(contourEnd);
            double clamped = Math.Max(0.0, Math.Min(1.0, ratio));
            return Math.Max(contourStart, Math.Min(contourEnd, path.GetParamAtDist(d0 + clamped * (d1 - d0))));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;

namespace CalneDex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Created on the first gap-marker refresh and reused after that; each refresh replaces
        /// only its point list.
        /// </summary>
        private LinesVisual3D? _gapMarkerVisual;

        /// <summary>The import options of the settings page, read on the UI thread before the import runs.</summary>
        private sealed class DxfImportOptions
        {
            public bool CleanAndPreprocess;
            public bool AutoFit;
            public double AutoFitTolerance;
            public bool AutoConnect;
            public double AutoConnectTolerance;
            public double ZCheckTolerance;
            public double MaxHoleDiameter;
            public string OdaFileConverterPath = string.Empty;
        }

        /// <summary>
        /// Entities are in cutting order. Planarity stays null when the Z check threw. Notes reach
        /// the log only after the drawing is applied.
        /// </summary>
        private sealed class DxfImportResult
        {
            public List<CamPolyline> Entities = new List<CamPolyline>();
            public DxfPlanarityCheckReport? Planarity;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Parses in the current culture. Text that is not a number, or a value that is zero,
        /// negative or NaN (NaN &gt; 0 is false), gives the fallback; "0" and "-2" both yield it.
        /// </summary>
        private static double ReadPositive(TextBox box, double fallback)
        {
            return box != null && double.TryParse(box.Text, out double v) && v > 0 ? v : fallback;
        }

        /// <summary>
        /// Open DXF (button and Ctrl+O): loads the file off the UI thread with the progress overlay,
        /// runs the import options, and makes the result the active document's drawing. A file
        /// that fails to load says why and leaves the document as it was.
        /// </summary>
        private async void BtnOpenDxf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "DXF 文件|*.dxf|所有文件|*.*",
                Title = "打开 DXF 图纸"
            };
            // Cancelling the dialog changes nothing.
            if (dlg.ShowDialog() != true) return;
            string path = dlg.FileName;

            // WPF controls may only be read on their own thread, so every option is copied here,
            // before Task.Run, into plain fields the worker can use.
            var options = new DxfImportOptions
            {
                CleanAndPreprocess = ChkCleanAndPreprocessImport.IsChecked == true,
                AutoFit = ChkAutoFitImport.IsChecked == true,
                AutoFitTolerance = ReadPositive(TxtAutoFitTol, 0.001),
                AutoConnect = ChkAutoConnectImport.IsChecked == true,
                AutoConnectTolerance = ReadPositive(TxtAutoConnectTol, 0.01),
                ZCheckTolerance = _dxfZCheckTolerance > 0 ? _dxfZCheckTolerance : 1e-6,
                MaxHoleDiameter = GetCurrentMaxHoleDiameter(),
                OdaFileConverterPath = _odaFileConverterPath
            };

            // Progress<T> posts to the synchronization context it was created on. Created here on
            // the UI thread, its callback may set the controls while the work runs elsewhere.
            var progress = new Progress<(string Stage, double Percent)>(p =>
            {
                TxtImportProgressStage.Text = p.Stage;
                ImportProgressBar.Value = p.Percent;
            });
            TxtImportProgressTitle.Text = "正在导入 DXF";
            TxtImportProgressDetail.Text = Path.GetFileName(path);
            ImportProgressBar.Minimum = 0;
            ImportProgressBar.Maximum = 100;
            ImportProgressBar.Value = 0;
            ImportProgressOverlay.Visibility = Visibility.Visible;

            DxfImportResult result;
            try
            {
                // Any exception of the pipeline, a failed load included, surfaces at this await.
                // ApplyImportedDrawing has not run then, so the open document keeps its drawing.
                result = await Task.Run(() => RunDxfImport(path, options, progress));
            }
            catch (Exception ex)
            {
                ImportProgressOverlay.Visibility = Visibility.Collapsed;
                WriteLog($"\n[导入] 失败：{Path.GetFileName(path)}：{ex.Message}");
                MessageBox.Show("导入 DXF 失败：" + ex.Message, "打开 DXF", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The overlay is hidden on both paths; the catch above hides it itself before
            // returning.
            ImportProgressOverlay.Visibility = Visibility.Collapsed;

            // An empty result also leaves the document untouched.
            if (result.Entities.Count == 0)
            {
                MessageBox.Show("图纸中没有可导入的图元。", "打开 DXF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The drawing is applied first, so the Z warning is informational and shows over the
            // new drawing.
            ApplyImportedDrawing(path, result);

            // There is no warning when the check failed; its note in the log says so instead.
            if (result.Planarity != null && result.Planarity.HasNonPlanar)
            {
                string sample = result.Planarity.SampleEntities.Count > 0 ? "\n例如：" + string.Join("、", result.Planarity.SampleEntities) : "";
                MessageBox.Show(
                    $"图纸中有 {result.Planarity.NonPlanarEntities}/{result.Planarity.TotalEntities} 个图元不在同一平面上"
                    + $"（最大 |Z| = {result.Planarity.MaxAbsZ:F4}，容差 {result.Planarity.Tolerance:G3}），已按 XY 投影导入。{sample}",
                    "Z 向检查", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>The import pipeline; runs off the UI thread and touches no control.</summary>
        private static DxfImportResult RunDxfImport(string path, DxfImportOptions options, IProgress<(string Stage, double Percent)> progress)
        {
            var result = new DxfImportResult();
            progress.Report(("读取图纸", 5));
            // A load failure is not caught here and ends the whole import.
            List<CamPolyline> entities = DxfLoader.Load(path, options.OdaFileConverterPath);

            progress.Report(("检查 Z 向平面度", 30));
            // The Z check reads the file again by path. Its failure only adds a note, and the
            // import goes on with the loaded entities.
            try
            {
                result.Planarity = DxfPlanarityChecker.Analyze(path, options.ZCheckTolerance);
            }
            catch (Exception ex)
            {
                result.Notes.Add($"Z 向检查未完成：{ex.Message}");
            }

            // Skipped for an empty list.
            if (options.CleanAndPreprocess && entities.Count > 0)
            {
                progress.Report(("清理与预处理", 45));
                int before = entities.Count;
                // The import passes work entity by entity and keep each drawn entity with its CAD
                // properties (duplicates, covered fragments, barbs); ExecuteOverkill and
                // TrimOverhangs would cut every entity into single segments and lose them.
                entities = CadCleanHelper.CleanDegenerateImportGeometryForImport(entities, out var cleanup, options.AutoFitTolerance);

                // Leads first: the fragment passes below leave a lead and what it touches alone.
                var leads = CadCleanHelper.ExtractPreDrawnLeads(entities);
                if (leads.Count > 0)
                {
                    // Leads are only tagged onto closed, non-auxiliary contours.
                    var contours = entities.Where(pl => pl.IsClosed && !pl.IsAuxiliaryGraphic).ToList();
                    int tagged = CadCleanHelper.MapPreDrawnLeadsToContours(contours, leads);
                    result.Notes.Add($"识别预画引线 {leads.Count} 条，对应轮廓 {tagged} 个。");
                }
                int fragments = CadCleanHelper.RemoveShortDanglingImportSegments(entities, options.AutoConnectTolerance)
                    + CadCleanHelper.RemoveCoveredOpenRetraceFragments(entities);
                result.Notes.Add($"清理：{before} → {entities.Count} 个图元（退化顶点 {cleanup.RemovedVertices}，倒刺 {cleanup.RemovedBarbs}，悬挂碎线 {fragments}）。");
            }

            if (options.AutoConnect && entities.Count > 1)
            {
                progress.Report(("自动连接开口线段", 60));
                // Gaps are healed first at the user tolerance, after which the healed ends
                // coincide. The merge then needs only 1e-6, so ends the heal left apart stay
                // apart.
                int healed = CadCleanHelper.HealUnambiguousOpenEndpointGaps(entities, options.AutoConnectTolerance);
                var (joinedMembers, chains) = MergeTouchingOpenChains(entities, 1e-6);
                if (healed > 0 || joinedMembers > 0)
                    result.Notes.Add($"自动连接：修补缺口 {healed} 处，{joinedMembers} 段开口线合并为 {chains} 条。");
            }

            if (options.AutoFit)
            {
                progress.Report(("圆弧拟合", 75));
                int fitted = 0;
                for (int i = 0; i < entities.Count; i++)
                {
                    var pl = entities[i];
                    if (pl.IsAuxiliaryGraphic || pl.NumberOfVertices < 3) continue;
                    var fit = GeometryHelper.SimplifyAndFitArcs(pl, options.AutoFitTolerance);
                    // A fit that leaves the vertex and arc counts unchanged is dropped, and the
                    // drawn entity stays.
                    if (fit == null || ReferenceEquals(fit, pl) || fit.NumberOfVertices < 2 || !HasEffectiveArcFitChange(pl, fit)) continue;
                    // The baseline lets a later manual fit restart from the drawn geometry.
                    fit.FitBaseline = FitBaselineState.Create(pl, fit);
                    // Replaced at the same index, so the list order holds until the sort below.
                    entities[i] = fit;
                    fitted++;
                }
                if (fitted > 0) result.Notes.Add($"自动拟合：{fitted} 个图元（容差 {options.AutoFitTolerance:F4} mm）。");
            }

            progress.Report(("整理加工顺序", 90));
            // Inner contours first, then nearest neighbour: the order the parts are cut in.
            var tree = ContainmentTree.Build(entities, options.MaxHoleDiameter);
            result.Entities = tree.SortByContainmentThenNearest(entities);
            progress.Report(("完成", 100));
            return result;
        }

        /// <summary>Makes the imported entities the active document's drawing, with undo, redraw and fit.</summary>
        private void ApplyImportedDrawing(string path, DxfImportResult result)
        {
            // The undo state is taken before anything is cleared, so undo brings back the previous
            // drawing with its parts.
            PushUndoState();
            // Measuring is left through its own button handler, which toggles it off.
            if (_currentState == CamInteractionState.Measuring) BtnMeasure_Click(this, new RoutedEventArgs());
            ExitGenerationInteractionState(false);
            if (_currentEditAction != EditAction.None) CloseEditMode();

            // Parts, layout order, jump paths, results and threading bindings all refer to the old
            // entities, so they are cleared with them.
            var runtime = ActiveDocument.Runtime;
            _selectedEntities.Clear();
            _generatedParts.Clear();
            _entityPartMap.Clear();
            runtime.FixedLayoutOrder.Clear();
            runtime.JumpPaths.Clear();
            runtime.LastResults.Clear();
            runtime.ThreadingHoleEntityBindings.Clear();
            runtime.ThreadingEntityPreferredHole.Clear();
            runtime.ThreadingHolePoints.Clear();
            _loadedEntities.Clear();
            _loadedEntities.AddRange(result.Entities);
            _currentDxfPath = path;
            // Ids are synced once the list holds the new entities.
            ActiveDocument.SyncEntityIds(_loadedEntities);
            ActiveDocument.MarkAllOperationsDirty();

            WriteLog($"\n[导入] {Path.GetFileName(path)}：{result.Entities.Count} 个图元。");
            foreach (var note in result.Notes) WriteLog("\n[导入] " + note);

            DrawResults();
            // The gap cross size depends on the view scale, so the markers are rebuilt after the
            // view is fitted.
            AutoFitView();
            RefreshAutoGapMarkers();
            SaveLastSession();
        }

        // ====================== viewport markers ======================

        /// <summary>
        /// Gap markers (settings: show gap markers + tolerance): a cross on every open end that
        /// meets no other end within the tolerance.
        /// </summary>
        private void RefreshAutoGapMarkers()
        {
            _gapMarkerVisual ??= new LinesVisual3D { Color = Colors.Red, Thickness = 2 };
            // Added again whenever the container no longer holds it.
            if (!modelContainer.Children.Contains(_gapMarkerVisual)) modelContainer.Children.Add(_gapMarkerVisual);

            // Crosses stay about 6 pixels wide at any zoom, but never below 0.05 world units. At
            // 0.02 units per pixel the size is 0.12; at 0.005 it is 0.05.
            double size = Math.Max(GetViewportUnitsPerPixel() * 6.0, 0.05);
            var gapPoints = new List<CamVector2>();
            // With markers switched off the list stays empty, so the assignment below clears
            // crosses already shown.
            if (ChkShowGapMarkers.IsChecked == true)
            {
                double tol = ReadPositive(TxtGapMarkerTol, DefaultGapMarkerTolerance);
                var ends = new List<(CamPolyline Owner, CamVector2 Point)>();
                foreach (CamPolyline pl in _loadedEntities)
                {
                    // Closed, auxiliary and single-vertex entities have no open ends.
                    if (pl == null || pl.IsClosed || pl.IsAuxiliaryGraphic || pl.NumberOfVertices < 2) continue;
                    ends.Add((pl, pl.GetPointAt(0)));
                    ends.Add((pl, pl.GetPointAt(pl.NumberOfVertices - 1)));
                }
                // Each end is compared with every end, so the work grows with the square of the
                // open-end count. A curve's own other end counts too, so a curve whose ends lie
                // within the tolerance of each other gets no cross. Its two ends at one and the
                // same point do not count for each other.
                foreach (var end in ends)
                {
                    // Another end (not this very one) within the tolerance closes the gap.
                    bool joined = ends.Any(o => !(ReferenceEquals(o.Owner, end.Owner) && CamVector2.DistanceSquared(o.Point, end.Point) < 1e-18)
                        && CamVector2.Distance(o.Point, end.Point) <= tol);
                    if (!joined) gapPoints.Add(end.Point);
                }
            }
            var gapCrosses = new Point3DCollection();
            foreach (var p in gapPoints) AppendSceneCross(gapCrosses, p, size);
            _gapMarkerVisual.Points = gapCrosses;
        }

        /// <summary>
        /// Lists every machine event (M00 pauses …) of the generated paths in the event overlay
        /// and puts a labelled dot for each on EventCanvas.
        /// </summary>
        private void RefreshMachineEventMarkers()
        {
            // Both the overlay list and the canvas are rebuilt from scratch on each refresh.
            EventCanvas.Children.Clear();
            _eventMarkers.Clear();
            foreach (var part in _generatedParts)
            {
                if (part?.Paths == null) continue;
                foreach (var path in part.Paths)
                {
                    foreach (var ev in path.Events)
                    {
                        // Every event is listed, even one with no screen position that therefore
                        // gets no dot.
                        _eventMarkers.Add(ev);
                        Point s = WorldToScreen(ev.Position);
                        if (double.IsNaN(s.X) || double.IsNaN(s.Y)) continue;
                        // The tooltip shows the code when the description is empty.
                        var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Brushes.Orange, ToolTip = string.IsNullOrEmpty(ev.Description) ? ev.Code : ev.Description };
                        // Centres the 8 × 8 dot on the point; the label sits to its right.
                        Canvas.SetLeft(dot, s.X - 4);
                        Canvas.SetTop(dot, s.Y - 4);
                        EventCanvas.Children.Add(dot);
                        var label = new TextBlock { Text = ev.Code, Foreground = Brushes.Orange, FontSize = 11 };
                        Canvas.SetLeft(label, s.X + 6);
                        Canvas.SetTop(label, s.Y - 8);
                        EventCanvas.Children.Add(label);
                    }
                }
            }
        }
    }
}

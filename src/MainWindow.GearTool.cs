using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace CalneDex
{
    public partial class MainWindow
    {
        // The gear built from the popup fields, centred on the origin; the preview follows the cursor.
        private CamPolyline? _gearPreviewProfile;
        private LinesVisual3D? _gearPreviewVisual;

        /// <summary>Gear button and Ctrl+G: opens the gear popup and places the previewed gear at the next click.</summary>
        private void BtnGearAddTop_Click(object sender, RoutedEventArgs e)
        {
            if (_currentEditAction == EditAction.AddGear)
            {
                CloseEditMode();
                WriteLog("\n[齿轮] 已退出齿轮放置。");
                return;
            }
            LeaveDrawModes();
            _currentEditAction = EditAction.AddGear;
            GearPopup.IsOpen = true;
            RebuildGearPreview();
            Cursor = Cursors.Cross;
            WriteLog("\n[齿轮] 设置参数后在视图中点击放置齿轮中心（Esc 退出）。");
        }

        /// <summary>
        /// The popup fields as a generator config: teeth, module, pressure angle, the addendum
        /// coefficient (×module) and the clearance coefficient (root depth = (addendum + clearance)×module).
        /// </summary>
        private GearGeneratorConfig ReadGearConfig()
        {
            int teeth = int.TryParse(TxtGearTeeth.Text, out int t) ? t : 20;
            double module = TryParseDoubleFlexible(TxtGearModule.Text, out double m) ? m : 2.0;
            double addendumCoef = TryParseDoubleFlexible(TxtGearAddendum.Text, out double a) ? a : 1.0;
            double clearanceCoef = TryParseDoubleFlexible(TxtGearDedendum.Text, out double c) ? c : 0.25;
            return new GearGeneratorConfig
            {
                Teeth = teeth,
                Module = module,
                PressureAngleDeg = TryParseDoubleFlexible(TxtGearPressure.Text, out double p) ? p : 20.0,
                Addendum = addendumCoef * module,
                Dedendum = (addendumCoef + clearanceCoef) * module,
                InvoluteSamples = int.TryParse(TxtGearSamples.Text, out int s) ? s : 8
            };
        }

        private void RebuildGearPreview()
        {
            var result = GearGenerator.CreateInvoluteGear(ReadGearConfig());
            _gearPreviewProfile = result.GearProfile;
            // "OK" is the generator's success message; only invalid input or the circle fallback is told.
            if (!string.IsNullOrEmpty(result.Message) && result.Message != "OK") WriteLog($"\n[齿轮] {result.Message}");

            _gearPreviewVisual ??= new LinesVisual3D { Color = Colors.Orange, Thickness = 1.5 };
            if (!modelContainer.Children.Contains(_gearPreviewVisual))
                modelContainer.Children.Add(_gearPreviewVisual);
            var pts = new Point3DCollection();
            if (_gearPreviewProfile != null) AppendSceneSegments(pts, _gearPreviewProfile, 0.0);
            _gearPreviewVisual.Points = pts;
            UpdateGearPreviewTransform(_lastMouseWorld);
        }

        private void UpdateGearPreviewTransform(CamVector2 point)
        {
            if (_gearPreviewVisual == null) return;
            CamVector2 center = _lastSnapResult.IsValid ? _lastSnapResult.Position : point;
            _gearPreviewVisual.Transform = new TranslateTransform3D(center.X, center.Y, 0);
        }

        private void ClearGearPreview()
        {
            if (_gearPreviewVisual != null) modelContainer.Children.Remove(_gearPreviewVisual);
            _gearPreviewVisual = null;
            _gearPreviewProfile = null;
        }

        private void GearParam_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_currentEditAction == EditAction.AddGear) RebuildGearPreview();
        }

        /// <summary>A click in the viewport closes the popup; the placement mode stays, and the parameters are kept.</summary>
        private void GearPopup_Closed(object? sender, System.EventArgs e)
        {
            SaveUserConfig();
        }

        private void GearPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseEditMode();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Parameters confirmed: the next viewport click places the gear.
                GearPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void HandleAddGearClick(Point mousePos)
        {
            var wp = GetMouseWorldPosition(mousePos);
            if (!wp.HasValue) return;
            if (_gearPreviewProfile == null || _gearPreviewProfile.NumberOfVertices < 2)
            {
                WriteLog("\n[齿轮] 齿轮参数无效，未生成齿轮。");
                return;
            }
            CamVector2 center = _lastSnapResult.IsValid ? _lastSnapResult.Position : new CamVector2(wp.Value.X, wp.Value.Y);
            var gear = GeometryHelper.ClonePolyline(_gearPreviewProfile);
            GeometryHelper.TranslatePolyline(gear, center);
            CloseEditMode();
            AddDrawnEntity(gear, $"齿轮 中心 ({center.X:F3}, {center.Y:F3})");
        }
    }
}

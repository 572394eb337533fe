/*
 * Holds the state and visuals of the two-click measure tool. BtnMeasure_Click switches the
 * Measuring state on or off; entering and leaving both run ResetMeasureState, which drops the
 * first pick and hover tracking and empties the line visuals. The three LinesVisual3D and the
 * sphere live in modelContainer and are re-added by EnsureMeasurementVisualsAttached before use.
 * TryFindMeasurementEndpoint snaps a click to the nearest open-curve end, and DrawSegmentHighlight
 * fills a highlight visual with one segment. UpdateArcCenterDotPosition keeps the 2-D dot and 3-D
 * marker on _currentArcCenterWorld while measuring.
 */
using System;
using System.Collections.Generic;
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
        private CamPolyline? _measureEntity1;
        private CamVector2 _measureStartPt;
        private double _measureStartParam;
        private bool _measureHasFirstPoint;
        private bool _measureStartIsEndpoint;
        /// <summary>
        /// These start as plain visuals so ResetMeasureState can set their Points even before
        /// SetupMeasurementVisuals replaces them with the styled ones.
        /// </summary>
        private LinesVisual3D _measureDynamicLine = new LinesVisual3D();
        private LinesVisual3D _measureHoverSegment = new LinesVisual3D();
        private LinesVisual3D _measureSelectedSegment = new LinesVisual3D();
        private SphereVisual3D? _arcCenterMarker;
        private Point3D? _currentArcCenterWorld;
        /// <summary>
        /// Visuals added for finished measurements; they stay in the scene until the mode is left,
        /// when each is removed from modelContainer and the list is cleared.
        /// </summary>
        private readonly List<Visual3D> _measurementVisuals = new List<Visual3D>();
        /// <summary>
        /// Hover tracking: ResetMeasureState sets the polylines to null and the segment indexes to
        /// -1.
        /// </summary>
        private CamPolyline? _lastHoverPoly;
        private int _lastHoverSegmentIndex = -1;
        private CamPolyline? _lastLoggedHoverPoly;
        private int _lastLoggedHoverSegmentIndex = -1;

        /// <summary>Creates the rubber line, the two segment highlights and the arc-centre marker of the measure tool.</summary>
        private void SetupMeasurementVisuals()
        {
            _measureDynamicLine = new LinesVisual3D { Color = Colors.Gold, Thickness = 1.5 };
            _measureHoverSegment = new LinesVisual3D { Color = Colors.Yellow, Thickness = 3.0 };
            _measureSelectedSegment = new LinesVisual3D { Color = Colors.Gold, Thickness = 4.0 };
            // Starts hidden; UpdateArcCenterDotPosition shows it only while measuring with an arc
            // centre set.
            _arcCenterMarker = new SphereVisual3D { Radius = 0.2, Visible = false };
            EnsureMeasurementVisualsAttached();
            measureGuideLine.Visibility = Visibility.Hidden;
            arcCenterDot.Visibility = Visibility.Collapsed;
            measureTextBorder.Visibility = Visibility.Collapsed;
        }

        // A redraw may rebuild the scene; the tool visuals are put back before use.
        private void EnsureMeasurementVisualsAttached()
        {
            // The marker may be null before setup, so the array is nullable and nulls are skipped;
            // the Contains check keeps a visual from being added twice.
            foreach (Visual3D? v in new Visual3D?[] { _measureDynamicLine, _measureHoverSegment, _measureSelectedSegment, _arcCenterMarker })
            {
                if (v != null && !modelContainer.Children.Contains(v))
                    modelContainer.Children.Add(v);
            }
        }

        /// <summary>Measure button and M: enters the two-click measure loop, or leaves it and clears its drawings.</summary>
        private void BtnMeasure_Click(object sender, RoutedEventArgs e)
        {
            // A second press while measuring leaves the mode.
            if (_currentState == CamInteractionState.Measuring)
            {
                _currentState = CamInteractionState.Normal;
                ResetMeasureState();
                foreach (var v in _measurementVisuals)
                    modelContainer.Children.Remove(v);
                _measurementVisuals.Clear();
                Cursor = Cursors.Arrow;
                WriteLog("\n[测量] 已退出测量模式。");
                return;
            }

            // Other modes are ended first so only one interaction state is active when Measuring
            // is set.
            LeaveDrawModes();
            if (_currentState != CamInteractionState.Normal)
                ExitGenerationInteractionState(false);
            // A redraw may have rebuilt the scene since the last use.
            EnsureMeasurementVisualsAttached();
            ResetMeasureState();
            _currentState = CamInteractionState.Measuring;
            Cursor = Cursors.Cross;
            WriteLog("\n[测量] 请点击选择第一条曲线上的点 (或点击按钮退出)...");
        }

        private void ResetMeasureState()
        {
            _measureEntity1 = null;
            _measureHasFirstPoint = false;
            _measureStartIsEndpoint = false;
            _lastHoverPoly = null;
            _lastHoverSegmentIndex = -1;
            _lastLoggedHoverPoly = null;
            _lastLoggedHoverSegmentIndex = -1;
            _currentArcCenterWorld = null;
            // Assigning empty collections erases whatever the lines showed.
            _measureDynamicLine.Points = new Point3DCollection();
            _measureHoverSegment.Points = new Point3DCollection();
            _measureSelectedSegment.Points = new Point3DCollection();
            measureGuideLine.Visibility = Visibility.Hidden;
            HideMeasureHoverInfo();
            // With _currentArcCenterWorld now null, this hides both the dot and the 3-D marker.
            UpdateArcCenterDotPosition();
        }

        /// <summary>The open-curve end point nearest the cursor within the click radius.</summary>
        private bool TryFindMeasurementEndpoint(CamVector2 point, out JoinEndpointPick hit)
        {
            hit = default;
            // Distances are compared squared. With a radius of 0.5 the limit is 0.25; an end 0.3
            // away (0.09) beats one 0.4 away (0.16). The limit shrinks to each hit, so later ends
            // must be at least as near, and a tie goes to the later end.
            double bestSq = GetClickCaptureRadius();
            bestSq *= bestSq;
            bool found = false;
            foreach (var pl in _visualMap.Values)
            {
                // Closed curves have no ends, and fewer than two vertices give no distinct pair.
                if (pl == null || pl.IsClosed || pl.NumberOfVertices < 2) continue;
                foreach (var end in new[] { pl.GetPointAt(0), pl.GetPointAt(pl.NumberOfVertices - 1) })
                {
                    double dSq = CamVector2.DistanceSquared(point, end);
                    if (dSq <= bestSq)
                    {
                        bestSq = dSq;
                        hit = new JoinEndpointPick(pl, end);
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>Draws one segment of the polyline (arcs tessellated) into the highlight visual; a lone point gets a small cross.</summary>
        private void DrawSegmentHighlight(LinesVisual3D target, CamPolyline pl, int segmentIndex, Color color, double thickness = 3.0)
        {
            EnsureMeasurementVisualsAttached();
            target.Color = color;
            target.Thickness = thickness;
            var pts = new Point3DCollection();
            if (pl.NumberOfVertices == 1)
            {
                var p = pl.GetPointAt(0);
                // The cross arm is five pixels in world units, but never under 0.05.
                double h = Math.Max(GetViewportUnitsPerPixel() * 5.0, 0.05);
                pts.Add(new Point3D(p.X - h, p.Y, 0)); pts.Add(new Point3D(p.X + h, p.Y, 0));
                pts.Add(new Point3D(p.X, p.Y - h, 0)); pts.Add(new Point3D(p.X, p.Y + h, 0));
                target.Points = pts;
                return;
            }

            var p1 = pl.GetPointAt(segmentIndex);
            // The modulo wraps the last segment of a closed polyline back to vertex 0: with 4
            // vertices, segment 3 ends at vertex 0.
            var p2 = pl.GetPointAt((segmentIndex + 1) % pl.NumberOfVertices);
            double bulge = pl.GetBulgeAt(segmentIndex);
            // A near-zero bulge is a straight segment.
            if (Math.Abs(bulge) < 1e-6)
            {
                pts.Add(new Point3D(p1.X, p1.Y, 0));
                pts.Add(new Point3D(p2.X, p2.Y, 0));
            }
            else
            {
                var arc = GeometryHelper.GetArcParams(p1, p2, bulge);
                // LinesVisual3D draws point pairs, so each chord is added as its own prev/next
                // pair.
                int steps = GetDisplayArcStepCount(arc.SweepAngle);
                Point3D prev = new Point3D(p1.X, p1.Y, 0);
                for (int k = 1; k <= steps; k++)
                {
                    // Step k of steps lies k/steps of the sweep from the start angle, so the last
                    // point lands on the arc's end.
                    double a = arc.StartAngle + arc.SweepAngle * k / steps;
                    var next = new Point3D(arc.Center.X + arc.Radius * Math.Cos(a), arc.Center.Y + arc.Radius * Math.Sin(a), 0);
                    pts.Add(prev);
                    pts.Add(next);
                    prev = next;
                }
            }
            target.Points = pts;
        }

        private void UpdateMeasureHoverInfo(string text, Point mousePos)
        {
            measureText.Text = text;
            // The label sits 16 px right of and below the cursor so the pointer does not cover it.
            Canvas.SetLeft(measureTextBorder, mousePos.X + 16);
            Canvas.SetTop(measureTextBorder, mousePos.Y + 16);
            measureTextBorder.Visibility = Visibility.Visible;
        }

        private void HideMeasureHoverInfo()
        {
            measureTextBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>Keeps the 2-D arc-centre dot and the 3-D marker on the hovered arc's centre, or hides both.</summary>
        private void UpdateArcCenterDotPosition()
        {
            // Outside measuring, or with no hovered arc, both indicators are hidden.
            if (_currentState != CamInteractionState.Measuring || !_currentArcCenterWorld.HasValue)
            {
                arcCenterDot.Visibility = Visibility.Collapsed;
                if (_arcCenterMarker != null) _arcCenterMarker.Visible = false;
                return;
            }

            var c = _currentArcCenterWorld.Value;
            Point screen = WorldToScreen(new CamVector2(c.X, c.Y));
            // A NaN screen point cannot be placed; only the 2-D dot is hidden here, the 3-D marker
            // keeps its last state.
            if (double.IsNaN(screen.X) || double.IsNaN(screen.Y))
            {
                arcCenterDot.Visibility = Visibility.Collapsed;
                return;
            }
            // An unset Width or Height reads as NaN, so 8 px is assumed; subtracting half the size
            // centres the dot on the point.
            double w = double.IsNaN(arcCenterDot.Width) ? 8.0 : arcCenterDot.Width;
            double h = double.IsNaN(arcCenterDot.Height) ? 8.0 : arcCenterDot.Height;
            Canvas.SetLeft(arcCenterDot, screen.X - w / 2.0);
            Canvas.SetTop(arcCenterDot, screen.Y - h / 2.0);
            arcCenterDot.Visibility = Visibility.Visible;
            if (_arcCenterMarker != null)
            {
                _arcCenterMarker.Center = c;
                _arcCenterMarker.Visible = true;
            }
        }
    }
}

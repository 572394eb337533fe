using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace CalneDex
{
    public partial class MainWindow
    {
        // The open-curve end the user clicked nearest, per entity: the open lead starts there.
        private readonly Dictionary<CamPolyline, CamVector2> _openEndpointIntent = new Dictionary<CamPolyline, CamVector2>();
        // Threading holes that were selected automatically together with their entity.
        private readonly Dictionary<CamPolyline, CamPolyline> _autoSelectedThreadingHoles = new Dictionary<CamPolyline, CamPolyline>();

        /// <summary>Selection changed: the panels that follow the selection, then the highlight.</summary>
        private void OnSelectionChanged()
        {
            RefreshSelectionDependentUi();
            DrawResults();
        }

        private void ClearSelection()
        {
            // Move/rotate/scale/mirror act on the selection; with nothing selected they end.
            if (_currentEditAction != EditAction.None && _currentEditAction != EditAction.AddGear) CloseEditMode();
            if (_selectedEntities.Count == 0 && _autoSelectedThreadingHoles.Count == 0) return;
            _selectedEntities.Clear();
            _autoSelectedThreadingHoles.Clear();
            _openEndpointIntent.Clear();
            OnSelectionChanged();
        }

        private void SelectPolyline(CamPolyline pl)
        {
            if (pl == null || _selectedEntities.Contains(pl)) return;
            _selectedEntities.Add(pl);
            OnSelectionChanged();
        }

        /// <summary>Adds the entity to the selection, or removes it when it is already there.</summary>
        private void ToggleSelection(Visual3D? visual, CamPolyline pl)
        {
            if (pl == null) return;
            if (!_selectedEntities.Remove(pl))
                _selectedEntities.Add(pl);
            else
                _openEndpointIntent.Remove(pl);
            OnSelectionChanged();
        }

        private void PerformSelectAll()
        {
            _selectedEntities.Clear();
            _selectedEntities.AddRange(_loadedEntities.Where(pl => pl != null && !pl.IsAuxiliaryGraphic));
            WriteLog($"\n[选择] 已全选 {_selectedEntities.Count} 个图元。");
            OnSelectionChanged();
        }

        /// <summary>
        /// Box selection in viewport pixels: a left-to-right box takes entities lying wholly inside
        /// it, a right-to-left box also those it crosses (as in CAD).
        /// </summary>
        private void PerformBoxSelection(Point a, Point b, bool keepExisting)
        {
            var box = new Rect(a, b);
            bool crossing = b.X < a.X;
            if (!keepExisting) _selectedEntities.Clear();
            int added = 0;
            foreach (var pl in _visualMap.Values.Select(ResolveDisplaySelectionTarget).Distinct())
            {
                if (pl == null || pl.NumberOfVertices == 0 || _selectedEntities.Contains(pl)) continue;
                var bounds = GetPolylineBounds(pl);
                Point s1 = WorldToScreen(new CamVector2(bounds.Left, bounds.Top));
                Point s2 = WorldToScreen(new CamVector2(bounds.Right, bounds.Bottom));
                if (double.IsNaN(s1.X) || double.IsNaN(s2.X)) continue;
                var screenBounds = new Rect(s1, s2);
                bool hit = box.Contains(screenBounds)
                    || crossing && Enumerable.Range(0, GetEditableSegmentCount(pl)).Any(i => LocalSkimSourceSegmentIntersectsRect(pl, i, box));
                if (!hit) continue;
                _selectedEntities.Add(pl);
                added++;
            }
            if (added > 0) WriteLog($"\n[选择] 框选 {added} 个图元。");
            OnSelectionChanged();
        }

        /// <summary>Selects the open chain the seed belongs to (ends within the gap-marker tolerance).</summary>
        private void SelectConnectedOpenPolylines(CamPolyline seed, bool keepExisting, CamVector2 clickWorldPoint)
        {
            var chain = CadSelectionHelper.GetConnectedOpenPolylines(seed, _loadedEntities, GetOpenLinkTolerance());
            if (!keepExisting) _selectedEntities.Clear();
            foreach (var pl in chain)
            {
                if (!_selectedEntities.Contains(pl)) _selectedEntities.Add(pl);
            }
            RememberOpenEndpointIntent(chain, clickWorldPoint);
            OnSelectionChanged();
        }

        /// <summary>Ctrl+click on an open curve: the whole chain leaves the selection if the curve was in it, else joins it.</summary>
        private void ToggleConnectedOpenPolylines(CamPolyline seed, CamVector2 clickWorldPoint)
        {
            var chain = CadSelectionHelper.GetConnectedOpenPolylines(seed, _loadedEntities, GetOpenLinkTolerance());
            if (_selectedEntities.Contains(seed))
            {
                foreach (var pl in chain)
                {
                    _selectedEntities.Remove(pl);
                    _openEndpointIntent.Remove(pl);
                }
                OnSelectionChanged();
                return;
            }
            SelectConnectedOpenPolylines(seed, keepExisting: true, clickWorldPoint: clickWorldPoint);
        }

        /// <summary>
        /// Alt+click on a multi-segment open curve: selects only the clicked segment by splitting
        /// it out of the curve. False when the curve has a single segment or the split failed.
        /// </summary>
        private bool TrySelectSingleOpenPolylineSegment(CamPolyline pl, double param, CamVector2 clickWorldPoint, bool keepExisting)
        {
            int segCount = pl.NumberOfVertices - 1;
            if (pl.IsClosed || segCount < 2 || !_loadedEntities.Contains(pl) || _entityPartMap.ContainsKey(pl)) return false;
            int seg = Math.Clamp((int)Math.Floor(param), 0, segCount - 1);

            var pieces = new List<CamPolyline>();
            if (seg > 0) pieces.Add(ExtractOpenPiece(pl, 0, seg));
            var picked = ExtractOpenPiece(pl, seg, seg + 1);
            pieces.Add(picked);
            if (seg + 1 < segCount) pieces.Add(ExtractOpenPiece(pl, seg + 1, segCount));
            if (pieces.Any(p => p.NumberOfVertices < 2)) return false;

            PushUndoState();
            ReplaceLoadedEntity(pl, pieces);
            foreach (var piece in pieces) MarkEntityOperationDirty(piece);
            if (!keepExisting) _selectedEntities.Clear();
            _selectedEntities.Add(picked);
            RememberOpenEndpointIntent(new[] { picked }, clickWorldPoint);
            ActiveDocument.SyncEntityIds(_loadedEntities);
            DrawResults();
            SaveLastSession();
            return true;
        }

        private static CamPolyline ExtractOpenPiece(CamPolyline source, double startParam, double endParam)
        {
            var piece = new CamPolyline { IsClosed = false };
            // ExtractPartialPolyline appends from the start point on; the start is added first.
            var start = GeometryHelper.GetPointAtGlobalParam(source, startParam);
            piece.AddVertex(start.X, start.Y);
            GeometryHelper.ExtractPartialPolyline(piece, source, startParam, endParam);
            return piece;
        }

        /// <summary>
        /// Replaces one loaded entity by the given ones at its place in the drawing order, and
        /// drops whatever was generated from it. The first replacement takes over its id, so it
        /// keeps the contour's operation settings.
        /// </summary>
        private void ReplaceLoadedEntity(CamPolyline oldEntity, IList<CamPolyline> replacements)
        {
            DropGeneratedPartOf(oldEntity);
            _selectedEntities.Remove(oldEntity);
            if (replacements.Count == 0)
            {
                _loadedEntities.Remove(oldEntity);
                return;
            }
            ActiveDocument.ReplaceEntity(oldEntity, replacements[0]);
            int index = _loadedEntities.IndexOf(replacements[0]);
            _loadedEntities.InsertRange(index + 1, replacements.Skip(1));
        }

        private void DropGeneratedPartOf(CamPolyline entity)
        {
            if (!_entityPartMap.TryGetValue(entity, out CamPart? part)) return;
            _generatedParts.Remove(part);
            _allParts.Remove(part);
            foreach (var mapped in _entityPartMap.Where(kv => ReferenceEquals(kv.Value, part)).Select(kv => kv.Key).ToList())
                _entityPartMap.Remove(mapped);
            // DrawResults does not redraw the 3D wires and upper contours; they go with the part.
            Update3DPreview();
        }

        /// <summary>Notes, per open entity, the end nearest the click: the open cut starts there.</summary>
        private void RememberOpenEndpointIntent(IEnumerable<CamPolyline> entities, CamVector2 clickWorldPoint)
        {
            foreach (var pl in entities)
            {
                if (pl == null || pl.IsClosed || pl.NumberOfVertices < 2) continue;
                CamVector2 first = pl.GetPointAt(0);
                CamVector2 last = pl.GetPointAt(pl.NumberOfVertices - 1);
                _openEndpointIntent[pl] = CamVector2.DistanceSquared(first, clickWorldPoint) <= CamVector2.DistanceSquared(last, clickWorldPoint) ? first : last;
            }
        }

        private bool IsThreadingHoleCircle(CamPolyline pl)
        {
            return pl.IsClosed
                && GeometryHelper.TryGetCircleCenterAndRadius(pl, out _, out double radius)
                && radius * 2.0 <= GetCurrentMaxHoleDiameter() + 1e-6;
        }

        private double GetCurrentMaxHoleDiameter()
        {
            return TxtMaxHoleDia != null && double.TryParse(TxtMaxHoleDia.Text, out double d) && d > 0 ? d : 5.0;
        }

        /// <summary>
        /// A loaded circle no larger than maxDiameter that contains the point or is centred within
        /// the threading-hole search radius (穿丝孔搜索半径) of it.
        /// </summary>
        private CamPolyline? FindHoleEntityNearPoint(CamVector2 point, double maxDiameter)
        {
            CamPolyline? best = null;
            double bestDist = double.MaxValue;
            double searchRadius = TxtHoleSearchRadius != null && double.TryParse(TxtHoleSearchRadius.Text, out double r) && r > 0 ? r : 8.0;
            foreach (var pl in _loadedEntities)
            {
                if (pl == null || !pl.IsClosed) continue;
                if (!GeometryHelper.TryGetCircleCenterAndRadius(pl, out CamVector2 center, out double radius)) continue;
                if (radius * 2.0 > maxDiameter + 1e-6) continue;
                double d = CamVector2.Distance(center, point);
                if (d <= Math.Max(radius, searchRadius) && d < bestDist)
                {
                    bestDist = d;
                    best = pl;
                }
            }
            return best;
        }

        /// <summary>
        /// The threading hole bound to the entity: the preferred binding first, then any hole whose
        /// binding lists the entity.
        /// </summary>
        private CamPolyline? FindBoundThreadingHole(CamPolyline entity)
        {
            var runtime = ActiveDocument.Runtime;
            Guid entityId = ActiveDocument.EnsureEntityId(entity);
            Guid? holeId = null;
            if (runtime.ThreadingEntityPreferredHole.TryGetValue(entityId, out Guid preferred))
                holeId = preferred;
            else
            {
                foreach (var kv in runtime.ThreadingHoleEntityBindings)
                {
                    if (kv.Value.Contains(entityId)) { holeId = kv.Key; break; }
                }
            }
            if (!holeId.HasValue) return null;
            return _loadedEntities.FirstOrDefault(pl => pl != null && !ReferenceEquals(pl, entity) && ActiveDocument.EnsureEntityId(pl) == holeId.Value);
        }

        private void AutoSelectThreadingHoleForEntity(CamPolyline entity)
        {
            var hole = FindBoundThreadingHole(entity);
            if (hole == null || _selectedEntities.Contains(hole)) return;
            _selectedEntities.Add(hole);
            _autoSelectedThreadingHoles[entity] = hole;
            OnSelectionChanged();
        }

        private void DeselectAutoThreadingHoleForEntity(CamPolyline entity)
        {
            if (!_autoSelectedThreadingHoles.TryGetValue(entity, out var hole)) return;
            _autoSelectedThreadingHoles.Remove(entity);
            _selectedEntities.Remove(hole);
            OnSelectionChanged();
        }

        /// <summary>Centre of the selection's bounding box: the pivot of rotate, scale and mirror.</summary>
        private CamVector2 GetSelectionCenter()
        {
            Rect total = Rect.Empty;
            foreach (var pl in _selectedEntities)
            {
                if (pl == null || pl.NumberOfVertices == 0) continue;
                total.Union(GetPolylineBounds(pl));
            }
            return total.IsEmpty ? CamVector2.Zero : new CamVector2(total.X + total.Width / 2.0, total.Y + total.Height / 2.0);
        }

        private bool IsAlreadyGeneratedEntity(CamPolyline entity)
        {
            return _entityPartMap.TryGetValue(entity, out CamPart? part) && part?.Paths != null && part.Paths.Count > 0;
        }

        private bool HasSelectedOpenGenerationTarget()
        {
            return _selectedEntities.Any(pl => pl != null && !pl.IsClosed && !IsAlreadyGeneratedEntity(pl));
        }

        /// <summary>
        /// While picking a manual start point, a click right on the outline of another loaded
        /// closed entity (not a hole inside the active one) names that entity instead.
        /// </summary>
        private bool TryFindManualThreadingBoundarySelectionTarget(CamVector2 clickPoint, CamPolyline activeEntity, out CamPolyline target)
        {
            target = null!;
            double radius = GetClickCaptureRadius();
            double best = double.MaxValue;
            foreach (var pl in _loadedEntities)
            {
                if (pl == null || ReferenceEquals(pl, activeEntity) || pl.IsAuxiliaryGraphic || pl.NumberOfVertices < 2) continue;
                double d = CamVector2.Distance(clickPoint, GeometryHelper.GetClosestPointToPolyline(pl, clickPoint, out _));
                if (d >= radius || d >= best) continue;
                // A small circle is a threading-hole candidate: its outline still sets the start point.
                if (IsThreadingHoleCircle(pl))
                    continue;
                best = d;
                target = pl;
            }
            return target != null;
        }

        /// <summary>
        /// With open curves selected and not generated yet, a click inside (or on) a threading hole
        /// generates them from that hole.
        /// </summary>
        private bool TryRunSelectedOpenFromClickedHole(CamVector2 clickPoint, CamPolyline? clickedEntity)
        {
            if (!HasSelectedOpenGenerationTarget()) return false;
            CamPolyline? hole = null;
            double maxDia = GetCurrentMaxHoleDiameter();
            if (clickedEntity != null && !_selectedEntities.Contains(clickedEntity) && IsThreadingHoleCircle(clickedEntity))
            {
                hole = clickedEntity;
            }
            else if (clickedEntity == null)
            {
                hole = FindHoleEntityNearPoint(clickPoint, maxDia);
                if (hole != null && !GeometryHelper.IsPointInsidePolyline(hole, clickPoint)) hole = null;
            }
            if (hole == null || _selectedEntities.Contains(hole)) return false;

            GeometryHelper.TryGetCircleCenterAndRadius(hole, out CamVector2 center, out _);
            _pendingOpenExplicitHolePt = center;
            _pendingExplicitHoleEntity = hole;
            WriteLog($"\n[开口] 以穿丝孔 ({center.X:F3}, {center.Y:F3}) 生成所选开口图元。");
            _ = Dispatcher.BeginInvoke(new Action(() => { _ = RunGenerationCore(center); }));
            return true;
        }

        /// <summary>
        /// Generates every selected entity that has no path yet; the click point becomes the start
        /// reference of each (its nearest point on the entity).
        /// </summary>
        private bool RunGenerationCore(CamVector2 clickWorldPoint)
        {
            // A selected threading hole (auto-selected with its contour, or boxed) is not cut as a part.
            double maxHole = GetCurrentMaxHoleDiameter();
            var targets = _selectedEntities.Where(pl => pl != null && !pl.IsAuxiliaryGraphic && !IsAlreadyGeneratedEntity(pl) && !IsThreadingHoleEntity(pl, maxHole)).Distinct().ToList();
            if (targets.Count == 0)
            {
                WriteLog("\n[生成] 所选图元均已生成轨迹。");
                return false;
            }

            int defaultDir = CmbDefaultDirection?.SelectedIndex ?? 2;
            if (defaultDir == 2 && !_pendingOpenExplicitHolePt.HasValue && targets.Count == 1 && targets[0].IsClosed)
            {
                // "每次询问": the click is the start point; the arrows ask the direction and
                // CommitDirectionSelection generates from the pending start.
                CamVector2 pickedStart = GeometryHelper.GetClosestPointToPolyline(targets[0], clickWorldPoint, out _);
                _pendingOpenManualStartPt = pickedStart;
                ShowDirectionSelector(targets[0], pickedStart);
                return false;
            }

            PushUndoState();
            CamPolyline? pendingHole = _pendingOpenExplicitHolePt.HasValue ? _pendingExplicitHoleEntity : null;
            int generated = 0;
            foreach (var target in targets)
            {
                if (target.IsClosed && defaultDir != 2 && (defaultDir == 0) != GeometryHelper.IsCounterClockwise(target))
                {
                    target.Reverse();
                    ReverseExplicit4AxisTopForBottomDirectionChange(target);
                }
                CamVector2 start = _pendingOpenExplicitHolePt
                    ?? (_openEndpointIntent.TryGetValue(target, out var endpoint) ? endpoint
                        : GeometryHelper.GetClosestPointToPolyline(target, clickWorldPoint, out _));
                if (SingleEntityGenFlow(target, start, isLeftClick: true, skipStartPointPick: false, saveSession: false))
                {
                    generated++;
                    if (pendingHole != null) RecordThreadingBinding(target, start, pendingHole, true);
                }
            }
            _pendingExplicitHoleEntity = null;
            _pendingOpenExplicitHolePt = null;
            _pendingOpenManualStartPt = null;

            if (generated > 0)
            {
                WriteLog($"\n[生成] 已生成 {generated}/{targets.Count} 个图元的轨迹。");
                DrawResults();
                SaveLastSession();
            }
            return generated > 0;
        }

        // Insert mode: the ordered part the next picked parts go after.
        private CamPart? _fixedOrderInsertAfter;

        /// <summary>
        /// A click in fixed cutting-order pick mode: appends the clicked part to the order, or in
        /// insert mode first takes an ordered part as the place and then inserts each further
        /// part after the previous one. The order is applied when the mode ends.
        /// </summary>
        private bool HandleFixedLayoutOrderPick(CamPolyline entity)
        {
            if (!_isFixedLayoutOrderPickMode) return false;
            if (!_entityPartMap.TryGetValue(entity, out CamPart? part) || part == null)
            {
                WriteLog("\n[排序] 该图元还没有轨迹，请先生成。");
                return true;
            }

            var order = DocumentFixedLayoutOrder;
            if (_isFixedLayoutOrderInsertMode && order.Contains(part))
            {
                _fixedOrderInsertAfter = part;
                WriteLog($"\n[排序] 插入位置：第 {order.IndexOf(part) + 1} 个之后。");
                return true;
            }
            if (_isFixedLayoutOrderInsertMode)
            {
                if (_fixedOrderInsertAfter == null || !order.Contains(_fixedOrderInsertAfter))
                {
                    WriteLog("\n[排序] 请先点一个已排序的零件作为插入位置。");
                    return true;
                }
                order.Insert(order.IndexOf(_fixedOrderInsertAfter) + 1, part);
                _fixedOrderInsertAfter = part;
            }
            else if (order.Contains(part))
            {
                WriteLog($"\n[排序] 该零件已是第 {order.IndexOf(part) + 1} 个。");
                return true;
            }
            else
            {
                order.Add(part);
            }

            WriteLog($"\n[排序] 第 {order.IndexOf(part) + 1} 个：已加入固定切割顺序。");
            UpdateFixedOrderStatus();
            DrawResults();
            return true;
        }
    }
}

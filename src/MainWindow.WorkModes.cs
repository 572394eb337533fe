using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CalneDex
{
    public partial class MainWindow
    {
        // The serial punch cluster being chained by clicks, and its last part.
        private Guid? _serialPunchClusterId;
        private CamPart _serialPunchLastPart;

        /// <summary>
        /// Generates the toolpath of one entity from the given start point and the entity's
        /// current direction, through the toolpath adapter, and puts the part in the document.
        /// A start off the contour is the threading point; with a manual click it routes the lead
        /// from that hole, otherwise it counts as an automatically found hole.
        /// </summary>
        private bool SingleEntityGenFlow(CamPolyline ent, CamVector2 startPt, bool isLeftClick, bool skipStartPointPick, bool saveSession = true)
        {
            if (ent == null || ent.NumberOfVertices < 2)
            {
                return false;
            }

            if (skipStartPointPick)
            {
                PushUndoState();
            }

            _generationAbortRequestedByUser = false;
            JobConfig config = GetJobConfigFromUI();
            CamVector2 foot = GeometryHelper.GetClosestPointToPolyline(ent, startPt, out _);
            bool offContour = CamVector2.DistanceSquared(foot, startPt) > 1e-8f;
            bool isHole = ent.IsClosed && offContour && GeometryHelper.IsPointInsidePolyline(ent, startPt);
            if (ent.IsClosed)
            {
                // A start inside the contour cuts a die (the hole), outside a punch.
                config.Type = offContour ? (isHole ? PartType.Die : PartType.Punch) : GetNoHoleDefaultPartType();
                // The passes follow the part type found here, not the no-hole default.
                ApplyPassRowsForType(config);
            }

            Guid entityId = ActiveDocument.EnsureEntityId(ent);
            CamOperation operation = ActiveDocument.GetOrCreateOperation(entityId, () => new CamOperation { TargetEntityId = entityId, Parameters = config.Clone() });
            _entityPartMap.TryGetValue(ent, out CamPart existing);
            CamPolyline rawTop = existing?.IsExplicit4Axis == true ? existing.SourceTop : null;
            bool openReverse = !ent.IsClosed &&
                               CamVector2.DistanceSquared(startPt, ent.GetPointAt(ent.NumberOfVertices - 1)) <
                               CamVector2.DistanceSquared(startPt, ent.GetPointAt(0));
            var request = new ToolpathRequest
            {
                Entity = ent,
                OperationOwnerEntity = ent,
                StartPoint = startPt,
                PhysicalThreadingPoint = offContour ? startPt : (CamVector2?)null,
                IsHole = isHole,
                UseExplicitHoleLeadRouting = offContour && isLeftClick,
                HasAutoResolvedHoleStart = offContour && !isLeftClick,
                RawTop = rawTop,
                IsOpen = !ent.IsClosed,
                OpenReverse = openReverse,
                OpenBaseLeft = config.OpenDefaultSide == OpenOffsetSide.Left,
                Config = config
            };

            CamPart part;
            try
            {
                part = _toolpathAdapter.Generate(request);
            }
            catch (InvalidOperationException ex)
            {
                WriteLog("\n[生成] " + ex.Message, true);
                return false;
            }

            if (part == null)
            {
                if (!_safetyAbortRequested && !_generationAbortRequestedByUser)
                {
                    WriteLog("\n[生成] 当前图元未能生成轨迹。");
                }
                return false;
            }

            if (ent.LocalSkimSegmentIndices.Count > 0 && TryBuildLocalSkimPart(request, part, out CamPart localPart))
            {
                part = localPart;
            }

            part.SourceBottom ??= ent;
            if (TryFindLeadInterference(ent, part, out string interference))
            {
                NotifySafetyAbort(interference);
                _safetyAbortRequested = true;
                return false;
            }
            if (offContour && !part.ThreadingHolePoint.HasValue)
            {
                part.ThreadingHolePoint = startPt;
            }
            if (existing != null)
            {
                part.SerialCutClusterId ??= existing.SerialCutClusterId;
                if (part.SerialCutOrder < 0) part.SerialCutOrder = existing.SerialCutOrder;
                part.SerialConnectorFromPrevious ??= existing.SerialConnectorFromPrevious;
            }

            RegisterGeneratedPart(ent, existing, part);
            // A generated U-key pair is no longer pending: its top contour stands for the generated
            // part too, and sync-line edits and 4-axis no-core take that part, which generation reads.
            if (existing != null && part.SourceTop != null &&
                _entityPartMap.TryGetValue(part.SourceTop, out CamPart topOwner) && ReferenceEquals(topOwner, existing))
            {
                _entityPartMap[part.SourceTop] = part;
            }
            if (existing != null && ReferenceEquals(existing, _pendingUKeyDefinitionPart)) _pendingUKeyDefinitionPart = null;
            operation.SetResult(part, config, startPt, isHole, !ent.IsClosed, openReverse, request.UseExplicitHoleLeadRouting, request.HasAutoResolvedHoleStart);
            // The contour's custom stops outlive regeneration: the new part gets their pauses again.
            if (operation.CustomStops.Count > 0) ApplyCustomStopsToPart(part, operation.CustomStops);
            ApplyAntiDropPause(part);
            RefreshGeneratedRoughFinishTransitionPauseEvents();
            DrawResults();
            // Every way into generation (click, direction arrows, keys G and D) ends here; batches
            // save once when they are done.
            if (saveSession) SaveLastSession();
            WriteLog($"\n[生成] 已生成 {part.Paths.Count} 刀 ({(config.Type == PartType.Die ? "凹模" : "凸模")})。");
            return true;
        }

        private void RegisterGeneratedPart(CamPolyline ent, CamPart previous, CamPart part)
        {
            int index = previous != null ? _generatedParts.IndexOf(previous) : -1;
            if (index >= 0)
            {
                _generatedParts[index] = part;
                _refLineMap.Remove(previous);
            }
            else
            {
                _generatedParts.Add(part);
            }
            _entityPartMap[ent] = part;
        }

        /// <summary>
        /// Commits the direction picked on the arrows (or the default when none was hit): the
        /// closed contour is turned to it, then the start point is asked for, unless an open
        /// explicit four-axis part already has its start, which is generated at once.
        /// </summary>
        private void CommitDirectionSelection(bool isCCW, bool clickedAny, bool preferNone, CamVector2? holePointContext)
        {
            CamPolyline ent = _activeSingleEntity;
            HideDirectionSelector();
            // The release of the arrow click selects nothing.
            _suppressMouseUp = true;
            if (ent == null)
            {
                _currentState = CamInteractionState.Idle;
                return;
            }

            if (ent.IsClosed && isCCW != GeometryHelper.IsCounterClockwise(ent))
            {
                ent.Reverse();
                ReverseExplicit4AxisTopForBottomDirectionChange(ent);
            }
            else if (!ent.IsClosed && clickedAny && !isCCW)
            {
                // On an open contour the CCW arrow runs along the entity, the CW arrow (preferNone)
                // against it.
                ent.Reverse();
                ReverseExplicit4AxisTopForBottomDirectionChange(ent);
                Debug4AxisExit($"[DirPick] open reversed preferNone={preferNone} at={(holePointContext.HasValue ? FormatVec(holePointContext.Value) : "-")}");
            }

            CamVector2? pendingStart = _pendingOpenExplicitHolePt ?? _pendingOpenManualStartPt;
            if (pendingStart.HasValue)
            {
                // Both pending points come from the user's start click.
                _currentState = CamInteractionState.Idle;
                if (SingleEntityGenFlow(ent, pendingStart.Value, true, true))
                {
                    RecordThreadingBinding(ent, pendingStart.Value, FindHoleEntityNearPoint(pendingStart.Value, GetCurrentMaxHoleDiameter()), true);
                }
                _pendingOpenExplicitHolePt = null;
                _pendingOpenManualStartPt = null;
                _activeSingleEntity = null;
                return;
            }

            _currentState = CamInteractionState.WaitingForStartPoint;
            _isWaitingForStartPoint = true;
            Cursor = Cursors.Cross;
            WriteLog($"\n[方向] 已选择{(ent.IsClosed ? (isCCW ? "逆时针" : "顺时针") : "开口方向")}，请点击起割点。");
        }

        /// <summary>
        /// Moves a picked start onto a threading hole: a small closed entity (up to the largest
        /// hole diameter) under the pick, other than the contour itself, gives its centre.
        /// </summary>
        private bool TryResolveManualThreadingHolePoint(CamVector2 pick, double maxHoleDiameter, CamPolyline contour, out CamPolyline hole, out CamVector2 point)
        {
            point = pick;
            hole = FindHoleEntityNearPoint(pick, maxHoleDiameter);
            if (hole == null || ReferenceEquals(hole, contour) || !hole.IsClosed)
            {
                hole = null;
                return false;
            }

            point = GeometryHelper.TryGetCircleCenterAndRadius(hole, out CamVector2 center, out _)
                ? center
                : GeometryHelper.GetCentroid(hole);
            return true;
        }

        /// <summary>
        /// Remembers which threading hole a contour was cut from, so later runs and the hole list
        /// use the same hole.
        /// </summary>
        private void RecordThreadingBinding(CamPolyline ent, CamVector2 startPoint, CamPolyline hole, bool isManualStart)
        {
            if (ent == null)
            {
                return;
            }

            var runtime = ActiveDocument.Runtime;
            Guid entityId = ActiveDocument.EnsureEntityId(ent);
            // A small circle started on or in itself is the cut contour, not its threading hole.
            if (ReferenceEquals(hole, ent))
            {
                hole = null;
            }
            if (hole == null)
            {
                if (isManualStart)
                {
                    runtime.ThreadingEntityPreferredHole.Remove(entityId);
                }
                return;
            }

            Guid holeId = ActiveDocument.EnsureEntityId(hole);
            if (!runtime.ThreadingHoleEntityBindings.TryGetValue(holeId, out List<Guid> entities))
            {
                entities = new List<Guid>();
                runtime.ThreadingHoleEntityBindings[holeId] = entities;
            }
            if (!entities.Contains(entityId))
            {
                entities.Add(entityId);
            }
            runtime.ThreadingEntityPreferredHole[entityId] = holeId;
            runtime.ThreadingHolePoints[holeId] = startPoint;
            _threadingBindingHistory.Add(new ThreadingBindingRecord { HoleId = holeId, EntityId = entityId, IsExplicit = isManualStart });
            if (_entityPartMap.TryGetValue(ent, out CamPart part))
            {
                part.ThreadingHoleEntityId = holeId;
            }
        }

        /// <summary>
        /// Key G: every selected contour is generated with its default start (its bound or
        /// nearby threading hole, else a point one lead length off its first vertex on the
        /// default side) and the default direction.
        /// </summary>
        private void ExecuteQuickGenerate()
        {
            // A selected threading hole (auto-selected with its contour, or boxed) is not cut as a part.
            double maxHole = GetCurrentMaxHoleDiameter();
            var targets = _selectedEntities?.Where(e => e != null && e.NumberOfVertices >= 2 && !IsThreadingHoleEntity(e, maxHole)).ToList() ?? new List<CamPolyline>();
            if (targets.Count == 0)
            {
                WriteLog("\n[快速生成] 请先选中要生成轨迹的图元。");
                return;
            }

            // The virtual edges of a partial coreless contour belong to that contour's cut; they
            // are not generated as open parts of their own.
            HashSet<CamPolyline> excludes = null;
            foreach (CamPolyline owner in targets.Where(t => t.IsClosed))
            {
                AddPartialNoCoreVirtualEdgesToExcludes(owner, ref excludes);
            }
            if (excludes != null)
            {
                targets = targets.Where(t => !excludes.Contains(t)).ToList();
            }

            PushUndoState();
            int defaultDir = CmbDefaultDirection?.SelectedIndex ?? 2;
            JobConfig uiConfig = GetJobConfigFromUI();
            int generated = 0;
            foreach (CamPolyline ent in targets)
            {
                if (ent.IsClosed && defaultDir != 2 && (defaultDir == 0) != GeometryHelper.IsCounterClockwise(ent))
                {
                    ent.Reverse();
                    ReverseExplicit4AxisTopForBottomDirectionChange(ent);
                }

                CamPolyline hole = null;
                CamVector2 start;
                Guid entityId = ActiveDocument.EnsureEntityId(ent);
                if (ActiveDocument.Runtime.ThreadingEntityPreferredHole.TryGetValue(entityId, out Guid holeId) &&
                    ActiveDocument.Runtime.ThreadingHolePoints.TryGetValue(holeId, out CamVector2 boundPoint))
                {
                    start = boundPoint;
                    hole = FindLoadedEntityById(holeId);
                }
                else if (ent.IsClosed && TryFindInnerThreadingHole(ent, maxHole, out hole, out CamVector2 holeCenter))
                {
                    start = holeCenter;
                }
                else
                {
                    start = ResolveDefaultStartPoint(ent, uiConfig);
                }

                if (SingleEntityGenFlow(ent, start, isLeftClick: false, skipStartPointPick: false, saveSession: false))
                {
                    RecordThreadingBinding(ent, start, hole, false);
                    generated++;
                }
                else if (_generationAbortRequestedByUser)
                {
                    break;
                }
            }

            if (generated > 0) SaveLastSession();
            WriteLog($"\n[快速生成] 完成 {generated}/{targets.Count} 个图元。");
        }

        private bool TryFindInnerThreadingHole(CamPolyline ent, double maxHoleDiameter, out CamPolyline hole, out CamVector2 center)
        {
            hole = null;
            center = CamVector2.Zero;
            foreach (CamPolyline candidate in _loadedEntities)
            {
                if (candidate == null || ReferenceEquals(candidate, ent) || !candidate.IsClosed ||
                    !GeometryHelper.TryGetCircleCenterAndRadius(candidate, out CamVector2 c, out double r) ||
                    2.0 * r > maxHoleDiameter + 1e-9 || !GeometryHelper.IsPointInsidePolyline(ent, c))
                {
                    continue;
                }

                hole = candidate;
                center = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The start used without a hole: one lead length off the first vertex, outside for a
        /// punch and inside for a die (the first vertex itself for an open contour).
        /// </summary>
        private CamVector2 ResolveDefaultStartPoint(CamPolyline ent, JobConfig config)
        {
            CamVector2 first = ent.GetPointAt(0);
            if (!ent.IsClosed)
            {
                return first;
            }

            CamVector2 normal = ent.GetNormalAtParam(0.0);
            if (normal.LengthSquared() < 1e-12f)
            {
                return first;
            }

            normal = CamVector2.Normalize(normal);
            bool wantInside = GetNoHoleDefaultPartType() == PartType.Die;
            bool inside = GeometryHelper.IsPointInsidePolyline(ent, first + normal * 0.01f);
            if (inside != wantInside) normal = -normal;
            return first + normal * (float)ResolveLeadLength(config);
        }

        /// <summary>
        /// The custom-lead toggle: on, it latches lead mode 3 and starts on the one selected
        /// closed contour; off, it leaves the mode and restores the mode in the list.
        /// </summary>
        private void BtnDrawCustomLeadTop_Click(object sender, RoutedEventArgs e)
        {
            if (BtnDrawCustomLeadTop.IsChecked == true)
            {
                SetOpenLeadModeUiByModeIndex(3);
                CamPolyline target = _selectedEntities?.Count == 1 && _selectedEntities[0].IsClosed ? _selectedEntities[0] : null;
                if (target != null)
                {
                    StartCustomLeadMode(target);
                }
                else
                {
                    WriteLog("\n[自定义引线] 已锁定自定义引线模式，请点击一个闭合轮廓。");
                }
                return;
            }

            ExitCustomLeadMode(true);
            SetOpenLeadModeUiByModeIndex(NormalizeOpenLeadModeIndex(ConvertOpenLeadModeUiIndexToModeIndex(CmbOpenLeadMode?.SelectedIndex ?? 0)));
        }

        /// <summary>
        /// Second click of a custom lead: the threading point. The contour keeps cut-in and
        /// threading point as its pre-drawn lead and is generated from the threading point.
        /// </summary>
        private void HandleCustomLeadThreadClick(Point mousePos)
        {
            CamPolyline ent = _activeSingleEntity;
            var world = GetMouseWorldPosition(mousePos);
            if (ent == null || !world.HasValue)
            {
                return;
            }

            CamVector2 threadPoint = _lastSnapResult.IsValid ? _lastSnapResult.Position : new CamVector2(world.Value.X, world.Value.Y);
            if (!ent.ExplicitCutInPoint.HasValue)
            {
                WriteLog("\n[自定义引线] 请先点击进刀点。");
                _currentState = CamInteractionState.WaitingForCustomLeadCutIn;
                return;
            }
            if (CamVector2.DistanceSquared(threadPoint, ent.ExplicitCutInPoint.Value) <= 1e-8f)
            {
                WriteLog("\n[自定义引线] 穿丝点不能与进刀点重合，请重新点击。");
                return;
            }

            ent.ExplicitThreadingHole = threadPoint;
            ent.HasPreDrawnLead = true;
            _currentState = CamInteractionState.Idle;
            CamPolyline hole = FindHoleEntityNearPoint(threadPoint, GetCurrentMaxHoleDiameter());
            if (SingleEntityGenFlow(ent, threadPoint, isLeftClick: true, skipStartPointPick: true))
            {
                RecordThreadingBinding(ent, threadPoint, hole, true);
            }

            _activeSingleEntity = null;
            if (IsCustomLeadModePinned())
            {
                ContinueCustomLeadModeForNextEntity();
            }
            else
            {
                ExitCustomLeadMode(false);
            }
        }

        /// <summary>
        /// Serial punch cutting: punches clicked in turn are chained into one cluster, joined by
        /// straight connectors, so the NC cuts them without rethreading.
        /// </summary>
        private void BtnSerialPunchTop_Click(object sender, RoutedEventArgs e)
        {
            if (BtnSerialPunchTop.IsChecked != true)
            {
                ExitSerialPunchWorkMode(true);
                return;
            }

            _isManualSerialPunchMode = true;
            _serialPunchClusterId = Guid.NewGuid();
            _serialPunchLastPart = null;
            Cursor = Cursors.Hand;
            WriteLog("\n[少穿丝连割] 依次点击已生成的凸模轨迹进行串接，按 Esc 结束。");
        }

        private void ExitSerialPunchWorkMode(bool log)
        {
            _isManualSerialPunchMode = false;
            _serialPunchClusterId = null;
            _serialPunchLastPart = null;
            if (BtnSerialPunchTop != null) BtnSerialPunchTop.IsChecked = false;
            Cursor = Cursors.Arrow;
            if (log)
            {
                WriteLog("\n[少穿丝连割] 已退出串接模式。");
            }
        }

        /// <summary>
        /// A click near a generated punch part adds it to the current cluster; returns true when
        /// the click was used.
        /// </summary>
        private bool HandleManualSerialPunchClick(Point mousePos)
        {
            var world = GetMouseWorldPosition(mousePos);
            if (!world.HasValue || !_serialPunchClusterId.HasValue)
            {
                return false;
            }

            var pick = new CamVector2(world.Value.X, world.Value.Y);
            double tolerance = GetWorldToleranceByPixel(8.0);
            CamPart part = _generatedParts
                .Where(p => p?.SourceBottom != null && p.Config?.Type == PartType.Punch && p.Paths.Count > 0)
                .Select(p => (Part: p, Distance: CamVector2.Distance(GeometryHelper.GetClosestPointToPolyline(p.SourceBottom, pick, out _), pick)))
                .Where(x => x.Distance <= tolerance)
                .OrderBy(x => x.Distance)
                .Select(x => x.Part)
                .FirstOrDefault();
            if (part == null)
            {
                return false;
            }
            if (ReferenceEquals(part, _serialPunchLastPart) || part.SerialCutClusterId == _serialPunchClusterId)
            {
                WriteLog("\n[少穿丝连割] 该零件已在当前串接中。");
                return true;
            }

            PushUndoState();
            ChainSerialPunchPart(part, part.ThreadingHolePoint ?? part.Paths[0].GetPointAt(0));
            return true;
        }

        /// <summary>
        /// Adds the part to the current serial cluster: a straight connector from the end of the
        /// last chained part's last pass to startPoint, and the next serial order.
        /// </summary>
        private void ChainSerialPunchPart(CamPart part, CamVector2 startPoint)
        {
            part.SerialCutClusterId = _serialPunchClusterId;
            CamPart? previous = _serialPunchLastPart;
            if (previous == null || ReferenceEquals(previous, part) || previous.Paths.Count == 0)
            {
                part.SerialCutOrder = 0;
                part.SerialConnectorFromPrevious = null!;
            }
            else
            {
                CamPolyline lastPass = previous.Paths[previous.Paths.Count - 1];
                CamVector2 from = lastPass.GetPointAt(lastPass.NumberOfVertices - 1);
                var connector = new CamPolyline { IsClosed = false };
                connector.AddVertex(from.X, from.Y);
                connector.AddVertex(startPoint.X, startPoint.Y);
                part.SerialConnectorFromPrevious = connector;
                part.SerialCutOrder = previous.SerialCutOrder + 1;
                PlaceSerialPartAfter(part, previous);
            }
            _serialPunchLastPart = part;
            WriteLog($"\n[少穿丝连割] 已串接第 {part.SerialCutOrder + 1} 件。");
            DrawResults();
            SaveLastSession();
        }

        /// <summary>
        /// The NC cuts the parts in list order and bridges only neighbours of one cluster, so a
        /// chained part is moved to follow the part it is chained to.
        /// </summary>
        private void PlaceSerialPartAfter(CamPart part, CamPart previous)
        {
            if (_generatedParts.IndexOf(previous) < 0 || !_generatedParts.Remove(part)) return;
            _generatedParts.Insert(_generatedParts.IndexOf(previous) + 1, part);
        }

        /// <summary>
        /// Line cut: the selected lines are cut as one route; the start is picked next.
        /// </summary>
        private void BtnLineCutTop_Click(object sender, RoutedEventArgs e)
        {
            if (BtnLineCutTop.IsChecked != true)
            {
                ExitLineCutMode(true);
                return;
            }

            if (_selectedEntities == null || !_selectedEntities.Any(s => s != null && !s.IsClosed))
            {
                BtnLineCutTop.IsChecked = false;
                WriteLog("\n[线切割] 请先选择要沿线切割的开口线段。");
                return;
            }

            _isLineCutMode = true;
            Cursor = Cursors.Cross;
            WriteLog("\n[线切割] 请点击起割点，按 Esc 取消。");
        }

        /// <summary>
        /// Plans one route through the selected lines from the clicked start
        /// (LineCutRoutePlanner) and generates it as an open part.
        /// </summary>
        private void HandleLineCutClick(Point mousePos)
        {
            var world = GetMouseWorldPosition(mousePos);
            if (!world.HasValue)
            {
                return;
            }

            var start = _lastSnapResult.IsValid ? _lastSnapResult.Position : new CamVector2(world.Value.X, world.Value.Y);
            var sources = _selectedEntities.Where(s => s != null && !s.IsClosed).ToList();
            CamPolyline startEntity = sources
                .OrderBy(s => CamVector2.DistanceSquared(GeometryHelper.GetClosestPointToPolyline(s, start, out _), start))
                .FirstOrDefault();
            if (startEntity == null)
            {
                WriteLog("\n[线切割] 没有选中的开口线段。");
                ExitLineCutMode(false);
                return;
            }

            if (!LineCutRoutePlanner.TryBuild(sources, start, startEntity, true, out LineCutRoutePlan plan, out string error))
            {
                WriteLog("\n[线切割] " + error);
                return;
            }

            PushUndoState();
            JobConfig config = GetJobConfigFromUI();
            var request = new ToolpathRequest
            {
                Entity = plan.Path,
                StartPoint = plan.Path.GetPointAt(0),
                IsOpen = true,
                OpenBaseLeft = config.OpenDefaultSide == OpenOffsetSide.Left,
                Config = config
            };
            CamPart part = _toolpathAdapter.Generate(request);
            if (part == null)
            {
                WriteLog("\n[线切割] 路线轨迹生成失败。");
                return;
            }

            part.SourceBottom = plan.Path;
            RegisterGeneratedPart(plan.Path, null, part);
            ExitLineCutMode(false);
            DrawResults();
            SaveLastSession();
            WriteLog($"\n[线切割] 已生成连续路线，长度 {plan.Path.Length:F3}，重复走线 {plan.DuplicatedLength:F3}。");
        }

        /// <summary>
        /// Local skim mode: segments clicked or boxed are marked for 1修2 finishing; the local
        /// skim pass table (five rows) replaces the pass table while the mode is on.
        /// </summary>
        private void BtnLocalSkimTop_Click(object sender, RoutedEventArgs e)
        {
            if (_isLocalSkimMode)
            {
                ExitLocalSkimMode(true);
                if (BtnLocalSkimTop != null) BtnLocalSkimTop.IsChecked = false;
                return;
            }

            if (_isPartialNoCoreMode) ExitPartialNoCoreMode(false);
            if (_isNoCorePickMode) ExitNoCorePickMode(false);
            if (_isLineCutMode) ExitLineCutMode(false);
            if (IsSerialPunchWorkModeEnabled()) ExitSerialPunchWorkMode(false);

            JobConfig config = GetJobConfigFromUI();
            if (!_isLocalSkimPassTableActive)
            {
                _localSkimSavedPunchRows = _uiPassListPunch.Select(CloneLocalSkimPassRow).ToList();
                _localSkimSavedDieRows = _uiPassListDie.Select(CloneLocalSkimPassRow).ToList();
                _localSkimActiveRowsKey = BuildLocalSkimRowsKey(config);
                if (TryGetLocalSkimRuntimeRows(config, out List<PassUiModel> punchRows, out List<PassUiModel> dieRows))
                {
                    ReplacePassRows(_uiPassListPunch, punchRows);
                    ReplacePassRows(_uiPassListDie, dieRows);
                }
                _isLocalSkimPassTableActive = true;
                UpdateInterfaceLayout();
            }

            _isLocalSkimMode = true;
            if (BtnLocalSkimTop != null) BtnLocalSkimTop.IsChecked = true;
            Cursor = Cursors.Hand;
            DrawResults();
            WriteLog("\n[局部精修] 已进入局部精修模式：点击或框选线段标记/取消 1修2，按 Esc 退出。");
        }
    }
}

using System.Linq;
using System.Windows;

namespace CalneDex;

public partial class MainWindow : Window
{
    // Each step holds a copy of the whole drawing, so the history is bounded.
    private const int MaxUndoSteps = 50;

    /// <summary>
    /// Records the active document's drawing and toolpaths before an edit; a new edit drops the
    /// redo history.
    /// </summary>
    private void PushUndoState()
    {
        var document = ActiveDocument;
        document.UndoHistory.Add(document.CaptureSnapshot());
        if (document.UndoHistory.Count > MaxUndoSteps)
            document.UndoHistory.RemoveAt(0);
        document.RedoHistory.Clear();
    }

    private void PerformUndo() => StepUndoHistory(undo: true);

    private void PerformRedo() => StepUndoHistory(undo: false);

    /// <summary>
    /// Undo restores the newest snapshot of the undo history, redo that of the redo history; the
    /// state it replaces goes onto the other history, so the step can be reversed.
    /// </summary>
    private void StepUndoHistory(bool undo)
    {
        var document = ActiveDocument;
        var from = undo ? document.UndoHistory : document.RedoHistory;
        var to = undo ? document.RedoHistory : document.UndoHistory;
        if (from.Count == 0)
        {
            WriteLog(undo ? "\n[撤销] 没有可撤销的操作。" : "\n[重做] 没有可重做的操作。");
            return;
        }

        var snapshot = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(document.CaptureSnapshot());
        DropEntityPicks();
        document.RestoreSnapshot(snapshot);
        RefreshActiveDocumentView();
        WriteLog(undo ? "\n[撤销] 已撤销上一步操作。" : "\n[重做] 已恢复上一步撤销的操作。");
        SaveLastSession();
    }

    /// <summary>
    /// A restore puts copies in place of the entities, so picks in progress that hold an entity
    /// (start point and direction, custom lead, measuring, break and join picks) start over.
    /// </summary>
    private void DropEntityPicks()
    {
        if (_currentState == CamInteractionState.WaitingForCustomLeadCutIn || _currentState == CamInteractionState.WaitingForCustomLeadThread)
            ExitCustomLeadMode(false);
        if (_isWaitingForStartPoint || _isSelectingDirection
            || _currentState == CamInteractionState.WaitingForStartPoint || _currentState == CamInteractionState.WaitingForDirection)
            ExitGenerationInteractionState(false);
        if (_currentState == CamInteractionState.Measuring) ResetMeasureState();
        _breakSplitCandidates.Clear();
        _breakSplitHoverEntity = null;
        _joinFirstEndpoint = null;
    }

    /// <summary>
    /// In manual serial-punch mode Ctrl+Z takes the last part off the chain being built (the one
    /// with the highest order in the current cluster), so the next click chains from the part
    /// before it. Returns false when not in that mode or when that chain is empty, so the
    /// document undo runs instead.
    /// </summary>
    private bool TryUndoManualSerialPunchStep()
    {
        if (!_isManualSerialPunchMode || !_serialPunchClusterId.HasValue) return false;

        var chain = _generatedParts
            .Where(p => p != null && p.SerialCutClusterId == _serialPunchClusterId)
            .OrderBy(p => p.SerialCutOrder)
            .ToList();
        if (chain.Count == 0) return false;

        var last = chain[^1];
        last.SerialCutClusterId = null;
        last.SerialCutOrder = -1;
        last.SerialConnectorFromPrevious = null!;
        _serialPunchLastPart = chain.Count > 1 ? chain[^2] : null!;

        DrawResults();
        WriteLog("\n[少穿丝连割] 已撤销上一步串接。");
        return true;
    }
}

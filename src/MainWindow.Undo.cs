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

    private void PerformUndo()
    {
        var document = ActiveDocument;
        if (document.UndoHistory.Count == 0)
        {
            WriteLog("\n[撤销] 没有可撤销的操作。");
            return;
        }

        var snapshot = document.UndoHistory[^1];
        document.UndoHistory.RemoveAt(document.UndoHistory.Count - 1);
        document.RedoHistory.Add(document.CaptureSnapshot());
        document.RestoreSnapshot(snapshot);
        RefreshActiveDocumentView();
        WriteLog("\n[撤销] 已撤销上一步操作。");
        SaveLastSession();
    }

    private void PerformRedo()
    {
        var document = ActiveDocument;
        if (document.RedoHistory.Count == 0)
        {
            WriteLog("\n[重做] 没有可重做的操作。");
            return;
        }

        var snapshot = document.RedoHistory[^1];
        document.RedoHistory.RemoveAt(document.RedoHistory.Count - 1);
        document.UndoHistory.Add(document.CaptureSnapshot());
        document.RestoreSnapshot(snapshot);
        RefreshActiveDocumentView();
        WriteLog("\n[重做] 已恢复上一步撤销的操作。");
        SaveLastSession();
    }

    /// <summary>
    /// In manual serial-punch mode Ctrl+Z takes the last part off the serial-cut chain (the one
    /// with the highest order); a chain left with one part is dissolved. Returns false when not in
    /// that mode or when no part is chained, so the document undo runs instead.
    /// </summary>
    private bool TryUndoManualSerialPunchStep()
    {
        if (!_isManualSerialPunchMode) return false;

        var last = _generatedParts
            .Where(p => p != null && p.SerialCutClusterId.HasValue && p.SerialCutOrder >= 0)
            .OrderByDescending(p => p.SerialCutOrder)
            .FirstOrDefault();
        if (last == null) return false;

        var cluster = last.SerialCutClusterId;
        last.SerialCutClusterId = null;
        last.SerialCutOrder = -1;
        last.SerialConnectorFromPrevious = null!;
        var rest = _generatedParts.Where(p => p != null && p.SerialCutClusterId == cluster).ToList();
        if (rest.Count == 1)
        {
            rest[0].SerialCutClusterId = null;
            rest[0].SerialCutOrder = -1;
            rest[0].SerialConnectorFromPrevious = null!;
        }

        DrawResults();
        WriteLog("\n[连割] 已撤销上一步手动连割点选。");
        return true;
    }
}

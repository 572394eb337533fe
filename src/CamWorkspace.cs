using System.Collections.ObjectModel;
using System.Linq;

namespace CalneDex;

/// <summary>
/// The open documents (the document tabs) and which one is active. There is always at least one
/// document.
/// </summary>
public sealed class CamWorkspace
{
    public CamWorkspace()
    {
        ActiveDocument = AddDocument();
    }

    public ObservableCollection<CamDocument> Documents { get; } = new ObservableCollection<CamDocument>();

    public CamDocument ActiveDocument { get; set; }

    /// <summary>
    /// Adds an empty document named "文档 N" with the first N no open document uses.
    /// </summary>
    public CamDocument AddDocument()
    {
        int n = 1;
        while (Documents.Any(d => d.Name == $"文档 {n}")) n++;
        var document = new CamDocument($"文档 {n}");
        Documents.Add(document);
        return document;
    }

    /// <summary>
    /// Removes the document. The neighbour that took its place becomes active when it was the
    /// active one; closing the last document leaves a new empty one.
    /// </summary>
    public void CloseDocument(CamDocument document)
    {
        int index = Documents.IndexOf(document);
        if (index < 0) return;
        Documents.RemoveAt(index);
        if (Documents.Count == 0)
            AddDocument();
        if (ReferenceEquals(ActiveDocument, document))
            ActiveDocument = Documents[System.Math.Min(index, Documents.Count - 1)];
    }
}

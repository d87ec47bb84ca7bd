// Stand-in for AvalonEdit's DocumentColorizingTransformer (no registry here serves AvalonEdit): calls
// ColorizeLine for each visual line and lets it change parts of that line.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>A line transformer that colours parts of each document line.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private VisualLine? _currentLine;

    /// <summary>The document of the line being coloured.</summary>
    protected TextDocument? CurrentDocument => _currentLine?.Document;

    public void Transform(VisualLine line)
    {
        _currentLine = line;
        try
        {
            ColorizeLine(line.FirstDocumentLine);
        }
        finally
        {
            _currentLine = null;
        }
    }

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Applies <paramref name="action"/> to the elements between two document offsets of the current line.</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) =>
        _currentLine?.ChangePart(startOffset, endOffset, action);
}

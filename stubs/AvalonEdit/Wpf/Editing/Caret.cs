// Stand-in for AvalonEdit's Caret (no registry here serves AvalonEdit): an offset in the document, read and
// set as an offset or as a 1-based line and column.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The caret of a text area.</summary>
public sealed class Caret
{
    private readonly TextArea _textArea;
    private int _offset;

    internal Caret(TextArea textArea) => _textArea = textArea;

    public event EventHandler? PositionChanged;

    public int Offset
    {
        get => _offset;
        set
        {
            int clamped = Math.Clamp(value, 0, _textArea.Document?.TextLength ?? 0);
            if (clamped == _offset) return;
            _offset = clamped;
            PositionChanged?.Invoke(this, EventArgs.Empty);
            _textArea.OnCaretMoved();
        }
    }

    public TextLocation Location
    {
        get => _textArea.Document?.GetLocation(_offset) ?? new TextLocation(1, 1);
        set
        {
            var document = _textArea.Document;
            if (document == null) return;
            var line = document.GetLineByNumber(Math.Clamp(value.Line, 1, document.LineCount));
            Offset = line.Offset + Math.Clamp(value.Column - 1, 0, line.Length);
        }
    }

    public int Line
    {
        get => Location.Line;
        set => Location = new TextLocation(value, Column);
    }

    public int Column
    {
        get => Location.Column;
        set => Location = new TextLocation(Line, value);
    }

    /// <summary>Keeps the caret on the same text when the document changes before it.</summary>
    internal void OnDocumentChanged(DocumentChangeEventArgs e)
    {
        if (_offset <= e.Offset) return;
        int moved = _offset >= e.Offset + e.RemovalLength
            ? _offset - e.RemovalLength + e.InsertionLength
            : e.Offset + e.InsertionLength;
        Offset = moved;
    }
}

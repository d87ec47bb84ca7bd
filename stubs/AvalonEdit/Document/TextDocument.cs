// Stand-in for AvalonEdit's TextDocument (no registry here serves AvalonEdit): a plain string
// buffer with a line table, undo/redo and versions, holding only the members RTLStation calls.
using System.Text;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The editable text of one editor tab.</summary>
public sealed class TextDocument : ITextSource
{
    private readonly StringBuilder _text = new();
    private readonly List<DocumentLine> _lines = new();
    private TextSourceVersion _version;
    private int _updateDepth;

    public TextDocument() : this(string.Empty) { }

    /// <summary>
    /// A null initial text gives an empty document in this stub, whereas AvalonEdit throws
    /// ArgumentNullException.
    /// </summary>
    public TextDocument(string? initialText)
    {
        _version = new TextSourceVersion(this, 0);
        UndoStack = new UndoStack();
        _text.Append(initialText ?? string.Empty);
        RebuildLines();
    }

    public string Text
    {
        get => _text.ToString();
        // Assigning null empties the document in this stub, whereas AvalonEdit's Text setter
        // throws ArgumentNullException.
        set => Replace(0, TextLength, value ?? string.Empty);
    }

    public int TextLength => _text.Length;
    public int LineCount => _lines.Count;
    public UndoStack UndoStack { get; }
    public ITextSourceVersion Version => _version;

    public char GetCharAt(int offset) => _text[offset];

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.ToString(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > _lines.Count) throw new ArgumentOutOfRangeException(nameof(number));
        return _lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > TextLength) throw new ArgumentOutOfRangeException(nameof(offset));
        int lo = 0, hi = _lines.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return _lines[lo];
    }

    public TextLocation GetLocation(int offset)
    {
        DocumentLine line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    public int GetOffset(int line, int column)
    {
        // This stub clamps a line number outside 1 to LineCount into that range. AvalonEdit looks
        // the line up unclamped, so such a line throws ArgumentOutOfRangeException there.
        DocumentLine documentLine = GetLineByNumber(Math.Clamp(line, 1, LineCount));
        return documentLine.Offset + Math.Clamp(column - 1, 0, documentLine.Length);
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    public void Replace(int offset, int length, string text)
    {
        CheckRange(offset, length);
        string removed = _text.ToString(offset, length);
        // Null replacement text is treated as empty in this stub, whereas AvalonEdit's Replace
        // throws ArgumentNullException.
        ApplyChange(offset, removed, text ?? string.Empty);
        UndoStack.Push(new TextChangeOperation(this, offset, removed, text ?? string.Empty));
    }

    /// <summary>Groups the edits made until the returned object is disposed into one undo step.</summary>
    public IDisposable RunUpdate()
    {
        if (_updateDepth++ == 0) UndoStack.StartUndoGroup(null);
        return new UpdateScope(this);
    }

    /// <summary>An immutable copy of the current text.</summary>
    public ITextSource CreateSnapshot() => new StringTextSource(Text, _version);

    internal void ApplyChange(int offset, string removed, string inserted)
    {
        _text.Remove(offset, removed.Length);
        _text.Insert(offset, inserted);
        RebuildLines();
        _version = _version.Append(new TextChange(offset, removed.Length, inserted.Length));
        Changed?.Invoke(this, new DocumentChangeEventArgs(offset, removed.Length, inserted.Length));
    }

    /// <summary>Raised after each change of the text.</summary>
    public event EventHandler<DocumentChangeEventArgs>? Changed;

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > TextLength)
            throw new ArgumentOutOfRangeException(nameof(offset));
    }

    private void RebuildLines()
    {
        _lines.Clear();
        int start = 0;
        for (int i = 0; i < _text.Length; i++)
        {
            char c = _text[i];
            if (c != '\n' && c != '\r') continue;
            int delimiter = c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2 : 1;
            _lines.Add(new DocumentLine(_lines.Count + 1, start, i - start, delimiter));
            i += delimiter - 1;
            start = i + 1;
        }
        _lines.Add(new DocumentLine(_lines.Count + 1, start, _text.Length - start, 0));
    }

    private sealed class UpdateScope(TextDocument document) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (--document._updateDepth == 0) document.UndoStack.EndUndoGroup();
        }
    }

    private sealed class TextChangeOperation(TextDocument document, int offset, string removed, string inserted)
        : IUndoableOperation
    {
        public void Undo() => document.ApplyChange(offset, inserted, removed);
        public void Redo() => document.ApplyChange(offset, removed, inserted);
    }
}

using ICSharpCode.AvalonEdit.Document;
namespace TalnoLor;

/// <summary>The line markers (bookmarks) of one editor tab; while attached to the document they move with its edits.</summary>
internal sealed class EditorLineMarkerCollection
{
    private readonly List<EditorLineMarker> _markers = new();
    private TextDocument? _document;

    /// <summary>Raised when a marker is added or removed.</summary>
    internal event Action? Changed;

    /// <summary>The markers, in line order.</summary>
    internal IReadOnlyList<EditorLineMarker> Markers => _markers;

    /// <summary>Puts the markers on <paramref name="document"/>: a line past its end moves to its last line.</summary>
    internal void AttachToDocument(TextDocument document)
    {
        DetachFromDocument();
        _document = document;
        foreach (var marker in _markers)
        {
            marker.Line = Math.Clamp(marker.Line, 1, document.LineCount);
            marker.Anchor = document.GetLineByNumber(marker.Line).Offset;
        }
        RemoveDuplicates();
        document.Changed += OnDocumentChanged;
    }

    /// <summary>Stops following the document; each marker keeps the line it reached.</summary>
    internal void DetachFromDocument()
    {
        if (_document == null)
        {
            return;
        }
        _document.Changed -= OnDocumentChanged;
        foreach (var marker in _markers)
        {
            marker.Line = marker.CurrentLine;
            marker.Document = null;
        }
        _document = null;
    }

    /// <summary>Adds a marker on the line, or removes the one there; true when added.</summary>
    internal bool Toggle(int line)
    {
        var existing = _markers.Find(m => m.CurrentLine == line);
        if (existing != null)
        {
            _markers.Remove(existing);
        }
        else
        {
            Add(line);
        }
        Changed?.Invoke();
        return existing == null;
    }

    /// <summary>Puts back the markers restored from the settings of a file just opened.</summary>
    internal void SeedRestoredMarkers(IEnumerable<int> lines)
    {
        foreach (var line in lines)
        {
            if (!_markers.Exists(m => m.CurrentLine == line))
            {
                Add(line);
            }
        }
        Changed?.Invoke();
    }

    internal void Clear()
    {
        _markers.Clear();
        Changed?.Invoke();
    }

    private void Add(int line)
    {
        var marker = new EditorLineMarker { Line = line };
        if (_document != null)
        {
            marker.Line = Math.Clamp(line, 1, _document.LineCount);
            marker.Anchor = _document.GetLineByNumber(marker.Line).Offset;
            marker.Document = _document;
        }
        _markers.Add(marker);
        _markers.Sort((a, b) => a.CurrentLine.CompareTo(b.CurrentLine));
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        int removedEnd = e.Offset + e.RemovalLength;
        foreach (var marker in _markers)
        {
            if (marker.Anchor > e.Offset)
            {
                marker.Anchor = marker.Anchor >= removedEnd
                    ? marker.Anchor - e.RemovalLength + e.InsertionLength
                    : e.Offset;
            }
        }
        if (RemoveDuplicates())
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Keeps one marker per line after lines were joined; true if one was dropped.</summary>
    private bool RemoveDuplicates()
    {
        foreach (var marker in _markers)
        {
            marker.Document = _document;
        }
        int before = _markers.Count;
        var seen = new HashSet<int>();
        _markers.RemoveAll(m => !seen.Add(m.CurrentLine));
        _markers.Sort((a, b) => a.CurrentLine.CompareTo(b.CurrentLine));
        return _markers.Count != before;
    }
}

/// <summary>One line marker: the line it was placed on or restored to, and the line it is on now.</summary>
internal sealed class EditorLineMarker
{
    /// <summary>The line when the marker was placed, attached or detached.</summary>
    internal int Line { get; set; }

    /// <summary>The line the marker is on in the attached document (its anchor's line), else <see cref="Line"/>.</summary>
    internal int CurrentLine => Document is { } document
        ? document.GetLineByOffset(Math.Min(Anchor, document.TextLength)).LineNumber
        : Line;

    internal int Anchor { get; set; }

    internal TextDocument? Document { get; set; }
}

using System.Collections.Generic;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
namespace TalnoLor;

/// <summary>The coloured word highlights of one editor tab, kept on their text as the document is edited.</summary>
internal sealed class EditorHighlightCollection
{
    private readonly List<EditorHighlight> _highlights = new();
    private TextDocument? _document;
    private bool _suspended;

    internal int Count => _highlights.Count;

    /// <summary>Follows the edits of <paramref name="document"/> from now on.</summary>
    internal void Attach(TextDocument document)
    {
        // Detach first so a re-attach never leaves two Changed handlers.
        Detach();
        _document = document;
        _document.Changed += OnDocumentChanged;
    }

    /// <summary>Stops following the document (the tab is closing).</summary>
    internal void Detach()
    {
        if (_document != null)
        {
            _document.Changed -= OnDocumentChanged;
        }
        _document = null;
    }

    /// <summary>Stops moving the highlights while the whole text is replaced.</summary>
    internal void Suspend() => _suspended = true;

    /// <summary>Follows the edits again; highlights past the new end of the text are dropped.</summary>
    internal void Resume()
    {
        _suspended = false;
        if (_document != null)
        {
            // Highlights still inside the text keep their old offsets; they are not remapped to
            // the replaced text.
            _highlights.RemoveAll(h => h.EndOffset > _document.TextLength);
        }
    }

    /// <summary>Colours a range, replacing highlights it overlaps.</summary>
    internal void Add(int startOffset, int length, Color color)
    {
        if (length <= 0)
        {
            return;
        }
        RemoveOverlapping(startOffset, length);
        _highlights.Add(new EditorHighlight(startOffset, startOffset + length, color));
    }

    /// <summary>Removes the highlights that overlap the range; true if any was removed.</summary>
    internal bool RemoveOverlapping(int startOffset, int length) =>
        _highlights.RemoveAll(h => Overlaps(h, startOffset, length)) > 0;

    internal void Clear() => _highlights.Clear();

    /// <summary>The highlights that overlap the range.</summary>
    internal IEnumerable<EditorHighlight> FindOverlapping(int startOffset, int length) =>
        _highlights.FindAll(h => Overlaps(h, startOffset, length));

    /// <summary>
    /// Ranges are half-open. A zero-length range also matches a highlight touching that point:
    /// highlight 5..10 matches (10, 0) but not (10, 3).
    /// </summary>
    private static bool Overlaps(EditorHighlight h, int startOffset, int length) =>
        h.StartOffset < startOffset + length && h.EndOffset > startOffset
        || (length == 0 && h.StartOffset <= startOffset && h.EndOffset >= startOffset);

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_suspended)
        {
            return;
        }
        int removedEnd = e.Offset + e.RemovalLength;
        int delta = e.InsertionLength - e.RemovalLength;
        // Iterating backwards keeps indices valid across RemoveAt.
        for (int i = _highlights.Count - 1; i >= 0; i--)
        {
            var h = _highlights[i];
            int start = Move(h.StartOffset, e.Offset, removedEnd, delta);
            int end = Move(h.EndOffset, e.Offset, removedEnd, delta);
            // A highlight whose whole text was deleted collapses to zero length and is dropped.
            if (end <= start)
            {
                _highlights.RemoveAt(i);
            }
            else
            {
                _highlights[i] = h with { StartOffset = start, EndOffset = end };
            }
        }
    }

    /// <summary>
    /// Offsets inside the removed text collapse to its start. Deleting 5 characters at 2 moves
    /// 10..15 to 5..10. Text inserted at a highlight's start widens it, and text inserted at its
    /// end does not.
    /// </summary>
    private static int Move(int offset, int changeStart, int removedEnd, int delta) =>
        offset <= changeStart ? offset : offset >= removedEnd ? offset + delta : changeStart;
}

/// <summary>One coloured range of the text.</summary>
internal readonly record struct EditorHighlight(int StartOffset, int EndOffset, Color Color);

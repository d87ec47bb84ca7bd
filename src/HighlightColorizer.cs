/*
 * Paints background colours from a highlight collection over the editor's text, one document line
 * at a time. For each line, the segments that overlap it are clipped to the line, and each piece
 * gets a frozen brush cached per colour.
 */
using System.Collections.Generic;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
namespace TalnoLor;

internal sealed class HighlightColorizer : DocumentColorizingTransformer
{
    /// <summary>
    /// Holds one brush per distinct colour seen, and entries are never removed.
    /// </summary>
    private readonly Dictionary<Color, SolidColorBrush> _brushes = new();
    private EditorHighlightCollection? _highlights;

    /// <summary>
    /// Only swaps the collection. Lines already drawn keep their old colours until the editor
    /// colorizes them again.
    /// </summary>
    internal void SetHighlights(EditorHighlightCollection highlights) => _highlights = highlights;

    protected override void ColorizeLine(DocumentLine line)
    {
        var highlights = _highlights;
        if (highlights == null || highlights.Count <= 0)
        {
            return;
        }
        int lineStart = line.Offset;
        int lineEnd = line.EndOffset;
        foreach (var segment in highlights.FindOverlapping(lineStart, line.Length))
        {
            // Clips the segment to the line. On a line spanning offsets 100 to 130, a segment from
            // 90 to 110 paints 100 to 110.
            int start = System.Math.Max(segment.StartOffset, lineStart);
            int end = System.Math.Min(segment.EndOffset, lineEnd);
            // A segment that touches the line only at an edge, such as one ending exactly at the
            // line start, clips to zero length and is skipped.
            if (start >= end)
            {
                continue;
            }
            var brush = BrushFor(segment.Color);
            ChangeLinePart(start, end, element => element.BackgroundBrush = brush);
        }
    }

    private SolidColorBrush BrushFor(Color color)
    {
        if (!_brushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(color);
            // A frozen brush is immutable, so one instance can be shared by every line and element
            // that uses its colour.
            brush.Freeze();
            _brushes[color] = brush;
        }
        return brush;
    }
}

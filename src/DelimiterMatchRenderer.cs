/*
 * Draws a box around the delimiter at the caret and, when a partner exists, around that partner
 * too. The caller sets the pair with SetMatch and can recolour it with UpdateBrushes. The boxes
 * are drawn in the selection layer. The default colours are grey for a matched pair and orange-red
 * for a lone delimiter. Each box is a 1-pixel outline in the colour with a translucent fill of the
 * same colour.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using TalnoLor.Editor;
namespace TalnoLor;

/// <summary>Boxes the delimiter at the caret and its partner; a delimiter without a partner is boxed in the warning colour.</summary>
internal sealed class DelimiterMatchRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Null means nothing is boxed.
    /// </summary>
    private DelimiterMatch? _match;
    private Pen _matchPen = MakePen(Colors.Gray);
    private Brush _matchFill = MakeFill(Colors.Gray);
    private Pen _unmatchedPen = MakePen(Colors.OrangeRed);
    private Brush _unmatchedFill = MakeFill(Colors.OrangeRed);

    public KnownLayer Layer => KnownLayer.Selection;

    internal void SetMatch(DelimiterMatch? match) => _match = match;

    internal void UpdateBrushes(Color matchColor, Color unmatchedColor)
    {
        _matchPen = MakePen(matchColor);
        _matchFill = MakeFill(matchColor);
        _unmatchedPen = MakePen(unmatchedColor);
        _unmatchedFill = MakeFill(unmatchedColor);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // The field is read once, so the null check and both segments use the same match.
        var match = _match;
        var document = textView.Document;
        if (match == null || document == null)
        {
            return;
        }
        // For a lone delimiter only the first segment is drawn, in the unmatched colours.
        Pen pen = match.IsMatched ? _matchPen : _unmatchedPen;
        Brush fill = match.IsMatched ? _matchFill : _unmatchedFill;
        DrawSegment(textView, drawingContext, match.FirstOffset, match.FirstLength, pen, fill);
        if (match.IsMatched)
        {
            DrawSegment(textView, drawingContext, match.SecondOffset, match.SecondLength, pen, fill);
        }
    }

    private static void DrawSegment(TextView textView, DrawingContext drawingContext, int offset, int length, Pen pen, Brush fill)
    {
        var document = textView.Document!;
        // Empty segments and offsets past the document's end are skipped, for example offsets left
        // stale after text was deleted.
        if (length <= 0 || offset < 0 || offset + length > document.TextLength)
        {
            return;
        }
        var start = document.GetLocation(offset);
        var end = document.GetLocation(offset + length);
        // Only segments within one line that is currently laid out are drawn; a segment that
        // crosses a line break gets no box.
        if (start.Line != end.Line || textView.GetVisualLine(start.Line) == null)
        {
            return;
        }
        // The start's line-top point and the end's line-bottom point are opposite corners, so a
        // one-character delimiter gets a box exactly one glyph wide and one line high.
        var top = textView.GetVisualPosition(new TextViewPosition(start), VisualYPosition.LineTop) - textView.ScrollOffset;
        var bottom = textView.GetVisualPosition(new TextViewPosition(end), VisualYPosition.LineBottom) - textView.ScrollOffset;
        drawingContext.DrawRectangle(fill, pen, new Rect(top, bottom));
    }

    /// <summary>
    /// Pens and fills are frozen so they cannot change once built; UpdateBrushes replaces them
    /// rather than modifying them.
    /// </summary>
    private static Pen MakePen(Color color)
    {
        var pen = new Pen(new SolidColorBrush(color), 1);
        pen.Freeze();
        return pen;
    }

    private static Brush MakeFill(Color color)
    {
        // The fill keeps the colour's RGB at alpha 48 of 255, so the box interior stays
        // translucent over the delimiter.
        var brush = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}

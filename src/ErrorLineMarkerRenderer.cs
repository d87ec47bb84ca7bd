/*
 * Draws problem marks behind the editor text. On each render pass, every visible line whose number
 * is in the marker map gets a translucent full-width band, a zigzag underline under its text, or
 * both, in the error or warning colour. Draw reads the map, colours and switches each time, so
 * changes show on the next pass.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
namespace TalnoLor;

/// <summary>Marks the lines that carry problems: a faint tint of the whole line and a wavy underline of its text, red for errors, amber for warnings.</summary>
internal sealed class ErrorLineMarkerRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Keys are 1-based document line numbers, matched against LineNumber in Draw; SetLineMarkers
    /// swaps in the caller's dictionary rather than copying it.
    /// </summary>
    private Dictionary<int, bool> _lines = new();
    private Color _errorColor = Colors.Red;
    private Color _warningColor = Colors.Orange;

    /// <summary>Whether the problem marks are drawn at all.</summary>
    internal bool DecorationsVisible { get; set; } = true;

    internal bool ShowUnderline { get; set; } = true;

    internal bool ShowFullLineHighlight { get; set; } = true;

    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>The marked lines: line number to true for an error, false for a warning.</summary>
    internal void SetLineMarkers(Dictionary<int, bool> lines) => _lines = lines ?? new Dictionary<int, bool>();

    /// <summary>The marked lines: true for an error, false for a warning.</summary>
    internal IReadOnlyDictionary<int, bool> LineMarkers => _lines;

    internal void UpdateColors(Color errorColor, Color warningColor)
    {
        _errorColor = errorColor;
        _warningColor = warningColor;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Hidden marks, an empty map or a missing document draw nothing at all.
        if (!DecorationsVisible || _lines.Count == 0 || textView.Document == null)
        {
            return;
        }
        foreach (var visualLine in textView.VisualLines)
        {
            var line = visualLine.FirstDocumentLine;
            // Only the first document line of each visual line is looked up.
            if (!_lines.TryGetValue(line.LineNumber, out bool isError))
            {
                continue;
            }
            Color color = isError ? _errorColor : _warningColor;
            // VisualTop is in document space; subtracting the scroll offset gives the line's top
            // in view coordinates.
            double top = visualLine.VisualTop - textView.ScrollOffset.Y;
            if (ShowFullLineHighlight)
            {
                // An alpha of 36 out of 255 is roughly 14% opacity, which keeps the text readable;
                // freezing lets WPF skip change tracking.
                var tint = new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B));
                tint.Freeze();
                drawingContext.DrawRectangle(tint, null, new Rect(0, top, textView.ActualWidth, visualLine.Height));
            }
            if (ShowUnderline && line.Length > 0)
            {
                double start = textView.GetVisualPosition(new TextViewPosition(line.LineNumber, 1), VisualYPosition.LineTop).X - textView.ScrollOffset.X;
                // Column Length + 1 is the position just past the last character: for a
                // 10-character line, column 11.
                double end = textView.GetVisualPosition(new TextViewPosition(line.LineNumber, line.Length + 1), VisualYPosition.LineTop).X - textView.ScrollOffset.X;
                DrawWave(drawingContext, color, start, end, top + visualLine.Height - 2);
            }
        }
    }

    private static void DrawWave(DrawingContext drawingContext, Color color, double start, double end, double y)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(start, y), false, false);
            bool up = true;
            // Points step 2 px, alternating between y − 2 and y. With start 10 and end 17, points
            // fall at 12, 14 and 16, so the wave can stop up to 2 px short of the end.
            for (double x = start + 2; x <= end; x += 2)
            {
                context.LineTo(new Point(x, up ? y - 2 : y), true, false);
                up = !up;
            }
        }
        geometry.Freeze();
        var pen = new Pen(new SolidColorBrush(color), 1);
        pen.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }
}

/*
 * Paints a faint grey band behind one document line, the full width of the view, in the background
 * layer beneath the text. The line comes from SetCurrentLine, and Enabled turns the band off
 * without forgetting it.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;
namespace TalnoLor;

/// <summary>Tints the caret's line across the editor's width.</summary>
internal sealed class CurrentLineHighlightRenderer : IBackgroundRenderer
{
    /// <summary>
    /// An alpha of 28 out of 255 keeps the grey faint; freezing makes the shared static brush
    /// immutable.
    /// </summary>
    private static readonly SolidColorBrush Tint = Frozen(Color.FromArgb(28, 128, 128, 128));
    private int _line;

    internal bool Enabled { get; set; } = true;

    public KnownLayer Layer => KnownLayer.Background;

    internal void SetCurrentLine(int line) => _line = line;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // _line starts at 0, so nothing is drawn until SetCurrentLine passes a positive line.
        if (!Enabled || _line <= 0)
        {
            return;
        }
        // A null visual line means the line is not built for the current view, for example when it
        // is scrolled out of sight.
        var visualLine = textView.GetVisualLine(_line);
        if (visualLine == null)
        {
            return;
        }
        // VisualTop is measured from the document's top, so subtracting the vertical scroll gives
        // the band's position in the view.
        double top = visualLine.VisualTop - textView.ScrollOffset.Y;
        drawingContext.DrawRectangle(Tint, null, new Rect(0, top, textView.ActualWidth, visualLine.Height));
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

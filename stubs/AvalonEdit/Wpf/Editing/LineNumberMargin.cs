// Stand-in for AvalonEdit's LineNumberMargin (no registry here serves AvalonEdit): the numbers of the
// visible lines, drawn plainly in the editor's font.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>Shows the line numbers left of the text.</summary>
public class LineNumberMargin : AbstractMargin
{
    /// <summary>
    /// Clicking or dragging over the numbers does nothing in this stub, unlike AvalonEdit, where it
    /// selects those lines.
    /// </summary>
    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        if (oldTextView != null)
        {
            oldTextView.VisualLinesChanged -= OnViewChanged;
            oldTextView.ScrollOffsetChanged -= OnViewChanged;
        }
        if (newTextView != null)
        {
            newTextView.VisualLinesChanged += OnViewChanged;
            newTextView.ScrollOffsetChanged += OnViewChanged;
        }
        InvalidateMeasure();
    }

    private void OnViewChanged(object? sender, EventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    private FormattedText Format(string text) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
        TextElement.GetFontSize(this), TextElement.GetForeground(this) ?? Brushes.Gray,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size availableSize)
    {
        int lines = TextView?.Document?.LineCount ?? 1;
        return new Size(Format(new string('9', Math.Max(2, lines.ToString(CultureInfo.InvariantCulture).Length))).Width + 8, 0);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var view = TextView;
        if (view == null) return;
        foreach (var line in view.VisualLines)
        {
            var text = Format(line.FirstDocumentLine.LineNumber.ToString(CultureInfo.CurrentCulture));
            drawingContext.DrawText(text, new Point(RenderSize.Width - text.Width - 4, line.VisualTop - view.ScrollOffset.Y));
        }
    }
}

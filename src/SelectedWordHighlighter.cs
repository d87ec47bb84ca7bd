using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
namespace TalnoLor;

/// <summary>Marks the other whole-word occurrences of the selected word in the visible lines.</summary>
internal sealed class SelectedWordHighlighter : IBackgroundRenderer
{
    private static readonly SolidColorBrush FallbackBrush = Frozen(Color.FromArgb(64, 255, 200, 0));
    private readonly TextEditor _editor;
    private string? _word;

    internal SelectedWordHighlighter(TextEditor editor) => _editor = editor;

    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>The word to mark, or null to mark nothing; redraws the editor.</summary>
    internal void Update(string? word)
    {
        _word = string.IsNullOrEmpty(word) ? null : word;
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var document = textView.Document;
        if (_word == null || document == null)
        {
            return;
        }
        var brush = _editor.TryFindResource("ThemeSearchMatchBg") as Brush ?? FallbackBrush;
        foreach (var visualLine in textView.VisualLines)
        {
            var line = visualLine.FirstDocumentLine;
            string text = document.GetText(line.Offset, line.Length);
            for (int index = text.IndexOf(_word, StringComparison.Ordinal); index >= 0;
                 index = text.IndexOf(_word, index + 1, StringComparison.Ordinal))
            {
                if (!IsWordBoundary(text, index - 1) || !IsWordBoundary(text, index + _word.Length))
                {
                    continue;
                }
                double left = textView.GetVisualPosition(new TextViewPosition(line.LineNumber, index + 1), VisualYPosition.LineTop).X;
                double right = textView.GetVisualPosition(new TextViewPosition(line.LineNumber, index + _word.Length + 1), VisualYPosition.LineTop).X;
                double top = visualLine.VisualTop - textView.ScrollOffset.Y;
                drawingContext.DrawRectangle(brush, null,
                    new Rect(left - textView.ScrollOffset.X, top, right - left, visualLine.Height));
            }
        }
    }

    private static bool IsWordBoundary(string text, int index) =>
        index < 0 || index >= text.Length || !(char.IsLetterOrDigit(text[index]) || text[index] == '_');

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

// Stand-in for AvalonEdit's TextEditor (no registry here serves AvalonEdit): a plain WPF control that hosts
// one TextArea over a TextDocument and exposes the editor members RTLStation calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

/// <summary>The text editor control.</summary>
public class TextEditor : Control
{
    public TextEditor()
    {
        TextArea = new TextArea();
        AddVisualChild(TextArea);
        AddLogicalChild(TextArea);
        Document = new TextDocument();
        Focusable = false;
    }

    public TextArea TextArea { get; }

    /// <summary>Raised after each change of the document's text, and when the document is replaced.</summary>
    public event EventHandler? TextChanged;

    public TextDocument Document
    {
        get => TextArea.Document!;
        set
        {
            var old = TextArea.Document;
            if (ReferenceEquals(old, value)) return;
            if (old != null) old.Changed -= OnDocumentChanged;
            TextArea.Document = value;
            if (value != null) value.Changed += OnDocumentChanged;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string Text
    {
        get => Document?.Text ?? string.Empty;
        set
        {
            if (Document == null) Document = new TextDocument();
            Document.Text = value ?? string.Empty;
            CaretOffset = 0;
        }
    }

    public bool IsReadOnly
    {
        get => TextArea.ReadOnly;
        set => TextArea.ReadOnly = value;
    }

    /// <summary>Kept for the callers; the stand-in draws every line unwrapped.</summary>
    public bool WordWrap { get; set; }

    /// <summary>Whether the line-number margin is shown.</summary>
    public bool ShowLineNumbers { get; set; }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart
    {
        get => TextArea.Selection.IsEmpty ? CaretOffset : TextArea.Selection.StartOffset;
        set => Select(value, SelectionLength);
    }

    public int SelectionLength
    {
        get => TextArea.Selection.Length;
        set => Select(SelectionStart, value);
    }

    public string SelectedText
    {
        get => TextArea.Selection.IsEmpty ? string.Empty : Document.GetText(TextArea.Selection.StartOffset, TextArea.Selection.Length);
        set => TextArea.ReplaceSelection(value ?? string.Empty);
    }

    public double HorizontalOffset => TextArea.TextView.ScrollOffset.X;

    public double VerticalOffset => TextArea.TextView.ScrollOffset.Y;

    public void Select(int start, int length)
    {
        int documentLength = Document?.TextLength ?? 0;
        start = Math.Clamp(start, 0, documentLength);
        int end = Math.Clamp(start + length, start, documentLength);
        TextArea.SetSelection(start, end);
        TextArea.Caret.Offset = end;
    }

    public void SelectAll() => Select(0, Document?.TextLength ?? 0);

    public void ScrollToLine(int line)
    {
        var view = TextArea.TextView;
        double top = (line - 1) * view.DefaultLineHeight;
        if (top < view.ScrollOffset.Y || top + view.DefaultLineHeight > view.ScrollOffset.Y + view.ActualHeight)
            view.SetScrollOffset(new Vector(view.ScrollOffset.X, top - view.ActualHeight / 2));
    }

    public void ScrollToVerticalOffset(double offset) =>
        TextArea.TextView.SetScrollOffset(new Vector(TextArea.TextView.ScrollOffset.X, offset));

    public void ScrollToHorizontalOffset(double offset) =>
        TextArea.TextView.SetScrollOffset(new Vector(offset, TextArea.TextView.ScrollOffset.Y));

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e) => TextChanged?.Invoke(this, EventArgs.Empty);

    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        if (ReferenceEquals(e.OriginalSource, this)) TextArea.Focus();
    }

    public new bool Focus() => TextArea.Focus();

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
}

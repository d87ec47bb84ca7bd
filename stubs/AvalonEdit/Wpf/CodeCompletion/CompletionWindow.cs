// Stand-in for AvalonEdit's completion windows (no registry here serves AvalonEdit): a borderless window
// below the caret that takes the list keys from the editor and follows the typed text.
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>A window tied to a range of the document being completed.</summary>
public class CompletionWindowBase : Window
{
    public CompletionWindowBase(TextArea textArea)
    {
        TextArea = textArea;
        StartOffset = EndOffset = textArea.Caret.Offset;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 300;
        Width = 175;
        Owner = GetWindow(textArea);
        textArea.PreviewKeyDown += OnTextAreaPreviewKeyDown;
        textArea.Caret.PositionChanged += OnCaretPositionChanged;
        textArea.LostKeyboardFocus += OnTextAreaLostFocus;
        Loaded += (_, _) => PlaceBelowCaret();
    }

    public TextArea TextArea { get; }

    /// <summary>Start of the range the chosen entry replaces.</summary>
    public int StartOffset { get; set; }

    /// <summary>End of the range the chosen entry replaces.</summary>
    public int EndOffset { get; set; }

    protected virtual void OnTextAreaKey(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    protected virtual void OnCaretPositionChanged(object? sender, EventArgs e)
    {
    }

    protected override void OnClosed(EventArgs e)
    {
        TextArea.PreviewKeyDown -= OnTextAreaPreviewKeyDown;
        TextArea.Caret.PositionChanged -= OnCaretPositionChanged;
        TextArea.LostKeyboardFocus -= OnTextAreaLostFocus;
        base.OnClosed(e);
    }

    private void OnTextAreaPreviewKeyDown(object sender, KeyEventArgs e) => OnTextAreaKey(e);

    private void OnTextAreaLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is DependencyObject target && IsAncestorOf(target)) return;
        Dispatcher.BeginInvoke(() => { if (IsVisible && !IsKeyboardFocusWithin) Close(); });
    }

    /// <summary>
    /// Puts the window just below the caret line without checking the screen edges, unlike
    /// AvalonEdit, which moves it above the caret when it would run off the bottom of the screen.
    /// </summary>
    private void PlaceBelowCaret()
    {
        var view = TextArea.TextView;
        if (PresentationSource.FromVisual(view) == null) return;
        var point = view.GetVisualPosition(new TextViewPosition(TextArea.Caret.Location), VisualYPosition.LineBottom) - view.ScrollOffset;
        var screen = view.PointToScreen(point);
        var source = PresentationSource.FromVisual(view)!.CompositionTarget!.TransformFromDevice;
        var logical = source.Transform(screen);
        Left = logical.X;
        Top = logical.Y;
    }
}

/// <summary>The completion window with its list.</summary>
public class CompletionWindow : CompletionWindowBase
{
    public CompletionWindow(TextArea textArea) : base(textArea)
    {
        CompletionList = new CompletionList();
        CompletionList.InsertionRequested += OnInsertionRequested;
        Content = CompletionList;
    }

    public CompletionList CompletionList { get; }

    /// <summary>Close the window when the caret moves back to <see cref="CompletionWindowBase.StartOffset"/>.</summary>
    public bool CloseWhenCaretAtBeginning { get; set; }

    protected override void OnTextAreaKey(KeyEventArgs e)
    {
        base.OnTextAreaKey(e);
        if (!e.Handled) CompletionList.HandleKey(e);
    }

    protected override void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        int caret = TextArea.Caret.Offset;
        if (caret < StartOffset || (caret == StartOffset && CloseWhenCaretAtBeginning))
        {
            Close();
            return;
        }
        EndOffset = caret;
        var document = TextArea.Document;
        if (document != null && EndOffset <= document.TextLength)
            CompletionList.SelectItem(document.GetText(StartOffset, EndOffset - StartOffset));
    }

    private void OnInsertionRequested(object? sender, EventArgs e)
    {
        var item = CompletionList.SelectedItem;
        Close();
        var document = TextArea.Document;
        if (item == null || document == null) return;
        int end = Math.Min(EndOffset, document.TextLength);
        item.Complete(TextArea, new CompletionSegment(StartOffset, Math.Max(0, end - StartOffset)), e);
    }

    private sealed class CompletionSegment(int offset, int length) : ISegment
    {
        public int Offset { get; } = offset;
        public int Length { get; } = length;
        public int EndOffset => Offset + Length;
    }
}

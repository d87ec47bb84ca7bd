namespace TalnoLor.Editor;

/// <summary>A tab's caret, selection and scroll position, kept while another tab is shown and restored on return.</summary>
internal sealed record EditorViewState(int CaretOffset, int SelectionStart, int SelectionLength, double VerticalOffset, double HorizontalOffset)
{
    /// <summary>The state of a document never shown: caret and scroll at the top.</summary>
    public static EditorViewState Start { get; } = new(0, 0, 0, 0, 0);

    public bool HasSelection => SelectionLength > 0;

    /// <summary>The same state fitted into a text of <paramref name="textLength"/> characters (the text may have shrunk since it was captured).</summary>
    public EditorViewState ClampTo(int textLength)
    {
        // A negative length is treated as an empty text.
        int length = Math.Max(0, textLength);
        int caret = Math.Clamp(CaretOffset, 0, length);
        int start = Math.Clamp(SelectionStart, 0, length);
        // The selection is limited to what remains after the clamped start. For example, length
        // 10, start 8, selection 5 becomes 2.
        int selection = Math.Clamp(SelectionLength, 0, length - start);
        return this with { CaretOffset = caret, SelectionStart = start, SelectionLength = selection };
    }
}

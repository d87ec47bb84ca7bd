// Stand-in for AvalonEdit's Selection (no registry here serves AvalonEdit): one plain range of the document.
namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The selected range of a text area.</summary>
public sealed class Selection
{
    internal Selection(int startOffset, int endOffset)
    {
        StartOffset = Math.Min(startOffset, endOffset);
        EndOffset = Math.Max(startOffset, endOffset);
    }

    internal static Selection Empty { get; } = new(0, 0);

    internal int StartOffset { get; }

    internal int EndOffset { get; }

    internal int Length => EndOffset - StartOffset;

    public bool IsEmpty => Length == 0;
}

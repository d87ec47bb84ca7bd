// Stand-in for AvalonEdit's FoldingSection (no registry here serves AvalonEdit): one collapsible range of
// the document and whether it is collapsed.
namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A range of the document that can be collapsed.</summary>
public sealed class FoldingSection
{
    internal FoldingSection(int startOffset, int endOffset)
    {
        StartOffset = startOffset;
        EndOffset = endOffset;
    }

    public int StartOffset { get; }

    public int EndOffset { get; }

    public bool IsFolded { get; set; }

    /// <summary>The text shown in place of the collapsed range.</summary>
    public string? Title { get; set; }

    public object? Tag { get; set; }
}

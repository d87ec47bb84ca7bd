// Stand-in for AvalonEdit's NewFolding (no registry here serves AvalonEdit): a range handed to
// FoldingManager.UpdateFoldings.
namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A folding to create or keep.</summary>
public class NewFolding
{
    public NewFolding(int start, int end)
    {
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; set; }

    public int EndOffset { get; set; }

    public string? Name { get; set; }

    /// <summary>Whether a newly created section starts collapsed.</summary>
    public bool DefaultClosed { get; set; }
}

namespace TalnoLor;

/// <summary>Where the caret, selection and scroll of one reopened file were, saved for the next session.</summary>
internal sealed class PersistedFileViewState
{
    public string NormalizedPath { get; set; } = "";
    public string DisplayPath { get; set; } = "";
    public int CaretOffset { get; set; }
    public int SelectionStart { get; set; }
    public int SelectionLength { get; set; }
    public double VerticalOffset { get; set; }
    public double HorizontalOffset { get; set; }
    public bool IsPinned { get; set; }
}

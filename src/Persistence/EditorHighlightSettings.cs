namespace TalnoLor;

/// <summary>The editor's syntax and diagnostic colours (as #RRGGBB) and the occurrence-highlight rule.</summary>
internal sealed class EditorHighlightSettings
{
    public string KeywordColor { get; set; } = "#569CD6";
    public string CommentColor { get; set; } = "#6A9955";
    public string StringColor { get; set; } = "#CE9178";
    public string NumberColor { get; set; } = "#B5CEA8";
    public string PreprocessorColor { get; set; } = "#C586C0";
    public string ErrorUnderlineColor { get; set; } = "#F14C4C";
    public string WarningUnderlineColor { get; set; } = "#CCA700";

    /// <summary>Only whole-word matches of the selected word are highlighted.</summary>
    public bool HighlightWholeWordsOnly { get; set; } = true;
}

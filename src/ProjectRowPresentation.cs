namespace TalnoLor;

/// <summary>
/// Everything the panel needs to draw one project row.
/// </summary>
internal sealed record ProjectRowPresentation(
    string PrimaryText,
    string? TypeText,
    string? DetailText,
    string? StatusGlyphKey,
    string? StatusLabel,
    ProjectRowState State,
    ProjectRowSeverity Severity,
    string ForegroundKey,
    string? Tooltip)
{
    /// <summary>The primary text, followed by the type text when there is one.</summary>
    public string DisplayLine => TypeText != null ? PrimaryText + " : " + TypeText : PrimaryText;
}

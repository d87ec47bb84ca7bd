/*
 * Holds the editor's persisted preferences with their first-run defaults; EditorSettingsService's
 * setters clamp and validate values before storing them here, and it fills Highlighting when a
 * loaded file left it null.
 */
namespace TalnoLor;

/// <summary>The editor's preferences, saved in the settings file.</summary>
internal sealed class EditorSettings
{
    public string FontFamily { get; set; } = "Consolas";
    public double FontSize { get; set; } = 13;
    public int IndentWidth { get; set; } = 4;
    public bool InsertSpacesInsteadOfTabs { get; set; } = true;
    public bool AutomaticIndentation { get; set; } = true;
    public bool ShowLineNumbers { get; set; } = true;
    public bool HighlightCurrentLine { get; set; } = true;
    public bool ShowWhitespace { get; set; }
    public bool WordWrap { get; set; }
    public bool EnableAutocomplete { get; set; } = true;
    public bool ShowCompletionSnippets { get; set; } = true;
    public bool AutomaticCompletion { get; set; } = true;
    public bool ShowDiagnosticUnderlines { get; set; } = true;
    public bool ShowFullLineDiagnosticHighlight { get; set; }
    public bool EnableLiveSyntaxCheck { get; set; }
    /// <summary>
    /// 800 ms lies inside the 200 to 5000 range that SetLiveSyntaxCheckDebounceMs clamps to; a
    /// value assigned directly is not clamped.
    /// </summary>
    public int LiveSyntaxCheckDebounceMs { get; set; } = 800;
    public bool RestoreTabsOnStartup { get; set; } = true;
    public EditorHighlightSettings Highlighting { get; set; } = new();
}

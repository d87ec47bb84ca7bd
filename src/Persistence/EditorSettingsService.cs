/*
 * Wraps one shared EditorSettings object: each setter clamps or validates its input and writes it
 * through Change, which then raises SettingsChanged with that same object. Colour setters go
 * through SetColor, which parses with EditorSettingsValidator and stores a normalised #RRGGBB
 * string, or does nothing for unparseable text. ApplyToEditor copies font, size, line numbers and
 * wrapping onto one TextEditor at call time, so a later change reaches an editor only when it is
 * applied again.
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit;

namespace TalnoLor;

/// <summary>
/// The one place editor preferences change: each setter validates the value, stores it in the settings and
/// raises <see cref="SettingsChanged"/>, and <see cref="ApplyToEditor"/> puts the current values on an editor.
/// </summary>
internal sealed class EditorSettingsService
{
    private const string FallbackFontFamily = "Consolas";

    public EditorSettingsService(EditorSettings settings)
    {
        // Keeps the caller's object, not a copy, so setters edit the instance passed in and the
        // caller sees each change.
        Current = settings;
        // A loaded file can leave Highlighting null; filling it here keeps
        // SetHighlightWholeWordsOnly, SetColor and ResetHighlighting from dereferencing null.
        Current.Highlighting ??= new EditorHighlightSettings();
    }

    public EditorSettings Current { get; }

    public event Action<EditorSettings>? SettingsChanged;

    /// <summary>
    /// NaN or infinity becomes 13, then the result is clamped to 8..48: 100 gives 48, 6 gives 8,
    /// 14.5 stays 14.5.
    /// </summary>
    public void SetFontSize(double size) => Change(() => Current.FontSize = Math.Clamp(double.IsFinite(size) ? size : 13, 8, 48));
    /// <summary>
    /// A blank name stores Consolas; otherwise the trimmed name is stored even if that font is not
    /// installed, because ApplyToEditor applies the fallback at display time.
    /// </summary>
    public void SetFontFamily(string family) => Change(() => Current.FontFamily = string.IsNullOrWhiteSpace(family) ? FallbackFontFamily : family.Trim());
    public void SetIndentWidth(int width) => Change(() => Current.IndentWidth = Math.Clamp(width, 1, 16));
    public void SetInsertSpacesInsteadOfTabs(bool value) => Change(() => Current.InsertSpacesInsteadOfTabs = value);
    public void SetAutomaticIndentation(bool value) => Change(() => Current.AutomaticIndentation = value);
    public void SetShowLineNumbers(bool value) => Change(() => Current.ShowLineNumbers = value);
    public void SetHighlightCurrentLine(bool value) => Change(() => Current.HighlightCurrentLine = value);
    public void SetShowWhitespace(bool value) => Change(() => Current.ShowWhitespace = value);
    public void SetWordWrap(bool value) => Change(() => Current.WordWrap = value);
    public void SetEnableAutocomplete(bool value) => Change(() => Current.EnableAutocomplete = value);
    public void SetShowCompletionSnippets(bool value) => Change(() => Current.ShowCompletionSnippets = value);
    public void SetAutomaticCompletion(bool value) => Change(() => Current.AutomaticCompletion = value);
    public void SetShowDiagnosticUnderlines(bool value) => Change(() => Current.ShowDiagnosticUnderlines = value);
    public void SetShowFullLineDiagnosticHighlight(bool value) => Change(() => Current.ShowFullLineDiagnosticHighlight = value);
    public void SetEnableLiveSyntaxCheck(bool value) => Change(() => Current.EnableLiveSyntaxCheck = value);
    public void SetLiveSyntaxCheckDebounceMs(int ms) => Change(() => Current.LiveSyntaxCheckDebounceMs = Math.Clamp(ms, 200, 5_000));
    public void SetRestoreTabsOnStartup(bool value) => Change(() => Current.RestoreTabsOnStartup = value);
    public void SetHighlightWholeWordsOnly(bool value) => Change(() => Current.Highlighting.HighlightWholeWordsOnly = value);

    public void SetKeywordColor(string hex) => SetColor(hex, (h, c) => h.KeywordColor = c);
    public void SetCommentColor(string hex) => SetColor(hex, (h, c) => h.CommentColor = c);
    public void SetStringColor(string hex) => SetColor(hex, (h, c) => h.StringColor = c);
    public void SetNumberColor(string hex) => SetColor(hex, (h, c) => h.NumberColor = c);
    public void SetPreprocessorColor(string hex) => SetColor(hex, (h, c) => h.PreprocessorColor = c);
    public void SetErrorUnderlineColor(string hex) => SetColor(hex, (h, c) => h.ErrorUnderlineColor = c);
    public void SetWarningUnderlineColor(string hex) => SetColor(hex, (h, c) => h.WarningUnderlineColor = c);

    /// <summary>Puts every colour back to its default; the whole-word rule is kept.</summary>
    public void ResetHighlighting() => Change(() =>
    {
        // Replacing the whole object resets all seven colours at once; the whole-word flag is read
        // first so it survives, e.g. false stays false.
        bool wholeWords = Current.Highlighting.HighlightWholeWordsOnly;
        Current.Highlighting = new EditorHighlightSettings { HighlightWholeWordsOnly = wholeWords };
    });

    /// <summary>Tells listeners the settings object was reset from outside (Settings, Reset).</summary>
    public void RaiseChangedForReset() => SettingsChanged?.Invoke(Current);

    /// <summary>Applies font, line numbers and wrapping to an editor; a font that is not installed falls back to Consolas.</summary>
    public void ApplyToEditor(TextEditor editor)
    {
        // Compares against each installed family's Source name, ignoring case; the stored
        // preference is not changed, so it is used again once that font is installed.
        bool installed = Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, Current.FontFamily, StringComparison.OrdinalIgnoreCase));
        editor.FontFamily = new FontFamily(installed ? Current.FontFamily : FallbackFontFamily);
        editor.FontSize = Current.FontSize;
        editor.ShowLineNumbers = Current.ShowLineNumbers;
        editor.WordWrap = Current.WordWrap;
    }

    private void SetColor(string hex, Action<EditorHighlightSettings, string> store)
    {
        // An unparseable value returns before Change, so nothing is stored and no event is raised.
        if (!EditorSettingsValidator.TryParseColor(hex, out var color)) return;
        // Alpha is dropped: "#80112233" parses to A=0x80, R=0x11, G=0x22, B=0x33 and is stored as
        // "#112233"; "abcdef" is stored as "#ABCDEF".
        Change(() => store(Current.Highlighting, $"#{color.R:X2}{color.G:X2}{color.B:X2}"));
    }

    private void Change(Action apply)
    {
        // The change is applied before the event so listeners read the new value; the event fires
        // even when the value did not change.
        apply();
        SettingsChanged?.Invoke(Current);
    }
}

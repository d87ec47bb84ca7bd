/*
 * Builds one static, ordered table of setting descriptors and answers lookups over it by section,
 * by scope and by id. Each descriptor pairs search and display text with two delegates: Read turns
 * the current value on a settings object into an invariant string, and ResetToDefault copies that
 * one value from a defaults object onto the live one. The table is built once by Build through the
 * static field initializer, each entry is frozen before the list is published, and the list order
 * is the display order every query keeps. Small helpers format numbers and booleans the same way
 * in every culture, and describe or copy grouped flag sets.
 */
using System.Globalization;

namespace TalnoLor.SettingsModel;

/// <summary>
/// Every configurable value RTLStation offers, as one table.
///
/// Descriptors are built once and frozen.
/// </summary>
internal static class SettingsCatalog
{
    /// <summary>
    /// Filled by Build during static initialization, before any query runs, so All, BySection,
    /// ForScope and ById all read this one shared list and never rebuild it. ById walks it front to
    /// back with an ordinal, case-sensitive compare, so "General.RestoreTabs" finds nothing, and if
    /// two entries ever shared an Id only the earlier one could be returned. An exception thrown
    /// while building would surface as a TypeInitializationException the first time the class is
    /// used.
    /// </summary>
    private static readonly List<SettingDescriptor> Entries = Build();

    /// <summary>Every descriptor, in display order.</summary>
    public static IReadOnlyList<SettingDescriptor> All => Entries;

    /// <summary>Descriptors for one search and display section, in display order.</summary>
    public static IEnumerable<SettingDescriptor> BySection(SettingsSection section)
        => Entries.Where(d => d.Section == section);

    /// <summary>Descriptors that store in one scope, in display order.</summary>
    public static IEnumerable<SettingDescriptor> ForScope(SettingsScope scope)
        => Entries.Where(d => d.Scope == scope);

    /// <summary>
    /// The descriptor for one id, or <c>null</c>.
    /// </summary>
    public static SettingDescriptor? ById(string id)
        => Entries.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Formats integers with the invariant culture, so a value such as 100000 is written as
    /// "100000" with no group separator in every locale. The overload is chosen at compile time
    /// from the declared type of the property passed in.
    /// </summary>
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The "R" round-trip format with the invariant culture writes a double so that it parses back
    /// to the same value and always uses a period, so 10.5 reads "10.5" even where the user's
    /// culture would write "10,5".
    /// </summary>
    private static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lowercase literals rather than bool.ToString, which would give "True" and "False". Every
    /// boolean a Read delegate produces, including each element of the combined flag strings below,
    /// uses this spelling.
    /// </summary>
    private static string B(bool value) => value ? "true" : "false";

    /// <summary>
    /// Adds descriptors in the order the settings UI lists them, with each Section's entries kept
    /// together in one run. BySection and ForScope rely on Where keeping this order, and nothing
    /// sorts the list afterwards, so a new entry's position here is its display position.
    /// </summary>
    private static List<SettingDescriptor> Build()
    {
        // Local list, published as Entries only after every descriptor in it has been frozen at
        // the end of this method.
        var list = new List<SettingDescriptor>();

        // ------------------------------------------------------------ General

        list.Add(new SettingDescriptor
        {
            Id = "general.restoreTabs",
            Label = "Reopen files from the last session",
            Description = "Reopens the files that were open when RTLStation last closed. When off, RTLStation starts with no files open - the list is still recorded, so turning this back on restores it.",
            Section = SettingsSection.General,
            Keywords = new[] { "restore", "tabs", "startup", "session", "reopen", "last" },
            ApplyTiming = SettingApplyTiming.NextLaunch,
            ConsumerReference = "Views/MainWindow.xaml.cs:RestoreLastOpenedFiles",
            Read = s => B(s.Editor.RestoreTabsOnStartup),
            ResetToDefault = (s, d) => s.Editor.RestoreTabsOnStartup = d.Editor.RestoreTabsOnStartup,
        });

        // Stored on the top-level settings object rather than under Editor, unlike the entry
        // above; the dotted Id and the Section are independent of where the value lives. Read
        // renders the flag through B, and ResetToDefault assigns only this one property from the
        // defaults object d to the live object s, leaving every other setting as it was. The
        // ToLowerInvariant keyword evaluates to the product name in lowercase, matching the
        // all-lowercase style of the other keywords.
        list.Add(new SettingDescriptor
        {
            Id = "general.reopenLastProject",
            Label = "Reopen the last project",
            Description = "Reopens the project that was open when RTLStation last closed, if the file still exists. The project is never modified by being reopened.",
            Section = SettingsSection.General,
            Keywords = new[] { "project", "startup", "reopen", "restore", "RTLStation".ToLowerInvariant() },
            ApplyTiming = SettingApplyTiming.NextLaunch,
            ConsumerReference = "Views/MainWindow.Project.cs:RestoreLastProject",
            Read = s => B(s.ReopenLastProject),
            ResetToDefault = (s, d) => s.ReopenLastProject = d.ReopenLastProject,
        });

        // Third and last of the General entries marked NextLaunch. Its delegates touch only the
        // RestorePanelLayout boolean, so a reset changes the flag and nothing of the saved layout
        // data itself.
        list.Add(new SettingDescriptor
        {
            Id = "general.restorePanelLayout",
            Label = "Restore the panel layout",
            Description = "Restores the right sidebar, the folder and project panels and the HDL File Structure panel to where they were. When off, RTLStation opens with the default layout. Your saved layout is kept either way, so turning this back on restores it.",
            Section = SettingsSection.General,
            Keywords = new[] { "layout", "panels", "sidebar", "window", "restore", "position" },
            ApplyTiming = SettingApplyTiming.NextLaunch,
            ConsumerReference = "Views/MainWindow.RightSidebar.cs:InitRightSidebar",
            Read = s => B(s.RestorePanelLayout),
            ResetToDefault = (s, d) => s.RestorePanelLayout = d.RestorePanelLayout,
        });

        // Unlike the three entries above, this one sets no ApplyTiming, so it carries whatever
        // default SettingDescriptor gives that property. Read passes the stored count through N
        // unchanged; the 5 to 50 range lives only in the description text, so a stored 12 reads
        // "12" and no bound is applied here.
        list.Add(new SettingDescriptor
        {
            Id = "general.recentFileCount",
            Label = "Recent files to remember",
            Description = "How many files the Recent Files menu keeps, between 5 and 50. Lowering it drops the oldest entries immediately. Only paths are stored - RTLStation never reads a recent file to build the menu.",
            Section = SettingsSection.General,
            Keywords = new[] { "recent", "history", "mru", "files", "count", "menu" },
            ConsumerReference = "Services/SettingsService.cs:AddRecentFile",
            Read = s => N(s.RecentFileCount),
            ResetToDefault = (s, d) => s.RecentFileCount = d.RecentFileCount,
        });

        // --------------------------------------------------------- Appearance

        list.Add(new SettingDescriptor
        {
            Id = "appearance.themeMode",
            Label = "Theme",
            Description = "Light, Dark, or System to follow the Windows app theme. RTLStation ships two complete colour sets with checked contrast; individual colours are not separately configurable, so no combination can become unreadable.",
            Section = SettingsSection.Appearance,
            Keywords = new[] { "theme", "dark", "light", "system", "colour", "color", "appearance" },
            ConsumerReference = "Views/MainWindow.Theme.cs:ApplyFullTheme",
            Read = s => s.ThemeMode,
            ResetToDefault = (s, d) => s.ThemeMode = d.ThemeMode,
        });

        // Read and reset act on the single top-level ReduceMotion flag. ConsumerReference is plain
        // path:member text; nothing in this catalog resolves it, so renaming that member leaves
        // the string stale without any build error.
        list.Add(new SettingDescriptor
        {
            Id = "appearance.reduceMotion",
            Label = "Reduce motion",
            Description = "Turns off the two animations RTLStation has: the toolbar's show/hide transition, and the Refresh icon spinning while a project refresh runs. Nothing is hidden or removed - the toolbar still shows and hides and the refresh still reports itself, they simply do so without motion.",
            Section = SettingsSection.Appearance,
            Keywords = new[] { "motion", "animation", "accessibility", "vestibular", "transition" },
            ConsumerReference = "Views/MainWindow.ToolbarVisibility.cs:AnimateToolbarHeight",
            Read = s => B(s.ReduceMotion),
            ResetToDefault = (s, d) => s.ReduceMotion = d.ReduceMotion,
        });

        // ------------------------------------------------------------ Editor

        list.Add(new SettingDescriptor
        {
            Id = "editor.fontFamily",
            Label = "Font family",
            Description = "The editor's typeface. A font that is not installed falls back to Consolas rather than to an unpredictable system substitute.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "font", "typeface", "family", "monospace", "consolas" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => s.Editor.FontFamily,
            ResetToDefault = (s, d) => s.Editor.FontFamily = d.Editor.FontFamily,
        });

        // FontSize goes through whichever N overload matches its declared type: an integer prints
        // as plain digits and a double through "R", so 13 and 13.5 give "13" and "13.5". The 8 to
        // 48 range appears only in the description; this descriptor reads and resets the value
        // without bounding it.
        list.Add(new SettingDescriptor
        {
            Id = "editor.fontSize",
            Label = "Font size",
            Description = "The editor's text size in points, between 8 and 48. Affects the editor only - panel and menu text is not scaled.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "font", "size", "zoom", "text", "points", "larger", "smaller" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => N(s.Editor.FontSize),
            ResetToDefault = (s, d) => s.Editor.FontSize = d.Editor.FontSize,
        });

        // Read from the Editor sub-object like the font entries. ResetToDefault restores only this
        // number, so insert-spaces and automatic indentation keep their current values after a
        // reset of indent width.
        list.Add(new SettingDescriptor
        {
            Id = "editor.indentWidth",
            Label = "Tab/indent width",
            Description = "How many columns one indent level occupies, between 1 and 16. This is the display width of a tab and the size of an inserted indent; it never rewrites indentation already in a file.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "tab", "size", "indent", "width", "columns", "spaces" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => N(s.Editor.IndentWidth),
            ResetToDefault = (s, d) => s.Editor.IndentWidth = d.Editor.IndentWidth,
        });

        // Shown next to indent width but stored as a separate flag on s.Editor; resetting either
        // one never resets the other.
        list.Add(new SettingDescriptor
        {
            Id = "editor.insertSpaces",
            Label = "Insert spaces instead of tabs",
            Description = "Inserts spaces when you press Tab. Existing tabs in a file are left exactly as they are - this affects what is typed from now on.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "spaces", "tabs", "indent", "soft tabs", "whitespace" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => B(s.Editor.InsertSpacesInsteadOfTabs),
            ResetToDefault = (s, d) => s.Editor.InsertSpacesInsteadOfTabs = d.Editor.InsertSpacesInsteadOfTabs,
        });

        // Several Editor entries name the same ConsumerReference, so that text is not unique and
        // is never a key; only Id is used for lookup by ById.
        list.Add(new SettingDescriptor
        {
            Id = "editor.automaticIndentation",
            Label = "Automatic indentation",
            Description = "Matches the previous line's indentation when you press Enter.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "auto", "indent", "enter", "newline", "smart" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => B(s.Editor.AutomaticIndentation),
            ResetToDefault = (s, d) => s.Editor.AutomaticIndentation = d.Editor.AutomaticIndentation,
        });

        // A plain margin flag, read from and reset on s.Editor like its neighbours, with B
        // producing "true" or "false".
        list.Add(new SettingDescriptor
        {
            Id = "editor.showLineNumbers",
            Label = "Show line numbers",
            Description = "Shows the line-number margin.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "line numbers", "gutter", "margin", "numbering" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => B(s.Editor.ShowLineNumbers),
            ResetToDefault = (s, d) => s.Editor.ShowLineNumbers = d.Editor.ShowLineNumbers,
        });

        // Names a different consumer from the margin flags around it even though the value also
        // lives on s.Editor, so the storage path says nothing about which code reacts to a change.
        list.Add(new SettingDescriptor
        {
            Id = "editor.highlightCurrentLine",
            Label = "Highlight the current line",
            Description = "Draws a background behind the line the caret is on.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "current line", "caret", "cursor", "highlight", "row" },
            ConsumerReference = "Views/MainWindow.EditorSettings.cs:OnEditorSettingsChanged",
            Read = s => B(s.Editor.HighlightCurrentLine),
            ResetToDefault = (s, d) => s.Editor.HighlightCurrentLine = d.Editor.HighlightCurrentLine,
        });

        // Only ShowWhitespace is read and reset; the delegates never touch document content,
        // consistent with a display-only flag.
        list.Add(new SettingDescriptor
        {
            Id = "editor.showWhitespace",
            Label = "Show whitespace",
            Description = "Draws markers for spaces, tabs and line endings. Display only - the file's whitespace is not changed.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "whitespace", "spaces", "tabs", "invisible", "markers", "eol" },
            ConsumerReference = "Services/EditorSettingsService.cs:ApplyToEditor",
            Read = s => B(s.Editor.ShowWhitespace),
            ResetToDefault = (s, d) => s.Editor.ShowWhitespace = d.Editor.ShowWhitespace,
        });

        // Listed in the Editor section but reads and resets EnableCodeFolding on the top-level
        // settings object, not s.Editor. Moving the property means changing both delegates, since
        // each names the path on its own.
        list.Add(new SettingDescriptor
        {
            Id = "editor.codeFolding",
            Label = "Code folding",
            Description = "Adds collapsible regions for blocks in the left margin. Folding is a view state: collapsing a region never edits the file and never affects undo.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "folding", "collapse", "regions", "outline", "fold", "expand" },
            ConsumerReference = "Views/MainWindow.Folding.cs:InstallFoldingManager",
            Read = s => B(s.EnableCodeFolding),
            ResetToDefault = (s, d) => s.EnableCodeFolding = d.EnableCodeFolding,
        });

        // Like code folding, stored top-level as EnableBracketMatching while shown under Editor.
        list.Add(new SettingDescriptor
        {
            Id = "editor.bracketMatching",
            Label = "Highlight matching brackets",
            Description = "Highlights the bracket, parenthesis or block keyword that pairs with the one at the caret.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "bracket", "brace", "parenthesis", "matching", "pair", "delimiter" },
            ConsumerReference = "Views/MainWindow.DelimiterMatching.cs:RefreshDelimiterMatch",
            Read = s => B(s.EnableBracketMatching),
            ResetToDefault = (s, d) => s.EnableBracketMatching = d.EnableBracketMatching,
        });

        // Top-level EnableOccurrenceHighlighting is a different value from the whole-word option
        // further down, which lives under Editor.Highlighting; each has its own descriptor and its
        // own reset.
        list.Add(new SettingDescriptor
        {
            Id = "editor.highlightOccurrences",
            Label = "Highlight occurrences of the selected word",
            Description = "Highlights other occurrences of the word you select. Reads only the open document - it never searches other files.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "occurrences", "selection", "highlight", "word", "matches", "same" },
            ConsumerReference = "Views/MainWindow.WordHighlighting.cs:RefreshWordHighlights",
            Read = s => B(s.EnableOccurrenceHighlighting),
            ResetToDefault = (s, d) => s.EnableOccurrenceHighlighting = d.EnableOccurrenceHighlighting,
        });

        // First of three completion entries. They are independent flags on s.Editor, so resetting
        // one leaves the other two as they were even though their descriptions describe them
        // working together.
        list.Add(new SettingDescriptor
        {
            Id = "editor.enableAutocomplete",
            Label = "Enable autocomplete",
            Description = "Show HDL completion suggestions in the editor. Off means no suggestions at all, including Ctrl+Space.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "autocomplete", "completion", "intellisense", "suggestions", "popup" },
            ConsumerReference = "Views/MainWindow.Completion.cs:HasCompletableTab",
            Read = s => B(s.Editor.EnableAutocomplete),
            ResetToDefault = (s, d) => s.Editor.EnableAutocomplete = d.Editor.EnableAutocomplete,
        });

        // Stored on s.Editor beside the other completion flags, but its ConsumerReference names a
        // completion provider rather than a window member.
        list.Add(new SettingDescriptor
        {
            Id = "editor.showCompletionSnippets",
            Label = "Show snippets",
            Description = "Include reusable HDL code snippets in completion results. Off still offers the keyword, without its multi-line template.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "snippet", "template", "completion", "always_ff", "boilerplate" },
            ConsumerReference = "Services/Completion/HdlKeywordCompletionProvider.cs:GetCompletionsAsync",
            Read = s => B(s.Editor.ShowCompletionSnippets),
            ResetToDefault = (s, d) => s.Editor.ShowCompletionSnippets = d.Editor.ShowCompletionSnippets,
        });

        // Separate from EnableAutocomplete; each delegate touches only AutomaticCompletion, so a
        // stored combination such as autocomplete off with automatic completion on is possible.
        list.Add(new SettingDescriptor
        {
            Id = "editor.automaticCompletion",
            Label = "Show completion automatically while typing",
            Description = "Open completion suggestions automatically as you type. Off leaves Ctrl+Space working whenever you ask for it.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "automatic", "typing", "completion", "popup", "as you type" },
            ConsumerReference = "Views/MainWindow.Completion.cs:ShouldAutoTrigger",
            Read = s => B(s.Editor.AutomaticCompletion),
            ResetToDefault = (s, d) => s.Editor.AutomaticCompletion = d.Editor.AutomaticCompletion,
        });

        // Underlines and the full-line tint below are two flags on s.Editor that share a consumer
        // with current-line highlighting; each is reset alone.
        list.Add(new SettingDescriptor
        {
            Id = "editor.showDiagnosticUnderlines",
            Label = "Show diagnostic underlines",
            Description = "Underlines the exact span a diagnostic refers to. The diagnostic is reported in the Problems panel either way.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "underline", "squiggle", "diagnostics", "errors", "warnings" },
            ConsumerReference = "Views/MainWindow.EditorSettings.cs:OnEditorSettingsChanged",
            Read = s => B(s.Editor.ShowDiagnosticUnderlines),
            ResetToDefault = (s, d) => s.Editor.ShowDiagnosticUnderlines = d.Editor.ShowDiagnosticUnderlines,
        });

        // The property is ShowFullLineDiagnosticHighlight while the Id ends in
        // showFullLineDiagnostic. Ids are hand-written strings, not derived from property names,
        // so ById must be given the Id exactly as written here.
        list.Add(new SettingDescriptor
        {
            Id = "editor.showFullLineDiagnostic",
            Label = "Show full-line diagnostic highlighting",
            Description = "Tints the whole line containing a diagnostic, not just the span.",
            Section = SettingsSection.Editor,
            Keywords = new[] { "full line", "diagnostic", "highlight", "row", "background" },
            ConsumerReference = "Views/MainWindow.EditorSettings.cs:OnEditorSettingsChanged",
            Read = s => B(s.Editor.ShowFullLineDiagnosticHighlight),
            ResetToDefault = (s, d) => s.Editor.ShowFullLineDiagnosticHighlight = d.Editor.ShowFullLineDiagnosticHighlight,
        });

        // The only entry that reaches through Editor.Highlighting. Both delegates dereference that
        // chain on the live object and on the defaults alike, so each needs a non-null
        // Highlighting object or the call throws a NullReferenceException.
        list.Add(new SettingDescriptor
        {
            Id = "editor.highlightWholeWordsOnly",
            Label = "Highlight All Occurrences matches whole words only",
            Description = "Requires a full-word match before an occurrence is highlighted, so selecting \"clk\" does not light up every \"clk_div\".",
            Section = SettingsSection.Editor,
            Keywords = new[] { "whole word", "occurrences", "highlight", "partial", "substring" },
            ConsumerReference = "Views/MainWindow.Highlights.cs:HighlightAllOccurrences",
            Read = s => B(s.Editor.Highlighting.HighlightWholeWordsOnly),
            ResetToDefault = (s, d) => s.Editor.Highlighting.HighlightWholeWordsOnly = d.Editor.Highlighting.HighlightWholeWordsOnly,
        });

        // ----------------------------------------------------------- Analysis

        list.Add(new SettingDescriptor
        {
            Id = "analysis.liveCheck",
            Label = "Check syntax while typing",
            Description = "Re-checks the active file after you stop typing. PERFORMANCE: each check parses the whole file, so on a very large file the delay below matters. Off by default; Check File (F7) always works regardless.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "live", "typing", "background", "check", "as you type", "realtime" },
            ConsumerReference = "Views/MainWindow.Editor.cs:Editor_TextChanged",
            Read = s => B(s.Editor.EnableLiveSyntaxCheck),
            ResetToDefault = (s, d) => s.Editor.EnableLiveSyntaxCheck = d.Editor.EnableLiveSyntaxCheck,
        });

        // Read passes the debounce through N, so 750 becomes "750". The 200 to 5000 ms bound in
        // the description is not applied by this descriptor, which reads and resets the stored
        // number as it is.
        list.Add(new SettingDescriptor
        {
            Id = "analysis.liveCheckDebounceMs",
            Label = "Check delay while typing",
            Description = "How long typing must pause before a live check starts, between 200 and 5000 ms. PERFORMANCE: the lower bound is deliberate - a zero or near-zero delay would start a new parse on almost every keystroke and leave the analysis permanently behind the document.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "delay", "debounce", "typing", "interval", "throttle", "milliseconds" },
            ConsumerReference = "Views/MainWindow.SyntaxErrors.cs:InitSyntaxErrorSystem",
            Read = s => N(s.Editor.LiveSyntaxCheckDebounceMs),
            ResetToDefault = (s, d) => s.Editor.LiveSyntaxCheckDebounceMs = d.Editor.LiveSyntaxCheckDebounceMs,
        });

        // Top-level RevealProblemsOnError, with no ApplyTiming set, unlike the three Analysis
        // entries that follow it.
        list.Add(new SettingDescriptor
        {
            Id = "analysis.revealProblemsOnError",
            Label = "Open Problems when a check finds something",
            Description = "Reveals the Problems panel after a check that produced errors or warnings. Only the panel is affected - every diagnostic is recorded and shown in the editor either way, so turning this off hides no finding.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "problems", "reveal", "focus", "panel", "auto", "open", "errors" },
            ConsumerReference = "Views/MainWindow.SyntaxErrors.cs:RevealProblemsPanelIfEnabled",
            Read = s => B(s.RevealProblemsOnError),
            ResetToDefault = (s, d) => s.RevealProblemsOnError = d.RevealProblemsOnError,
        });

        // First of three entries marked NextAnalysis; all three name the same factory member as
        // their consumer, each reading and resetting a different top-level flag.
        list.Add(new SettingDescriptor
        {
            Id = "analysis.vhdlStructuralCheck",
            Label = "Enable VHDL structural checking",
            Description = "Runs the limited structural check - string, bracket and keyword balance - on .vhd and .vhdl files. RTLStation has no VHDL parser, so turn this off if the check reports errors on VHDL it cannot model. Verilog and SystemVerilog checking and all editing features are unaffected.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "vhdl", "structural", "check", "entity", "architecture", "heuristic" },
            ApplyTiming = SettingApplyTiming.NextAnalysis,
            ConsumerReference = "Services/Analysis/AnalysisPolicyFactory.cs:Create",
            Read = s => B(s.EnableVhdlStructuralCheck),
            ResetToDefault = (s, d) => s.EnableVhdlStructuralCheck = d.EnableVhdlStructuralCheck,
        });

        // Read and reset act only on AnalyzeFilesOutsideActiveDesign. The top module that decides
        // what lies outside is the separate project.topModule entry, which has no delegates here,
        // so resetting this flag never touches the top module.
        list.Add(new SettingDescriptor
        {
            Id = "analysis.outsideActiveDesign",
            Label = "Analyze files outside the active design",
            Description = "Checks every project file, including the ones listed under \"Not in Active Design\". Off by default, so a project check reads the files reachable from the top module, the test, supported, header and library files, and whatever those depend on - the remaining files are left out of the analysis itself, not hidden afterwards, so RTLStation does no work on them. Files in the active design are checked the same way either way, and with no top module selected nothing is excluded.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "active", "design", "scope", "inactive", "unused", "project", "hierarchy", "top" },
            ApplyTiming = SettingApplyTiming.NextAnalysis,
            ConsumerReference = "Services/Analysis/AnalysisPolicyFactory.cs:Create",
            Read = s => B(s.AnalyzeFilesOutsideActiveDesign),
            ResetToDefault = (s, d) => s.AnalyzeFilesOutsideActiveDesign = d.AnalyzeFilesOutsideActiveDesign,
        });

        // A reset copies whatever default flag d holds; the "On by default" wording is description
        // text only, so the actual default is the value stored in the defaults object passed as d.
        list.Add(new SettingDescriptor
        {
            Id = "analysis.ignoreIpComponentDiagnostics",
            Label = "Ignore errors and warnings inside IP components",
            Description = "Treats a module marked as an IP Component as a black box, so a vendor, generated or externally maintained module produces no errors or warnings from its internals. On by default. Only the module's interface - its parameters and ports - is read; its implementation is not analysed, so it appears in the hierarchy without children. Problems in your own RTL that involve it - a bad connection, a missing module, an instantiation error - are always reported. Applies to Check Project and the project hierarchy; the Console summary names how many IP components were analysed this way.",
            Section = SettingsSection.Analysis,
            Keywords = new[] { "ip", "component", "vendor", "black box", "suppress", "ignore", "hide", "diagnostics", "external" },
            ApplyTiming = SettingApplyTiming.NextAnalysis,
            ConsumerReference = "Services/Analysis/AnalysisPolicyFactory.cs:Create",
            Read = s => B(s.IgnoreIpComponentDiagnostics),
            ResetToDefault = (s, d) => s.IgnoreIpComponentDiagnostics = d.IgnoreIpComponentDiagnostics,
        });

        // ----------------------------------------------------------- Problems

        list.Add(new SettingDescriptor
        {
            Id = "problems.exportIncludeIgnored",
            Label = "Include ignored diagnostics in exports",
            Description = "Includes suppressed diagnostics when you export a report. The choice is recorded inside the exported file either way, and exporting never changes what the panel shows.",
            Section = SettingsSection.Problems,
            Keywords = new[] { "export", "ignored", "suppressed", "report", "json", "sarif" },
            ConsumerReference = "Views/MainWindow.ProblemsExport.cs:ExportDiagnostics",
            Read = s => B(s.ProblemsExportIncludeIgnored),
            ResetToDefault = (s, d) => s.ProblemsExportIncludeIgnored = d.ProblemsExportIncludeIgnored,
        });

        // ------------------------------------------------------------- Panels

        list.Add(new SettingDescriptor
        {
            Id = "panels.folderFollowsActiveFile",
            Label = "Folder panel follows the active file",
            Description = "Selects and reveals the active file in the Folder panel as you switch tabs. Selection only - no folder is expanded that was not already on the path to the file.",
            Section = SettingsSection.Panels,
            Keywords = new[] { "folder", "follow", "sync", "active", "reveal", "track", "editor" },
            ConsumerReference = "Views/MainWindow.FolderTree.cs:SyncFolderTreeSelectionToActiveTab",
            Read = s => B(s.FolderPanelFollowsActiveFile),
            ResetToDefault = (s, d) => s.FolderPanelFollowsActiveFile = d.FolderPanelFollowsActiveFile,
        });

        // RailFocusOnOpen is one top-level flag; a single stored value governs focus for every
        // panel opened from the rail.
        list.Add(new SettingDescriptor
        {
            Id = "panels.railFocusOnOpen",
            Label = "Move focus into a panel opened from the rail",
            Description = "Puts the keyboard focus inside a panel when you open it by clicking the activity rail. The keyboard shortcuts always move focus regardless of this setting, so the rail stays fully usable from the keyboard.",
            Section = SettingsSection.Panels,
            Keywords = new[] { "focus", "rail", "activity", "keyboard", "panel", "open" },
            ConsumerReference = "Views/MainWindow.LeftWorkspaceLayout.cs:FolderRailItem_Click",
            Read = s => B(s.RailFocusOnOpen),
            ResetToDefault = (s, d) => s.RailFocusOnOpen = d.RailFocusOnOpen,
        });

        // InspectorFollowsSelection is a plain boolean. Pinning is not part of this descriptor, so
        // resetting the flag assigns only the flag and changes no pin state.
        list.Add(new SettingDescriptor
        {
            Id = "panels.inspectorFollowsSelection",
            Label = "Design Inspector follows the caret",
            Description = "Updates the Design Inspector as you move the caret. PERFORMANCE: this reads the analysis that already ran and never starts a new one. Pinning the Inspector suspends following for as long as it is pinned.",
            Section = SettingsSection.Panels,
            Keywords = new[] { "inspector", "follow", "caret", "cursor", "selection", "sync", "design" },
            ConsumerReference = "Views/MainWindow.DesignInspector.cs:SyncDesignInspectorToCaret",
            Read = s => B(s.InspectorFollowsSelection),
            ResetToDefault = (s, d) => s.InspectorFollowsSelection = d.InspectorFollowsSelection,
        });

        // The Id says structureFollowsEditorCursor while the property is
        // StructurePanelFollowsEditorCursor, another case where Id and property name differ and
        // must not be derived from each other.
        list.Add(new SettingDescriptor
        {
            Id = "panels.structureFollowsEditorCursor",
            Label = "HDL File Structure follows the editor cursor",
            Description = "Selects and reveals the construct around the caret as you move through an HDL file - the always block, initial block, task, function, generate region or module containing it. PERFORMANCE: this reads the outline the last check already produced and never starts a new one. Reveal Current Location on the panel header works whether this is on or off.",
            Section = SettingsSection.Panels,
            Keywords = new[] { "structure", "outline", "follow", "cursor", "caret", "sync", "reveal", "track", "always", "block" },
            ConsumerReference = "Views/MainWindow.StructureCommands.cs:SyncStructureToCaret",
            Read = s => B(s.StructurePanelFollowsEditorCursor),
            ResetToDefault = (s, d) => s.StructurePanelFollowsEditorCursor = d.StructurePanelFollowsEditorCursor,
        });

        // Read returns InspectorDefaultTab directly with no formatting, so the stored value
        // already is the string the delegate must produce; an empty or unrecognised tab name is
        // passed through unchanged.
        list.Add(new SettingDescriptor
        {
            Id = "panels.inspectorDefaultTab",
            Label = "Design Inspector tab to open first",
            Description = "Which Inspector tab is selected when the panel first opens. A tab that a future version removes falls back to Overview.",
            Section = SettingsSection.Panels,
            Keywords = new[] { "inspector", "tab", "default", "overview", "connectivity", "references", "trace" },
            ConsumerReference = "Views/MainWindow.DesignInspector.cs:InitDesignInspector",
            Read = s => s.InspectorDefaultTab,
            ResetToDefault = (s, d) => s.InspectorDefaultTab = d.InspectorDefaultTab,
        });

        // ------------------------------------------------------------ Console

        list.Add(new SettingDescriptor
        {
            Id = "console.wordWrap",
            Label = "Wrap console text",
            Description = "Wraps long console lines instead of scrolling sideways.",
            Section = SettingsSection.Console,
            Keywords = new[] { "console", "wrap", "output", "lines", "horizontal" },
            ConsumerReference = "Views/MainWindow.Console.cs:ApplyConsoleWordWrap",
            Read = s => B(s.ConsoleWordWrap),
            ResetToDefault = (s, d) => s.ConsoleWordWrap = d.ConsoleWordWrap,
        });

        // The widest range in the catalog, up to 100000; N writes such a value as "100000" with no
        // separators, so the string form never depends on the user's locale.
        list.Add(new SettingDescriptor
        {
            Id = "console.maxEntries",
            Label = "Console entries to keep",
            Description = "How much console history is retained, between 200 and 100000 entries. PERFORMANCE AND MEMORY: when the limit is reached the oldest entries are dropped first and the Console says how many. Lowering it takes effect immediately. The limit is a count, not a size - entries with long attached details cost more.",
            Section = SettingsSection.Console,
            Keywords = new[] { "console", "history", "retention", "entries", "buffer", "limit", "memory" },
            ConsumerReference = "Views/MainWindow.Console.cs:OnConsoleMaxEntriesSettingChanged",
            Read = s => N(s.ConsoleMaxEntries),
            ResetToDefault = (s, d) => s.ConsoleMaxEntries = d.ConsoleMaxEntries,
        });

        // ConsoleAutoScroll is a single top-level flag, rendered by B like the other console
        // toggles.
        list.Add(new SettingDescriptor
        {
            Id = "console.autoScroll",
            Label = "Follow the newest console entry",
            Description = "Scrolls the Console to each new entry. Pausing this stops the VIEW from moving; entries keep being collected and stored either way.",
            Section = SettingsSection.Console,
            Keywords = new[] { "console", "scroll", "follow", "tail", "auto", "newest", "bottom" },
            ConsumerReference = "Views/MainWindow.Console.cs:InitConsole",
            Read = s => B(s.ConsoleAutoScroll),
            ResetToDefault = (s, d) => s.ConsoleAutoScroll = d.ConsoleAutoScroll,
        });

        // Timestamp visibility is a display flag; the delegate assigns nothing but
        // ConsoleShowTimestamps, so a reset leaves stored console entries untouched.
        list.Add(new SettingDescriptor
        {
            Id = "console.showTimestamps",
            Label = "Show console timestamps",
            Description = "Shows the time beside each console entry. Display only - every stored entry keeps its timestamp, and an exported log always includes it.",
            Section = SettingsSection.Console,
            Keywords = new[] { "console", "timestamp", "time", "clock", "date", "when" },
            ConsumerReference = "Views/MainWindow.Console.cs:ApplyConsoleTimestampVisibility",
            Read = s => B(s.ConsoleShowTimestamps),
            ResetToDefault = (s, d) => s.ConsoleShowTimestamps = d.ConsoleShowTimestamps,
        });

        // ----------------------------------------------------------- Recovery

        // WARNING: RecoveryEnabled controls crash recovery. Switching it off
        // means unsaved edits are lost if RTLStation or the machine stops
        // unexpectedly, so the label and the description both say so.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.enabled",
            Label = "Enable crash recovery",
            Description = "DATA SAFETY: crash recovery keeps a private copy of unsaved edits so they can be offered back if RTLStation or the machine stops unexpectedly. Turning this OFF means unsaved work is lost in that case. It does not affect Save, and it does not delete snapshots that already exist.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "autosave", "crash", "backup", "unsaved", "snapshot", "restore" },
            ConsumerReference = "Views/MainWindow.Recovery.cs:InitializeDocumentRecovery",
            Read = s => B(s.RecoveryEnabled),
            ResetToDefault = (s, d) => s.RecoveryEnabled = d.RecoveryEnabled,
        });

        // First of six recovery numbers that all name the same mapper as consumer. Each descriptor
        // still reads and resets exactly one property, so any rule that relates two of them is not
        // applied here.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.idleDelaySeconds",
            Label = "Snapshot after typing pauses for",
            Description = "Seconds of inactivity before unsaved edits are captured, between 1 and 60. A shorter delay narrows the window of unprotected work; a longer one writes to disk less often. Zero is not offered - it would write a snapshot on effectively every keystroke.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "idle", "delay", "seconds", "autosave", "interval", "debounce" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryIdleDelaySeconds),
            ResetToDefault = (s, d) => s.RecoveryIdleDelaySeconds = d.RecoveryIdleDelaySeconds,
        });

        // The description asks for this ceiling to exceed the idle delay, but ResetToDefault
        // copies only this property. If the default ceiling were 30 and the idle delay currently
        // 45, resetting this entry alone would store 30 against 45; this descriptor does nothing
        // to keep the two in order.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.maxIntervalSeconds",
            Label = "Snapshot at least every",
            Description = "Seconds of continuous editing after which a snapshot is written even though you have not paused, between 10 and 600. This is what protects a long uninterrupted editing session. It must be longer than the idle delay above, and is raised automatically if it is not.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "interval", "ceiling", "continuous", "maximum", "seconds" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryMaxIntervalSeconds),
            ResetToDefault = (s, d) => s.RecoveryMaxIntervalSeconds = d.RecoveryMaxIntervalSeconds,
        });

        // RecoveryMaxEntryCount goes through N; the 10 to 1000 range is text in the description
        // only.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.maxEntryCount",
            Label = "Recovery entries to keep",
            Description = "How many recovered documents are retained, between 10 and 1000. The oldest are removed first once the limit is reached.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "count", "entries", "retention", "keep", "limit" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryMaxEntryCount),
            ResetToDefault = (s, d) => s.RecoveryMaxEntryCount = d.RecoveryMaxEntryCount,
        });

        // Days formatted by N; a stored 0 or 400 would still read "0" or "400", since the catalog
        // applies no bound to the value it reports.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.maxAgeDays",
            Label = "Keep recovery entries for",
            Description = "Days a recovery entry is retained before it is cleaned up, between 1 and 365. An entry that is still needed after this long is one you would no longer recognise.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "age", "days", "expiry", "retention", "cleanup", "old" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryMaxAgeDays),
            ResetToDefault = (s, d) => s.RecoveryMaxAgeDays = d.RecoveryMaxAgeDays,
        });

        // Total budget and per-snapshot size are separate properties with separate resets. If the
        // snapshot limit were 100 and this budget were reset to a default of 25, the stored
        // snapshot limit would exceed the budget until something else adjusts it.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.maxTotalMegabytes",
            Label = "Maximum recovery storage",
            Description = "Total size budget for the recovery folder in megabytes, between 25 and 4000. When the budget is reached the oldest entries are pruned. This is private application data in your user profile, never in your project.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "storage", "size", "megabytes", "disk", "quota", "budget" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryMaxTotalMegabytes),
            ResetToDefault = (s, d) => s.RecoveryMaxTotalMegabytes = d.RecoveryMaxTotalMegabytes,
        });

        // The rule that a snapshot can never exceed the total budget spans two descriptors;
        // nothing in this entry compares RecoveryMaxSnapshotMegabytes with
        // RecoveryMaxTotalMegabytes.
        list.Add(new SettingDescriptor
        {
            Id = "recovery.maxSnapshotMegabytes",
            Label = "Largest file to snapshot",
            Description = "The biggest single document that will be captured, in megabytes, between 1 and 200. A larger file is not snapshotted; it shows a persistent no-crash-recovery notice in the status bar and a Console warning, so one very large file cannot consume the whole budget or look protected when it is not. It can never exceed the total budget above.",
            Section = SettingsSection.Recovery,
            Keywords = new[] { "recovery", "snapshot", "size", "large", "file", "megabytes", "skip" },
            ConsumerReference = "Services/Settings/RecoverySettingsMapper.cs:ToLimits",
            Read = s => N(s.RecoveryMaxSnapshotMegabytes),
            ResetToDefault = (s, d) => s.RecoveryMaxSnapshotMegabytes = d.RecoveryMaxSnapshotMegabytes,
        });

        // -------------------------------------------------- HDL File Structure

        // Organization mode and the visible category set. ResetToDefault
        // copies just this group, never the whole HdlFileStructureSettings
        // object.
        list.Add(new SettingDescriptor
        {
            Id = "hdlStructure.organizationMode",
            Label = "Organization",
            Description = "Whether the outline follows the order of the source file or groups declarations by category. Display only - the analysis is identical.",
            Section = SettingsSection.HdlStructure,
            Keywords = new[] { "structure", "outline", "order", "group", "category", "organisation" },
            ConsumerReference = "HdlEngine/FileStructure/HdlOutlineViewProjection.cs:Project",
            Read = s => s.HdlFileStructure.OrganizationMode,
            ResetToDefault = (s, d) => s.HdlFileStructure.OrganizationMode = d.HdlFileStructure.OrganizationMode,
        });

        // Reads ShowEmptyCategories from the HdlFileStructure sub-object and has its own reset,
        // separate from the visible-category group that follows.
        list.Add(new SettingDescriptor
        {
            Id = "hdlStructure.showEmptyCategories",
            Label = "Show categories with nothing in them",
            Description = "Keeps a visible category in the outline even when the file has nothing in it, so its absence is stated rather than silent.",
            Section = SettingsSection.HdlStructure,
            Keywords = new[] { "structure", "empty", "categories", "none", "placeholder", "outline" },
            ConsumerReference = "HdlEngine/FileStructure/HdlOutlineViewProjection.cs:Project",
            Read = s => B(s.HdlFileStructure.ShowEmptyCategories),
            ResetToDefault = (s, d) => s.HdlFileStructure.ShowEmptyCategories = d.HdlFileStructure.ShowEmptyCategories,
        });

        // One descriptor covers thirteen Show flags. Read joins them through
        // DescribeVisibleCategories into one comma-separated string, and ResetToDefault copies all
        // thirteen at once. The copy helper takes the defaults first and the live object second,
        // the reverse of the lambda's (s, d) parameter order.
        list.Add(new SettingDescriptor
        {
            Id = "hdlStructure.visibleCategories",
            Label = "Visible categories",
            Description = "Which kinds of declaration the outline lists. Display only - hiding a category never affects analysis or diagnostics. At least one category always remains visible.",
            Section = SettingsSection.HdlStructure,
            Keywords = new[] { "structure", "categories", "visible", "ports", "signals", "filter", "show" },
            ConsumerReference = "HdlEngine/FileStructure/HdlStructureCategories.cs:IsVisible",
            Read = s => DescribeVisibleCategories(s.HdlFileStructure),
            ResetToDefault = (s, d) => CopyVisibleCategories(d.HdlFileStructure, s.HdlFileStructure),
        });

        // Read joins the order with commas, so a list of A then B reads "A,B" and an empty list
        // reads "". The reset copies the default entries into a new List, so the live settings
        // never share the defaults' list object and a later reorder cannot alter the defaults.
        list.Add(new SettingDescriptor
        {
            Id = "hdlStructure.categoryOrder",
            Label = "Category order",
            Description = "The order grouped categories appear in. Applies only when the outline is grouped by category.",
            Section = SettingsSection.HdlStructure,
            Keywords = new[] { "structure", "order", "sequence", "arrange", "move", "categories" },
            ConsumerReference = "HdlEngine/FileStructure/HdlOutlineCategoryOrder.cs:Resolve",
            Read = s => string.Join(",", s.HdlFileStructure.CategoryOrder),
            ResetToDefault = (s, d) => s.HdlFileStructure.CategoryOrder = new List<string>(d.HdlFileStructure.CategoryOrder),
        });

        // ---------------------------------------------------------- Code header

        list.Add(new SettingDescriptor
        {
            Id = "codeHeader.companyName",
            Label = "Company name",
            Description = "The company or organization written into a generated code header and its copyright line. When empty, the header names this setting as the place to configure it rather than inventing an owner.",
            Section = SettingsSection.CodeHeader,
            Keywords = new[] { "company", "organization", "copyright", "header", "owner" },
            ConsumerReference = "Services/Editor/CodeHeaderBuilder.cs:Build",
            Read = s => s.CodeHeaderCompanyName,
            ResetToDefault = (s, d) => s.CodeHeaderCompanyName = d.CodeHeaderCompanyName,
        });

        // Returned as stored, so an empty name reads as an empty string; the reset assigns the
        // default string from d, which is safe to share because strings are immutable.
        list.Add(new SettingDescriptor
        {
            Id = "codeHeader.projectName",
            Label = "Project name",
            Description = "The project name written into a generated code header. It labels the header only and is independent of any open RTLStation project file, so one configured name serves every file you sign.",
            Section = SettingsSection.CodeHeader,
            Keywords = new[] { "project", "name", "header", "title", "design" },
            ConsumerReference = "Services/Editor/CodeHeaderBuilder.cs:Build",
            Read = s => s.CodeHeaderProjectName,
            ResetToDefault = (s, d) => s.CodeHeaderProjectName = d.CodeHeaderProjectName,
        });

        // Author, like the company and project names, is a top-level string passed through Read
        // without any conversion.
        list.Add(new SettingDescriptor
        {
            Id = "codeHeader.author",
            Label = "Author or team name",
            Description = "Who a generated code header credits, in its Author line and in the initial version-history row. An engineer's name or a team name both fit; when empty the header asks for one to be configured.",
            Section = SettingsSection.CodeHeader,
            Keywords = new[] { "author", "team", "engineer", "header", "signature" },
            ConsumerReference = "Services/Editor/CodeHeaderBuilder.cs:Build",
            Read = s => s.CodeHeaderAuthor,
            ResetToDefault = (s, d) => s.CodeHeaderAuthor = d.CodeHeaderAuthor,
        });

        // -------------------------------------------------------- Documentation

        list.Add(new SettingDescriptor
        {
            Id = "documentation.outputFolder",
            Label = "Output folder",
            Description = "Where generated documentation files and exported state machine diagrams are written. When empty, each file is written next to the HDL source it documents. A configured folder is created if it does not exist yet.",
            Section = SettingsSection.Documentation,
            Keywords = new[] { "documentation", "output", "folder", "directory", "path", "export" },
            ConsumerReference = "Views/MainWindow.Documentation.cs:GenerateDocumentationCommand",
            Read = s => s.Documentation.OutputFolder,
            ResetToDefault = (s, d) => s.Documentation.OutputFolder = d.Documentation.OutputFolder,
        });

        // Format is returned as stored, like OutputFolder above. Both live on s.Documentation
        // beside the section flags but have their own descriptors, so neither is touched when the
        // contents group is reset.
        list.Add(new SettingDescriptor
        {
            Id = "documentation.format",
            Label = "Documentation type",
            Description = "Whether the generator writes Markdown (.md) or a standalone HTML page (.html). Both carry the same engineering information; only the presentation differs.",
            Section = SettingsSection.Documentation,
            Keywords = new[] { "documentation", "format", "markdown", "html", "type" },
            ConsumerReference = "Views/MainWindow.Documentation.cs:GenerateDocumentationCommand",
            Read = s => s.Documentation.Format,
            ResetToDefault = (s, d) => s.Documentation.Format = d.Documentation.Format,
        });

        // Ten Include flags share one descriptor: Read joins them through
        // DescribeDocumentationSections, and ResetToDefault copies the same ten from d to s, again
        // with the defaults passed first.
        list.Add(new SettingDescriptor
        {
            Id = "documentation.sections",
            Label = "Documentation contents",
            Description = "Which sections a generated document includes - overview, ports, parameters, signals, state machines, types, instances, functions and imports. Every section reports analysis results only, so all are on by default.",
            Section = SettingsSection.Documentation,
            Keywords = new[] { "documentation", "sections", "contents", "ports", "parameters", "include" },
            ConsumerReference = "Views/MainWindow.Documentation.cs:GenerateDocumentationCommand",
            Read = s => DescribeDocumentationSections(s.Documentation),
            ResetToDefault = (s, d) => CopyDocumentationSections(d.Documentation, s.Documentation),
        });

        // ------------------------------------------------------------- Project

        list.Add(new SettingDescriptor
        {
            Id = "project.topModule",
            Label = "Top module",
            Description = "The module the project treats as its root. It decides which modules count as reachable, so an unset or stale top module changes what project-wide analysis reports. Stored in the project file.",
            Section = SettingsSection.Project,
            Keywords = new[] { "top", "module", "root", "toplevel", "top-level", "entry", "hierarchy" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildTopModuleBlock",
        });

        // Like every Project entry, this sets no Read and no ResetToDefault, so the descriptor
        // carries only its text, keywords and ConsumerReference. Project is the only section whose
        // entries lack those delegates; every other entry in this list sets both.
        list.Add(new SettingDescriptor
        {
            Id = "project.includeDirectories",
            Label = "Include directories",
            Description = "Where the preprocessor looks to resolve an include directive. A missing directory makes every file that includes through it fail to resolve. Stored in the project file, so the whole team shares one search path.",
            Section = SettingsSection.Project,
            Keywords = new[] { "include", "directories", "search path", "incdir", "headers", "svh" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildIncludeDirectoriesBlock",
        });

        // For each Project entry the ConsumerReference names a block builder in the settings
        // window, not a member that consumes the value.
        list.Add(new SettingDescriptor
        {
            Id = "project.fileOverrides",
            Label = "Project files",
            Description = "Per-file language overrides and the test-file flag. An override changes which parser reads a file; marking a file as a test file keeps it out of the synthesizable design. Stored in the project file.",
            Section = SettingsSection.Project,
            Keywords = new[] { "files", "language", "override", "testbench", "test file", "exclude" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildProjectFilesBlock",
        });

        // No delegates and no ApplyTiming; like the other Project entries, it supplies only
        // display and search fields to the table.
        list.Add(new SettingDescriptor
        {
            Id = "project.notes",
            Label = "Project notes",
            Description = "Free text kept with the project. RTLStation never interprets it and no analysis reads it; it travels with the project file so it reaches whoever opens the project next.",
            Section = SettingsSection.Project,
            Keywords = new[] { "notes", "comment", "description", "readme", "memo" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildNotesBlock",
        });

        // Has more keywords than most entries and shares suppress, ignore and diagnostics with the
        // IP component entry under Analysis.
        list.Add(new SettingDescriptor
        {
            Id = "project.diagnosticSuppressions",
            Label = "Diagnostic suppressions",
            Description = "Rules hidden for the whole project, a folder or one file, with a Remove for each. Suppression only hides diagnostics; analysis still runs. Stored in the project file, so the whole team shares them.",
            Section = SettingsSection.Project,
            Keywords = new[] { "suppress", "suppression", "ignore", "ignored", "rule", "folder", "diagnostics", "warning" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildDiagnosticSuppressionsBlock",
        });

        // Sets no ApplyTiming, Read or ResetToDefault; only the text fields and ConsumerReference
        // describe this value.
        list.Add(new SettingDescriptor
        {
            Id = "project.refreshAfterChanges",
            Label = "Automatically refresh project after changes",
            Description = "Reconstructs the project hierarchy in the background after a project file is saved, added, removed, renamed or deleted, or a project setting changes. Off: the change is saved and the Refresh icon turns orange until you refresh by hand. A project that has never set this inherits the application's value. Stored in the project file.",
            Section = SettingsSection.Project,
            Keywords = new[] { "refresh", "project", "automatic", "rebuild", "hierarchy", "stale", "manual", "save" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildRefreshAfterChangesBlock",
        });

        // Added last, so it is the final entry in All and in BySection for Project.
        list.Add(new SettingDescriptor
        {
            Id = "project.workspaceCache",
            Label = "Fast workspace index",
            Description = "Builds the Project panel's hierarchy from a per-file declaration index and keeps that index in a cache on this computer, so an unchanged file is not parsed again and the project opens from the cache while the files are verified in the background. Off: every refresh parses and fully checks every member, still in the background. The cache is never the source of truth; clearing it only costs one full rebuild. Stored in the project file.",
            Section = SettingsSection.Project,
            Keywords = new[] { "cache", "index", "fast", "warm", "startup", "declaration", "workspace", "performance" },
            ConsumerReference = "Views/SettingsWindow.ProjectSection.cs:BuildWorkspaceCacheBlock",
        });

        // Freezing happens only after the whole list is built, so every property of a descriptor
        // has to be set in its initializer above, before this loop runs.
        foreach (var d in list)
            d.Freeze();
        // Becomes Entries; its order is the display order that All, BySection and ForScope report.
        return list;
    }

    // Visible category flags, rendered as one combined value.
    private static string DescribeVisibleCategories(HdlFileStructureSettings s)
    {
        // Thirteen values in a fixed positional order; the string has no names, so a given
        // position always stands for the same flag. With every flag on, the result is thirteen
        // "true" entries joined by commas. Two Read results can only be compared if both were
        // produced with this order.
        return string.Join(",",
            B(s.ShowDesignUnits), B(s.ShowPackages), B(s.ShowInterfaces),
            B(s.ShowPorts), B(s.ShowParametersAndConstants),
            B(s.ShowSignalsAndVariables), B(s.ShowUserDefinedTypes),
            B(s.ShowFunctions), B(s.ShowTasks), B(s.ShowProceduralBlocks),
            B(s.ShowInstances), B(s.ShowGenerateConstructs),
            B(s.ShowOtherDeclarations));
    }

    // Documentation section toggles, in a fixed order.
    private static string DescribeDocumentationSections(DocumentationSettings s)
    {
        // Ten values in a fixed order, with state machines last. All on gives ten "true" entries
        // joined by commas.
        return string.Join(",",
            B(s.IncludeOverview), B(s.IncludePorts), B(s.IncludeParameters),
            B(s.IncludeLocalParameters), B(s.IncludeSignals), B(s.IncludeTypes),
            B(s.IncludeInstances), B(s.IncludeFunctionsAndTasks),
            B(s.IncludeImports), B(s.IncludeStateMachines));
    }

    /// <summary>
    /// Copies the ten Include flags only; OutputFolder and Format are left alone because they have
    /// their own descriptors and resets.
    /// </summary>
    private static void CopyDocumentationSections(DocumentationSettings from, DocumentationSettings to)
    {
        // Assignments mirror DescribeDocumentationSections one for one. A new Include flag needs a
        // line here and an element there, or Read and ResetToDefault disagree about what the group
        // holds.
        to.IncludeOverview = from.IncludeOverview;
        to.IncludePorts = from.IncludePorts;
        to.IncludeParameters = from.IncludeParameters;
        to.IncludeLocalParameters = from.IncludeLocalParameters;
        to.IncludeSignals = from.IncludeSignals;
        to.IncludeTypes = from.IncludeTypes;
        to.IncludeInstances = from.IncludeInstances;
        to.IncludeFunctionsAndTasks = from.IncludeFunctionsAndTasks;
        to.IncludeImports = from.IncludeImports;
        to.IncludeStateMachines = from.IncludeStateMachines;
    }

    // Copies the thirteen Show* category flags only.
    private static void CopyVisibleCategories(HdlFileStructureSettings from, HdlFileStructureSettings to)
    {
        // Assignments follow the same order as DescribeVisibleCategories. A new Show flag needs a
        // line here and an element there, or the reset and the rendered value cover different
        // sets.
        to.ShowDesignUnits = from.ShowDesignUnits;
        to.ShowPackages = from.ShowPackages;
        to.ShowInterfaces = from.ShowInterfaces;
        to.ShowPorts = from.ShowPorts;
        to.ShowParametersAndConstants = from.ShowParametersAndConstants;
        to.ShowSignalsAndVariables = from.ShowSignalsAndVariables;
        to.ShowUserDefinedTypes = from.ShowUserDefinedTypes;
        to.ShowFunctions = from.ShowFunctions;
        to.ShowTasks = from.ShowTasks;
        to.ShowProceduralBlocks = from.ShowProceduralBlocks;
        to.ShowInstances = from.ShowInstances;
        to.ShowGenerateConstructs = from.ShowGenerateConstructs;
        // ShowOtherDeclarations is copied last, matching the final element of
        // DescribeVisibleCategories.
        to.ShowOtherDeclarations = from.ShowOtherDeclarations;
    }
}

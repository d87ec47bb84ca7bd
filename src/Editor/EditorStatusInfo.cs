namespace TalnoLor.Editor;

/// <summary>
/// Immutable snapshot of the active text editor's state for the IDE-style status bar: detected
/// language, encoding, line endings, indentation, project, top module, diagnostics and analysis state.
/// UI-free - it holds only display strings.
/// </summary>
internal readonly record struct EditorStatusInfo(
    string Language,
    string LanguageTooltip,
    string Encoding,
    string LineEndings,
    string LineEndingsTooltip,
    string Indentation,
    string IndentationTooltip,
    string Project,
    string TopModule,
    string Diagnostics,
    string DiagnosticsTooltip,
    string AnalysisState,
    string AnalysisTooltip);

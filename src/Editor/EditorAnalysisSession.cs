namespace TalnoLor.Editor;

/// <summary>
/// A snapshot of one analysis session for the status bar: its scope, stage, progress and in-flight
/// state, and how it ended. UI-free like <see cref="EditorStatusInfo"/>.
/// </summary>
internal readonly record struct EditorAnalysisSession(
    string ScopeLabel,
    string StageLabel,
    bool Running,
    bool CancellationRequested,
    int? CurrentItem,
    int? TotalItems,
    EditorSessionEnding Ending);

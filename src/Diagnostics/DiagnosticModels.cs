/*
 * Options and outcomes for diagnostics: the export formats and export sources, the categories, the
 * Problems view tabs, sorting and scope, the scopes and targets of suppressions, and why
 * navigating to a location failed.
 */
namespace TalnoLor.Diagnostics;

internal enum DiagnosticExportFormat
{
    Json,
    Sarif,
    PlainText
}

internal enum DiagnosticExportSource
{
    VisibleResults,
    CompleteSession
}

/// <summary>Whether a finished diagnostic result may replace the published one.</summary>
internal enum DiagnosticPublicationOutcome
{
    /// <summary>
    /// Publish is the only member that accepts a result; each of the others rejects it for a
    /// different reason.
    /// </summary>
    Publish,
    RejectSuperseded,
    RejectCancelled,
    RejectOlderThanPublished
}

internal enum HdlDiagnosticCategory
{
    Syntax,
    Semantic,
    Lint,
    Style,
    Information
}

/// <summary>Why navigating to a diagnostic location failed.</summary>
internal enum NavigationFailureKind
{
    None,
    FileMissing,
    FileInaccessible,
    InvalidPath,
    NoLocation,
    InvalidSpan,
    SourceChanged,
    ExternalFileBlocked,
    NavigationCancelled,
    EditorOpenFailure,
    UnsupportedGeneratedLocation,
    Unknown
}

internal enum ProblemsDiagnosticScope
{
    ActiveFile,
    ProjectFile,
    ProjectWide
}

internal enum ProblemsSortMode
{
    SourcePosition,
    Severity,
    RuleId,
    File
}

internal enum ProblemsTab
{
    All,
    Errors,
    Warnings,
    Info,
    Ignored
}

internal enum SuppressionPersistenceTarget
{
    ProjectFile,
    CurrentTabOnly
}

internal enum SuppressionScopeKind
{
    ThisDiagnostic,
    SameRuleInFile,
    SameRuleInProject,
    SameRuleInFolder
}

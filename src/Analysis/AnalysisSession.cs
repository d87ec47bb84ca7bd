/*
 * Holds an immutable snapshot of one analysis run: its scope and target, the document and project
 * revisions it ran against, timing, stage, outcome, progress counters and result counts. Derived
 * members turn the snapshot into UI labels, a staleness test against the current revisions, and a
 * rerun descriptor. The static mapper turns free-text stage reports from the engine into a stage
 * value, keeping the stage the caller passes in when nothing matches.
 */
namespace TalnoLor.Analysis;

internal sealed record AnalysisSession
{
    public long SessionId { get; init; }
    public AnalysisScope Scope { get; init; }
    public AnalysisTrigger Trigger { get; init; }
    public Guid TargetId { get; init; }
    public string TargetDisplayName { get; init; } = "";
    public string? TargetPath { get; init; }
    public string? ProjectId { get; init; } = "";
    /// <summary>
    /// Both revisions default to -1, meaning none was recorded, and IsStaleFor never reports a
    /// negative revision as stale.
    /// </summary>
    public long DocumentRevision { get; init; } = -1;
    public long ProjectRevision { get; init; } = -1;
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset? EndedUtc { get; init; }
    public AnalysisStage Stage { get; init; }
    public AnalysisOutcome Outcome { get; init; }
    public int? CurrentItem { get; init; }
    public int? TotalItems { get; init; }
    public string? CurrentFile { get; init; }
    public int? DiagnosticsSoFar { get; init; }
    public bool CancellationRequested { get; init; }
    public int ErrorCount { get; init; }
    public int WarningCount { get; init; }
    public long? PreviousSessionId { get; init; }

    public bool IsRunning => Outcome == AnalysisOutcome.Running;

    public bool IsStaleFor(long currentDocumentRevision, long currentProjectRevision)
    {
        // Only completed sessions can go stale, so running, cancelled and failed sessions return
        // false.
        if (Outcome != AnalysisOutcome.Completed)
            return false;
        // A file check compares only the document revision and any other scope compares only the
        // project revision, e.g. a completed file check at revision 5 is stale once the document
        // reaches 6, but never when it recorded -1.
        if (Scope == AnalysisScope.CurrentFile)
            return DocumentRevision >= 0 && DocumentRevision != currentDocumentRevision;
        return ProjectRevision >= 0 && ProjectRevision != currentProjectRevision;
    }

    /// <summary>
    /// The descriptor carries scope and target only, so a rerun repeats the same target without the
    /// old revisions or counts.
    /// </summary>
    public AnalysisRerunDescriptor ToRerunDescriptor() =>
        new(Scope, TargetId, TargetPath, TargetDisplayName);

    /// <summary>
    /// Every scope other than CurrentFile is labelled as a project check.
    /// </summary>
    public string ScopeLabel => Scope == AnalysisScope.CurrentFile ? "File check" : "Project check";

    public string StageLabel => Stage switch
    {
        AnalysisStage.Preparing => "Preparing",
        AnalysisStage.LoadingSource => "Loading source",
        AnalysisStage.Preprocessing => "Preprocessing",
        AnalysisStage.Parsing => "Parsing",
        AnalysisStage.ResolvingSymbols => "Resolving symbols",
        AnalysisStage.Elaborating => "Elaborating",
        AnalysisStage.RunningProjectChecks => "Running project checks",
        AnalysisStage.FinalizingDiagnostics => "Finalizing diagnostics",
        AnalysisStage.Completed => "Completed",
        AnalysisStage.Cancelled => "Cancelled",
        AnalysisStage.Failed => "Failed",
        _ => "Working",
    };

    /// <summary>
    /// Maps engine pipeline stage names onto the session's
    /// UI stage. Unknown labels keep the current stage.
    /// </summary>
    public static AnalysisStage MapPipelineStage(string? reported, AnalysisStage current)
    {
        if (string.IsNullOrEmpty(reported))
            return current;
        // The text is lowercased once and each test is an ordinal substring match, so the first
        // match wins, e.g. "Semantic checks" hits "semantic" before "checks" and maps to
        // ResolvingSymbols.
        var lower = reported.ToLowerInvariant();
        // Only this test needs the label to begin with the word.
        if (lower.StartsWith("preparing", StringComparison.Ordinal))
            return AnalysisStage.Preparing;
        if (lower.Contains("loading", StringComparison.Ordinal))
            return AnalysisStage.LoadingSource;
        if (lower.Contains("preprocess", StringComparison.Ordinal))
            return AnalysisStage.Preprocessing;
        if (lower.Contains("analyzing files", StringComparison.Ordinal))
            return AnalysisStage.Parsing;
        if (lower.Contains("pars", StringComparison.Ordinal))
            return AnalysisStage.Parsing;
        if (lower.Contains("symbol", StringComparison.Ordinal))
            return AnalysisStage.ResolvingSymbols;
        if (lower.Contains("elaborat", StringComparison.Ordinal))
            return AnalysisStage.Elaborating;
        if (lower.Contains("semantic", StringComparison.Ordinal)) // semantic checking
            return AnalysisStage.ResolvingSymbols;
        if (lower.Contains("lint", StringComparison.Ordinal)
            || lower.Contains("checks", StringComparison.Ordinal))
            return AnalysisStage.RunningProjectChecks;
        if (lower.Contains("organizing", StringComparison.Ordinal)
            || lower.Contains("finaliz", StringComparison.Ordinal))
            return AnalysisStage.FinalizingDiagnostics;
        // Unrecognised labels leave the stage unchanged.
        return current;
    }
}

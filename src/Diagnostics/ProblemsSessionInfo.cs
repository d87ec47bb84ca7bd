using System;
using System.Collections.Generic;
using TalnoLor.Analysis;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Immutable snapshot of the shared diagnostic session the Problems panel is showing.
/// A plain class (not a record), so its equality stays reference-based.
/// </summary>
internal sealed class ProblemsSessionInfo
{
    /// <summary>Kind of the reported session.</summary>
    public DiagnosticSessionKind Kind { get; init; }

    /// <summary>Generation of the reported session (-1 when no session has started).</summary>
    public long SessionId { get; init; } = -1;

    /// <summary>
    /// Committed end outcome of the CURRENT session, or null while it is still running
    /// (a running session's diagnostics are the prior committed results).
    /// </summary>
    public AnalysisOutcome? Outcome { get; init; }

    /// <summary>Whether a run is executing right now on the bridge (host-tracked).</summary>
    public bool IsRunning { get; init; }

    /// <summary>
    /// Whether the session's diagnostics are stale — the source tree changed after
    /// the producing run.
    /// </summary>
    public bool IsStale { get; init; }

    /// <summary>
    /// Per-file stale refinement: canonical paths of source files detected as
    /// removed/appeared since the prior snapshot. Files NOT in this set keep
    /// current diagnostic presentation; an EMPTY set marks no file as stale.
    /// </summary>
    public IReadOnlySet<string> StaleFiles { get; init; } = EmptyStaleFiles;

    /// <summary>
    /// Must stay declared above the static None initializer. Static initializers run in declaration
    /// order, and None's constructor reads this field for StaleFiles, so reordering would leave
    /// None with a null set.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyStaleFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a specific file's rows/groups carry the stale treatment.</summary>
    public bool IsStaleFile(string filePath)
    {
        // An empty set marks no file stale, so path normalization is skipped entirely.
        if (StaleFiles.Count == 0) return false;
        try
        {
            // The set holds canonical paths, so the query path is normalized the same way before
            // lookup. Matching then follows the supplied set's own comparer.
            return StaleFiles.Contains(RtlProjectModuleIndexBuilder.NormalizePath(filePath));
        }
        catch
        {
            // Anything NormalizePath throws is reported as not stale, so this presentation query
            // never raises into the row getter.
            return false;
        }
    }

    /// <summary>The session's committed outcome (kept across a running replacement), for validity reporting.</summary>
    public AnalysisOutcome? LastEndedOutcome { get; init; }

    /// <summary>Display name of the session's current analysis target (file name or project name).</summary>
    public string TargetDisplayName { get; init; } = "";

    /// <summary>
    /// Project name for export headers. Only meaningful for an
    /// <see cref="DiagnosticSessionKind.ActiveProject"/> session; empty for any other session.
    /// </summary>
    public string ExportProjectName
        => Kind == DiagnosticSessionKind.ActiveProject ? ProjectName : "";

    /// <summary>Project name (empty when no project root).</summary>
    public string ProjectName { get; init; } = "";

    /// <summary>Project root path (null or empty when no project root).</summary>
    public string ProjectRoot { get; init; }

    /// <summary>The editor's active file path at snapshot time.</summary>
    public string ActiveFilePath { get; init; }

    /// <summary>
    /// Source completion posture + validity + error/warning summary line, or null/empty
    /// when no completion summary was supplied.
    /// </summary>
    public string CompletionSummary { get; init; }

    /// <summary>Whether there is a session to display.</summary>
    public bool HasSession => Kind != DiagnosticSessionKind.None;

    /// <summary>Whether the session owns a project (enables Export).</summary>
    public bool HasProject => !string.IsNullOrEmpty(ProjectRoot);

    /// <summary>
    /// Scope label as the header reports it — "ActiveFile" / "ActiveProject", or "None".
    /// </summary>
    public string ScopeLabel => Kind switch
    {
        DiagnosticSessionKind.ActiveFile => "ActiveFile",
        DiagnosticSessionKind.ActiveProject => "ActiveProject",
        _ => "None"
    };

    /// <summary>
    /// State label as the header reports it — "Completed" / "Cancelled" /
    /// "Failed" / "Running", or "None" when no analysis has an outcome.
    /// </summary>
    public string StateLabel
    {
        get
        {
            // A null Outcome and any unlisted value both report "None".
            return Outcome switch
            {
                AnalysisOutcome.Completed => "Completed",
                AnalysisOutcome.Cancelled => "Cancelled",
                AnalysisOutcome.Failed => "Failed",
                AnalysisOutcome.Running => "Running",
                _ => "None"
            };
        }
    }

    /// <summary>No-session snapshot.</summary>
    public static ProblemsSessionInfo None { get; } = new();
}

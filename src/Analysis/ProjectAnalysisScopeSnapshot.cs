namespace TalnoLor.Analysis;

/// <summary>
/// Which project files an analysis reads: all of them (unrestricted), the active design's closure
/// (restricted, with the files left out), or not yet known (pending, e.g. while the design index is stale).
/// </summary>
internal sealed record ProjectAnalysisScopeSnapshot(
    ProjectAnalysisScopeState State,
    ProjectAnalysisScopeReason Reason,
    IReadOnlySet<string> ExcludedPaths,
    IReadOnlyList<AnalysisScopeFile> Files,
    IReadOnlyList<HdlSyntaxError> RetainedDiagnostics)
{
    private static readonly IReadOnlySet<string> NoPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every project file is analysed.</summary>
    internal static ProjectAnalysisScopeSnapshot Unrestricted(ProjectAnalysisScopeReason reason) =>
        new(ProjectAnalysisScopeState.Unrestricted, reason, NoPaths, [], []);

    /// <summary>The scope cannot be computed yet.</summary>
    internal static ProjectAnalysisScopeSnapshot Pending(ProjectAnalysisScopeReason reason) =>
        new(ProjectAnalysisScopeState.Pending, reason, NoPaths, [], []);

    /// <summary>Only the active design's closure is analysed; <paramref name="excludedPaths"/> are left out.</summary>
    internal static ProjectAnalysisScopeSnapshot Restricted(
        IEnumerable<string> excludedPaths,
        ProjectAnalysisScopeReason reason,
        IReadOnlyList<AnalysisScopeFile> files,
        IReadOnlyList<HdlSyntaxError> retainedDiagnostics) =>
        new(ProjectAnalysisScopeState.Restricted, reason,
            new HashSet<string>(excludedPaths, StringComparer.OrdinalIgnoreCase), files, retainedDiagnostics);

    /// <summary>The scope in one line for the log: state, reason and how many files are left out.</summary>
    public string Describe() =>
        $"{State.ToString().ToLowerInvariant()};reason={Reason};excluded={ExcludedPaths.Count}";
}

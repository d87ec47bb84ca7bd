/*
 * Holds the inputs for one project analysis run, the result of a check run, and a per-file
 * coverage tally built from entries. Coverage sorts entries by state into expected, analyzed,
 * excluded-by-design and duplicate groups. It derives a completeness verdict from those counts,
 * the fault flag and the top-module fields. Describe turns that tally into a one-line summary.
 * Every count is recomputed by scanning Entries, so nothing is cached between calls.
 */
using System.Linq;
using TalnoLor.WorkspaceCache;

namespace TalnoLor.Analysis;

/// <summary>
/// Loading and analysing projects.
/// </summary>
internal sealed record ProjectAnalysisContext
{
    public required ProjectAnalysisMode Mode { get; init; }
    public required AnalysisPolicy Policy { get; init; }
    public required ProjectAnalysisScopeSnapshot Scope { get; init; }
    public required ProjectAnalysisStages Stages { get; init; }
    public required RtlProject Project { get; init; }
    public required string ProjectDirectory { get; init; }
    /// <summary>
    /// Members without required may be left unset and so hold null or their default; only the
    /// required ones must be given at construction.
    /// </summary>
    public HdlProjectAnalysisCache? Cache { get; init; }
    public IReadOnlyDictionary<string, string>? SourceOverrides { get; init; }
    public RtlSymbolIndexRequest? SymbolIndexRequest { get; init; }
    public RtlProjectCheckOptions? CheckOptions { get; init; }
    public RtlProjectIndexMode IndexMode { get; init; }
    public WorkspaceCacheStore? WorkspaceCache { get; init; }
    public WorkspaceCacheFreshness Freshness { get; init; }
    public required IReadOnlyList<string> PriorityPaths { get; init; }
}

internal sealed record ProjectCheckRun(
    RtlProjectCheckResult Check,
    RtlProjectHierarchyResult PanelHierarchy,
    ProjectAnalysisScopeSnapshot Scope,
    bool ReusedCheckHierarchy);

/// <summary>
/// Keeps the path both as stored and as normalized; Detail is optional extra text for the state.
/// </summary>
internal sealed record ProjectFileCoverageEntry(
    string StoredPath,
    string NormalizedPath,
    ProjectFileAnalysisState State,
    string? Detail = null);

internal sealed class ProjectAnalysisCoverage
{
    public IReadOnlyList<ProjectFileCoverageEntry> Entries { get; }
    public bool Faulted { get; }
    public bool TopModuleConfigured { get; }
    public string? TopModuleName { get; }
    public bool TopModuleAnalyzed { get; }
    public string? TopModuleFilePath { get; }

    public ProjectAnalysisCoverage(
        IReadOnlyList<ProjectFileCoverageEntry> entries,
        bool topModuleConfigured = false,
        string? topModuleName = null,
        bool topModuleAnalyzed = false,
        string? topModuleFilePath = null,
        bool faulted = false)
    {
        Entries = entries;
        TopModuleConfigured = topModuleConfigured;
        TopModuleName = topModuleName;
        TopModuleAnalyzed = topModuleAnalyzed;
        TopModuleFilePath = topModuleFilePath;
        Faulted = faulted;
    }

    /// <summary>
    /// A faulted result has no entries; Describe returns early for it and IsComplete is false
    /// whatever the counts say.
    /// </summary>
    public static ProjectAnalysisCoverage Fault() =>
        new(new List<ProjectFileCoverageEntry>(), faulted: true);

    /// <summary>
    /// Linear scan over Entries on every call; each derived count below rescans.
    /// </summary>
    public int Count(ProjectFileAnalysisState state) =>
        Entries.Count(e => e.State == state);

    public int AnalyzedCount => Count(ProjectFileAnalysisState.Analyzed);

    /// <summary>
    /// Entries the project expected an analyzed parse for - everything except entries excluded by design
    /// (support role, VHDL, include fragment, not in the active design) and duplicate occurrences (the first is what was
    /// analyzed).
    /// </summary>
    public int ExpectedCount => Entries.Count(e => e.State is not (ProjectFileAnalysisState.DuplicateEntry
        or ProjectFileAnalysisState.ExcludedSupportRole or ProjectFileAnalysisState.ExcludedVhdl
        or ProjectFileAnalysisState.ExcludedNotInActiveDesign or ProjectFileAnalysisState.ExcludedIncludeFragment));
    /// <summary>
    /// Analyzed entries fall inside the expected set, so this counts expected files that ended
    /// missing, blocked, unsupported, too large or unreadable. Example: ten entries with two VHDL,
    /// one duplicate, six analyzed and one missing give expected 7 and unanalyzed 1.
    /// </summary>
    public int UnanalyzedCount => ExpectedCount - AnalyzedCount;
    /// <summary>
    /// Duplicates are left out here as well, so expected plus excluded-by-design plus duplicates
    /// equals the total entry count.
    /// </summary>
    public int ExcludedByDesignCount => Count(ProjectFileAnalysisState.ExcludedSupportRole)
        + Count(ProjectFileAnalysisState.ExcludedVhdl)
        + Count(ProjectFileAnalysisState.ExcludedNotInActiveDesign)
        + Count(ProjectFileAnalysisState.ExcludedIncludeFragment);
    public int OutsideActiveDesignCount => Count(ProjectFileAnalysisState.ExcludedNotInActiveDesign);
    public int DuplicateCount => Count(ProjectFileAnalysisState.DuplicateEntry);

    /// <summary>True when every expected file actually reached the analyzed set (and, where configured, the top module was analyzed).</summary>
    public bool IsComplete => !Faulted
        && UnanalyzedCount == 0
        && (!TopModuleConfigured || TopModuleAnalyzed);

    public string Describe()
    {
        if (Faulted)
        {
            return "Project analysis FAULTED: the run did not produce usable results.";
        }

        var parts = new List<string>
        {
            $"expected={ExpectedCount}",
            $"analyzed={AnalyzedCount}"
        };
        // The states are printed in this fixed order; zero counts are skipped, and Analyzed is
        // absent because it already appears above.
        foreach (var excluded in new[]
        {
            ProjectFileAnalysisState.MissingOnDisk,
            ProjectFileAnalysisState.Blocked,
            ProjectFileAnalysisState.Unsupported,
            ProjectFileAnalysisState.TooLarge,
            ProjectFileAnalysisState.Unreadable,
            ProjectFileAnalysisState.DuplicateEntry,
            ProjectFileAnalysisState.ExcludedSupportRole,
            ProjectFileAnalysisState.ExcludedVhdl,
            ProjectFileAnalysisState.ExcludedIncludeFragment,
            ProjectFileAnalysisState.ExcludedNotInActiveDesign
        })
        {
            var count = Count(excluded);
            if (count > 0)
            {
                parts.Add($"{excluded}={count}");
            }
        }

        // The top-module clause is always appended, so the summary ends with either the configured
        // name and its status or "none".
        parts.Add(TopModuleConfigured
            ? $"topModule='{TopModuleName}' {(TopModuleAnalyzed ? "analyzed" : "NOT ANALYZED")}"
            : "topModule=none");
        // The verdict follows IsComplete, so an unanalyzed configured top module marks the run
        // incomplete even when every file was analyzed.
        var verdict = IsComplete ? "Project analysis complete: " : "Project analysis INCOMPLETE: ";
        return verdict + string.Join(" ", parts);
    }

    /// <summary>
    /// With no entries, no fault and no top module configured, this value reports IsComplete as
    /// true, with expected and analyzed both zero.
    /// </summary>
    public static readonly ProjectAnalysisCoverage Unknown = new(
        new List<ProjectFileCoverageEntry>(),
        topModuleConfigured: false,
        topModuleName: null);
}

namespace TalnoLor;

/// <summary>How much work a project analysis did and reused, stage by stage, for the console's check summary and the log.</summary>
internal sealed class HdlProjectAnalysisMetrics
{
    /// <summary>Each stage's name and elapsed milliseconds, in the order they ran.</summary>
    public List<(string Stage, long ElapsedMilliseconds)> Stages { get; } = [];

    /// <summary>
    /// Set by the caller; nothing here sums Stages into it, so it need not match their total.
    /// </summary>
    public long TotalElapsedMilliseconds { get; set; }
    public bool WholeProjectResultReused { get; set; }
    public bool HierarchyRebuilt { get; set; }
    public bool ModuleIndexRebuilt { get; set; }
    public bool PackageIndexRebuilt { get; set; }
    public int WorkerCount { get; set; }
    public int ParsedFileCount { get; set; }
    /// <summary>
    /// ParsedFileCount, ReusedFileCount, PrunedFileCount and InvalidatedFileCount are set
    /// independently; nothing here keeps them in step with each other.
    /// </summary>
    public int ReusedFileCount { get; set; }
    public int PrunedFileCount { get; set; }
    public int InvalidatedFileCount { get; set; }
    public int FileResultsAnalyzed { get; set; }
    public int FileResultsReused { get; set; }
    public int EarlyCutoffCount { get; set; }
    public int DependentsInvalidated { get; set; }
    public int PackageRoundCount { get; set; }
    public bool PackageScopesReused { get; set; }
    public int LightCheckCount { get; set; }
    public int FullCheckCount { get; set; }
    public int RecordHitCount { get; set; }
    public int RecordMissCount { get; set; }
    public int RecordUncacheableCount { get; set; }
    public int RecordsWritten { get; set; }
    public int RecordsPruned { get; set; }
    public int IncludeReadCount { get; set; }
    public int IncludeReadReusedCount { get; set; }
    public long ParallelParseMs { get; set; }
    public long ParallelAnalysisMs { get; set; }
    public long MergeMs { get; set; }

    /// <summary>Why cached per-file results were not reused, with how many files each reason cost.</summary>
    public Dictionary<string, int> FileResultInvalidations { get; } = new(StringComparer.Ordinal);

    /// <summary>The files that took longest to analyse, slowest first.</summary>
    public List<(string Path, long ElapsedMilliseconds)> SlowestFiles { get; } = [];

    /// <summary>
    /// Appends in call order, so Stages keeps the order stages ran; the same name may be added more
    /// than once.
    /// </summary>
    public void AddStage(string stage, long elapsedMilliseconds) => Stages.Add((stage, elapsedMilliseconds));
}

namespace TalnoLor.Analysis;

/// <summary>One project file as an analysis scope sees it: its design status, why it is in or out, and which file required it.</summary>
internal sealed record AnalysisScopeFile(
    string Path,
    RtlActiveDesignFileStatus Status,
    AnalysisScopeFileReason Reason,
    bool InAnalysis,
    string? RequiredBy);

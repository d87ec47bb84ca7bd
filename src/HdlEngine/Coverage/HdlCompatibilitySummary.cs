namespace TalnoLor.HdlEngine.Coverage;

/// <summary>Per-category tallies of compatibility cases.</summary>
internal sealed record HdlCompatibilityCategorySummary(
    string Category,
    int Valid,
    int ValidPassing,
    int Invalid,
    int InvalidDetected,
    int Limitations,
    int LimitationsStillRejected);

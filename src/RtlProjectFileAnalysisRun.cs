/*
 * Holds per-file analysis results: each slot carries the check result, whether it was reused, an
 * invalidation reason, elapsed time and an optional symbol index.
 */
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor;

internal sealed record RtlProjectFileAnalysisSlot(
    HdlCheckResult Result,
    bool Reused,
    string? InvalidationReason,
    long ElapsedMilliseconds = 0,
    HdlSymbolInfoIndex? SymbolIndex = null
);

internal sealed class RtlProjectFileAnalysisRun
{
    public required RtlProjectFileAnalysisSlot[] Slots { get; init; }

    public required string[] ContextKeys { get; init; }
}

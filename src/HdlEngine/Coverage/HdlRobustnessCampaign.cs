namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Outcome of replaying a curated robustness-regression corpus through the analysis entry point. A campaign
/// passes only when no analysis threw, no analysis exceeded the timeout, every reported diagnostic stayed within
/// the input bounds, every span and diagnostic id and rule id was well-formed, and ordering was stable.
/// </summary>
internal sealed record HdlRobustnessCampaignSummary(
    string CampaignName,
    int SeedCount,
    int MutationCount,
    int CrashCount,
    int HangCount,
    int TimeoutCount,
    int DiagnosticBoundViolations,
    int InvalidSpanCount,
    int InvalidDiagnosticIdCount,
    int InvalidRuleIdCount,
    int OrderingInstabilityCount)
{
    /// <summary>
    /// SeedCount and MutationCount never affect the result, so a campaign with zero seeds still
    /// passes. Any single nonzero failure counter fails the whole campaign; the counts are not
    /// weighted.
    /// </summary>
    public bool Passed =>
        CrashCount == 0 &&
        HangCount == 0 &&
        TimeoutCount == 0 &&
        DiagnosticBoundViolations == 0 &&
        InvalidSpanCount == 0 &&
        InvalidDiagnosticIdCount == 0 &&
        InvalidRuleIdCount == 0 &&
        OrderingInstabilityCount == 0;
}

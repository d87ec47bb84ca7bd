namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// Startup self-audit of the rule engine: every loaded rule, classified,
/// every implemented syntax checker accounted for.
///
/// Useful for diagnosing silent drift once the rule catalog grows past
/// the point a human can hold in their head — false-coverage problems
/// otherwise hide in plain text.
/// </summary>
internal sealed class HdlCapabilityReport
{
    /// <summary>Every rule currently loaded.</summary>
    public int TotalRuleCount { get; init; }
    /// <summary>
    /// These two are counted per language dialect, separately from the enabled/disabled split and
    /// from the implementation-status counts below.
    /// </summary>
    public int VerilogRuleCount { get; init; }
    public int SystemVerilogRuleCount { get; init; }

    public int EnabledCount { get; init; }
    public int DisabledCount { get; init; }

    /// <summary>
    /// Implementation-status counts. Each one is printed by ToSummaryString even when zero, so a
    /// status never disappears from the summary line.
    /// </summary>
    public int ImplementedCount { get; init; }
    public int PartiallyImplementedCount { get; init; }
    public int MetadataOnlyCount { get; init; }
    public int MissingCheckerCount { get; init; }
    public int ExcludedCount { get; init; }
    public int UnsupportedCount { get; init; }

    /// <summary>
    /// Every list defaults to an empty array rather than null. ToSummaryString reads
    /// DuplicateRuleIds.Count directly, so an unset list must still have a Count.
    /// </summary>
    public IReadOnlyList<string> ImplementedRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PartiallyImplementedRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludedRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnsupportedRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MetadataOnlyRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingCheckerNames { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A non-empty list here adds a duplicate clause to the summary. An empty one leaves no trace
    /// there.
    /// </summary>
    public IReadOnlyList<string> DuplicateRuleIds { get; init; } = Array.Empty<string>();

    /// <summary>Checker classes that were actually found.</summary>
    public IReadOnlyList<string> CheckerClassesFound { get; init; } = Array.Empty<string>();

    /// <summary>Checker classes that no rule wires to — candidates for cleanup.</summary>
    public IReadOnlyList<string> CheckerClassesNotReferenced { get; init; } = Array.Empty<string>();

    /// <summary>Rule entries that are missing required fields or otherwise invalid.</summary>
    public IReadOnlyList<HdlRuleIssue> InvalidRuleDefinitions { get; init; } = Array.Empty<HdlRuleIssue>();

    /// <summary>
    /// The duplicate and invalid clauses appear only when their count is above zero. For example, 2
    /// duplicates and no invalid definitions adds ", 2 duplicate rule IDs" and nothing else before
    /// the closing period.
    /// </summary>
    public string ToSummaryString() =>
        $"HdlEngine capability: {TotalRuleCount} rules loaded " +
        $"({VerilogRuleCount} Verilog, {SystemVerilogRuleCount} SystemVerilog), " +
        $"{EnabledCount} enabled / {DisabledCount} disabled - " +
        $"{ImplementedCount} implemented, {PartiallyImplementedCount} partially implemented, " +
        $"{MetadataOnlyCount} metadata-only, {MissingCheckerCount} missing checker, " +
        $"{ExcludedCount} excluded from syntax checking, {UnsupportedCount} recognized but not judged" +
        (DuplicateRuleIds.Count    > 0 ? $", {DuplicateRuleIds.Count} duplicate rule IDs" : "") +
        (InvalidRuleDefinitions.Count > 0 ? $", {InvalidRuleDefinitions.Count} invalid rule definitions" : "") +
        ".";
}

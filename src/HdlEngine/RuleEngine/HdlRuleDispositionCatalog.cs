using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// The rule-disposition ledger: rules recorded Excluded or Unsupported, rules whose
/// closure gap is recorded, and proven rules with a narrowed scope. Every view is
/// computed from the ledger rows; the first commit carries none of the rows, so the
/// ledger holds only what is recorded in it here.
/// </summary>
internal static class HdlRuleDispositionCatalog
{
    /// <summary>A partially implemented rule's recorded gap: what kind of gap, and the missing component that would close it.</summary>
    internal sealed record HdlRuleClosureGap(
        string RuleId,
        HdlRulePartialityKind Kind,
        string MissingComponent);

    /// <summary>Every disposition row (Excluded or Unsupported rules).</summary>
    public static readonly IReadOnlyList<HdlRuleDisposition> Dispositions = new List<HdlRuleDisposition>();

    /// <summary>Every recorded closure gap.</summary>
    public static readonly IReadOnlyList<HdlRuleClosureGap> Gaps = new List<HdlRuleClosureGap>();

    /// <summary>Every recorded narrowed scope.</summary>
    public static readonly IReadOnlyList<HdlRuleNarrowedScope> NarrowedRules = new List<HdlRuleNarrowedScope>();

    /// <summary>Rules whose gap is recorded and not yet closed.</summary>
    public static IReadOnlyList<HdlRuleClosureGap> AwaitingClosure => Gaps;

    /// <summary>
    /// Each read filters the rows into a new list.
    /// </summary>
    public static IReadOnlyList<HdlRuleDisposition> ExcludedRules =>
        Dispositions.Where(d => d.State == HdlRuleFinalState.Excluded).ToList();

    public static IReadOnlyList<HdlRuleDisposition> UnsupportedRules =>
        Dispositions.Where(d => d.State == HdlRuleFinalState.Unsupported).ToList();

    /// <summary>
    /// Rebuilt as a new ordinal set on every read, so hoist it out of loops.
    /// </summary>
    public static IReadOnlySet<string> ExcludedRuleIds =>
        ExcludedRules.Select(d => d.RuleId).ToHashSet(StringComparer.Ordinal);

    public static IReadOnlySet<string> UnsupportedRuleIds =>
        UnsupportedRules.Select(d => d.RuleId).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns the first ordinal match, or null if there is none.
    /// </summary>
    public static HdlRuleClosureGap? FindGap(string ruleId) =>
        Gaps.FirstOrDefault(g => string.Equals(g.RuleId, ruleId, StringComparison.Ordinal));

    /// <summary>
    /// Searches only Unsupported rows, so an id recorded as Excluded gives null.
    /// </summary>
    public static HdlRuleDisposition? FindUnsupported(string ruleId) =>
        UnsupportedRules.FirstOrDefault(d => string.Equals(d.RuleId, ruleId, StringComparison.Ordinal));

    /// <summary>
    /// Returns the first ordinal match, or null if there is none.
    /// </summary>
    public static HdlRuleNarrowedScope? FindNarrowed(string ruleId) =>
        NarrowedRules.FirstOrDefault(n => string.Equals(n.RuleId, ruleId, StringComparison.Ordinal));
}

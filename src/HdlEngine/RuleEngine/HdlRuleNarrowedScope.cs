namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>The recorded boundary of a proven rule's claim: what it covers, what it knowingly does not, and why.</summary>
internal sealed record HdlRuleNarrowedScope(
    string RuleId,
    string SupportedSubset,
    string ExcludedBehavior,
    string Reason);

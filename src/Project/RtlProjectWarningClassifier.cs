namespace TalnoLor;

/// <summary>
/// Picks the project-level findings (the "PROJ" rules: unresolved or duplicate modules, a missing top,
/// stale preferences, unused IP, missing files...) out of a set of diagnostics and counts them by rule.
/// </summary>
internal static class RtlProjectWarningClassifier
{
    private const string ProjectRulePrefix = "PROJ";

    /// <summary>One line per project rule that fired, most frequent first: its title and how many times.</summary>
    internal static RtlProjectWarningSummary Classify(IEnumerable<HdlSyntaxError> diagnostics)
    {
        // Only warnings and errors are kept, so lower-severity findings of a PROJ rule are
        // dropped. A null RuleId never matches.
        var project = diagnostics
            .Where(d => d.RuleId?.StartsWith(ProjectRulePrefix, StringComparison.Ordinal) == true
                        && d.Severity is HdlDiagnosticSeverity.Warning or HdlDiagnosticSeverity.Error)
            .ToList();
        if (project.Count == 0) return RtlProjectWarningSummary.None;

        // Title is the first non-blank title in the group, else the rule id. Equal counts sort by
        // rule id, so the order is stable. Each line reads "Title (RULE): 3".
        var lines = project
            .GroupBy(d => d.RuleId!, StringComparer.Ordinal)
            .Select(g => (Title: g.Select(d => d.RuleTitle).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? g.Key, Count: g.Count(), Rule: g.Key))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Rule, StringComparer.Ordinal)
            .Select(g => $"{g.Title} ({g.Rule}): {g.Count}")
            .ToList();
        return new RtlProjectWarningSummary(lines, project.Count);
    }
}

using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor
{
    /// <summary>Lists a project's stored rule suppressions and counts its individual ones, for the project settings.</summary>
    internal static class DiagnosticSuppressionSummary
    {
        /// <summary>
        /// A rule's title comes from the first language whose registry entry has a non-empty title.
        /// It is null when none does.
        /// </summary>
        private static readonly string[] RuleLanguages = { "verilog", "systemverilog", "vhdl" };

        /// <summary>The project's rule suppressions, project rules first, then folders, then files, each by rule and path.</summary>
        public static IReadOnlyList<DiagnosticSuppressionEntry> Describe(RtlProject project) =>
            project.DiagnosticSuppressionRules
                .Where(r => !string.IsNullOrEmpty(r.RuleId) && r.Scope != RtlDiagnosticSuppressionScope.Individual)
                .Select(r => new DiagnosticSuppressionEntry(r.Scope, r.RuleId!, TitleOf(r.RuleId!),
                    r.Scope == RtlDiagnosticSuppressionScope.Project ? null : r.FilePath))
                .OrderBy(e => ScopeOrder(e.Scope))
                .ThenBy(e => e.RuleId, System.StringComparer.Ordinal)
                .ThenBy(e => e.StoredPath, System.StringComparer.Ordinal)
                .ToList();

        /// <summary>How many diagnostics are suppressed one by one.</summary>
        public static int IndividualCount(RtlProject project) => project.IgnoredDiagnostics.Count;

        /// <summary>
        /// File and any other scope share the last position.
        /// </summary>
        private static int ScopeOrder(RtlDiagnosticSuppressionScope scope) => scope switch
        {
            RtlDiagnosticSuppressionScope.Project => 0,
            RtlDiagnosticSuppressionScope.Folder => 1,
            _ => 2,
        };

        private static string? TitleOf(string ruleId) =>
            RuleLanguages
                .Select(language => HdlRuleRegistry.GetRuleById(ruleId, language)?.SafeTitle)
                .FirstOrDefault(title => !string.IsNullOrEmpty(title));
    }
}

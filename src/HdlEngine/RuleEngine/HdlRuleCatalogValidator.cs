/*
 * Runs three independent passes over all rule sets and collects every message instead of stopping
 * at the first, so an empty list means the catalog passed every check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>Integrity checks over the loaded rule sets; returns one message per error.</summary>
    internal static class HdlRuleCatalogValidator
    {
        public static List<string> Validate(IReadOnlyList<HdlRuleSet> ruleSets)
        {
            var errors = new List<string>();
            foreach (var set in ruleSets)
            {
                if (set.SafeLanguage.Length == 0)
                    errors.Add($"Rule set '{set.SafeRulesetId}' names no language.");
            }

            // Sets without an id are left out of the duplicate check, and ids compare ordinally,
            // so ids that differ only in letter case are not counted as duplicates.
            foreach (var group in ruleSets.Where(s => s.SafeRulesetId.Length > 0)
                         .GroupBy(s => s.SafeRulesetId, StringComparer.Ordinal)
                         .Where(g => g.Count() > 1))
            {
                errors.Add($"Rule set id '{group.Key}' is loaded {group.Count()} times.");
            }

            foreach (var rule in ruleSets.SelectMany(s => s.SafeRules))
            {
                // ApplyClassification gives every disabled rule the Disabled execution status, so
                // this fires only when the enabled flag and the classification have gotten out of
                // step.
                if (rule.ExecutionStatus == HdlRuleExecutionStatus.Executable && !rule.IsEnabled)
                    errors.Add($"Rule {rule.SafeId} is disabled but classified executable.");
            }
            return errors;
        }
    }
}

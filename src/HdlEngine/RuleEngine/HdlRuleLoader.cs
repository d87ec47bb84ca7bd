/*
 * Turns one JSON rule pack into an HdlRuleValidationResult. A missing resource, malformed JSON or
 * a null document fails the whole pack with an ErrorMessage and without setting Success, while a
 * problem in one rule only drops that rule. Each kept rule inherits the pack's language and
 * standard when it has none, and an unrecognized checkType draws a warning rather than a
 * rejection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Reads one JSON rule pack (embedded resource or text), keeps its valid rules and lists the invalid ones.
    /// </summary>
    internal static class HdlRuleLoader
    {
        /// <summary>
        /// Severity is compared after lower-casing, so "Error" or "WARNING" pass, while a missing
        /// severity becomes an empty string and fails.
        /// </summary>
        private static readonly string[] KnownSeverities = { "error", "warning", "info" };

        public static HdlRuleValidationResult LoadFromEmbeddedResource(string resourceName)
        {
            var assembly = typeof(HdlRuleLoader).Assembly;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return new HdlRuleValidationResult
                {
                    ResourceName = resourceName,
                    ErrorMessage = "Embedded rule resource not found: " + resourceName,
                };
            }

            using var reader = new StreamReader(stream);
            return LoadFromJsonText(reader.ReadToEnd(), resourceName);
        }

        public static HdlRuleValidationResult LoadFromJsonText(string json, string resourceName)
        {
            var result = new HdlRuleValidationResult { ResourceName = resourceName };
            HdlRuleSet? ruleSet;
            try
            {
                // Only JsonException is caught here; any other exception from deserialization
                // reaches the caller.
                ruleSet = JsonSerializer.Deserialize<HdlRuleSet>(json);
            }
            catch (JsonException ex)
            {
                result.ErrorMessage = $"Rule file {resourceName} is not valid JSON: {ex.Message}";
                return result;
            }

            // The JSON text "null" deserializes to null without throwing, and it is reported as an
            // empty file.
            if (ruleSet == null)
            {
                result.ErrorMessage = $"Rule file {resourceName} is empty.";
                return result;
            }

            var rules = ruleSet.SafeRules;
            var kept = new System.Collections.Generic.List<HdlRule>(rules.Count);
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // Checks stop at the first problem, so a rule missing both id and title is
                // reported only as "missing id"; the index i is the rule's position in the pack
                // before any filtering.
                string? problem =
                    string.IsNullOrWhiteSpace(rule.Id) ? "missing id" :
                    string.IsNullOrWhiteSpace(rule.Title) ? "missing title" :
                    !KnownSeverities.Contains(rule.SafeSeverity.ToLowerInvariant()) ? $"unknown severity '{rule.SafeSeverity}'" :
                    null;
                if (problem != null)
                {
                    result.InvalidRuleDefinitions.Add(new HdlRuleIssue(resourceName, i, rule.SafeId, problem));
                    continue;
                }

                // Language and standard are inherited only by kept rules, and the pack-level value
                // may itself be null.
                if (string.IsNullOrEmpty(rule.Language)) rule.Language = ruleSet.Language;
                if (string.IsNullOrEmpty(rule.Standard)) rule.Standard = ruleSet.Standard;
                // An empty checkType draws no warning, and "custom-csharp" is accepted in any case
                // even though the stage classifier maps it to Unknown.
                if (rule.SafeCheckType.Length > 0 && HdlRuleStageClassifier.Classify(rule.CheckType) == HdlRuleStage.Unknown
                    && !string.Equals(rule.CheckType, "custom-csharp", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add($"{resourceName}: rule {rule.SafeId} has unknown checkType '{rule.SafeCheckType}'.");
                }
                kept.Add(rule);
            }

            // The pack's rule list is replaced with the kept rules, so invalid entries survive
            // only as issues in InvalidRuleDefinitions.
            ruleSet.Rules = kept;
            result.RuleSet = ruleSet;
            result.Success = true;
            return result;
        }
    }
}

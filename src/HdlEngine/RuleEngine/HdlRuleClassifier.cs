/*
 * Classifies each rule through a first-match chain. A disabled rule wins over everything, then a
 * named checker that no built-in stage matches, then a rule id that some stage emits, then a
 * checkType stage that is live, and otherwise the rule is metadata only. Stage is set first and
 * unconditionally, so even disabled rules and those with a missing checker get one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Assigns each loaded rule its pipeline stage, implementation status and execution status
    /// from its checkType, its named checker and the rule ids the built-in pipeline checkers emit.
    /// </summary>
    internal static class HdlRuleClassifier
    {
        public static void ApplyClassification(IEnumerable<HdlRule> rules)
        {
            var checkers = HdlPipelineStageChecker.BuiltInPipelineCheckers;
            foreach (var rule in rules)
            {
                rule.Stage = HdlRuleStageClassifier.Classify(rule.CheckType);
                if (!rule.IsEnabled)
                {
                    rule.ImplementationStatus = HdlRuleImplementationStatus.Disabled;
                    rule.ExecutionStatus = HdlRuleExecutionStatus.Disabled;
                }
                else if (rule.SafeCheckerName.Length > 0
                         && !checkers.Any(c => string.Equals(c.CheckerName, rule.SafeCheckerName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Reached when the rule names a checker that matches no built-in stage name
                    // under a case-insensitive comparison; a rule with an empty checker name skips
                    // this branch.
                    rule.ImplementationStatus = HdlRuleImplementationStatus.MissingChecker;
                    rule.ExecutionStatus = HdlRuleExecutionStatus.Pending;
                }
                else if (checkers.Any(c => c.SupportedRuleIds.Contains(rule.SafeId)))
                {
                    // The id lookup uses each stage's ordinal set, so an id differing only in case
                    // from a mapped one falls through to the next test.
                    rule.ImplementationStatus = HdlRuleImplementationStatus.Implemented;
                    rule.ExecutionStatus = HdlRuleExecutionStatus.Executable;
                }
                else if (HdlRuleStageClassifier.LivePipelineStages.Contains(rule.Stage))
                {
                    // No stage emits this rule's id, but its checkType falls in a stage that runs,
                    // so the rule counts as executable yet only partly implemented.
                    rule.ImplementationStatus = HdlRuleImplementationStatus.PartiallyImplemented;
                    rule.ExecutionStatus = HdlRuleExecutionStatus.Executable;
                }
                else
                {
                    rule.ImplementationStatus = HdlRuleImplementationStatus.MetadataOnly;
                    rule.ExecutionStatus = HdlRuleExecutionStatus.Pending;
                }
            }
        }
    }
}

/*
 * Describes each built-in analysis stage as a rule checker whose rule ids are derived rather than
 * listed. At construction, a stage scans HdlDiagnosticRuleMapper.AllEntries for internal ids that
 * start with its prefix and collects the Verilog and SystemVerilog rule ids of those entries.
 * HdlRuleClassifier consults the static list of six stages to decide whether a rule's named
 * checker exists and whether any stage emits the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// A pipeline stage that emits rule-mapped diagnostics; its rule ids are those
    /// <see cref="HdlDiagnosticRuleMapper"/> maps from the stage's internal-id prefix.
    /// </summary>
    internal sealed class HdlPipelineStageChecker : IHdlRuleChecker
    {
        /// <summary>
        /// Built once on first use of the type, and each constructor reads the mapper's table at
        /// that moment, so mapper entries added afterwards are never reflected here.
        /// </summary>
        public static readonly IReadOnlyList<IHdlRuleChecker> BuiltInPipelineCheckers = new IHdlRuleChecker[]
        {
            new HdlPipelineStageChecker("HdlLexer", HdlRuleStage.Lexer, HdlAnalysisInputs.Source | HdlAnalysisInputs.Lexer, "HDLL"),
            new HdlPipelineStageChecker("HdlPreprocessor", HdlRuleStage.Preprocessor, HdlAnalysisInputs.Source | HdlAnalysisInputs.Preprocessor, "HDLX"),
            new HdlPipelineStageChecker("HdlParser", HdlRuleStage.Parser, HdlAnalysisInputs.Lexer | HdlAnalysisInputs.Parser, "HDLP"),
            new HdlPipelineStageChecker("HdlSymbolTableBuilder", HdlRuleStage.SymbolTable, HdlAnalysisInputs.Parser | HdlAnalysisInputs.SymbolTable, "HDLS"),
            new HdlPipelineStageChecker("HdlSemanticAnalyzer", HdlRuleStage.Semantic, HdlAnalysisInputs.SymbolTable | HdlAnalysisInputs.Semantic, "HDLW"),
            new HdlPipelineStageChecker("HdlRtlAnalyzer", HdlRuleStage.Rtl, HdlAnalysisInputs.SymbolTable | HdlAnalysisInputs.Rtl, "HDLR"),
        };

        private HdlPipelineStageChecker(string name, HdlRuleStage stage, HdlAnalysisInputs inputs, string internalIdPrefix)
        {
            CheckerName = name;
            RequiredStage = stage;
            RequiredInputs = inputs;
            // The prefix match is ordinal and case-sensitive, so the prefix "HDLP" selects only
            // internal ids beginning with exactly those upper-case letters.
            var entries = HdlDiagnosticRuleMapper.AllEntries
                .Where(e => e.InternalId.StartsWith(internalIdPrefix, StringComparison.Ordinal))
                .ToList();
            // An empty rule id marks an entry with no mapping for that language; a stage supports
            // a language when at least one of its entries maps to it.
            SupportsVerilog = entries.Any(e => e.VerilogRuleId.Length > 0);
            SupportsSystemVerilog = entries.Any(e => e.SystemVerilogRuleId.Length > 0);
            // Both language ids of every matching entry go into one set with empty ids dropped and
            // duplicates merged, so the set answers membership only and no longer tells which
            // language an id belongs to.
            SupportedRuleIds = entries
                .SelectMany(e => new[] { e.VerilogRuleId, e.SystemVerilogRuleId })
                .Where(id => id.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
        }

        public string CheckerName { get; }
        public HdlRuleStage RequiredStage { get; }
        public bool SupportsVerilog { get; }
        public bool SupportsSystemVerilog { get; }
        public HdlAnalysisInputs RequiredInputs { get; }
        public IReadOnlyCollection<string> SupportedRuleIds { get; }
    }
}

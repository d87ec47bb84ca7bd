using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Derives HdlRuleStage from the checkType field in rule JSON.
    /// checkType values from the JSON rule packs are mapped to the nearest
    /// pipeline stage; unrecognised and custom-csharp types map to
    /// HdlRuleStage.Unknown.
    /// </summary>
    internal static class HdlRuleStageClassifier
    {
        /// <summary>
        /// Canonical checkType → HdlRuleStage mapping.
        /// </summary>
        private static readonly Dictionary<string, HdlRuleStage> CheckTypeToStage =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // Lexer stage — token classification
                ["lexer-token"]                    = HdlRuleStage.Lexer,

                // Parser stage — syntactic structure
                ["balance-check"]                  = HdlRuleStage.Parser,
                ["parser-rule"]                    = HdlRuleStage.Parser,

                // Symbol Table stage — declaration tracking
                ["symbol-table"]                   = HdlRuleStage.SymbolTable,

                // Semantic stage — type/width/port checks
                ["semantic-check"]                 = HdlRuleStage.Semantic,

                // Preprocessor stage — compiler directives
                ["preprocessor-rule"]              = HdlRuleStage.Preprocessor,
                ["preprocessor-balance-check"]     = HdlRuleStage.Preprocessor,
                ["preprocessor-directive"]         = HdlRuleStage.Preprocessor,
                ["preprocessor-balance"]           = HdlRuleStage.Preprocessor,

                // Lint stage — style checks
                ["lint-style"]                     = HdlRuleStage.Lint,

                // Custom — no pipeline stage
                ["custom-csharp"]                  = HdlRuleStage.Unknown,
            };

        /// <summary>
        /// Classify a rule by its checkType field.
        /// Returns HdlRuleStage.Unknown for unrecognised types.
        /// </summary>
        public static HdlRuleStage Classify(string? checkType)
        {
            // Null, empty or whitespace-only checkType returns Unknown before the lookup, which
            // also keeps Trim from running on null.
            if (string.IsNullOrWhiteSpace(checkType))
                return HdlRuleStage.Unknown;

            // Trimming plus the case-insensitive comparer means " Lexer-Token " maps to Lexer.
            // Unlisted types and "custom-csharp" both yield Unknown, which is not in
            // LivePipelineStages, so the result alone cannot distinguish them.
            return CheckTypeToStage.TryGetValue(checkType.Trim(), out var stage)
                ? stage
                : HdlRuleStage.Unknown;
        }

        /// <summary>
        /// Stages that have a live checker wired into the pipeline.
        /// </summary>
        public static readonly IReadOnlySet<HdlRuleStage> LivePipelineStages = new HashSet<HdlRuleStage>
        {
            HdlRuleStage.Lexer,
            HdlRuleStage.Parser,
            HdlRuleStage.SymbolTable,
            HdlRuleStage.Semantic,
            HdlRuleStage.Preprocessor,
        };
    }
}

/*
 * Holds everything one file check produced, so later features can read it without running the
 * check again. The constructor stores the diagnostics, the structure and the analysis results as
 * given. The preprocessing lists are set afterwards through init properties. Only the secondary
 * diagnostics get a fallback value; the other nullable results stay null when a stage gave
 * nothing.
 */
using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine
{
    /// <summary>
    /// The outcome of checking one file: its diagnostics (primary and secondary), rule statistics,
    /// structure, and the parse, scopes, references and preprocessing records later features reuse.
    /// </summary>
    internal sealed class HdlCheckResult
    {
        /// <summary>
        /// The diagnostics and structure arguments are non-nullable lists, and every other argument
        /// is declared nullable.
        /// </summary>
        public HdlCheckResult(
            List<HdlSyntaxError> diagnostics,
            HdlRuleExecutionResult? ruleStats,
            List<HdlStructureItem> structure,
            HdlCapabilityReport? capabilityReport,
            HdlGrammarCapabilityReport? grammarCapabilityReport,
            HdlAstResult? ast,
            SymbolTableResult? scopes,
            ReferenceGraphResult? references,
            ParseResult? parse,
            List<HdlSyntaxError>? secondaryDiagnostics,
            HdlSourceMap? sourceMap)
        {
            // The lists are stored by reference and not copied, so a caller that changes them
            // later also changes this result.
            Diagnostics = diagnostics;
            RuleStats = ruleStats;
            Structure = structure;
            CapabilityReport = capabilityReport;
            GrammarCapabilityReport = grammarCapabilityReport;
            Ast = ast;
            Scopes = scopes;
            References = references;
            Parse = parse;
            // A null argument becomes a new empty list, so SecondaryDiagnostics is never null and
            // callers can iterate it without a check.
            SecondaryDiagnostics = secondaryDiagnostics ?? new List<HdlSyntaxError>();
            SourceMap = sourceMap;
        }

        /// <summary>
        /// This List is exposed directly, so any holder of the result can add to it or remove from
        /// it.
        /// </summary>
        public List<HdlSyntaxError> Diagnostics { get; }
        public HdlRuleExecutionResult? RuleStats { get; }
        public List<HdlStructureItem> Structure { get; }
        public HdlCapabilityReport? CapabilityReport { get; }
        public HdlGrammarCapabilityReport? GrammarCapabilityReport { get; }
        public HdlAstResult? Ast { get; }
        public SymbolTableResult? Scopes { get; }
        public ReferenceGraphResult? References { get; }
        public ParseResult? Parse { get; }

        /// <summary>Follow-on diagnostics split out from the primary list.</summary>
        public List<HdlSyntaxError> SecondaryDiagnostics { get; }

        public HdlSourceMap? SourceMap { get; }

        /// <summary>
        /// Each preprocessing list defaults to an empty array when the creator does not set it in
        /// an object initializer.
        /// </summary>
        public IReadOnlyList<HdlIncludeInstance> IncludeInstances { get; init; } = Array.Empty<HdlIncludeInstance>();
        public IReadOnlyList<HdlMacroEvent> MacroEvents { get; init; } = Array.Empty<HdlMacroEvent>();
        public IReadOnlyList<HdlMacroUsage> MacroUsages { get; init; } = Array.Empty<HdlMacroUsage>();
        public IReadOnlyList<HdlIncludeRecord> Includes { get; init; } = Array.Empty<HdlIncludeRecord>();
        public IReadOnlyList<HdlUnresolvedIncludeRecord> UnresolvedIncludes { get; init; } = Array.Empty<HdlUnresolvedIncludeRecord>();
        public IReadOnlyList<HdlProtectedRegion> ProtectedRegions { get; init; } = Array.Empty<HdlProtectedRegion>();
    }
}

/*
 * Gathers the findings of every analysis stage for one file into a single list of HdlSyntaxError.
 * Each diagnostic is tagged with its source stage and internal id and enriched with its catalog
 * rule through HdlDiagnosticRuleMapper. Preprocessor findings keep their own positions, while
 * lexer, parser, symbol, semantic and RTL findings are collected apart and then relocated through
 * the preprocessor's source map, because they refer to the expanded text. FinalizeDiagnostics
 * fills in rule fields for diagnostics that were not built through Make.
 */
using System.Collections.Generic;
using System.Threading;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Turns the findings of every analysis stage of one file (preprocessor, lexer, parser, symbol
    /// table, semantic and RTL analysis) into diagnostics carrying their stage, internal id and,
    /// through <see cref="HdlDiagnosticRuleMapper"/>, the catalog rule they enforce.
    /// </summary>
    internal static class HdlRuleExecutionEngine
    {
        public static (List<HdlSyntaxError> Diagnostics, HdlRuleExecutionResult Stats) Run(
            string languageKey,
            string filePath,
            RtlLanguage language,
            AnalysisResult analysis,
            CancellationToken cancellationToken = default)
        {
            // The registry is initialized before any diagnostic is built, so Enrich and
            // GetLanguageStats below find it ready.
            if (!HdlRuleRegistry.IsInitialized)
                HdlRuleRegistry.Initialize();

            var diagnostics = new List<HdlSyntaxError>();
            foreach (var d in analysis.Preprocess.Diagnostics)
            {
                // A finding from an included file keeps its own path, and an empty path means the
                // main file.
                var error = Make(string.IsNullOrEmpty(d.FilePath) ? filePath : d.FilePath, language, d.Line, d.Column, d.Message,
                    d.Severity == PreprocessorSeverity.Error ? HdlDiagnosticSeverity.Error : HdlDiagnosticSeverity.Warning,
                    d.Id, HdlDiagnosticSourceStage.Preprocessor);
                // A macro definition location is attached only when both its line and its file are
                // known; its column is 0 because no column is recorded.
                if (d.MacroDefLine is int macroLine && !string.IsNullOrEmpty(d.MacroDefFilePath))
                    error.RelatedLocations.Add(new HdlRelatedLocation(HdlRelatedLocationRoles.MacroDefinition, d.MacroDefFilePath!, macroLine, 0, "macro definition"));
                diagnostics.Add(error);
            }

            // Cancellation is checked only here, after the preprocessor findings, so the later
            // loops always run to completion.
            cancellationToken.ThrowIfCancellationRequested();
            var fromExpandedText = new List<HdlSyntaxError>();
            foreach (var d in analysis.Lex.Diagnostics)
            {
                fromExpandedText.Add(Make(filePath, language, d.Line, d.Column, d.Message, Severity(d.Severity), d.Id, HdlDiagnosticSourceStage.Lexer));
            }
            foreach (var d in analysis.Parse.Diagnostics)
            {
                var error = Make(filePath, language, d.Line, d.Column, d.Message,
                    d.Severity == ParseSeverity.Error ? HdlDiagnosticSeverity.Error : HdlDiagnosticSeverity.Warning,
                    d.Id, HdlDiagnosticSourceStage.Parser);
                error.Origin = d.Origin;
                fromExpandedText.Add(error);
            }
            foreach (var d in analysis.Symbols.Diagnostics)
            {
                // Symbol-table findings are tagged with the SemanticAnalyzer stage like semantic
                // ones; only the related-location text differs.
                var error = Make(filePath, language, d.Line, d.Column, d.Message,
                    d.Severity == SymbolSeverity.Error ? HdlDiagnosticSeverity.Error : HdlDiagnosticSeverity.Warning,
                    d.Id, HdlDiagnosticSourceStage.SemanticAnalyzer, d.ModuleName);
                AddRelated(error, d.Related, HdlRelatedLocationRoles.Declaration, "earlier declaration", filePath);
                fromExpandedText.Add(error);
            }
            foreach (var d in analysis.Semantic.Diagnostics)
            {
                var error = Make(filePath, language, d.Line, d.Column, d.Message, Severity(d.Severity), d.Id,
                    HdlDiagnosticSourceStage.SemanticAnalyzer, d.ModuleName);
                AddRelated(error, d.Related, HdlRelatedLocationRoles.Declaration, "declaration", filePath);
                fromExpandedText.Add(error);
            }
            foreach (var d in analysis.Rtl.Diagnostics)
            {
                // RTL findings are tagged LintAnalyzer, and their related location points at the
                // first driver.
                var error = Make(filePath, language, d.Line, d.Column, d.Message, Severity(d.Severity), d.Id,
                    HdlDiagnosticSourceStage.LintAnalyzer, d.ModuleName);
                AddRelated(error, d.Related, HdlRelatedLocationRoles.FirstDriver, "first driver", filePath);
                fromExpandedText.Add(error);
            }
            // The lexer and everything after it see the include-expanded text.
            diagnostics.AddRange(HdlAnalysisService.RelocateExpanded(fromExpandedText, analysis.Preprocess.SourceMap, filePath));

            // Executable and pending counts come from the registry for the language key, not from
            // this file; only the diagnostic count depends on this run, and it includes relocated
            // findings.
            var (_, executable, pending) = HdlRuleRegistry.GetLanguageStats(languageKey);
            return (diagnostics, new HdlRuleExecutionResult(executable, pending, diagnostics.Count));
        }

        /// <summary>
        /// Completes the rule fields of every diagnostic that carries an internal id but no rule
        /// yet (those added by the analyzers that run after the rule stages).
        /// </summary>
        public static void FinalizeDiagnostics(List<HdlSyntaxError> diagnostics)
        {
            if (!HdlRuleRegistry.IsInitialized)
                HdlRuleRegistry.Initialize();
            foreach (var d in diagnostics)
            {
                // Only diagnostics that have an internal id but no rule yet are enriched, so those
                // already given a rule by Make are left alone.
                if (string.IsNullOrEmpty(d.RuleId) && !string.IsNullOrEmpty(d.InternalId))
                    HdlDiagnosticRuleMapper.Enrich(d, d.InternalId!);
                // Any existing DisplayTitle is kept, and otherwise it falls back to the rule
                // title, which may itself still be null.
                d.DisplayTitle ??= d.RuleTitle;
            }
        }

        private static HdlSyntaxError Make(string filePath, RtlLanguage language, int line, int column, string message,
            HdlDiagnosticSeverity severity, string id, HdlDiagnosticSourceStage stage, string? moduleName = null)
        {
            // Details starts as a copy of the message, and Enrich then receives the same id just
            // stored in InternalId.
            var error = new HdlSyntaxError(filePath, language, line, column, message, severity)
            {
                InternalId = id,
                SourceStage = stage,
                ModuleName = moduleName,
                Details = message,
            };
            HdlDiagnosticRuleMapper.Enrich(error, id);
            return error;
        }

        private static void AddRelated(HdlSyntaxError error, (int Line, int Column)? related, string role, string message, string filePath)
        {
            // A related location is added only when one is present with a positive line, and it
            // always takes the main file's path before relocation.
            if (related is { } r && r.Line > 0)
                error.RelatedLocations.Add(new HdlRelatedLocation(role, filePath, r.Line, r.Column, message));
        }

        private static HdlDiagnosticSeverity Severity(SemanticSeverity severity) =>
            severity == SemanticSeverity.Error ? HdlDiagnosticSeverity.Error : HdlDiagnosticSeverity.Warning;

        /// <summary>
        /// Any severity other than Error or Warning becomes Info, whereas the other mappings here
        /// turn every non-error into a warning.
        /// </summary>
        private static HdlDiagnosticSeverity Severity(DiagnosticSeverity severity) => severity switch
        {
            DiagnosticSeverity.Error => HdlDiagnosticSeverity.Error,
            DiagnosticSeverity.Warning => HdlDiagnosticSeverity.Warning,
            _ => HdlDiagnosticSeverity.Info,
        };
    }
}

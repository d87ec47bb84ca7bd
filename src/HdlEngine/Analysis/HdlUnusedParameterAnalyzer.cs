/*
 * Walks each parsed module's symbol scope and turns every value parameter or localparam that the
 * reference graph does not report as referenced into a warning for the given file. Each warning
 * carries the unused-parameter id, the module name and the lint-analyzer stage, and is then passed
 * to the rule mapper. Cancellation is checked once per module.
 */
using System.Collections.Generic;
using System.Threading;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Reports a module parameter or localparam that nothing in the module reads (HDLW0046). Absence-based:
/// a module without a built scope, or one black-boxed as IP, is not judged.
/// </summary>
internal static class HdlUnusedParameterAnalyzer
{
    /// <summary>
    /// Returns an empty list when no module yields a finding; entries follow module order, then the
    /// order of each scope's symbols.
    /// </summary>
    public static List<HdlSyntaxError> Analyze(
        ParseResult parse,
        SymbolTableResult symbols,
        ReferenceGraphResult references,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default,
        IReadOnlySet<string>? blackBoxModules = null)
    {
        var diagnostics = new List<HdlSyntaxError>();
        foreach (var module in parse.Modules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (blackBoxModules != null && blackBoxModules.Contains(module.Name))
                continue;
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var scope))
                continue;
            foreach (var symbol in scope.Symbols)
            {
                // Type parameters share these kinds but are skipped, so only value parameters and
                // localparams reach the reference check.
                if (symbol.Kind is not (HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam) || symbol.IsTypeParameter)
                    continue;
                if (references.IsReferenced(symbol))
                    continue;
                // For example, an unread parameter W in module top gives "Parameter 'W' is
                // declared but never used in module 'top'."
                string kind = symbol.Kind == HdlSymbolKind.LocalParam ? "Localparam" : "Parameter";
                string message = $"{kind} '{symbol.Name}' is declared but never used in module '{module.Name}'.";
                var error = new HdlSyntaxError(filePath, language, symbol.Line, symbol.Column, message, HdlDiagnosticSeverity.Warning)
                {
                    InternalId = HdlSemanticDiagnosticId.UnusedParameter,
                    ModuleName = module.Name,
                    SourceStage = HdlDiagnosticSourceStage.LintAnalyzer,
                    Details = message,
                };
                // The rule mapper receives the same id that InternalId was just set to.
                HdlDiagnosticRuleMapper.Enrich(error, HdlSemanticDiagnosticId.UnusedParameter);
                diagnostics.Add(error);
            }
        }
        return diagnostics;
    }
}

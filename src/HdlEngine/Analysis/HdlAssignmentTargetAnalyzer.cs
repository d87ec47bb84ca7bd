/*
 * Walks every module of the AST returned by HdlAstQuery, looks up the names each assignment writes
 * in that module's symbol scope, and turns each clash between assignment kind and object kind into
 * an error diagnostic. The diagnostic carries rule metadata from HdlRuleRegistry. Analyze picks
 * the statements, Check classifies each resolved symbol and builds the diagnostic, and
 * AssignmentTargets reduces a target expression to plain names. No state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Checks what kind of object each assignment drives: in Verilog a continuous assignment must drive
/// a net (V1364_0050) and a procedural assignment a variable (V1364_0052); in SystemVerilog a
/// procedural assignment must not drive a net (SV1800_0067). A concatenation target is checked
/// element by element. Member accesses, input ports (reported as HDLW0004), unresolved names and
/// targets the parser could not read are left alone.
/// </summary>
internal static class HdlAssignmentTargetAnalyzer
{
    /// <summary>
    /// Returns an empty list for any language but Verilog and SystemVerilog. Cancellation is
    /// checked once per module, so a cancelled token throws OperationCanceledException before the
    /// next module is walked.
    /// </summary>
    public static List<HdlSyntaxError> Analyze(
        HdlAstResult ast,
        SymbolTableResult symbols,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<HdlSyntaxError>();
        if (language is not (RtlLanguage.Verilog or RtlLanguage.SystemVerilog))
            return diagnostics;

        foreach (var module in HdlAstQuery.FindModules(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A module with no name, or with no scope in the symbol table, is skipped because its
            // names could not be resolved.
            if (string.IsNullOrEmpty(module.Name) || !symbols.ModuleScopes.TryGetValue(module.Name, out var scope))
                continue;
            foreach (var node in HdlAstQuery.Descendants(module))
            {
                // Descendants can include nodes of a module nested inside this one. Keeping only
                // nodes whose nearest module ancestor is this module means each statement is
                // checked once, against its own module's scope.
                if (!ReferenceEquals(EnclosingModule(node), module))
                    continue;
                switch (node)
                {
                    // Continuous assignments are checked only for Verilog, so V1364_0050 is never
                    // raised for SystemVerilog.
                    case HdlContinuousAssignmentNode continuous when language == RtlLanguage.Verilog:
                        Check(continuous.LeftExpression, continuous, isProcedural: false, scope, module.Name, filePath, language, diagnostics);
                        break;
                    case HdlProceduralAssignmentNode procedural:
                        Check(procedural.LeftExpression, procedural, isProcedural: true, scope, module.Name, filePath, language, diagnostics);
                        break;
                }
            }
        }
        return diagnostics;
    }

    private static void Check(HdlExpressionAstNode? lhs, HdlAstNode statement, bool isProcedural, HdlScope scope,
        string moduleName, string filePath, RtlLanguage language, List<HdlSyntaxError> diagnostics)
    {
        if (lhs == null)
            return;
        // The set is per statement, so a symbol written twice in one target, as in {a, a[0]},
        // gives one diagnostic.
        var reported = new HashSet<HdlSymbol>();
        foreach (var name in AssignmentTargets(lhs))
        {
            var symbol = scope.Resolve(name);
            if (symbol == null || !reported.Add(symbol))
                continue;
            if (symbol.Kind == HdlSymbolKind.Port && symbol.Direction == HdlPortDirection.Input)
                continue;
            // A port is classed by the object kind it was declared with, not by its Port kind.
            // Integer symbols count as variables.
            var objectKind = symbol.Kind == HdlSymbolKind.Port ? symbol.PortObjectKind : symbol.Kind;
            bool isNet = objectKind == HdlSymbolKind.Net;
            bool isVariable = objectKind is HdlSymbolKind.Variable or HdlSymbolKind.Integer;

            string? ruleId = null;
            string? message = null;
            if (isProcedural && isNet)
            {
                ruleId = language == RtlLanguage.SystemVerilog ? "SV1800_0067" : "V1364_0052";
                message = $"Procedural assignment to net '{name}' in module '{moduleName}': a procedural assignment must drive a variable.";
            }
            else if (!isProcedural && isVariable)
            {
                ruleId = "V1364_0050";
                message = $"Continuous assignment to variable '{name}' in module '{moduleName}': a continuous assignment must drive a net.";
            }
            if (ruleId == null)
                continue;

            // The position is the start of the whole statement, so several targets reported from
            // one concatenation share one line and column.
            var span = statement.Span;
            // The lookup may return null; the title, suggestion, category and standard then stay
            // null, while IDs and message are still set.
            var rule = HdlRuleRegistry.GetRuleById(ruleId, language == RtlLanguage.SystemVerilog ? "systemverilog" : "verilog");
            var error = new HdlSyntaxError(filePath, language, span.StartLine, span.StartColumn, "RTL: [" + ruleId + "] " + message,
                HdlDiagnosticSeverity.Error)
            {
                InternalId = ruleId,
                RuleId = ruleId,
                RuleTitle = rule?.SafeTitle,
                RuleSuggestion = rule?.SafeSuggestion,
                RuleCategory = rule?.SafeCategory,
                RuleStandard = rule?.SafeStandard,
                ModuleName = moduleName,
                SourceStage = HdlDiagnosticSourceStage.SemanticAnalyzer,
                Details = message,
            };
            if (symbol.Line > 0)
                error.RelatedLocations.Add(new HdlRelatedLocation(HdlRelatedLocationRoles.Declaration, filePath, symbol.Line, symbol.Column, "declaration"));
            diagnostics.Add(error);
        }
    }

    /// <summary>The base names an lvalue writes, through selects, parentheses and nested concatenations.</summary>
    private static IEnumerable<string> AssignmentTargets(HdlExpressionAstNode lhs)
    {
        // Any other node kind, such as a member access or call, yields no name. So does a select
        // or parenthesis whose inner expression is null.
        switch (lhs)
        {
            case HdlIdentifierExpressionNode id:
                yield return id.Name;
                break;
            case HdlEscapedIdentifierExpressionNode escaped:
                yield return escaped.Name;
                break;
            case HdlBitSelectExpressionNode { Target: { } target }:
                foreach (var name in AssignmentTargets(target)) yield return name;
                break;
            case HdlPartSelectExpressionNode { Target: { } target }:
                foreach (var name in AssignmentTargets(target)) yield return name;
                break;
            case HdlIndexedPartSelectExpressionNode { Target: { } target }:
                foreach (var name in AssignmentTargets(target)) yield return name;
                break;
            case HdlParenthesizedExpressionNode { Inner: { } inner }:
                foreach (var name in AssignmentTargets(inner)) yield return name;
                break;
            case HdlConcatenationExpressionNode concat:
                // Only expression children are followed. Nested concatenations recurse, so {a, {b,
                // c[1]}} yields a, b and c.
                foreach (var item in concat.Children.OfType<HdlExpressionAstNode>())
                    foreach (var name in AssignmentTargets(item)) yield return name;
                break;
        }
    }

    /// <summary>
    /// The walk starts at the parent and returns null when no ancestor is a module.
    /// </summary>
    private static HdlModuleNode? EnclosingModule(HdlAstNode node)
    {
        for (var n = node.Parent; n != null; n = n.Parent)
        {
            if (n is HdlModuleNode module)
                return module;
        }
        return null;
    }
}

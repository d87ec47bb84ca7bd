using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.CodeActions;

/// <summary>
/// Offers to declare a signal that is written inside a module but has no declaration anywhere in
/// it.
///
/// The kind, and only the kind, is deduced from how the compiler already analysed the writes — a
/// continuous assignment is a <c>wire</c> or a <c>logic</c>, a procedural one is a <c>reg</c> or a
/// <c>logic</c> — and a written identifier is treated as a declaration of exactly that kind.
///
/// The width is the part an action is never allowed to guess: a vector width is one a human must
/// intend, and a wrong one changes elaboration. So the action is only offered when every visible
/// driver resolves to one single width, and the declaration states how many bits that common
/// width is. Otherwise the action is withheld.
/// </summary>
internal sealed class DeclareMissingSignalProvider : ICodeActionProvider
{
    private readonly record struct ProvenSizing(string RangeText, string Explanation);

    private readonly record struct AnchorDeclaration(DeclaratorGeometry Geometry);

    public bool Handles(string internalDiagnosticId)
    {
        return internalDiagnosticId is "HDLW0001" or "HDLW0012";
    }

    public CodeActionResult Provide(CodeActionRequest request)
    {
        var diagnostic = request.Diagnostic;
        var context = request.Context;
        var source = request.Source;

        // An empty subject means the diagnostic text names no signal, so there is nothing to
        // declare.
        var name = CodeActionTargetResolver.QuotedSubjectOf(diagnostic);
        if (name.Length == 0)
        {
            return CodeActionResult.None(CodeActionRefusal.TargetNotFound);
        }

        var module = FindOwningModule(context, diagnostic);
        if (module == null)
        {
            return CodeActionResult.None(CodeActionRefusal.TargetNotFound);
        }

        // The kind comes from the compiler's own reference analysis. Only unresolved writes to
        // the name count.
        var writes = context.References.References
            .Where(r => r.Kind == HdlReferenceKind.Write
                        && string.Equals(r.Name, name, StringComparison.Ordinal)
                        && r.ResolvedSymbol == null)
            .ToList();
        // Only unresolved writes count, because a write that resolved to a symbol already has a
        // declaration. With none left, no driver pins a kind.
        if (writes.Count == 0)
        {
            return CodeActionResult.None(CodeActionRefusal.UnknownDeclarationKind);
        }

        var kind = ResolveDeclarationKind(writes, context.Language);
        if (kind == null)
        {
            return CodeActionResult.None(CodeActionRefusal.UnknownDeclarationKind);
        }

        // Sizing is decided before any text is touched, so a refused width never leaves a
        // half-built edit.
        var sizing = ResolveSizing(context, module, name);
        if (sizing == null)
        {
            return CodeActionResult.None(CodeActionRefusal.UnknownWidth);
        }

        // The insertion point is the end of the module's last existing declaration, so the new
        // one lands with the rest of the signal list.
        var anchor = FindAnchorDeclaration(context, module);
        if (anchor == null)
        {
            return CodeActionResult.None(CodeActionRefusal.NoInsertionPoint);
        }

        // The anchor's whole statement range must pass the source-map check before any of it is
        // mapped or copied into the edit.
        var anchorRefusal = CodeActionSourceMapper.ValidateRange(context.SourceMap,
            anchor.Value.Geometry.StatementStartLine, anchor.Value.Geometry.StatementEndLine);
        if (anchorRefusal != CodeActionRefusal.None)
        {
            return CodeActionResult.None(anchorRefusal);
        }

        var statementStart = CodeActionTargetResolver.MapToDocument(context,
            anchor.Value.Geometry.StatementStartLine, anchor.Value.Geometry.StatementStartColumn);
        var statementEnd = CodeActionTargetResolver.MapToDocument(context,
            anchor.Value.Geometry.StatementEndLine, anchor.Value.Geometry.StatementEndColumn);
        if (!statementStart.IsUsable || !statementEnd.IsUsable)
        {
            return CodeActionResult.None(statementStart.Refusal);
        }

        var insertAt = source.OffsetOf(statementStart.Line, statementStart.Column);
        // The end column is exclusive. Column 1 or less means the statement ends at the start of
        // that line; otherwise the last character sits at column - 1, and the offset is one past
        // it.
        var insertEnd = statementEnd.Column <= 1
            ? source.OffsetOfLineStart(statementEnd.Line)
            : source.OffsetOf(statementEnd.Line, statementEnd.Column - 1) + 1;
        // A negative start or an empty anchor span leaves nothing to attach the new line to.
        if (insertAt < 0 || insertEnd <= insertAt)
        {
            return CodeActionResult.None(CodeActionRefusal.NoInsertionPoint);
        }

        var anchorText = source.Text[insertAt..insertEnd];
        var newline = source.DominantNewline();
        var indentation = source.IndentOf(statementStart.Line);
        // For example, kind "logic", range " [7:0]" and name "q" give "logic [7:0] q;". A 1-bit
        // unsigned "wire" gives "wire q;".
        var declaration = $"{kind}{sizing.Value.RangeText} {name};";

        // The anchor is replaced by itself plus a newline, so the declaration starts on its own
        // line at the anchor's indentation.
        var edit = new SourceEdit(context.FilePath, insertAt, anchorText.Length, anchorText,
            anchorText + newline + indentation + declaration);

        var target = new CodeActionTarget(context.DocumentId, context.FilePath,
            context.DocumentRevision, diagnostic.InternalId ?? "", diagnostic.Line, diagnostic.Column,
            CodeActionTargetResolver.SemanticId("undeclared", name, diagnostic.Line, diagnostic.Column));

        var action = new CodeAction(
            CodeActionService.BuildActionId(CodeActionKind.DeclareMissingSignal, target),
            CodeActionKind.DeclareMissingSignal,
            $"Declare '{name}' as {declaration.TrimEnd(';')}".TrimEnd(),
            sizing.Value.Explanation,
            target, new[] { edit });

        return CodeActionResult.Single(action);
    }

    /// <summary>
    /// A write pins the kind only when it pins it unambiguously: a continuous assignment is a
    /// <c>wire</c>, a procedural one a <c>reg</c>. Plain Verilog keeps the two apart, so when both
    /// kinds of driver exist — or a driver is in neither form — the kind is unknown and the action
    /// is withheld rather than invented.
    /// </summary>
    private static string ResolveDeclarationKind(IReadOnlyList<HdlReference> writes, RtlLanguage language)
    {
        var continuous = writes.Any(w => w.Form == HdlReferenceForm.ContinuousAssignment);
        var procedural = writes.Any(w => w.Form == HdlReferenceForm.ProceduralAssignment);
        // Every write must be one of the two recognised forms. A single other form makes the kind
        // unknown.
        if (writes.Any(w => w.Form is not (HdlReferenceForm.ContinuousAssignment or HdlReferenceForm.ProceduralAssignment)))
        {
            return null;
        }
        // Both flags cannot be false here, because the writes are non-empty and all are in one of
        // the two forms. Equality therefore means both kinds of driver are present.
        if (continuous == procedural)
        {
            return null;
        }
        // In SystemVerilog, "logic" takes either form of driver, so once the mix check has passed,
        // the form no longer chooses the keyword.
        if (language == RtlLanguage.SystemVerilog)
        {
            return "logic";
        }
        return procedural ? "reg" : "wire";
    }

    /// <summary>
    /// The sizing is proven only when every driver a reader can see is present and resolves to one
    /// single width. A driver that cannot be resolved hides a width, and a width chosen on partial
    /// evidence is a guess — so nothing is returned and the action is withheld.
    /// </summary>
    private static ProvenSizing? ResolveSizing(CodeActionContext context, ModuleDeclarationSyntax module, string name)
    {
        // Without the module's scope, no right-hand side can be typed, so no width can be proven.
        if (!context.Scopes.ModuleScopes.TryGetValue(module.Name, out var scope))
        {
            return null;
        }

        var widths = new List<int>();
        // Signedness is the OR over all drivers: one signed driver makes the declaration signed.
        var signed = false;

        foreach (var assignment in module.Assignments)
        {
            // Only a left side whose trimmed text is exactly the name is compared. Text such as
            // "q[3]" does not equal "q".
            if (!string.Equals(assignment.LhsText?.Trim(), name, StringComparison.Ordinal))
            {
                continue;
            }
            var resolved = HdlTypeResolver.ResolveExpressionType(assignment.RhsExpression, scope);
            // One unresolvable driver withholds the whole sizing, not just that driver's
            // contribution.
            if (!resolved.Width.IsKnown)
            {
                return null;
            }
            widths.Add(resolved.Width.BitWidth);
            signed |= resolved.Signedness == HdlSignedness.Signed;
        }

        foreach (var driver in ProceduralAssignmentsTo(module, name))
        {
            var resolved = HdlTypeResolver.ResolveExpressionType(driver.RightExpression, scope);
            if (!resolved.Width.IsKnown)
            {
                return null;
            }
            widths.Add(resolved.Width.BitWidth);
            signed |= resolved.Signedness == HdlSignedness.Signed;
        }

        // For example, drivers of 8, 8 and 4 bits give two distinct widths and are refused. So is
        // a name with no driver at all.
        if (widths.Count == 0 || widths.Distinct().Count() != 1)
        {
            return null;
        }
        var width = widths[0];
        if (width <= 0)
        {
            return null;
        }

        var sign = signed ? " signed" : "";
        // InvariantCulture keeps the digits culture-neutral. Width 8 and signed give " signed
        // [7:0]"; width 1 gives only the sign text, with no range.
        var rangeText = width == 1 ? sign : string.Create(CultureInfo.InvariantCulture, $"{sign} [{width - 1}:0]");
        var explanation = width == 1
            ? $"Every driver of '{name}' produces a 1-bit value."
            : string.Create(CultureInfo.InvariantCulture, $"Every driver of '{name}' produces a {width}-bit value.");

        return new ProvenSizing(rangeText, explanation);
    }

    /// <summary>
    /// This searches every procedural block at any nesting depth. A block with no body contributes
    /// nothing.
    /// </summary>
    private static IEnumerable<ProceduralAssignmentSyntax> ProceduralAssignmentsTo(ModuleDeclarationSyntax module, string name)
    {
        foreach (var block in module.ProceduralBlocks)
        {
            if (block.Body == null)
            {
                continue;
            }
            foreach (var statement in HdlRtlAnalyzer.GetDirectStatements(block.Body))
            {
                foreach (var nested in Flatten(statement))
                {
                    if (nested is ProceduralAssignmentSyntax assignment
                        && string.Equals(assignment.LeftText?.Trim(), name, StringComparison.Ordinal))
                    {
                        yield return assignment;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pre-order walk: each statement is yielded before its children. A null child, such as a
    /// missing else, yields nothing. Statement kinds not listed here yield only themselves.
    /// </summary>
    private static IEnumerable<StatementSyntax> Flatten(StatementSyntax statement)
    {
        if (statement == null)
        {
            yield break;
        }
        yield return statement;
        switch (statement)
        {
            case BlockStatementSyntax block:
                foreach (var child in block.Statements)
                {
                    foreach (var nested in Flatten(child))
                    {
                        yield return nested;
                    }
                }
                break;
            case IfStatementSyntax ifStatement:
                foreach (var nested in Flatten(ifStatement.ThenStatement)) yield return nested;
                foreach (var nested in Flatten(ifStatement.ElseStatement)) yield return nested;
                break;
            case CaseStatementSyntax caseStatement:
                foreach (var item in caseStatement.CaseItems)
                {
                    foreach (var nested in Flatten(item.Statement))
                    {
                        yield return nested;
                    }
                }
                break;
            case ForStatementSyntax forStatement:
                foreach (var nested in Flatten(forStatement.Body)) yield return nested;
                break;
            case WhileStatementSyntax whileStatement:
                foreach (var nested in Flatten(whileStatement.Body)) yield return nested;
                break;
        }
    }

    private static ModuleDeclarationSyntax FindOwningModule(CodeActionContext context, HdlSyntaxError diagnostic)
    {
        foreach (var module in CodeActionTargetResolver.Modules(context))
        {
            var start = CodeActionTargetResolver.MapToDocument(context, module.Line, module.Column);
            if (!start.IsUsable || start.Line > diagnostic.Line)
            {
                continue;
            }
            // A module with no recorded end line uses its start position as its end.
            var end = module.EndLine > 0 ? CodeActionTargetResolver.MapToDocument(context, module.EndLine, 1) : start;
            if (!end.IsUsable || end.Line >= diagnostic.Line)
            {
                return module;
            }
        }
        return null;
    }

    /// <summary>
    /// The anchor is the declaration whose statement ends on the latest line. On a tie the first
    /// one seen is kept, because the comparison is strict. Declarations without geometry are
    /// skipped.
    /// </summary>
    private static AnchorDeclaration? FindAnchorDeclaration(CodeActionContext context, ModuleDeclarationSyntax module)
    {
        DeclaratorGeometry anchor = null;
        foreach (var declaration in module.Declarations)
        {
            var geometry = declaration.Geometry;
            if (geometry == null)
            {
                continue;
            }
            if (anchor == null || geometry.StatementEndLine > anchor.StatementEndLine)
            {
                anchor = geometry;
            }
        }
        if (anchor == null)
        {
            return null;
        }
        return new AnchorDeclaration(anchor);
    }
}

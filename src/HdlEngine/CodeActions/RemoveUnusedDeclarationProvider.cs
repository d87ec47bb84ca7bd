using System.Linq;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.CodeActions;

/// <summary>
/// Removes a declaration that nothing reads.
///
/// Removal never has to invent anything — it only takes text away — so the whole of the work is
/// being certain about the two things a wrong deletion would get wrong: the range (only a range
/// the parser recorded, only the exact text the parser recorded, only text whose surroundings are
/// understood) and the blast radius (a declaration with an initial value or attributes is left
/// alone).
///
/// A single-name declaration that stands alone on its line is removed together with that line;
/// otherwise only the statement's own text goes. A multi-name declaration loses only its own
/// declarator and the one comma it owns — the other names and their comments never move.
/// </summary>
internal sealed class RemoveUnusedDeclarationProvider : ICodeActionProvider
{
    public bool Handles(string internalDiagnosticId)
    {
        return internalDiagnosticId == "HDLW0003";
    }

    public CodeActionResult Provide(CodeActionRequest request)
    {
        var diagnostic = request.Diagnostic;
        var context = request.Context;
        var source = request.Source;

        var name = CodeActionTargetResolver.QuotedSubjectOf(diagnostic);
        if (name.Length == 0)
        {
            return CodeActionResult.None(CodeActionRefusal.TargetNotFound);
        }

        // This picks the first declaration with the name whose position matches the diagnostic. If
        // none matches, the refusal reported is the last non-None one from a same-name mismatch;
        // if no name matches at all, it is TargetNotFound.
        DeclarationSyntax declaration = null;
        var lastRefusal = CodeActionRefusal.TargetNotFound;
        foreach (var module in CodeActionTargetResolver.Modules(context))
        {
            foreach (var candidate in module.Declarations)
            {
                if (!string.Equals(candidate.Name, name, System.StringComparison.Ordinal))
                {
                    continue;
                }
                if (CodeActionTargetResolver.MatchesDiagnostic(context, candidate.Line, candidate.Column,
                        diagnostic, out var refusal))
                {
                    declaration = candidate;
                    break;
                }
                if (refusal != CodeActionRefusal.None)
                {
                    lastRefusal = refusal;
                }
            }
            // Stops the module loop as soon as the inner loop has found the target.
            if (declaration != null)
            {
                break;
            }
        }
        if (declaration == null)
        {
            return CodeActionResult.None(lastRefusal);
        }

        var geometry = declaration.Geometry;
        if (geometry == null)
        {
            return CodeActionResult.None(CodeActionRefusal.UnsupportedDeclarationForm);
        }
        if (declaration.ValueText.Length > 0)
        {
            // An initialized signal is not dead just because nothing reads it. Not this action's
            // to remove.
            return CodeActionResult.None(CodeActionRefusal.UnsupportedDeclarationForm);
        }
        // Attributes can carry meaning of their own beyond the declared name, so they are left
        // alone.
        if (declaration.Attributes.Count > 0)
        {
            return CodeActionResult.None(CodeActionRefusal.UnsupportedDeclarationForm);
        }

        // The whole statement range is checked even when only one declarator is removed, because
        // the declarator lies inside it.
        var refusedRange = CodeActionSourceMapper.ValidateRange(context.SourceMap, geometry.StatementStartLine,
            geometry.StatementEndLine);
        if (refusedRange != CodeActionRefusal.None)
        {
            return CodeActionResult.None(refusedRange);
        }

        var span = geometry.IsOnlyDeclarator ? WholeStatementSpan(context, source, geometry)
            : DeclaratorSpan(context, source, declaration, geometry);
        if (span == null)
        {
            return CodeActionResult.None(CodeActionRefusal.UnsupportedDeclarationForm);
        }
        var (offset, length) = span.Value;

        // The edit records the exact removed text alongside its offset and length.
        var edit = new SourceEdit(context.FilePath, offset, length, source.Text.Substring(offset, length), "");

        var target = new CodeActionTarget(context.DocumentId, context.FilePath, context.DocumentRevision,
            diagnostic.InternalId ?? "", diagnostic.Line, diagnostic.Column,
            CodeActionTargetResolver.SemanticId("decl", declaration.Name, declaration.Line, declaration.Column));

        var title = geometry.IsOnlyDeclarator
            ? $"Remove the unused declaration of '{declaration.Name}'"
            : $"Remove '{declaration.Name}' from this declaration";

        var action = new CodeAction(
            CodeActionService.BuildActionId(CodeActionKind.RemoveUnusedDeclaration, target),
            CodeActionKind.RemoveUnusedDeclaration,
            title,
            geometry.IsOnlyDeclarator
                ? "Removes the whole statement. Comments on their own line are left in place."
                : "Removes only this name and its separating comma; the other declarators are untouched.",
            target, new[] { edit });

        return CodeActionResult.Single(action);
    }

    /// <summary>
    /// The whole-statement case. When the statement is the only text on its single line, the
    /// whole line goes with it; when other text shares the line, only the statement's own range
    /// is removed.
    /// </summary>
    private static (int Offset, int Length)? WholeStatementSpan(CodeActionContext context, SourceTextNavigator source,
        DeclaratorGeometry geometry)
    {
        var start = CodeActionTargetResolver.MapToDocument(context, geometry.StatementStartLine,
            geometry.StatementStartColumn);
        var end = CodeActionTargetResolver.MapToDocument(context, geometry.StatementEndLine,
            geometry.StatementEndColumn);
        if (!start.IsUsable || !end.IsUsable)
        {
            return null;
        }
        var offset = source.OffsetOf(start.Line, start.Column);
        var endOffset = OffsetOfExclusiveColumn(source, end.Line, end.Column);
        if (offset < 0 || endOffset < offset)
        {
            return null;
        }

        // If only whitespace precedes the statement and it runs to the end of its line, taking
        // the whole line moves nothing but the statement itself and its terminating newline.
        // Otherwise the statement shares its line with other text, and that text stays.
        var onlyTextOnFirstLine = System.Linq.Enumerable.All(source.Text.Substring(source.OffsetOfLineStart(start.Line),
            offset - source.OffsetOfLineStart(start.Line)), char.IsWhiteSpace);
        var onlyTextOnLastLine = endOffset == source.EndOfLineOffset(end.Line);
        // A statement spanning several lines always takes the fallback, even when nothing else
        // shares those lines.
        if (onlyTextOnFirstLine && onlyTextOnLastLine && start.Line == end.Line)
        {
            var (lineOffset, lineLength) = source.WholeLineSpan(start.Line, end.Line);
            if (lineOffset < 0)
            {
                return null;
            }
            return (lineOffset, lineLength);
        }

        // Only the statement's own characters go. Surrounding text and the line break stay.
        return (offset, endOffset - offset);
    }

    /// <summary>
    /// The multi-name case: this name's own text, plus exactly one comma that separates it. A
    /// following comma is preferred so the surviving list keeps its opening spacing.
    /// </summary>
    private static (int Offset, int Length)? DeclaratorSpan(CodeActionContext context, SourceTextNavigator source,
        DeclarationSyntax declaration, DeclaratorGeometry geometry)
    {
        // The span starts at the declarator's name position, not the statement start, so the type
        // and the other names are outside it.
        var start = CodeActionTargetResolver.MapToDocument(context, declaration.Line, declaration.Column);
        var end = CodeActionTargetResolver.MapToDocument(context, geometry.DeclaratorEndLine,
            geometry.DeclaratorEndColumn);
        if (!start.IsUsable || !end.IsUsable)
        {
            return null;
        }
        var offset = source.OffsetOf(start.Line, start.Column);
        var endOffset = OffsetOfExclusiveColumn(source, end.Line, end.Column);
        if (offset < 0 || endOffset < offset)
        {
            return null;
        }
        // The name itself must be in that text, not merely near it.
        if (!source.TextAtEquals(offset, declaration.Name))
        {
            return null;
        }

        // Example: in "reg a, b, c;", removing b takes "b, " and leaves "reg a, c;".
        if (!geometry.IsLastDeclarator && geometry.HasFollowingComma)
        {
            var comma = CodeActionTargetResolver.MapToDocument(context, geometry.FollowingCommaLine,
                geometry.FollowingCommaColumn);
            if (!comma.IsUsable)
            {
                return null;
            }
            var commaOffset = source.OffsetOf(comma.Line, comma.Column);
            // The comma must lie at or after the declarator's end and must literally be a comma.
            if (commaOffset < endOffset || !source.TextAtEquals(commaOffset, ","))
            {
                return null;
            }
            // The comma, and the spaces or tabs that follow it before the next name.
            var spaceEnd = commaOffset + 1;
            // Only spaces and tabs are taken, so when the next name is on a new line, that line
            // break survives.
            while (spaceEnd < source.Text.Length && source.Text[spaceEnd] is ' ' or '\t')
            {
                spaceEnd++;
            }
            return (offset, spaceEnd - offset);
        }
        if (geometry.HasPrecedingComma)
        {
            var comma = CodeActionTargetResolver.MapToDocument(context, geometry.PrecedingCommaLine,
                geometry.PrecedingCommaColumn);
            if (!comma.IsUsable)
            {
                return null;
            }
            var commaOffset = source.OffsetOf(comma.Line, comma.Column);
            // A preceding comma must lie before the name. A negative offset means it could not be
            // mapped.
            if (commaOffset < 0 || commaOffset >= offset)
            {
                return null;
            }
            if (!source.TextAtEquals(commaOffset, ","))
            {
                return null;
            }
            // From the preceding comma through the end of this declarator ("reg a, b": removing
            // b leaves "reg a").
            return (commaOffset, endOffset - commaOffset);
        }
        // With neither comma available, no separator can be attributed to this name, so the
        // removal is refused.
        return null;
    }

    /// <summary>The character offset one past a 1-based (line, visual column) position.</summary>
    private static int OffsetOfExclusiveColumn(SourceTextNavigator source, int line, int exclusiveColumn)
    {
        // Example: exclusive column 5 gives the offset of column 4 plus one. Column 1 or less
        // means nothing on the line precedes it.
        if (exclusiveColumn <= 1)
        {
            return source.OffsetOfLineStart(line);
        }
        var offset = source.OffsetOf(line, exclusiveColumn - 1);
        // -1 passes an unmappable position on to the caller's range checks.
        return offset >= 0 ? offset + 1 : -1;
    }
}

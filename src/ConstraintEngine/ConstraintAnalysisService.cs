using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.FileStructure;

namespace TalnoLor.ConstraintEngine;

/// <summary>Structural check of one constraint file: its parse diagnostics and its commands as structure items.</summary>
internal static class ConstraintAnalysisService
{
    /// <summary>The parsed document, its diagnostics and one structure item per top-level command, in source order.</summary>
    internal sealed record Result(
        ConstraintDocument Document,
        List<HdlSyntaxError> Diagnostics,
        List<HdlStructureItem> Structure);

    /// <summary>Parses <paramref name="text"/> as a constraint file of <paramref name="dialect"/>.</summary>
    public static Result Check(string filePath, string text, ConstraintDialect dialect, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConstraintDocument document = ConstraintParser.Parse(filePath, text, dialect);
        cancellationToken.ThrowIfCancellationRequested();

        var diagnostics = document.Diagnostics
            .Select(d => HdlDiagnosticFactory.Constraint(filePath, d.Span.Line, d.Span.Column, d.DiagnosticId, d.Message,
                d.Span.Length > 0 ? d.Span.Length : null))
            .ToList();

        var structure = new List<HdlStructureItem>(document.Commands.Count);
        foreach (ConstraintCommand command in document.Commands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            structure.Add(new HdlStructureItem
            {
                Kind = HdlStructureItemKind.ConstraintCommand,
                Name = command.Name,
                Detail = string.Join(" ", command.Arguments.Select(a => a.Text)),
                LineNumber = command.Span.Line,
                Column = command.Span.Column,
            });
        }

        return new Result(document, diagnostics, structure);
    }
}

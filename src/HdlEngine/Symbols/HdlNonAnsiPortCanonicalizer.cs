/*
 * Builds one merged record per non-ANSI port in three passes over the module: header names fix the
 * order, direction declarations fill direction, type and range, and later net or variable
 * declarations fill or clash with those. A port counts as complete once a declaration gives it a
 * known kind, and any later type declaration of it is only recorded as a redeclaration. Ports
 * never given a kind end up as nets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// Merges the pieces of each non-ANSI port (IEEE 1364 12.3.3): the name in the module header,
/// its direction declaration in the body, and an optional net or variable declaration of the
/// same name; records every contributing declaration and the conflicts between them.
/// </summary>
internal static class HdlNonAnsiPortCanonicalizer
{
    /// <summary>One merged port, in header order.</summary>
    internal sealed class MergedPort
    {
        public HdlPortDirection Direction { get; set; } = HdlPortDirection.None;
        public string DataTypeText { get; set; } = "";
        public string RangeText { get; set; } = "";
        public int Line { get; set; }
        public int Column { get; set; }
        public RangeExpressionSyntax? RangeExpression { get; set; }
        public List<RangeExpressionSyntax> PackedDimensions { get; set; } = new();
        public HdlSymbolKind? PortObjectKind { get; set; }
        public bool HasConflict { get; set; }
        public string? ConflictMessage { get; set; }
        public List<HdlPortDeclarationContribution> ContributingDeclarations { get; } = new();
        /// <summary>
        /// Position of the first type declaration seen after the port was already complete; later
        /// ones leave it unchanged.
        /// </summary>
        public (int Line, int Column)? RedeclaredAfterCompleteDeclaration { get; set; }
    }

    public static List<(string Name, MergedPort Result)> Canonicalize(ModuleDeclarationSyntax module)
    {
        var merged = new List<(string Name, MergedPort Result)>();
        var byName = new Dictionary<string, MergedPort>(StringComparer.Ordinal);
        foreach (var (name, line, column) in module.PortNames)
        {
            // Empty and repeated header names are dropped, so the first position of a name wins.
            if (string.IsNullOrEmpty(name) || byName.ContainsKey(name))
                continue;
            var port = new MergedPort { Line = line, Column = column };
            port.ContributingDeclarations.Add(new HdlPortDeclarationContribution("PortHeader", line, column));
            byName[name] = port;
            merged.Add((name, port));
        }

        var complete = new HashSet<string>(StringComparer.Ordinal);
        foreach (var decl in module.Ports)
        {
            // Once a port has a direction, further direction declarations of it are ignored, as
            // are names missing from the header.
            if (!byName.TryGetValue(decl.Name, out var port) || port.Direction != HdlPortDirection.None)
                continue;
            port.Direction = HdlSymbolTableBuilder.MapPortDirection(decl.Direction);
            port.DataTypeText = decl.TypeText;
            port.RangeText = decl.RangeText;
            port.RangeExpression = decl.RangeExpression;
            port.PackedDimensions = decl.PackedDimensions;
            port.Line = decl.Line;
            port.Column = decl.Column;
            port.ContributingDeclarations.Add(new HdlPortDeclarationContribution("DirectionDeclaration", decl.Line, decl.Column));
            var (kind, _) = HdlSymbolTableBuilder.ClassifyDeclaration(decl.TypeText);
            // When the direction declaration's type text classifies to a known kind, the port is
            // complete at this point.
            if (kind != HdlSymbolKind.Unknown)
            {
                port.PortObjectKind = kind;
                complete.Add(decl.Name);
            }
        }

        foreach (var decl in module.Declarations)
        {
            if (!byName.TryGetValue(decl.Name, out var port))
                continue;
            var (kind, _) = HdlSymbolTableBuilder.ClassifyDeclaration(decl.TypeText);
            // Parameters sharing a port name do not contribute to the port.
            if (kind is HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam)
                continue;
            port.ContributingDeclarations.Add(new HdlPortDeclarationContribution("TypeDeclaration", decl.Line, decl.Column));
            if (complete.Contains(decl.Name))
            {
                port.RedeclaredAfterCompleteDeclaration ??= (decl.Line, decl.Column);
                continue;
            }
            // A type declaration whose kind can't be classified is treated as a variable.
            port.PortObjectKind = kind == HdlSymbolKind.Unknown ? HdlSymbolKind.Variable : kind;
            port.DataTypeText = decl.TypeText;
            // The range comes from the direction declaration when it has one; otherwise the type
            // declaration supplies it.
            if (port.RangeText.Length == 0)
            {
                port.RangeText = decl.RangeText;
                port.RangeExpression = decl.RangeExpression;
                port.PackedDimensions = decl.PackedDimensions;
            }
            else if (decl.RangeText.Length > 0 && !SameRange(port.RangeText, decl.RangeText))
            {
                // Ranges compare with whitespace removed, so [7:0] and [ 7 : 0 ] agree while [7:0]
                // against [3:0] conflicts; the direction's range is kept.
                port.HasConflict = true;
                port.ConflictMessage =
                    $"Port '{decl.Name}' is declared with range {port.RangeText} but its {decl.TypeText} declaration gives {decl.RangeText}.";
            }
            // Marks the port complete so a further type declaration is recorded as a redeclaration
            // rather than merged.
            complete.Add(decl.Name);
        }

        foreach (var (_, port) in merged)
            port.PortObjectKind ??= HdlSymbolKind.Net;
        return merged;
    }

    private static bool SameRange(string a, string b) =>
        string.Equals(Compact(a), Compact(b), StringComparison.Ordinal);

    private static string Compact(string text) => new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
}

/*
 * Maps an assignment operand, either an expression or a declared symbol, to one HdlCanonicalType
 * category. The expression overload strips parentheses and passes identifiers and scoped names on
 * to the symbol overload once resolved. It classifies literals, conditionals and casts itself,
 * returns Unresolved for object, call and member-access forms, and otherwise takes
 * HdlTypeResolver's integral type for the expression. The symbol overload follows the declared
 * type text through typedef chains until it reaches a struct, enum, class, interface, built-in
 * keyword or a name that resolves no further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// The canonical type category of an assignment operand: a declared symbol's type (through
/// typedefs to enums, structs and classes, interface ports, reals, strings), or an expression's.
/// </summary>
internal static class HdlCanonicalTypeClassifier
{
    public static HdlCanonicalType Classify(ExpressionSyntax? expression, HdlScope scope, IReadOnlySet<string> interfaceNames)
    {
        switch (expression)
        {
            case null:
                // A missing operand classifies as Unresolved instead of failing.
                return Unresolved();
            case ParenthesizedExpressionSyntax paren:
                return Classify(paren.Inner, scope, interfaceNames);
            case IdentifierExpressionSyntax id:
                var symbol = scope.Resolve(id.Name);
                // A resolved identifier goes through the symbol overload, so typedefs, structs and
                // interface ports are followed rather than treated as plain vectors.
                return symbol == null ? Unresolved() : Classify(symbol, scope, interfaceNames);
            case ScopedNameSyntax scoped:
                var scopedSymbol = HdlTypeResolver.ResolveTypeName(scoped.FullName, scope);
                return scopedSymbol == null ? Unresolved() : Classify(scopedSymbol, scope, interfaceNames);
            case LiteralExpressionSyntax literal:
                // Real literals are Real and string literals PackedVector, not String; any other
                // literal takes its category from the resolved width, so a 1-bit literal is
                // Scalar.
                return literal.Token.Kind == TokenKind.RealLiteral ? Of(HdlTypeCategory.Real)
                    : literal.Token.Kind is TokenKind.StringLiteral or TokenKind.TripleQuotedString ? Of(HdlTypeCategory.PackedVector)
                    : Integral(HdlTypeResolver.ResolveExpressionType(expression, scope));
            case ConditionalExpressionSyntax conditional:
            {
                var a = Classify(conditional.TrueExpression, scope, interfaceNames);
                var b = Classify(conditional.FalseExpression, scope, interfaceNames);
                // The true branch's result, declaration identity included, is kept only when both
                // branches share a category; an enum branch beside an integral one falls back to
                // the integral type of the whole conditional.
                return a.Category == b.Category ? a : Integral(HdlTypeResolver.ResolveExpressionType(expression, scope));
            }
            // A cast without type-name text skips this case and reaches the default integral
            // branch.
            case CastExpressionSyntax cast when !string.IsNullOrEmpty(cast.TypeName):
                var castType = HdlTypeResolver.ResolveTypeName(cast.TypeName!, scope);
                return castType == null ? Integral(HdlTypeResolver.ResolveExpressionType(expression, scope)) : Classify(castType, scope, interfaceNames);
            case NewExpressionSyntax or ThisExpressionSyntax or SuperExpressionSyntax or MethodCallExpressionSyntax
                or AssignmentPatternExpressionSyntax:
                return Unresolved();
            case MemberAccessExpressionSyntax:
            // Member access and user calls yield Unresolved; system calls are excluded here and
            // fall to the default case.
            case CallExpressionSyntax { IsSystemCall: false }:
                return Unresolved();
            default:
                return Integral(HdlTypeResolver.ResolveExpressionType(expression, scope));
        }
    }

    public static HdlCanonicalType Classify(HdlSymbol symbol, HdlScope scope, IReadOnlySet<string> interfaceNames)
    {
        // Each symbol may be entered once, so a typedef cycle ends as Unresolved instead of
        // looping forever.
        var visiting = new HashSet<HdlSymbol>();
        var current = symbol;
        while (true)
        {
            if (!visiting.Add(current))
                return Unresolved();
            if (current.StructFields != null)
                return Of(HdlTypeCategory.Struct, current) with { IsPacked = current.DataTypeText.Contains("packed", StringComparison.Ordinal) };
            switch (current.Kind)
            {
                case HdlSymbolKind.Enum:
                    return Of(HdlTypeCategory.Enum, current);
                case HdlSymbolKind.Class:
                    return Of(HdlTypeCategory.Class, current);
                case HdlSymbolKind.Module or HdlSymbolKind.Task or HdlSymbolKind.Function or HdlSymbolKind.Package
                    or HdlSymbolKind.Property or HdlSymbolKind.Sequence or HdlSymbolKind.Covergroup or HdlSymbolKind.Constraint:
                    return Unresolved();
                case HdlSymbolKind.Event:
                    return Of(HdlTypeCategory.Event);
            }

            // Words starting with "[" and qualifier keywords are dropped, so "input logic signed
            // [7:0]" leaves only "logic" as the head.
            var words = current.DataTypeText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !w.StartsWith("[", StringComparison.Ordinal) && w is not ("input" or "output" or "inout" or "ref"
                    or "var" or "const" or "static" or "automatic" or "signed" or "unsigned" or "parameter" or "localparam"
                    or "rand" or "randc" or "local" or "protected"))
                .ToList();
            string? head = words.FirstOrDefault();
            if (head == "virtual")
                return new HdlCanonicalType { Category = HdlTypeCategory.VirtualInterface, InterfaceName = words.Skip(1).FirstOrDefault(w => w != "interface") };
            if (head == null)
                return Integral(HdlTypeResolver.ResolveSymbolType(current), current);
            if (HdlTypeResolver.IsRealTypeText(head))
                return Of(HdlTypeCategory.Real);
            switch (head)
            {
                case "string": return Of(HdlTypeCategory.String);
                case "event": return Of(HdlTypeCategory.Event);
                case "chandle": return Of(HdlTypeCategory.Chandle);
                case "bit" or "logic" or "reg" or "byte" or "shortint" or "int" or "integer" or "longint" or "time"
                    or "wire" or "tri" or "wand" or "wor" or "tri0" or "tri1" or "supply0" or "supply1" or "triand"
                    or "trior" or "trireg" or "uwire" or "genvar":
                    if (words.Count > 1 && head is "wire" or "tri" or "uwire")
                        break;
                    return Integral(HdlTypeResolver.ResolveSymbolType(current), current);
            }
            // For such a net the second word is the type name.
            string typeName = head is "wire" or "tri" or "uwire" && words.Count > 1 ? words[1] : head;
            var split = HdlTypeResolver.SplitInterfaceTypeText(typeName);
            // An interface port counts only when the interface is among the given names or found
            // by a scope search; the modport comes from the split text.
            if (split is { } s && (interfaceNames.Contains(s.InterfaceName) || HdlTypeResolver.FindInterfaceScope(scope, s.InterfaceName) != null))
                return new HdlCanonicalType { Category = HdlTypeCategory.Interface, InterfaceName = s.InterfaceName, ModportName = s.ModportName };
            // The declaring scope is searched first so the name resolves where the symbol was
            // declared.
            var next = HdlTypeResolver.ResolveTypeName(typeName, current.DeclaringScope ?? scope);
            if (next == null)
                return Unresolved();
            // Enums, classes, structs and further typedefs continue the walk; a struct is caught
            // by the field check at the top of the next pass.
            if (next.Kind is HdlSymbolKind.Enum or HdlSymbolKind.Class || next.StructFields != null || next.Kind == HdlSymbolKind.Typedef)
            {
                current = next;
                continue;
            }
            // Any other resolved type makes the symbol integral, measured on the current symbol.
            return Integral(HdlTypeResolver.ResolveSymbolType(current), current);
        }
    }

    /// <summary>
    /// A known 1-bit width makes a Scalar; any other width, unknown included, is a PackedVector.
    /// </summary>
    private static HdlCanonicalType Integral(HdlExpressionInfo info) =>
        new()
        {
            Category = info.Width is { IsKnown: true, BitWidth: 1 } ? HdlTypeCategory.Scalar : HdlTypeCategory.PackedVector,
            Signedness = info.Signedness,
            IsPacked = true,
            Width = info.Width.IsKnown ? HdlTypeWidth.Known(info.Width.BitWidth) : HdlTypeWidth.Unresolved,
        };

    /// <summary>
    /// Scalar needs a 1-bit packed width and no packed dimensions, so a declared one-bit range
    /// stays PackedVector when it adds a dimension.
    /// </summary>
    private static HdlCanonicalType Integral(HdlTypeInfo info, HdlSymbol symbol) =>
        new()
        {
            Category = info.PackedWidth is { IsKnown: true, BitWidth: 1 } && info.PackedDimensions.Count == 0 ? HdlTypeCategory.Scalar : HdlTypeCategory.PackedVector,
            Signedness = info.Signedness,
            IsPacked = true,
            Width = info.PackedWidth.IsKnown ? HdlTypeWidth.Known(info.PackedWidth.BitWidth) : HdlTypeWidth.Unresolved,
            SourceDeclarationName = symbol.Name,
            SourceLine = symbol.Line,
            SourceColumn = symbol.Column,
        };

    /// <summary>
    /// Scope name, name, line and column together form the declaration identity, so same-named
    /// types declared elsewhere differ; without a declaration the position is 0.
    /// </summary>
    private static HdlCanonicalType Of(HdlTypeCategory category, HdlSymbol? declaration = null) =>
        new()
        {
            Category = category,
            SourceDeclarationName = declaration?.Name,
            SourceLine = declaration?.Line ?? 0,
            SourceColumn = declaration?.Column ?? 0,
            DeclarationIdentity = declaration == null ? null
                : HdlCanonicalType.MakeDeclarationIdentity(declaration.DeclaringScope?.Name ?? "", declaration.Name, declaration.Line, declaration.Column),
        };

    private static HdlCanonicalType Unresolved() => new() { Category = HdlTypeCategory.Unresolved };
}

using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

/// <summary>A port a module declares: its direction, range, kind and type text.</summary>
internal sealed record RtlProjectPortDeclaration(
    string Name,
    string Direction,
    HdlRangeExpressionNode? RangeExpression,
    HdlSymbolKind Kind,
    int Line,
    int Column,
    string? TypeText,
    IReadOnlyList<HdlRangeExpressionNode>? PackedDimensions);

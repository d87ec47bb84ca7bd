using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

/// <summary>A net or variable a module declares, with its range and number of unpacked dimensions.</summary>
internal sealed record RtlProjectSignalDeclaration(string Name, HdlRangeExpressionNode? RangeExpression, HdlSymbolKind Kind, int UnpackedDimensionCount);

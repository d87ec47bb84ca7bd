using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>One field of a struct symbol: name, type text, packed range(s) and unpacked dimension.</summary>
internal sealed record HdlStructFieldInfo(
    string Name,
    RangeExpressionSyntax? RangeExpression,
    int Line,
    int Column,
    List<RangeExpressionSyntax> PackedDimensions,
    bool HasUnpackedDimension,
    string UnpackedDimensionText,
    string TypeText);

using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// The self-determined type of an expression: width, signedness, constant value when it folds,
/// and for a plain name its symbol and dimensions.
/// </summary>
internal sealed class HdlExpressionInfo
{
    public HdlExpressionInfo(
        HdlWidthInfo width,
        HdlSignedness signedness,
        HdlResolvedValue constantValue,
        IReadOnlyList<HdlWidthInfo>? packedDimensions,
        IReadOnlyList<HdlUnpackedDimension>? unpackedDimensions,
        HdlSymbol? symbol)
    {
        Width = width;
        Signedness = signedness;
        ConstantValue = constantValue;
        PackedDimensions = packedDimensions ?? Array.Empty<HdlWidthInfo>();
        UnpackedDimensions = unpackedDimensions ?? Array.Empty<HdlUnpackedDimension>();
        Symbol = symbol;
    }

    public HdlWidthInfo Width { get; }
    public HdlSignedness Signedness { get; }
    public HdlResolvedValue ConstantValue { get; }
    public IReadOnlyList<HdlWidthInfo> PackedDimensions { get; }
    public IReadOnlyList<HdlUnpackedDimension> UnpackedDimensions { get; }

    /// <summary>The symbol a plain name expression refers to.</summary>
    public HdlSymbol? Symbol { get; }

    public static readonly HdlExpressionInfo Unknown =
        new(HdlWidthInfo.Unknown, HdlSignedness.Unknown, HdlResolvedValue.Unknown, null, null, null);
}

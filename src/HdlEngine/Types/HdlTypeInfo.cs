using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// The resolved type of a declared symbol: total packed width and each packed dimension,
/// signedness, unpacked dimensions, and the constant value of a parameter or enum member.
/// </summary>
internal sealed class HdlTypeInfo
{
    public HdlWidthInfo PackedWidth { get; init; } = HdlWidthInfo.Unknown;
    public IReadOnlyList<HdlWidthInfo> PackedDimensions { get; init; } = Array.Empty<HdlWidthInfo>();
    public HdlSignedness Signedness { get; init; }
    public HdlResolvedValue ConstantValue { get; init; } = HdlResolvedValue.Unknown;
    public bool HasUnpackedDimension { get; init; }
    public IReadOnlyList<HdlUnpackedDimension> UnpackedDimensions { get; init; } = Array.Empty<HdlUnpackedDimension>();
    public string UnpackedDimensionText { get; init; } = "";
}

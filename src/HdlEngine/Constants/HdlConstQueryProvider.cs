namespace TalnoLor.HdlEngine.Constants;

internal interface IHdlConstQueryProvider
{
    /// <summary>
    /// Every query returns null when the answer cannot be determined; callers must read null as
    /// unknown, not as zero width, unsigned or no dimensions.
    /// </summary>
    int? TryGetTypeWidth(string typeName);
    int? TryGetSymbolWidth(string symbolName);
    HdlConstDimension? TryGetDimension(string symbolName, int dimension);

    /// <summary>Total number of dimensions a symbol declares (packed + unpacked),
    /// or null when unknown/not an array.</summary>
    int? TryGetDimensionCount(string symbolName);

    bool? TryGetTypeSignedness(string typeName);

    /// <summary>Slice (offset, width) of a named field of a struct type/signal, for a
    /// packed struct with constant member ranges (IEEE 1800-2023 §7.2.1).</summary>
    (int offsetBits, int widthBits)? TryGetMemberSlice(string symbolOrTypeName, string memberName);
}

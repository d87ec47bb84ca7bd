namespace TalnoLor.HdlEngine.Types;

/// <summary>One unpacked (array) dimension of a declaration: its resolved index bounds when constant.</summary>
internal sealed record HdlUnpackedDimension(bool IsKnown, int? Low, int? High)
{
    public static readonly HdlUnpackedDimension Unknown = new(false, null, null);

    /// <summary>The number of elements, when the bounds are known.</summary>
    public int? Count => Low is { } l && High is { } h ? h - l + 1 : null;
}

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>A constant reduced to a known 64-bit integer, or unknown.</summary>
internal sealed record HdlResolvedValue(bool IsKnown, long Value)
{
    public static readonly HdlResolvedValue Unknown = new(false, 0);

    public static HdlResolvedValue Known(long value) => new(true, value);

    public override string ToString() => IsKnown ? Value.ToString() : "?";
}

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// A resolved packed width: known bits (and, for a declared range, its msb/lsb values), or
/// unknown with the reason.
/// </summary>
internal sealed record HdlWidthInfo(bool IsKnown, int BitWidth, int? MsbValue, int? LsbValue, string? UnknownReason)
{
    public static readonly HdlWidthInfo Unknown = new(false, 0, null, null, null);

    public static HdlWidthInfo Known(int bits) => new(true, bits, null, null, null);

    public static HdlWidthInfo FromRange(int msb, int lsb) =>
        new(true, System.Math.Abs(msb - lsb) + 1, msb, lsb, null);

    public static HdlWidthInfo Unresolved(string? reason) => new(false, 0, null, null, reason);

    /// <summary>The lowest and highest valid index of a declared range; null when the range is not known.</summary>
    public (int Low, int High)? IndexBounds =>
        MsbValue is { } m && LsbValue is { } l ? (System.Math.Min(m, l), System.Math.Max(m, l)) : null;
}

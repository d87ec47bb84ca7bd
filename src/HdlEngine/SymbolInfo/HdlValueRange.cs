using System.Globalization;
using System.Numerics;

namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// The values a declared width can hold, as exact integers, never floats.
/// </summary>
internal sealed record HdlValueRange(
    int Width,
    bool IsSigned,
    BigInteger Minimum,
    BigInteger Maximum)
{
    /// <summary>
    /// Above this width the decimal fields would run to hundreds of digits. Formatting switches to
    /// the exponent form there.
    /// </summary>
    public const Int32 DecimalWidthLimit = 1024;

    /// <summary>
    /// The range of a <paramref name="width"/>-bit value of the given signedness.
    /// A non-positive width has no range, and that is reported rather than rendered as zero bits.
    /// </summary>
    public static HdlValueRange? For(int width, bool isSigned)
    {
        // Zero or negative widths return null, so every caller must handle a missing range.
        if (width <= 0) return null;

        // Unsigned range is 0 to 2^width - 1. For example, width 8 gives 0..255.
        if (!isSigned)
            return new(width, false, BigInteger.Zero, ((BigInteger)1 << width) - 1);

        // Subtraction binds tighter than shift, so this is 1 << (width - 1). For example, width 8
        // gives 128.
        var half = (BigInteger)1 << width - 1;
        // Two's-complement bounds. Width 8 gives -128..127, and width 1 gives -1..0.
        return new(width, true, -half, half - 1);
    }

    /// <summary>The minimum, rendered exactly when the decimal would be unreadable.</summary>
    public string FormatMinimum() =>
        Width <= DecimalWidthLimit
            ? Minimum.ToString(CultureInfo.InvariantCulture)
            : IsSigned ? $"-2^{Width - 1}" : "0";

    /// <summary>The maximum, rendered exactly when the decimal would be unreadable.</summary>
    public string FormatMaximum() =>
        Width <= DecimalWidthLimit
            ? Maximum.ToString(CultureInfo.InvariantCulture)
            : IsSigned ? $"2^{Width - 1} - 1" : $"2^{Width} - 1";
}

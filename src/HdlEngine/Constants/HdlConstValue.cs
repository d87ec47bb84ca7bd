using System.Numerics;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// A four-state constant: a bit pattern of a known width (the value plane) with X and Z
/// bit masks, a signedness and whether its width was written explicitly.
/// </summary>
internal sealed class HdlConstValue
{
    /// <summary>Width of a Verilog unsized integer.</summary>
    internal const int IntegerWidth = 32;

    private HdlConstValue(BigInteger value, BigInteger xMask, BigInteger zMask, int? width, bool isSigned,
        bool isExplicitlySized, bool isAllUnknown)
    {
        Width = width;
        if (width is { } w && w > 0)
        {
            BigInteger mask = (BigInteger.One << w) - 1;
            value &= mask;
            xMask &= mask;
            zMask &= mask;
        }
        // An X or Z bit carries no 0/1 value; keep the planes disjoint.
        zMask &= ~xMask;
        value &= ~(xMask | zMask);
        Value = value;
        XMask = xMask;
        ZMask = zMask;
        IsSigned = isSigned;
        IsExplicitlySized = isExplicitlySized;
        IsAllUnknown = isAllUnknown;
    }

    /// <summary>The 0/1 bits (the raw pattern, never negative when the width is known).</summary>
    public BigInteger Value { get; }

    /// <summary>Bits that are X.</summary>
    public BigInteger XMask { get; }

    /// <summary>Bits that are Z.</summary>
    public BigInteger ZMask { get; }

    /// <summary>Bit width, or null when not known.</summary>
    public int? Width { get; }

    public bool IsSigned { get; }

    public bool IsExplicitlySized { get; }

    /// <summary>Every bit is X, including bits beyond the stored width.</summary>
    public bool IsAllUnknown { get; }

    public bool HasUnknownBits => IsAllUnknown || !XMask.IsZero || !ZMask.IsZero;

    public static HdlConstValue FromInt64(long value)
    {
        int width = value is >= int.MinValue and <= int.MaxValue
            ? IntegerWidth
            : (int)new BigInteger(value).GetBitLength() + 1;
        return new HdlConstValue(value, 0, 0, width, true, false, false);
    }

    public static HdlConstValue FromBigInteger(BigInteger value, int? width, bool signed, bool isExplicitlySized) =>
        new(value, 0, 0, width, signed, isExplicitlySized, false);

    public static HdlConstValue FourState(BigInteger value, BigInteger xMask, BigInteger zMask, int width, bool signed,
        bool isExplicitlySized = true) =>
        new(value, xMask, zMask, width, signed, isExplicitlySized, false);

    /// <summary>A value whose every bit is X.</summary>
    public static HdlConstValue AllUnknown(int? width, bool signed)
    {
        BigInteger x = width is { } w && w > 0 ? (BigInteger.One << w) - 1 : BigInteger.Zero;
        return new HdlConstValue(0, x, 0, width, signed, width != null, true);
    }

    /// <summary>The value as a mathematical integer: the pattern read as two's complement when signed.</summary>
    public bool TryToBigInteger(out BigInteger result)
    {
        result = Value;
        if (HasUnknownBits)
            return false;
        if (IsSigned && Width is { } w && w > 0 && !(Value >> (w - 1) & 1).IsZero)
            result = Value - (BigInteger.One << w);
        return true;
    }

    /// <summary>The value as an <see cref="long"/>, when fully known and in range.</summary>
    public bool TryToInt64(out long result)
    {
        result = 0;
        if (!TryToBigInteger(out var big) || big < long.MinValue || big > long.MaxValue)
            return false;
        result = (long)big;
        return true;
    }

    public override string ToString()
    {
        if (TryToBigInteger(out var big))
            return big.ToString();
        int w = Width ?? IntegerWidth;
        var chars = new char[w];
        for (int i = 0; i < w; i++)
        {
            int bit = w - 1 - i;
            chars[i] = IsAllUnknown || !(XMask >> bit & 1).IsZero ? 'x'
                : !(ZMask >> bit & 1).IsZero ? 'z'
                : !(Value >> bit & 1).IsZero ? '1' : '0';
        }
        return $"{w}'b{new string(chars)}";
    }
}

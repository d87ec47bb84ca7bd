/*
 * Turns integer literal text into four-state constants: ParseToken routes plain integers to
 * ParseInteger and based literals to ParseBased, which reads size, signedness, base and digits and
 * builds value, X and Z planes digit by digit. Failures come back as HdlConstResult values, not as
 * exceptions.
 */
using System;
using System.Numerics;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// Parses Verilog integer literals (<c>42</c>, <c>8'hFF</c>, <c>'sd3</c>, <c>4'b1x0z</c>,
/// <c>'1</c>) into four-state constant values (IEEE 1364 3.5.1, IEEE 1800 5.7.1).
/// </summary>
internal static class HdlConstLiteralParser
{
    public static HdlConstResult ParseToken(Token token) => token.Kind switch
    {
        TokenKind.IntegerLiteral => ParseInteger(token.Text),
        TokenKind.BasedIntegerLiteral => ParseBased(token.Text),
        _ => HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, $"{token.Kind} literal '{token.Text}'"),
    };

    /// <summary>An unsized decimal integer: a 32-bit signed value (wider when it does not fit).</summary>
    public static HdlConstResult ParseInteger(string? text)
    {
        string digits = (text ?? "").Replace("_", "");
        // NumberStyles.None rejects signs and whitespace, so only plain digits with underscores
        // parse; text made only of underscores fails.
        if (digits.Length == 0 || !BigInteger.TryParse(digits, System.Globalization.NumberStyles.None, null, out var value))
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, $"integer literal '{text}'");
        // A value under 32 bits keeps width 32; a longer one gets its bit length plus a sign bit,
        // e.g. 4294967295 has 32 bits and gets width 33.
        int width = value.GetBitLength() < HdlConstValue.IntegerWidth ? HdlConstValue.IntegerWidth : (int)value.GetBitLength() + 1;
        return HdlConstResult.Ok(HdlConstValue.FromBigInteger(value, width, signed: true, isExplicitlySized: false));
    }

    /// <summary>A based literal <c>[size]'[s]&lt;base&gt;digits</c>, or an unbased unsized fill literal <c>'0 '1 'x 'z</c>.</summary>
    public static HdlConstResult ParseBased(string? text)
    {
        // Spaces and tabs are dropped so a size, tick and base written apart, such as 8 'h FF,
        // read as 8'hFF.
        string s = (text ?? "").Replace("_", "").Replace(" ", "").Replace("\t", "");
        int tick = s.IndexOf('\'');
        if (tick < 0 || tick == s.Length - 1)
            return Invalid(text);

        int? size = null;
        if (tick > 0)
        {
            if (!int.TryParse(s.AsSpan(0, tick), out int n) || n <= 0)
                return Invalid(text);
            size = n;
        }

        int i = tick + 1;
        bool signed = false;
        if (s[i] is 's' or 'S')
        {
            signed = true;
            i++;
        }
        if (i >= s.Length)
            return Invalid(text);

        int bitsPerDigit;
        switch (char.ToLowerInvariant(s[i]))
        {
            case 'b': bitsPerDigit = 1; break;
            case 'o': bitsPerDigit = 3; break;
            case 'h': bitsPerDigit = 4; break;
            case 'd': bitsPerDigit = 0; break;
            // A tick followed by exactly one of 0, 1, x, z or ? with no size and no s is an
            // unbased fill literal such as '1; 4'1 reaches the default case and fails.
            case '0' or '1' or 'x' or 'z' or '?' when size == null && !signed && i == s.Length - 1:
                return Fill(char.ToLowerInvariant(s[i]));
            default:
                return Invalid(text);
        }

        string digits = s.Substring(i + 1);
        if (digits.Length == 0)
            return Invalid(text);

        BigInteger value = 0, x = 0, z = 0;
        int width;
        if (bitsPerDigit == 0)
        {
            char d0 = char.ToLowerInvariant(digits[0]);
            // A decimal literal that is a single x, z or ? sets every bit of its width to X or Z,
            // with ? counting as Z; e.g. 4'dx is X in all four bits.
            if (digits.Length == 1 && d0 is 'x' or 'z' or '?')
            {
                width = size ?? HdlConstValue.IntegerWidth;
                BigInteger all = (BigInteger.One << width) - 1;
                return HdlConstResult.Ok(d0 == 'x'
                    ? HdlConstValue.FourState(0, all, 0, width, signed, size != null)
                    : HdlConstValue.FourState(0, 0, all, width, signed, size != null));
            }
            if (!BigInteger.TryParse(digits, System.Globalization.NumberStyles.None, null, out value))
                return Invalid(text);
            // An unsized decimal value keeps at least 32 bits, e.g. 'd5000000000 needs 33.
            width = size ?? System.Math.Max(HdlConstValue.IntegerWidth, (int)value.GetBitLength());
        }
        else
        {
            int digitBits = digits.Length * bitsPerDigit;
            BigInteger digitMask = (BigInteger.One << bitsPerDigit) - 1;
            foreach (char c in digits)
            {
                // Each digit shifts all three planes left by its bit count; an x or z digit then
                // sets its whole slot in that plane, so 8'hx0 is X in the upper four bits.
                value <<= bitsPerDigit;
                x <<= bitsPerDigit;
                z <<= bitsPerDigit;
                char lc = char.ToLowerInvariant(c);
                if (lc == 'x') x |= digitMask;
                else if (lc is 'z' or '?') z |= digitMask;
                else
                {
                    // Digits map to 0 through 15; the check against the digit mask rejects digits
                    // too large for the base, such as 2 in binary or 8 in octal.
                    int d = lc is >= '0' and <= '9' ? lc - '0' : lc is >= 'a' and <= 'f' ? lc - 'a' + 10 : -1;
                    if (d < 0 || d > (int)digitMask)
                        return Invalid(text);
                    value |= d;
                }
            }
            // Without a size the width is the digits' bit count but at least 32, e.g. 'hFF has 8
            // digit bits and takes width 32.
            width = size ?? System.Math.Max(HdlConstValue.IntegerWidth, digitBits);
            // A leftmost X or Z digit extends through the bits the size adds (IEEE 1364 3.5.1).
            if (width > digitBits)
            {
                // fill covers bits digitBits through width-1; only the top digit bit decides, so
                // 8'bz1 is Z in bits 7 to 1 while 8'b01 stays zero-extended.
                BigInteger fill = ((BigInteger.One << width) - 1) & ~((BigInteger.One << digitBits) - 1);
                if (!(x >> (digitBits - 1) & 1).IsZero) x |= fill;
                else if (!(z >> (digitBits - 1) & 1).IsZero) z |= fill;
            }
        }

        return HdlConstResult.Ok(HdlConstValue.FourState(value, x, z, width, signed, size != null));
    }

    /// <summary>
    /// Maps the fill character to a one-bit unsigned unsized value; ? takes the default arm and
    /// becomes Z.
    /// </summary>
    private static HdlConstResult Fill(char c)
    {
        // An unbased unsized literal fills its context; a single bit stands for it here.
        return HdlConstResult.Ok(c switch
        {
            '1' => HdlConstValue.FourState(1, 0, 0, 1, false, false),
            '0' => HdlConstValue.FourState(0, 0, 0, 1, false, false),
            'x' => HdlConstValue.FourState(0, 1, 0, 1, false, false),
            _ => HdlConstValue.FourState(0, 0, 1, 1, false, false),
        });
    }

    private static HdlConstResult Invalid(string? text) =>
        HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, $"based literal '{text}'");
}

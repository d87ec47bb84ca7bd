using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Which selector values the labels of a case statement cover: each label is a bit pattern
/// (with don't-care bits for casez/casex wildcards) over the selector's width.
/// </summary>
internal static class HdlCaseCoverageAnalyzer
{
    /// <summary>A label as a bit pattern: a selector value matches when it equals <see cref="Value"/> on every bit set in <see cref="Mask"/>.</summary>
    internal readonly record struct BitPattern(ulong Value, ulong Mask);

    /// <summary>A label that matches exactly one value.</summary>
    public static BitPattern ExactValue(long value, int width)
    {
        ulong mask = MaskOf(width);
        return new BitPattern((ulong)value & mask, mask);
    }

    /// <summary>
    /// The pattern of a based literal label (<c>4'b1?0z</c>). In a casez, z and ? digits are
    /// don't-care; in a casex, x as well. Null when the literal cannot be read, or when a plain
    /// case label holds x/z bits (it can never match a known selector value).
    /// </summary>
    public static BitPattern? TryParseLiteralPattern(string text, bool isCaseZ, bool isCaseX, int width)
    {
        string s = (text ?? "").Replace("_", "").Replace(" ", "");
        int tick = s.IndexOf('\'');
        if (tick < 0 || width <= 0 || width > 64)
            return null;
        int i = tick + 1;
        if (i < s.Length && s[i] is 's' or 'S')
            i++;
        if (i >= s.Length)
            return null;
        int bitsPerDigit = char.ToLowerInvariant(s[i]) switch { 'b' => 1, 'o' => 3, 'h' => 4, _ => 0 };
        if (bitsPerDigit == 0)
            return null;
        string digits = s[(i + 1)..];
        if (digits.Length == 0)
            return null;

        ulong value = 0, care = 0;
        int bits = 0;
        ulong digitMask = (1UL << bitsPerDigit) - 1;
        foreach (char raw in digits)
        {
            char c = char.ToLowerInvariant(raw);
            value <<= bitsPerDigit;
            care <<= bitsPerDigit;
            bits += bitsPerDigit;
            bool isZ = c is 'z' or '?';
            bool isX = c == 'x';
            if (isZ || isX)
            {
                if ((isZ && (isCaseZ || isCaseX)) || (isX && isCaseX))
                    continue; // don't-care bits
                return null;
            }
            int d = c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : -1;
            if (d < 0 || (ulong)d > digitMask)
                return null;
            value |= (ulong)d;
            care |= digitMask;
            if (bits > 64)
                return null;
        }
        ulong widthMask = MaskOf(width);
        // Bits above the literal's digits are zero, and so are cared for.
        ulong written = bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1;
        care |= widthMask & ~written;
        return new BitPattern(value & widthMask, care & widthMask);
    }

    public static bool IsFullyCovered(IReadOnlyList<BitPattern> patterns, int width)
    {
        ulong count = 1UL << width;
        for (ulong value = 0; value < count; value++)
        {
            if (!Covers(patterns, value))
                return false;
        }
        return true;
    }

    /// <summary>Up to <paramref name="max"/> selector values no label matches, in ascending order.</summary>
    public static List<ulong> FindMissingValues(IReadOnlyList<BitPattern> patterns, int width, int max)
    {
        var missing = new List<ulong>();
        ulong count = 1UL << width;
        for (ulong value = 0; value < count && missing.Count < max; value++)
        {
            if (!Covers(patterns, value))
                missing.Add(value);
        }
        return missing;
    }

    private static bool Covers(IReadOnlyList<BitPattern> patterns, ulong value)
    {
        foreach (var p in patterns)
        {
            if ((value & p.Mask) == (p.Value & p.Mask))
                return true;
        }
        return false;
    }

    private static ulong MaskOf(int width) => width >= 64 ? ulong.MaxValue : (1UL << width) - 1;
}

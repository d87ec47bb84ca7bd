using System.Text.RegularExpressions;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Checks the argument of a `timescale directive (IEEE 1364-2005 19.8) and gives it in the form "1ns/1ps".</summary>
internal static class HdlTimescaleValidator
{
    private static readonly Regex Pattern = new(
        @"^\s*(1|10|100)\s*(s|ms|us|ns|ps|fs)\s*/\s*(1|10|100)\s*(s|ms|us|ns|ps|fs)\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Units run finest to coarsest, so a unit's index is its power of 1000 in femtoseconds: "ns"
    /// is index 2, so 10ns is 10 × 1000² = 10,000,000 fs.
    /// </summary>
    private static readonly string[] Units = ["fs", "ps", "ns", "us", "ms", "s"];

    /// <summary>True for "magnitude unit / magnitude unit" whose precision is at least as fine as its unit.</summary>
    public static bool TryValidate(string args, out string normalized)
    {
        // Stays empty whenever the method returns false.
        normalized = "";
        Match m = Pattern.Match(args ?? "");
        if (!m.Success) return false;
        // Groups 3 and 4 are the precision and groups 1 and 2 the unit. A precision coarser than
        // the unit is rejected: "1ns/10ns" fails, while "1ns/1ns" passes.
        if (Femtoseconds(m.Groups[3].Value, m.Groups[4].Value) > Femtoseconds(m.Groups[1].Value, m.Groups[2].Value))
            return false;
        // Rebuilt from the captured groups, so any whitespace in the input is dropped.
        normalized = m.Groups[1].Value + m.Groups[2].Value + "/" + m.Groups[3].Value + m.Groups[4].Value;
        return true;
    }

    private static double Femtoseconds(string magnitude, string unit) =>
        int.Parse(magnitude, System.Globalization.CultureInfo.InvariantCulture) * Math.Pow(1000, Array.IndexOf(Units, unit));
}

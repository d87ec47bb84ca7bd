using System.Globalization;

namespace TalnoLor.Constraints;

/// <summary>
/// Logical bit-selection syntax after Vivado quote and brace grouping are removed. Parentheses remain part of the literal object
/// name because HDL and Vivado identifiers can contain them without making the query wildcard-shaped.
/// </summary>
internal readonly record struct ConstraintQueryTarget(
    string BaseName,
    long? BitIndex,
    bool HasUnparsableSelect);

/// <summary>
/// Normalizes supported constraint object queries beneath the exact model and parser. Hierarchical filtering and unsupported
/// Tcl path features deliberately degrade to unsupported so omitting the inventory is safer than reporting false completeness.
/// </summary>
internal static class ConstraintQueryMatcher
{
    internal const int MaxWildcardMatches = 512;

    private static readonly string[] UnsupportedOptions =
    {
        "-filter",
        "-of_objects",
        "-hierarchical",
        "-regexp",
        "-nocase"
    };

    /// <summary>
    /// Determine whether the parser observed a query option this index cannot evaluate without running or approximating Vivado.
    /// </summary>
    public static bool HasUnsupportedOption(ConstraintEngine.ConstraintCommand command)
    {
        foreach (string option in UnsupportedOptions)
        {
            // A single option is enough to mark the whole query unsupported.
            if (command.HasOption(option)) return true;
        }

        return false;
    }

    /// <summary>
    /// Determine whether a name after logical select grouping needs no wildcard semantics.
    /// </summary>
    public static bool IsLiteral(string name)
    {
        return name.IndexOf('*') < 0 && name.IndexOf('?') < 0;
    }

    /// <summary>
    /// Check for character-class or brace syntax Vivado could interpret and this bounded matcher intentionally refuses.
    /// </summary>
    public static bool IsSupportedPattern(string name)
    {
        // An empty pattern is rejected rather than treated as matching nothing.
        if (name.Length == 0) return false;
        if (name.IndexOf('$') >= 0) return false;
        if (name.IndexOf('\\') >= 0) return false;

        int wildcardCount = 0;
        foreach (char character in name)
        {
            if (character == '*') wildcardCount++;
            else if (character is '[' or ']' or '{' or '}') return false;
        }

        // Only the star count is bounded, since one star keeps Matches linear; any number of '?'
        // is accepted.
        return wildcardCount <= 1;
    }

    /// <summary>
    /// Match one Vivado * and ? query against one candidate name. The implementation stays linear and deliberately rejects
    /// general regular expressions and array-sequence brackets instead of simulating the Hdi engine.
    /// </summary>
    public static bool Matches(string pattern, string candidate)
    {
        // Callers are expected to pass patterns accepted by IsSupportedPattern, so only the first
        // star splits the pattern and the suffix holds no star.
        int starIndex = pattern.IndexOf('*');
        if (starIndex < 0) return WildEquals(pattern, candidate);

        string prefix = pattern[..starIndex];
        string suffix = pattern[(starIndex + 1)..];
        // The length check keeps prefix and suffix from overlapping: "a*a" against "a" fails
        // because 1 is less than 2.
        if (candidate.Length < prefix.Length + suffix.Length) return false;

        for (int index = 0; index < prefix.Length; index++)
        {
            if (!CharMatches(prefix[index], candidate[index])) return false;
        }

        // For "clk_*_reg" against "clk_x_reg", the prefix covers indexes 0 to 3 and the suffix
        // starts at 9 - 4 = 5.
        int suffixStart = candidate.Length - suffix.Length;
        for (int index = 0; index < suffix.Length; index++)
        {
            if (!CharMatches(suffix[index], candidate[suffixStart + index])) return false;
        }

        return true;
    }

    /// <summary>
    /// Compare a ?-only query directly, avoiding the wildcard path for the common exact-name case.
    /// </summary>
    private static bool WildEquals(string pattern, string candidate)
    {
        if (pattern.Length != candidate.Length) return false;
        for (int index = 0; index < pattern.Length; index++)
        {
            if (!CharMatches(pattern[index], candidate[index])) return false;
        }

        return true;
    }

    /// <summary>
    /// Apply Vivado's single-character wildcard. Character ranges would otherwise be mistaken for ordinary literal characters.
    /// </summary>
    private static bool CharMatches(char patternChar, char candidateChar) => patternChar == '?' || patternChar == candidateChar;

    /// <summary>
    /// Remove one exact decimal logical bit select. Final string-bit notation and arithmetic select text remain query text.
    /// </summary>
    public static ConstraintQueryTarget SplitBitSelect(string name)
    {
        if (name.Length == 0 || name[^1] != ']') return new ConstraintQueryTarget(name, null, false);
        // LastIndexOf takes only the final select, so "mem[3][5]" splits into base "mem[3]" and
        // bit 5.
        int openIndex = name.LastIndexOf('[');
        // A missing '[' or a '[' at position 0 leaves no base name, so the select is flagged as
        // unparsable.
        if (openIndex <= 0) return new ConstraintQueryTarget(name, null, true);

        string baseName = name[..openIndex];
        string indexText = name[(openIndex + 1)..^1];
        if (indexText.Length == 0) return new ConstraintQueryTarget(baseName, null, true);
        foreach (char character in indexText)
        {
            // Arithmetic or named selects such as "a+1" keep the base name but carry no index.
            if (character is < '0' or > '9') return new ConstraintQueryTarget(baseName, null, true);
        }

        // The digit loop already rules out signs and spaces, so this fails only when the value is
        // beyond the range of long. Leading zeros parse, so "007" gives 7.
        if (!long.TryParse(
                indexText,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long bitIndex))
        {
            return new ConstraintQueryTarget(baseName, null, true);
        }

        return new ConstraintQueryTarget(baseName, bitIndex, false);
    }

    /// <summary>
    /// Enumerate every logical value retained by the parser through Vivado whitespace and quote/brace grouping rules.
    /// </summary>
    public static IReadOnlyList<ConstraintQueryName> NamesIn(ConstraintEngine.ConstraintArgument argument)
    {
        var names = new List<ConstraintQueryName>();
        foreach (ConstraintEngine.ConstraintValueList.Word word in ConstraintEngine.ConstraintValueList.Split(argument))
        {
            names.Add(new ConstraintQueryName(word.Text, word.Span));
        }

        // Defensive fallback for empty values. A valid Vivado object query must have one element clause, but no additional
        // later guard can make an absent candidate look like an empty selection.
        if (names.Count == 0) names.Add(new ConstraintQueryName("", argument.Span));
        return names;
    }
}

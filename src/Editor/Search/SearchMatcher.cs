namespace TalnoLor;

/// <summary>Finds the start offsets of a plain-text query in a text, with the editor's match-case and whole-word options.</summary>
internal static class SearchMatcher
{
    /// <summary>Offsets of every non-overlapping occurrence of <paramref name="query"/>, in text order.</summary>
    public static List<int> FindMatches(string? text, string? query, bool wholeWord = false, bool caseSensitive = false)
    {
        var matches = new List<int>();
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query)) return matches;

        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int start = 0;
        while (start <= text.Length - query.Length)
        {
            int index = text.IndexOf(query, start, comparison);
            if (index < 0) break;
            if (!wholeWord || IsWholeWord(text, index, query.Length))
            {
                matches.Add(index);
                start = index + query.Length;
            }
            else
            {
                start = index + 1;
            }
        }
        return matches;
    }

    /// <summary>True when the span is not joined to an identifier character on either side.</summary>
    public static bool IsWholeWord(string text, int offset, int length)
    {
        bool before = offset > 0 && IsWordChar(text[offset - 1]);
        int end = offset + length;
        bool after = end < text.Length && IsWordChar(text[end]);
        return !before && !after;
    }

    /// <summary>An HDL identifier character: letter, digit, underscore or dollar sign.</summary>
    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';
}

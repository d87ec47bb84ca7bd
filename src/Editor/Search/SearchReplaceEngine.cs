using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor;

/// <summary>Replaces search matches in an editor document, each call one undoable step.</summary>
internal static class SearchReplaceEngine
{
    /// <summary>Replaces the span at <paramref name="offset"/> with <paramref name="replacement"/>.</summary>
    public static void ReplaceMatch(TextDocument document, int offset, int length, string replacement)
    {
        using (document.RunUpdate())
        {
            document.Replace(offset, length, replacement ?? string.Empty);
        }
    }

    /// <summary>Replaces every match of <paramref name="query"/> found in the current text; returns how many were replaced.</summary>
    public static int ReplaceAll(TextDocument document, string query, string replacement, bool wholeWord, bool matchCase)
    {
        List<int> matches = SearchMatcher.FindMatches(document.Text, query, wholeWord, matchCase);
        if (matches.Count == 0) return 0;

        using (document.RunUpdate())
        {
            // From the end backwards, so the offsets still to be replaced stay valid.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                document.Replace(matches[i], query.Length, replacement ?? string.Empty);
            }
        }
        return matches.Count;
    }
}

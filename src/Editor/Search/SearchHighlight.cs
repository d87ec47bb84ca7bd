namespace TalnoLor;

/// <summary>Splits a displayed name into the parts that match a panel's search query and the parts that do not (case-insensitive).</summary>
internal static class SearchHighlight
{
    /// <summary>True when <paramref name="query"/> is not blank and occurs in <paramref name="text"/>.</summary>
    public static bool HasMatch(string? text, string? query)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(query)) return false;
        return text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Consecutive segments covering the whole of <paramref name="text"/>; a blank query yields one plain segment.</summary>
    public static IReadOnlyList<HighlightSegment> Segment(string text, string? query)
    {
        var segments = new List<HighlightSegment>();
        if (string.IsNullOrEmpty(text)) return segments;
        if (string.IsNullOrWhiteSpace(query))
        {
            segments.Add(new HighlightSegment(0, text.Length, false));
            return segments;
        }

        int position = 0;
        while (position < text.Length)
        {
            int index = text.IndexOf(query, position, StringComparison.OrdinalIgnoreCase);
            if (index < 0) break;
            if (index > position) segments.Add(new HighlightSegment(position, index - position, false));
            segments.Add(new HighlightSegment(index, query.Length, true));
            position = index + query.Length;
        }
        if (position < text.Length) segments.Add(new HighlightSegment(position, text.Length - position, false));
        return segments;
    }
}

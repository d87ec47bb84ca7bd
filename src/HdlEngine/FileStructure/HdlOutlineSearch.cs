namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>Matches an outline against a search query: case-insensitive, on the name or the display label.</summary>
internal static class HdlOutlineSearch
{
    public static HdlOutlineSearchResult Match(HdlOutlineModel model, string? query)
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0)
            return HdlOutlineSearchResult.Inactive;
        var matches = model.Items
            .Where(i => i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || i.DisplayLabel.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return new HdlOutlineSearchResult(q, matches);
    }
}

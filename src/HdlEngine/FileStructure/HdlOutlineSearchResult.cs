/*
 * Holds one search's matched items plus a set of their identities, so IsMatch is a hash lookup;
 * the shared Inactive instance has an empty query and lets every item through.
 */
namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>The outline items a search query matches, in source order.</summary>
internal sealed class HdlOutlineSearchResult
{
    public static readonly HdlOutlineSearchResult Inactive = new("", Array.Empty<HdlOutlineItem>());

    public HdlOutlineSearchResult(string query, IReadOnlyList<HdlOutlineItem> matches)
    {
        Query = query;
        Matches = matches;
        MatchedIdentities = matches.Select(m => m.Identity).ToHashSet(StringComparer.Ordinal);
    }

    public string Query { get; }
    public bool IsActive => Query.Length > 0;
    public IReadOnlyList<HdlOutlineItem> Matches { get; }
    public IReadOnlySet<string> MatchedIdentities { get; }
    public HdlOutlineItem? FirstMatch => Matches.Count > 0 ? Matches[0] : null;

    /// <summary>
    /// With no active query every item matches; otherwise items compare by Identity string
    /// (ordinal, case-sensitive), not by reference.
    /// </summary>
    public bool IsMatch(HdlOutlineItem item) => !IsActive || MatchedIdentities.Contains(item.Identity);
}

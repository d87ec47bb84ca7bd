namespace TalnoLor.Files;

/// <summary>The matches of one file; <see cref="Matches"/> may hold fewer than <see cref="TotalMatches"/>.</summary>
internal sealed record ContentFileGroup(
    string CanonicalPath,
    string DisplayPath,
    string FileName,
    IReadOnlyList<ContentMatch> Matches,
    int TotalMatches,
    bool Openable)
{
    public bool Truncated => Matches.Count < TotalMatches;
}

/*
 * Holds what a search returned and derives every total from Groups. TotalMatches sums each group's
 * full count, including matches a truncated group did not keep. IsPartial is true after any limit
 * or skip, and UserMessage joins only the reasons that apply, while BuildLogMessage always states
 * every counter.
 */
namespace TalnoLor.Files;

/// <summary>What a content search found and which files it could not read.</summary>
internal sealed record ContentSearchReport(
    IReadOnlyList<ContentFileGroup> Groups,
    int FilesScanned,
    bool HitResultLimit,
    int SkippedTooLarge,
    int SkippedBinary,
    int Unreadable)
{
    public int FilesWithMatches => Groups.Count;

    public int TotalMatches => Groups.Sum(g => g.TotalMatches);

    public bool IsPartial => HitResultLimit || SkippedTooLarge > 0 || SkippedBinary > 0 || Unreadable > 0;

    /// <summary>The sentence telling the user the results are incomplete, or null when they are complete.</summary>
    public string? UserMessage
    {
        get
        {
            if (!IsPartial) return null;
            var parts = new List<string>();
            if (HitResultLimit) parts.Add("the result limit was reached");
            if (SkippedTooLarge > 0) parts.Add($"{SkippedTooLarge} file(s) too large to search");
            if (SkippedBinary > 0) parts.Add($"{SkippedBinary} binary file(s) skipped");
            if (Unreadable > 0) parts.Add($"{Unreadable} file(s) could not be read");
            // For example, a reached limit plus 2 binary files gives "Partial results: the result
            // limit was reached, 2 binary file(s) skipped."
            return "Partial results: " + string.Join(", ", parts) + ".";
        }
    }

    public string BuildLogMessage() =>
        $"Content search: {FilesScanned} file(s) scanned, {TotalMatches} match(es) in {FilesWithMatches} file(s); " +
        $"limit={HitResultLimit} tooLarge={SkippedTooLarge} binary={SkippedBinary} unreadable={Unreadable}.";
}

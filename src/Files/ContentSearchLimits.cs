namespace TalnoLor.Files;

/// <summary>How much a content search reads and reports before it stops and says so.</summary>
internal sealed record ContentSearchLimits(long MaxFileBytes, int MaxTotalMatches, int MaxMatchesPerFile, int MaxPreviewChars)
{
    public static ContentSearchLimits Default { get; } = new(4L * 1024 * 1024, 5_000, 200, 160);
}

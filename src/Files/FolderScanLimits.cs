namespace TalnoLor.Files;

/// <summary>How far a folder scan may go before it stops and says so.</summary>
internal sealed record FolderScanLimits(int MaxFiles, int MaxDepth)
{
    public static FolderScanLimits Default { get; } = new(50_000, 32);
}

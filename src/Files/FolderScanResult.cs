namespace TalnoLor.Files;

/// <summary>Every file found under a folder, and what the scan could not cover.</summary>
internal sealed record FolderScanResult(
    IReadOnlyList<string> Files,
    bool RootUnavailable,
    bool HitFileLimit,
    bool HitDepthLimit,
    int UnreadableDirectories,
    int SkippedLinks)
{
    /// <summary>Whether some of the folder was not scanned.</summary>
    public bool IsPartial => HitFileLimit || HitDepthLimit || UnreadableDirectories > 0;
}

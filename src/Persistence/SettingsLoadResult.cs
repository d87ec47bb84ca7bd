namespace TalnoLor;

/// <summary>The settings a load produced, how, and what the user should be told.</summary>
internal sealed record SettingsLoadResult
{
    public required AppSettings Settings { get; init; }
    public required SettingsLoadStatus Status { get; init; }
    public required string PrimaryPath { get; init; }
    public string? BackupPath { get; init; }
    public string? CorruptSnapshotPath { get; init; }
    public Exception? Exception { get; init; }

    /// <summary>A message for the user, or null when the load needs no explanation.</summary>
    public string? Warning { get; init; }
}

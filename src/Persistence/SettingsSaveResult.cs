namespace TalnoLor;

/// <summary>Whether a settings save committed, the files involved, and the message when it did not.</summary>
internal sealed record SettingsSaveResult
{
    public required SettingsSaveStatus Status { get; init; }
    public required string PrimaryPath { get; init; }
    public string? BackupPath { get; init; }
    public string? TemporaryPath { get; init; }
    public Exception? Exception { get; init; }
    public string? Warning { get; init; }

    public bool Succeeded => Status == SettingsSaveStatus.Succeeded;
}

namespace TalnoLor;

/// <summary>
/// Whether the settings snapshot was committed.
/// </summary>
internal enum SettingsSaveStatus
{
    /// <summary>
    /// Failed means the snapshot was not committed.
    /// </summary>
    Succeeded,
    Failed
}

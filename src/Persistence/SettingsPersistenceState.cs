namespace TalnoLor;

/// <summary>
/// Whether this session may write the settings file: not when the existing file could not be read,
/// migrated or understood, unless the user has since changed a setting on purpose.
/// </summary>
internal sealed class SettingsPersistenceState
{
    public SettingsPersistenceState(SettingsLoadStatus loadStatus) => LoadStatus = loadStatus;

    public SettingsLoadStatus LoadStatus { get; }

    /// <summary>Set when the user changes a setting; from then on the session's settings are theirs to save.</summary>
    public bool UserExplicitlyChangedSettings { get; set; }

    public bool ShouldAttemptSave => UserExplicitlyChangedSettings || LoadStatus is not
        (SettingsLoadStatus.LoadedDefaultsAfterFailure or SettingsLoadStatus.MigrationFailed or SettingsLoadStatus.ValidationFailed);
}

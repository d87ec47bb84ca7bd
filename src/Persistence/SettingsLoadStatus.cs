namespace TalnoLor;

/// <summary>
/// How <see cref="SettingsService.Load"/> produced the settings, reported for startup diagnostics.
/// </summary>
internal enum SettingsLoadStatus
{
    /// <summary>No settings file exists (first run); built-in defaults used, nothing written.</summary>
    FirstRun,

    /// <summary>The primary settings file loaded cleanly.</summary>
    LoadedPrimary,

    /// <summary>The primary file was missing/corrupt but a backup loaded.</summary>
    LoadedBackup,

    /// <summary>No file was usable but the corrupt settings file was quarantined; built-in defaults used.</summary>
    LoadedDefaultsAfterCorruption,

    /// <summary>No file was usable and the corrupt file could not be quarantined; built-in defaults used.</summary>
    LoadedDefaultsAfterFailure,

    /// <summary>The settings file could not be migrated.</summary>
    MigrationFailed,

    /// <summary>A settings file exists but is not a readable JSON object; built-in defaults used.</summary>
    ValidationFailed,
}

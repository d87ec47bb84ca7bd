/*
 * Validate refuses a newer schema before touching anything, then makes sure the section objects
 * exist and pulls each numeric setting into its range. A value that cannot be clamped (a
 * non-finite font size, a blank font family, an unknown theme) is replaced with the default read
 * from a fresh settings instance.
 */
using TalnoLor.ConsoleModel;

namespace TalnoLor;

/// <summary>
/// The load-time check of a settings object: a file from a newer schema is refused; otherwise values
/// outside their supported range are pulled back to it, so a hand-edited file cannot break the session.
/// </summary>
internal static class SettingsValidator
{
    /// <summary>False when the settings come from a newer schema; otherwise repairs them and returns true.</summary>
    public static bool Validate(AppSettings settings)
    {
        // A missing version counts as 0, so an unversioned file passes, and a newer file is
        // returned unchanged.
        if ((settings.SettingsSchemaVersion ?? 0) > SettingsMigration.CurrentSchemaVersion)
            return false;

        var editor = settings.Editor ??= new EditorSettings();
        editor.Highlighting ??= new EditorHighlightSettings();
        // Math.Clamp passes NaN through unchanged, so every non-finite size takes the default
        // instead.
        editor.FontSize = double.IsFinite(editor.FontSize) ? Math.Clamp(editor.FontSize, 8, 48) : new EditorSettings().FontSize;
        editor.IndentWidth = Math.Clamp(editor.IndentWidth, 1, 16);
        editor.LiveSyntaxCheckDebounceMs = Math.Clamp(editor.LiveSyntaxCheckDebounceMs, 200, 5_000);
        if (string.IsNullOrWhiteSpace(editor.FontFamily))
            editor.FontFamily = new EditorSettings().FontFamily;

        settings.RecentFileCount = Math.Clamp(settings.RecentFileCount, RecentFilesModel.MinEntries, RecentFilesModel.MaxEntries);
        settings.ConsoleMaxEntries = Math.Clamp(settings.ConsoleMaxEntries, ConsoleBuffer.MinMaxEntries, ConsoleBuffer.MaxMaxEntries);
        settings.RecoveryIdleDelaySeconds = Math.Clamp(settings.RecoveryIdleDelaySeconds, 1, 60);
        settings.RecoveryMaxIntervalSeconds = Math.Clamp(settings.RecoveryMaxIntervalSeconds, 10, 600);
        // The interval must exceed the idle delay: idle 15 and interval 10 give an interval of 25.
        if (settings.RecoveryMaxIntervalSeconds <= settings.RecoveryIdleDelaySeconds)
            settings.RecoveryMaxIntervalSeconds = Math.Min(600, settings.RecoveryIdleDelaySeconds + 10);
        settings.RecoveryMaxEntryCount = Math.Clamp(settings.RecoveryMaxEntryCount, 10, 1000);
        settings.RecoveryMaxAgeDays = Math.Clamp(settings.RecoveryMaxAgeDays, 1, 365);
        settings.RecoveryMaxTotalMegabytes = Math.Clamp(settings.RecoveryMaxTotalMegabytes, 25, 4000);
        // This must follow the total's clamp because the upper bound depends on it: a total of 25
        // limits each snapshot to 25.
        settings.RecoveryMaxSnapshotMegabytes = Math.Clamp(settings.RecoveryMaxSnapshotMegabytes, 1,
            Math.Min(200, settings.RecoveryMaxTotalMegabytes));

        // A null or unrecognised theme string falls back to the default mode.
        if (settings.ThemeMode is null || !ThemeManager.KnownModeSettings.Contains(settings.ThemeMode))
            settings.ThemeMode = new AppSettings().ThemeMode;

        var structure = settings.HdlFileStructure ??= new HdlFileStructureSettings();
        structure.CategoryOrder ??= new List<string>();
        // When every category is hidden, design units are switched back on so the structure view
        // has something to show.
        if (!(structure.ShowDesignUnits || structure.ShowPackages || structure.ShowInterfaces || structure.ShowPorts
              || structure.ShowParametersAndConstants || structure.ShowSignalsAndVariables || structure.ShowUserDefinedTypes
              || structure.ShowFunctions || structure.ShowTasks || structure.ShowProceduralBlocks || structure.ShowInstances
              || structure.ShowGenerateConstructs || structure.ShowOtherDeclarations))
            structure.ShowDesignUnits = true;
        return true;
    }
}

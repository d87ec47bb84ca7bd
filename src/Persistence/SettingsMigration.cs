namespace TalnoLor;

/// <summary>Brings a loaded settings file up to the current schema.</summary>
internal static class SettingsMigration
{
    /// <summary>The schema this build writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Upgrades an older file in place: schema 0 (no version) had no section objects and no structure
    /// category order. A file from a newer schema is left alone for <see cref="SettingsValidator"/> to refuse.
    /// </summary>
    public static void EnsureMigrated(AppSettings settings)
    {
        int version = settings.SettingsSchemaVersion ?? 0;
        if (version >= CurrentSchemaVersion)
            return;
        settings.Editor ??= new EditorSettings();
        settings.Editor.Highlighting ??= new EditorHighlightSettings();
        settings.HdlFileStructure ??= new HdlFileStructureSettings();
        settings.HdlFileStructure.CategoryOrder ??= new List<string>();
        settings.Documentation ??= new DocumentationSettings();
        settings.RecentFiles ??= new List<string>();
        settings.RecentProjects ??= new List<string>();
        settings.LastOpenedFiles ??= new List<string>();
        settings.LastOpenedFileColors ??= new List<string?>();
        settings.LastOpenedFileViewStates ??= new List<PersistedFileViewState>();
        settings.FileMarkers ??= new List<PersistedFileMarkers>();
        settings.SettingsSchemaVersion = CurrentSchemaVersion;
    }
}

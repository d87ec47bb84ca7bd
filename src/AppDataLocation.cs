namespace TalnoLor;

/// <summary>
/// Where RTLStation keeps its per-user data.
///
/// <para>The folder was named "DraviLia" until the application was renamed.
/// <see cref="RunStartupMigration"/> moves it once, at startup, and never
/// again afterwards.</para>
/// </summary>
internal static class AppDataLocation
{
    // Captured by the migration, so the session reads whichever folder the
    // data actually ended up in even when the migration could not move it.
    private static string? _sessionRoot;
    private static MigrationResult? _startupMigration;

    /// <summary>The folder RTLStation owns, whether or not it exists yet.</summary>
    internal static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RTLStation");

    /// <summary>The folder this session reads and writes.</summary>
    internal static string RootDirectory => _sessionRoot ?? DefaultRootDirectory;

    /// <summary>
    /// What the startup migration found, or null when it has not run.
    /// </summary>
    internal static MigrationResult? StartupMigration => _startupMigration;

    /// <summary>
    /// Runs the one-off move from the pre-rename folder. A second call
    /// returns the first result rather than moving anything again.
    /// </summary>
    internal static MigrationResult RunStartupMigration()
    {
        // Without this guard a second call would run Resolve again. By then the legacy folder has
        // already moved, so it would report NotNeeded and lose the real startup outcome.
        if (_startupMigration is not null)
            return _startupMigration;

        var result = Resolve(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RTLStation",
            "DraviLia",
            Directory.Move);

        // On Failed this is the legacy path, so the session keeps using the old folder's data.
        _sessionRoot = result.RootDirectory;
        _startupMigration = result;
        return result;
    }

    /// <summary>
    /// The migration's decision, separated from <see cref="Environment"/> and
    /// from <see cref="Directory.Move"/> so it can be exercised against a
    /// scratch directory without touching real application data.
    /// </summary>
    internal static MigrationResult Resolve(
        string parentDirectory,
        string folderName,
        string legacyFolderName,
        Action<string, string> move)
    {
        string current = Path.Combine(parentDirectory, folderName);
        string legacy = Path.Combine(parentDirectory, legacyFolderName);

        // Never merge the two folders. If both exist the user already has
        // data in the current folder and the legacy folder is left alone.
        if (Directory.Exists(current))
            return new MigrationResult(MigrationOutcome.NotNeeded, current, legacy, null);

        // With neither folder present, RootDirectory names a folder that does not exist yet.
        // Nothing here creates it.
        if (!Directory.Exists(legacy))
            return new MigrationResult(MigrationOutcome.FirstRun, current, legacy, null);

        // Only IO and access failures become Failed. Any other exception escapes before the fields
        // are set, so a later RunStartupMigration call tries the move again.
        try
        {
            // The current folder was just found absent, so the move renames rather than merges. If
            // the folder appears between the check and the move, Directory.Move throws IOException
            // and the result is Failed.
            move(legacy, current);
            return new MigrationResult(MigrationOutcome.Migrated, current, legacy, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The data is intact under one of the two names; do not invent
            // recovery. Fall back to the legacy folder and say so.
            return new MigrationResult(MigrationOutcome.Failed, legacy, legacy, ex);
        }
    }

    /// <summary>
    /// Clears both fields so the next RunStartupMigration call resolves again.
    /// </summary>
    internal static void ResetForTesting()
    {
        _sessionRoot = null;
        _startupMigration = null;
    }

    internal enum MigrationOutcome
    {
        NotNeeded,
        FirstRun,
        Migrated,
        Failed,
    }

    internal sealed record MigrationResult(
        MigrationOutcome Outcome,
        string RootDirectory,
        string LegacyDirectory,
        Exception? Exception)
    {
        /// <summary>A single human-readable line, for logging.</summary>
        public string Describe() => Outcome switch
        {
            MigrationOutcome.Migrated =>
                $"Moved application data from '{LegacyDirectory}' to '{RootDirectory}'.",
            MigrationOutcome.Failed =>
                $"Could not move application data from '{LegacyDirectory}' to the " +
                $"current folder; using '{RootDirectory}' for this session.",
            MigrationOutcome.FirstRun =>
                $"Application data folder '{RootDirectory}' will be created.",
            _ => $"Application data folder '{RootDirectory}'.",
        };
    }
}

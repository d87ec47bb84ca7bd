/*
 * Covers settings persistence: saving and loading back, backup rotation, quarantining a corrupt
 * primary file, repairing out-of-range values, and refusing a newer schema. Resetting one section
 * leaves the others alone. Searching needs every term to match, and typed values are either
 * refused or clamped with a reason.
 */
using TalnoLor.Recovery;
using TalnoLor.SettingsModel;

namespace TalnoLor.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each call creates its own temp directory, so the tests never share a settings file.
    /// </summary>
    private static string TempSettingsPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("rtl-settings").FullName, "settings.json");

    [Fact]
    public void SettingsSaveAndLoadBackAndASectionResetsAlone()
    {
        string path = TempSettingsPath();
        var settings = new AppSettings { ConsoleMaxEntries = 900, RecoveryIdleDelaySeconds = 7 };
        settings.Editor.FontSize = 16;
        settings.LastOpenedFiles.Add("/w/top.v");

        Assert.True(SettingsService.Save(settings, path).Succeeded);
        Assert.True(SettingsService.Save(settings, path).Succeeded); // second save rotates a backup
        var loaded = SettingsService.Load(path);

        Assert.Equal(SettingsLoadStatus.LoadedPrimary, loaded.Status);
        Assert.Equal(16, loaded.Settings.Editor.FontSize);
        Assert.Equal(["/w/top.v"], loaded.Settings.LastOpenedFiles);
        // The backup sits next to the primary file under a fixed name.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "settings.backup.json")));

        // Resetting the Console section changes only console.maxEntries, back to 5000. The
        // recovery delay of 7 seconds still maps to a seven-second IdleDelay.
        var reset = SettingsResetCoordinator.ResetSection(loaded.Settings, SettingsSection.Console);
        Assert.Equal(["console.maxEntries"], reset.ChangedSettingIds);
        Assert.Equal(5000, loaded.Settings.ConsoleMaxEntries);
        Assert.Equal(16, loaded.Settings.Editor.FontSize); // other sections keep their values
        Assert.Equal(TimeSpan.FromSeconds(7), RecoverySettingsMapper.ToLimits(loaded.Settings).IdleDelay);
    }

    [Fact]
    public void ACorruptFileIsQuarantinedAndTheBackupRestored()
    {
        string path = TempSettingsPath();
        SettingsService.Save(new AppSettings { RecentFileCount = 20 }, path);
        // The second save rotates the first file into the backup, so the backup holds 20 and the
        // primary holds 30 until it is overwritten with invalid JSON.
        SettingsService.Save(new AppSettings { RecentFileCount = 30 }, path);
        File.WriteAllText(path, "{ not json");

        var loaded = SettingsService.Load(path);

        // Loading falls back to the backup's 20. The corrupt text is kept at CorruptSnapshotPath,
        // and the primary file no longer exists.
        Assert.Equal(SettingsLoadStatus.LoadedBackup, loaded.Status);
        Assert.Equal(20, loaded.Settings.RecentFileCount);
        Assert.NotNull(loaded.CorruptSnapshotPath);
        Assert.Equal("{ not json", File.ReadAllText(loaded.CorruptSnapshotPath!));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void OutOfRangeValuesAreRepairedAndANewerSchemaIsRefused()
    {
        string path = TempSettingsPath();
        // Each value breaks a rule. The test expects font size 500 to become 48, an idle delay of
        // 0 to become 1, a max interval of 5 to become 10, and the unknown theme to become Dark.
        File.WriteAllText(path, """{ "SettingsSchemaVersion": 1, "RecoveryIdleDelaySeconds": 0, "RecoveryMaxIntervalSeconds": 5, "ThemeMode": "Neon", "Editor": { "FontSize": 500 } }""");
        var repaired = SettingsService.Load(path).Settings;
        Assert.Equal(48, repaired.Editor.FontSize);
        Assert.Equal(1, repaired.RecoveryIdleDelaySeconds);
        Assert.Equal(10, repaired.RecoveryMaxIntervalSeconds);
        Assert.Equal("Dark", repaired.ThemeMode);

        File.WriteAllText(path, """{ "SettingsSchemaVersion": 99 }""");
        var newer = SettingsService.Load(path);
        Assert.Equal(SettingsLoadStatus.ValidationFailed, newer.Status);
        // A newer schema fails validation, and the persistence state then asks for no save
        // attempt.
        Assert.False(new SettingsPersistenceState(newer.Status).ShouldAttemptSave);
    }

    [Fact]
    public void SearchNeedsEveryTermAndFindsKeywords()
    {
        // Surrounding spaces and case are ignored, both terms must match, and the result names the
        // two recovery megabyte settings in this order, all in the Recovery section.
        var result = SettingsSearchIndex.Search("  Recovery MEGABYTES ");
        Assert.Equal(["recovery.maxTotalMegabytes", "recovery.maxSnapshotMegabytes"], result.Matches.Select(d => d.Id));
        Assert.Equal([SettingsSection.Recovery], result.Sections);
        // "mru" finds the recent-file count through a keyword, not through its id.
        Assert.Contains(SettingsSearchIndex.Search("mru").Matches, d => d.Id == "general.recentFileCount");
    }

    [Fact]
    public void TypedValuesAreRefusedOrClampedWithAReason()
    {
        Assert.Equal(SettingsValidationKind.NotANumber,
            SettingsValidationService.ValidateInteger("editor.indentWidth", "four", 1, 16, out int indent)!.Kind);
        // A rejected text still sets the out value, here to the minimum of 1.
        Assert.Equal(1, indent);
        // 40 is above the 1 to 16 range, so it is clamped to 16 and flagged WasClamped; a valid 8
        // returns null.
        var clamped = SettingsValidationService.ValidateInteger("editor.indentWidth", "40", 1, 16, out indent)!;
        Assert.True(clamped.WasClamped);
        Assert.Equal(16, indent);
        Assert.Null(SettingsValidationService.ValidateInteger("editor.indentWidth", "8", 1, 16, out _));

        // An idle delay of 30 against a max interval of 20 is reported on the max-interval setting
        // as an invalid combination.
        var settings = new AppSettings { RecoveryIdleDelaySeconds = 30, RecoveryMaxIntervalSeconds = 20 };
        var errors = SettingsValidationService.Validate(settings);
        Assert.Contains(errors, e => e.SettingId == "recovery.maxIntervalSeconds" && e.Kind == SettingsValidationKind.InvalidCombination);
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using TalnoLor.Logging;

namespace TalnoLor
{
    internal static class SettingsService
    {
        private static readonly string SettingsDir = AppDataLocation.RootDirectory;
        private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        internal static string CanonicalSettingsPath => SettingsPath;

        // Bounded retention window for quarantined corrupt settings snapshots; repeated
        // corruption never accretes archives without limit.
        private const int MaxCorruptSnapshots = 2;

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        // The default seam used in production; tests substitute their own.
        private static readonly ISettingsFileSystem DefaultFileSystem = new RealSettingsFileSystem();

        internal static SettingsLoadResult Load(
            string? path = null,
            ISettingsFileSystem? fileSystem = null,
            IAppLogger? logger = null)
        {
            var fs = fileSystem ?? DefaultFileSystem;
            var log = logger ?? AppLog.Logger;
            var p = path ?? SettingsPath;
            var dir = DirectoryOf(p);
            string? backupPath = BackupPathFor(p, dir);

            if (!fs.FileExists(p))
            {
                // Genuine first run (or no settings file yet): defaults, nothing to repair.
                return FirstRun(p, log);
            }

            string? json;
            try
            {
                json = fs.ReadAllText(p);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return FirstRun(p, log);
            }
            catch (Exception ex)
            {
                // Permission, lock, or other read failure—the file (if any) still exists
                // and may be valid later, so never overwrite it.
                log.Error("Settings", $"Could not read settings file '{p}'.", ex);
                return new SettingsLoadResult
                {
                    Settings = new AppSettings(),
                    Status = SettingsLoadStatus.LoadedDefaultsAfterFailure,
                    PrimaryPath = p,
                    Exception = ex,
                    Warning =
                        $"RTLStation could not load your settings from:\n{p}\n\n" +
                        "Default settings were used for this session. The existing settings file " +
                        "will not be overwritten automatically.",
                };
            }

            AppSettings? loaded;
            try
            {
                loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts);
                if (loaded is null)
                    throw new JsonException("Settings file deserialized to a null root object.");
            }
            catch (JsonException)
            {
                return RecoverFromCorruptPrimary(p, backupPath, dir, fs, log);
            }

            return Finalize(loaded, SettingsLoadStatus.LoadedPrimary, p, null, null, log);
        }

        private static SettingsLoadResult FirstRun(string primaryPath, IAppLogger log)
        {
            return Finalize(new AppSettings(), SettingsLoadStatus.FirstRun, primaryPath, null, null, log);
        }

        private static SettingsLoadResult RecoverFromCorruptPrimary(
            string primaryPath,
            string backupPath,
            string dir,
            ISettingsFileSystem fs,
            IAppLogger log)
        {
            string? snapshotPath = QuarantineCorruptPrimary(primaryPath, dir, fs, log);

            if (fs.FileExists(backupPath))
            {
                try
                {
                    var backupJson = fs.ReadAllText(backupPath);
                    var backup = JsonSerializer.Deserialize<AppSettings>(backupJson, JsonOpts);
                    if (backup is not null)
                    {
                        var recovered = Finalize(backup, SettingsLoadStatus.LoadedBackup, primaryPath, backupPath, snapshotPath, log);
                        if (recovered.Status == SettingsLoadStatus.LoadedBackup)
                            return recovered;
                        // Otherwise the backup failed migration/validation: fall through to defaults.
                    }
                }
                catch
                {
                    // Backup unreadable/corrupt as well: fall through to defaults below.
                }
            }

            var quarantinedTo = snapshotPath ?? primaryPath;
            log.Error("Settings",
                $"Settings file '{primaryPath}' was corrupt and no valid backup was available.");
            return new SettingsLoadResult
            {
                Settings = new AppSettings(),
                Status = SettingsLoadStatus.LoadedDefaultsAfterCorruption,
                PrimaryPath = primaryPath,
                CorruptSnapshotPath = snapshotPath,
                Warning =
                    $"RTLStation could not read the settings file at:\n{primaryPath}\n\n" +
                    $"The invalid file was preserved at:\n{quarantinedTo}\n\n" +
                    "Default settings were used for this session.",
            };
        }

        private static SettingsLoadResult Finalize(
            AppSettings settings,
            SettingsLoadStatus successStatus,
            string primaryPath,
            string? backupPath,
            string? corruptSnapshotPath,
            IAppLogger log)
        {
            settings.Editor ??= new EditorSettings();
            settings.Editor.Highlighting ??= new EditorHighlightSettings();
            var loadedSchema = settings.SettingsSchemaVersion;
            try
            {
                SettingsMigration.EnsureMigrated(settings);
            }
            catch (Exception ex)
            {
                log.Error("Settings",
                    $"Could not migrate settings file '{primaryPath}'.", ex);
                return new SettingsLoadResult
                {
                    Settings = new AppSettings(),
                    Status = SettingsLoadStatus.MigrationFailed,
                    PrimaryPath = primaryPath,
                    Exception = ex,
                    Warning =
                        $"RTLStation could not migrate the settings file at:\n{primaryPath}" +
                        "\n\nDefault settings were used for this session. The existing file was not overwritten.",
                };
            }

            if (!SettingsValidator.Validate(settings))
            {
                log.Warning("Settings",
                    $"Settings file '{primaryPath}' failed validation (unsupported schema version).");
                return new SettingsLoadResult
                {
                    Settings = new AppSettings(),
                    Status = SettingsLoadStatus.ValidationFailed,
                    PrimaryPath = primaryPath,
                    Warning =
                        $"RTLStation could not use the settings file at:\n{primaryPath}\n\n" +
                        "It was created by a newer version of RTLStation and cannot be safely loaded here. " +
                        "Default settings were used for this session. The existing file was not overwritten.",
                };
            }

            string? warning =
                successStatus == SettingsLoadStatus.LoadedBackup
                    ? "RTLStation could not read the current settings file and restored the last known good backup." +
                      $"\n\nThe original file was preserved at:\n{corruptSnapshotPath ?? primaryPath}"
                    : null;

            if (successStatus == SettingsLoadStatus.LoadedBackup)
            {
                log.Warning("Settings",
                    $"Restored settings from backup '{backupPath}' after '{primaryPath}' was corrupt.");
            }
            else
            {
                log.Information("Settings",
                    $"Loaded settings from '{primaryPath}' ({successStatus}). " +
                    $"Schema {loadedSchema?.ToString(CultureInfo.InvariantCulture) ?? "none"} -> " +
                    $"{settings.SettingsSchemaVersion?.ToString(CultureInfo.InvariantCulture) ?? "none"}.");
            }

            return new SettingsLoadResult
            {
                Settings = settings,
                Status = successStatus,
                PrimaryPath = primaryPath,
                BackupPath = backupPath,
                CorruptSnapshotPath = corruptSnapshotPath,
                Warning = warning,
            };
        }

        // Corrupt settings recovery
        //
        // Every enumeration and mutation uses Ordinal comparisons on the fixed
        // settings.{corrupt.*,backup.*,tmp.*}.json pattern. A corrupt primary is
        // *quarantined* (moved aside), never left in place to be overwritten by the next
        // Save. The bounded snapshot window (MaxCorruptSnapshots) prunes only older
        // archives matching that exact generated corrupt name; backup, custom, and any
        // other user-owned name are never touched.

        private static string DirectoryOf(string filePath)
        {
            var d = Path.GetDirectoryName(filePath);
            return string.IsNullOrEmpty(d) ? SettingsDir : d;
        }

        private static string BaseNameOf(string primaryPath) => Path.GetFileNameWithoutExtension(primaryPath);
        private static string ExtensionOf(string primaryPath) => Path.GetExtension(primaryPath) is { Length: > 0 } e ? e : ".json";
        private static string BackupPathFor(string primaryPath, string dir) =>
            Path.Combine(dir, $"{BaseNameOf(primaryPath)}.backup{ExtensionOf(primaryPath)}");

        private static string NewCorruptSnapshotPath(string primaryPath, string dir, ISettingsFileSystem fs)
        {
            var baseName = BaseNameOf(primaryPath);
            var ext = ExtensionOf(primaryPath);
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var candidate = Path.Combine(dir, $"{baseName}.corrupt.{stamp}" + ext);
            for (var seq = 1; seq < 100 && SafeExists(fs, candidate); seq++)
                candidate = Path.Combine(dir, $"{baseName}.corrupt.{stamp}.{seq.ToString(CultureInfo.InvariantCulture)}" + ext);
            return candidate;
        }

        private static bool SafeExists(ISettingsFileSystem fs, string path)
        {
            try { return fs.FileExists(path); } catch { return false; }
        }

        private static string CorruptSnapshotSearchPattern(string primaryPath) =>
            $"{BaseNameOf(primaryPath)}.corrupt.*{ExtensionOf(primaryPath)}";

        private static string NewTempPath(string primaryPath, string dir)
        {
            var baseName = BaseNameOf(primaryPath);
            var ext = ExtensionOf(primaryPath);
            return Path.Combine(dir, $"{baseName}.tmp.{Guid.NewGuid():N}{ext}");
        }

        // On-disk layout:
        //   primary:  <dir>/settings.json
        //   backup:   <dir>/settings.backup.json
        //   temp:     <dir>/settings.tmp.<guid>.json
        //   corrupt:  <dir>/settings.corrupt.<yyyyMMddHHmmss>[.<n>].json

        // Moves a corrupt primary aside for later inspection. Pruning never touches the
        // backup path and is generated-name-only (Ordinal *.corrupt.* matching). Content
        // already preserved under another snapshot name is detected and not duplicated;
        // the corrupt primary is then removed without consuming another snapshot slot.
        private static string? QuarantineCorruptPrimary(string primaryPath, string dir, ISettingsFileSystem fs, IAppLogger log)
        {
            string? content = null;
            try
            {
                content = fs.ReadAllText(primaryPath);
            }
            catch (Exception ex)
            {
                // Content is already lost/unreadable—nothing safer to preserve. Never touch
                // the backup here; the caller falls through to recovery from it.
                log.Warning("Settings",
                    $"Could not read '{primaryPath}' to quarantine it; recovery continues without an archive.", ex);
                return null;
            }

            var existing = FindExistingCorruptSnapshot(primaryPath, dir, fs, content);
            if (existing != null)
            {
                try
                {
                    fs.Delete(primaryPath);
                    log.Information("Settings",
                        $"Settings file '{primaryPath}' was corrupt with content already quarantined at " +
                        $"'{existing}'; no duplicate archive was created.");
                }
                catch (Exception ex)
                {
                    log.Warning("Settings",
                        $"Settings file '{primaryPath}' was corrupt and already quarantined at '{existing}', " +
                        "but the original could not be removed.", ex);
                }
                return existing;
            }

            try
            {
                PruneOldCorruptSnapshots(primaryPath, dir, fs, log);
                var destination = NewCorruptSnapshotPath(primaryPath, dir, fs);
                fs.Move(primaryPath, destination);
                log.Information("Settings",
                    $"Settings file '{primaryPath}' was quarantined to '{destination}'.");
                return destination;
            }
            catch (Exception ex)
            {
                // Move can fail after pruning removed older snapshots (race/permission/
                // disk-full); the original is untouched at primaryPath, so nothing was
                // damaged—only the bounded set is smaller. Backup status stays controlled
                // by the caller; never overwrite the backup during recovery.
                log.Warning("Settings",
                    $"Could not quarantine the corrupt settings file '{primaryPath}'.", ex);
                return null;
            }
        }

        // Returns an existing corrupt-* snapshot whose content is an exact Ordinal match
        // for the given text, or null. Any enumeration or read failure is treated as
        // "no duplicate found" so normal quarantine continues.
        private static string? FindExistingCorruptSnapshot(string primaryPath, string dir, ISettingsFileSystem fs, string content)
        {
            System.Collections.Generic.IEnumerable<string> snapshots;
            try { snapshots = fs.EnumerateFiles(dir, CorruptSnapshotSearchPattern(primaryPath)); }
            catch { return null; }

            foreach (var snapshot in snapshots)
            {
                string? archived;
                try { archived = fs.ReadAllText(snapshot); }
                catch { continue; }

                if (string.Equals(archived, content, StringComparison.Ordinal))
                    return snapshot;
            }

            return null;
        }

        // Ensures only the newest currently-existing corrupt snapshot remains, since this
        // run is about to write the just-quarantined corrupt.* archive. Generated
        // corrupt-* names only via Ordinal matching; backup/custom names untouched.
        private static void PruneOldCorruptSnapshots(string primaryPath, string dir, ISettingsFileSystem fs, IAppLogger log)
        {
            var ordered = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderByDescending(fs.EnumerateFiles(dir, CorruptSnapshotSearchPattern(primaryPath)), p => p, StringComparer.Ordinal));

            // Keep the newest (MaxCorruptSnapshots - 1) existing archives so that adding
            // the next one does not exceed the bound; remove the rest. MaxCorruptSnapshots
            // counts post-write retention, so this run may delete down to MaxCorruptSnapshots - 1.
            for (var i = MaxCorruptSnapshots - 1; i < ordered.Count; i++)
            {
                try
                {
                    fs.Delete(ordered[i]);
                    log.Information("Settings",
                        $"Removed the superseded quarantine archive '{ordered[i]}'.");
                }
                catch (Exception ex)
                {
                    log.Warning("Settings",
                        $"Could not remove the quarantine archive '{ordered[i]}'.", ex);
                }
            }
        }

        internal static SettingsSaveResult Save(
            AppSettings settings,
            string? path = null,
            ISettingsFileSystem? fileSystem = null,
            IAppLogger? logger = null)
        {
            var fs = fileSystem ?? DefaultFileSystem;
            var log = logger ?? AppLog.Logger;
            var p = path ?? SettingsPath;
            var dir = DirectoryOf(p);
            var backupPath = BackupPathFor(p, dir);
            var tempPath = NewTempPath(p, dir);

            string json;
            try
            {
                json = JsonSerializer.Serialize(settings, JsonOpts);
            }
            catch (Exception ex)
            {
                // Serialization failure is a programming/data problem: no file has been
                // replaced or backed up, so nothing was changed.
                return Failed(p, null, null, ex, log);
            }

            try
            {
                fs.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                return Failed(p, null, null, ex, log);
            }

            try
            {
                fs.WriteAllTextWithFlush(tempPath, json);
            }
            catch (Exception ex)
            {
                TryDelete(fs, tempPath);
                return Failed(p, backupPath, tempPath, ex, log);
            }

            // Defensive check: read what we just wrote back and ensure it is a valid
            // object before the real file is touched. A corrupt source must never rotate
            // the last known good backup.
            try
            {
                if (JsonSerializer.Deserialize<AppSettings>(fs.ReadAllText(tempPath), JsonOpts) == null)
                    throw new JsonException("Temporary settings file did not deserialize to a valid object.");
            }
            catch (Exception ex)
            {
                TryDelete(fs, tempPath);
                return Failed(p, backupPath, tempPath, ex, log);
            }

            try
            {
                if (fs.FileExists(p))
                {
                    fs.Replace(tempPath, p, backupPath);
                }
                else
                {
                    // First successful save of a brand new settings file: no backup
                    // exists yet.
                    try
                    {
                        fs.Move(tempPath, p);
                    }
                    catch (IOException)
                    {
                        fs.Replace(tempPath, p, backupPath);
                    }
                }
            }
            catch (Exception ex)
            {
                TryDelete(fs, tempPath);
                return Failed(p, backupPath, tempPath, ex, log);
            }

            TryDelete(fs, tempPath);
            log.Information("Settings", $"Saved settings to '{p}'.");
            return new SettingsSaveResult
            {
                Status = SettingsSaveStatus.Succeeded,
                PrimaryPath = p,
                BackupPath = backupPath,
                TemporaryPath = tempPath,
            };
        }

        private static SettingsSaveResult Failed(
            string primaryPath,
            string? backupPath,
            string? tempPath,
            Exception ex,
            IAppLogger log)
        {
            log.Error("Settings", $"Could not save settings to '{primaryPath}'.", ex);
            return new SettingsSaveResult
            {
                Status = SettingsSaveStatus.Failed,
                PrimaryPath = primaryPath,
                BackupPath = backupPath,
                TemporaryPath = tempPath,
                Exception = ex,
                Warning =
                    "RTLStation could not save your settings.\n\n" +
                    "Your previous settings file was preserved. Changes made during this " +
                    "session may not be available next time.",
            };
        }

        private static void TryDelete(ISettingsFileSystem fs, string path)
        {
            try
            {
                if (fs.FileExists(path)) fs.Delete(path);
            }
            catch { /* best-effort cleanup; a stray sidecar never damages the settings file */ }
        }

        internal static void AddRecentFile(AppSettings settings, string filePath)
        {
            settings.RecentFiles.RemoveAll(f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
            settings.RecentFiles.Insert(0, filePath);
            var max = RecentFilesModel.ClampMaxEntries(settings.RecentFileCount);
            if (settings.RecentFiles.Count > max)
                settings.RecentFiles.RemoveRange(max, settings.RecentFiles.Count - max);
        }

        internal static void AddRecentProject(AppSettings settings, string projectFilePath)
        {
            if (string.IsNullOrWhiteSpace(projectFilePath))
                return;
            settings.RecentProjects.RemoveAll(p => string.Equals(p, projectFilePath, StringComparison.OrdinalIgnoreCase));
            settings.RecentProjects.Insert(0, projectFilePath);
            const int max = 3;
            if (settings.RecentProjects.Count > max)
                settings.RecentProjects.RemoveRange(max, settings.RecentProjects.Count - max);
        }
    }
}

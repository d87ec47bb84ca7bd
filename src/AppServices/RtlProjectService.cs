using System.IO;
using System.Text.Json;
using TalnoLor.Persistence;
using TalnoLor.Project;

namespace TalnoLor.AppServices
{
    /// <summary>
    /// Owns the open project: creates, opens, saves and closes it, and applies every change to it
    /// (files, top module, markings, preferences, suppressions). Each "...AndSave" change is saved at
    /// once through <see cref="Mutate"/>, which refuses to overwrite a project file changed outside
    /// the app unless the conflict prompt says so, and rolls the change back when the save fails.
    /// </summary>
    internal sealed class RtlProjectService
    {
        private readonly IProjectPersistence _persistence;
        /// <summary>
        /// The fingerprint of the project file as this service last read or wrote it. `Mutate`
        /// compares the file on disk against it to detect outside changes. It is null when no
        /// project is open.
        /// </summary>
        private ProjectFileFingerprint? _knownFingerprint;

        internal RtlProjectService(IProjectPersistence? persistence)
        {
            // Without an injected persistence the real file persistence is used.
            _persistence = persistence ?? RealProjectPersistence.Instance;
        }

        /// <summary>The open project, or null.</summary>
        internal RtlProject? Project { get; private set; }

        internal bool IsProjectOpen => Project is not null;

        /// <summary>
        /// An empty stored path counts as no file, so `ProjectDirectory` is null too.
        /// </summary>
        internal string? ProjectFilePath => string.IsNullOrEmpty(Project?.ProjectFilePath) ? null : Project.ProjectFilePath;

        internal string? ProjectDirectory => ProjectFilePath is { } path ? Path.GetDirectoryName(path) : null;

        internal string? ProjectDisplayName => Project is null ? null : RtlProjectNaming.DisplayName(ProjectFilePath, Project.ProjectName);

        /// <summary>Asked when a change would overwrite a project file that changed on disk.</summary>
        internal IProjectConflictPrompt? InteractiveConflictPrompt { get; set; }

        // ---- open, save, close ------------------------------------------------------------

        /// <summary>Creates a new empty project and writes it to <paramref name="filePath"/>; throws when it cannot be written.</summary>
        internal void NewProject(string filePath, string projectName)
        {
            string full = Path.GetFullPath(filePath);
            var project = new RtlProject
            {
                ProjectName = projectName,
                CreatedAt = DateTimeOffset.Now,
                ModifiedAt = DateTimeOffset.Now,
            };
            // The file is written before `Project` is set, so a throwing write leaves the
            // previously open project in place.
            _persistence.Save(project, full);
            Project = project;
            _knownFingerprint = _persistence.Fingerprint(full);
        }

        /// <summary>Opens a project file, upgrading its schema and stored paths; the open project is kept when it fails.</summary>
        internal ProjectLoadResult OpenProjectChecked(string projectFilePath, out ProjectPathMigrationReport migration)
        {
            // Set first so every early return hands back a report with nothing rewritten.
            migration = new ProjectPathMigrationReport(0);
            if (!RtlProjectFilePolicy.HasProjectFileExtension(projectFilePath))
                return new ProjectLoadResult(ProjectLoadStatus.UnsupportedExtension, $"'{Path.GetFileName(projectFilePath)}' is not an RTLStation project (.rtlstation) file.");
            if (!File.Exists(projectFilePath))
                return new ProjectLoadResult(ProjectLoadStatus.NotFound, $"'{projectFilePath}' does not exist.");

            RtlProject loaded;
            try
            {
                loaded = _persistence.Load(projectFilePath);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
            {
                return new ProjectLoadResult(ProjectLoadStatus.Corrupt, "The project file is damaged or is not RTLStation project JSON: " + ex.Message, ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new ProjectLoadResult(ProjectLoadStatus.Unreadable, "The project file could not be read: " + ex.Message, ex);
            }

            // A newer schema is refused before any migration, and the open project stays as it
            // was.
            if (loaded.SchemaVersion > CurrentSchemaVersion)
                return new ProjectLoadResult(ProjectLoadStatus.NewerSchema,
                    $"The project was saved by a newer RTLStation (project schema {loaded.SchemaVersion}); this version reads schema {CurrentSchemaVersion} and older.");

            // Order matters: migrate, canonicalise the paths, then install the project and its
            // fingerprint. `Mutate` below needs `Project` set and the fingerprint current, or it
            // would see its own file as changed outside the app.
            ProjectSchemaMigration.Apply(loaded);
            int rewritten = CanonicalizeStoredPaths(loaded);
            Project = loaded;
            _knownFingerprint = _persistence.Fingerprint(loaded.ProjectFilePath);
            RefreshFileAvailability();
            migration = new ProjectPathMigrationReport(rewritten);
            if (rewritten > 0)
            {
                // The rewritten paths are saved through the normal save path. A failed save is
                // reported in the migration report; the load itself still succeeds.
                migration = migration with { PersistResult = Mutate("Update stored file paths", _ => true) };
            }

            return new ProjectLoadResult(ProjectLoadStatus.Loaded, "");
        }

        private const int CurrentSchemaVersion = 2;

        /// <summary>Saves the open project to its own file.</summary>
        internal ProjectMutationResult SaveProject() => Mutate("Save project", _ => true);

        /// <summary>Saves the open project under a new file, re-basing its project-relative paths on the new folder.</summary>
        internal ProjectMutationResult SaveProjectAs(string projectFilePath)
        {
            const string operation = "Save project as";
            RtlProject? project = Project;
            if (project is null) return NoProject(operation);

            string newPath;
            try { newPath = Path.GetFullPath(projectFilePath); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return new ProjectMutationResult(operation, ProjectMutationOutcome.ValidationFailed, Detail: ex.Message, Error: ex);
            }

            // A project never saved has no folder; the new folder is used, and since old and new
            // are then the same, `Rebase` keeps every path.
            string oldDirectory = ProjectDirectory ?? Path.GetDirectoryName(newPath)!;
            string newDirectory = Path.GetDirectoryName(newPath)!;
            string oldPath = project.ProjectFilePath;
            // The snapshot is taken before `Rebase`, so a failed write can restore the old stored
            // paths.
            ProjectSnapshot snapshot = ProjectSnapshot.Capture(project);
            Rebase(project, oldDirectory, newDirectory);
            try
            {
                _persistence.Save(project, newPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                bool restored = snapshot.RestoreTo(project);
                // The file path is put back explicitly as well as through the snapshot restore.
                project.ProjectFilePath = oldPath;
                return new ProjectMutationResult(operation,
                    restored ? ProjectMutationOutcome.PersistenceFailed : ProjectMutationOutcome.RollbackFailed,
                    RolledBack: restored, Detail: $"'{newPath}' could not be written.", Error: ex);
            }

            // Save As does not run `Mutate`'s conflict check or read-back. From here on the new
            // file's fingerprint is the one later changes are checked against.
            _knownFingerprint = _persistence.Fingerprint(newPath);
            return new ProjectMutationResult(operation, ProjectMutationOutcome.SuccessDiskChanged, DiskChanged: true);
        }

        /// <summary>Forgets the open project (unsaved changes are dropped; the caller asks first).</summary>
        internal void CloseProject()
        {
            Project = null;
            // Clearing the fingerprint means the next project starts with no known file state.
            _knownFingerprint = null;
        }

        // ---- the one way a change is saved ------------------------------------------------

        /// <summary>
        /// Applies <paramref name="mutate"/> to the open project and saves it when it reports a change.
        /// A project file changed on disk since it was read is only overwritten when the prompt chooses
        /// Overwrite; a failed save restores the project to what it was.
        /// </summary>
        internal ProjectMutationResult Mutate(string operation, Func<RtlProject, bool> mutate, IProjectConflictPrompt? prompt = null)
        {
            RtlProject? project = Project;
            if (project is null) return NoProject(operation);
            string path = project.ProjectFilePath;

            ProjectFileFingerprint current = _persistence.Fingerprint(path);
            // Any difference from the known fingerprint, including deletion or the file appearing,
            // goes to the conflict path.
            ProjectFileChange change = ProjectFingerprintService.Compare(_knownFingerprint, current);
            if (change != ProjectFileChange.None)
            {
                // A prompt passed in wins over the interactive one. With no prompt at all, the
                // change is refused and the project is not touched.
                prompt ??= InteractiveConflictPrompt;
                if (prompt is null)
                    return new ProjectMutationResult(operation, ProjectMutationOutcome.ExternalConflict,
                        Detail: $"The project file was {Describe(change)} outside RTLStation.");
                // The prompt is shown how memory differs from disk. The list is empty when the
                // file on disk cannot be read.
                ProjectConflictChoice choice = prompt.Ask(path, change, DifferencesFromDisk(project, path));
                // Only Overwrite goes on. Reload is reported as ExternalConflict and any other
                // choice as Canceled.
                if (choice != ProjectConflictChoice.Overwrite)
                    return new ProjectMutationResult(operation,
                        choice == ProjectConflictChoice.Reload ? ProjectMutationOutcome.ExternalConflict : ProjectMutationOutcome.Canceled,
                        Detail: $"The project file was {Describe(change)} outside RTLStation.", Choice: choice);
            }

            // The snapshot is taken after the conflict check and before the change, so both a
            // throwing change and a failed save can roll back.
            ProjectSnapshot snapshot = ProjectSnapshot.Capture(project);
            bool changed;
            try
            {
                // The change may have altered the project before it throws. Only these three
                // exception types are restored and reported; any other propagates.
                changed = mutate(project);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
            {
                bool restored = snapshot.RestoreTo(project);
                return new ProjectMutationResult(operation,
                    restored ? ProjectMutationOutcome.ValidationFailed : ProjectMutationOutcome.RollbackFailed,
                    RolledBack: restored, Detail: ex.Message, Error: ex);
            }

            // No change means nothing is written and the known fingerprint is kept.
            if (!changed)
                return new ProjectMutationResult(operation, ProjectMutationOutcome.SuccessNoDiskChange);

            try
            {
                _persistence.Save(project, path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // The rollback counts only when the restore succeeds and the content matches the
                // snapshot again.
                bool restored = snapshot.RestoreTo(project) && snapshot.MatchesContentOf(project);
                return new ProjectMutationResult(operation,
                    restored ? ProjectMutationOutcome.PersistenceFailed : ProjectMutationOutcome.RollbackFailed,
                    RolledBack: restored, Detail: $"'{Path.GetFileName(path)}' could not be written.", Error: ex);
            }

            // The fingerprint is taken straight after the write. Even if verification fails below,
            // the file on disk is then the app's own.
            _knownFingerprint = _persistence.Fingerprint(path);
            try
            {
                // The saved file is read back and compared. A mismatch is reported as
                // VerificationFailed while the written file and the in-memory project both stay as
                // they are.
                RtlProject reread = _persistence.Load(path);
                if (!ProjectComparison.AreEquivalent(project, reread))
                    return new ProjectMutationResult(operation, ProjectMutationOutcome.VerificationFailed, DiskChanged: true,
                        Detail: ProjectComparison.Summarize(ProjectComparison.Compare(project, reread)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                return new ProjectMutationResult(operation, ProjectMutationOutcome.VerificationFailed, DiskChanged: true,
                    Detail: "The saved project file could not be read back.", Error: ex);
            }

            return new ProjectMutationResult(operation, ProjectMutationOutcome.SuccessDiskChanged, DiskChanged: true);
        }

        /// <summary>Applies a suppression change and saves it.</summary>
        internal SuppressionSaveOutcome ApplySuppressionChangeAndSave(Func<RtlProject, bool> change)
        {
            // Checked first so "no project" is told apart from a failed save.
            if (Project is null) return SuppressionSaveOutcome.NoProject;
            ProjectMutationResult result = Mutate("Update diagnostic suppressions", change);
            if (!result.Succeeded) return SuppressionSaveOutcome.SaveFailed;
            // A successful result that changed nothing on disk means the change reported no
            // difference.
            return result.DiskChanged ? SuppressionSaveOutcome.Saved : SuppressionSaveOutcome.NoChange;
        }

        // ---- files ------------------------------------------------------------------------

        /// <summary>The absolute path of a project file, or null when its stored path may not be used.</summary>
        internal string? ResolveFilePath(RtlProjectFile file) => ProjectPathPolicy.Resolve(ProjectDirectory, file.FilePath).Absolute;

        /// <summary>The absolute paths of every usable member.</summary>
        internal HashSet<string> GetMemberPathSet()
        {
            // Paths compare case-insensitively. Members whose stored path does not resolve are
            // left out.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RtlProjectFile file in Project?.RtlFiles ?? [])
            {
                if (ResolveFilePath(file) is { } absolute) set.Add(absolute);
            }
            return set;
        }

        /// <summary>Adds one file to the open project without saving it.</summary>
        internal RtlFileAdmissionResult AddFile(string path)
        {
            if (Project is null) return RtlFileAdmissionResult.InvalidPath;
            RtlFileAdmissionResult result = Admit(Project, path);
            // Only a successful admission marks the project dirty; nothing is saved here.
            if (result == RtlFileAdmissionResult.Success) Project.IsDirty = true;
            return result;
        }

        /// <summary>Adds the files and saves the project once; one admission result per path.</summary>
        internal (IReadOnlyList<RtlFileAdmissionResult> Results, ProjectMutationResult Mutation) AddFilesAndSave(IReadOnlyList<string> paths, string operation)
        {
            var results = new List<RtlFileAdmissionResult>();
            ProjectMutationResult mutation = Mutate(operation, project =>
            {
                // Cleared so the list holds only the admissions of the run that is saved. When
                // `Mutate` refuses before running the change, the list stays empty.
                results.Clear();
                foreach (string path in paths) results.Add(Admit(project, path));
                // The project is saved only when at least one path was admitted.
                return results.Contains(RtlFileAdmissionResult.Success);
            });
            return (results, mutation);
        }

        /// <summary>Adds the files a folder import selected, without saving.</summary>
        internal RtlFolderImportApplyResult ApplyFolderImportSelection(IReadOnlyCollection<string> chosen)
        {
            int added = 0, existing = 0, missing = 0, rejected = 0;
            // With no project open, every chosen path counts as rejected.
            if (Project is null) return new RtlFolderImportApplyResult(0, 0, 0, chosen.Count);
            foreach (string path in chosen)
            {
                // Files not on disk are counted as missing before admission, so this import never
                // adds a missing file.
                if (!File.Exists(path)) { missing++; continue; }
                switch (Admit(Project, path))
                {
                    case RtlFileAdmissionResult.Success: added++; break;
                    case RtlFileAdmissionResult.AlreadyExists: existing++; break;
                    default: rejected++; break;
                }
            }

            if (added > 0) Project.IsDirty = true;
            return new RtlFolderImportApplyResult(added, existing, missing, rejected);
        }

        private RtlFileAdmissionResult Admit(RtlProject project, string path)
        {
            // Order sets the result: blank or malformed path, then the project file itself, then
            // file type, then an existing entry.
            if (string.IsNullOrWhiteSpace(path)) return RtlFileAdmissionResult.InvalidPath;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return RtlFileAdmissionResult.InvalidPath;
            }

            RtlProjectFileRole role = RtlProjectFilePolicy.ClassifyFile(full);
            if (role == RtlProjectFileRole.ProjectMetadata) return RtlFileAdmissionResult.ProjectMetadata;
            if (!RtlProjectFilePolicy.IsAdmissibleProjectFile(full)) return RtlFileAdmissionResult.UnsupportedFileType;
            if (FindEntry(project, full) is not null) return RtlFileAdmissionResult.AlreadyExists;

            project.RtlFiles.Add(new RtlProjectFile
            {
                FilePath = ProjectPathPolicy.ToStoredPath(ProjectDirectory, full),
                AddedAt = DateTimeOffset.Now,
                Id = RtlProjectFileMetadata.NewId(),
                IsMissing = !File.Exists(full),
            });
            return RtlFileAdmissionResult.Success;
        }

        /// <summary>Removes one file and saves.</summary>
        internal RemoveFileOutcome RemoveFileAndSave(string path)
        {
            // An unknown path reports NotFound without going through `Mutate`.
            if (Project is null || FindEntry(Project, path) is null) return RemoveFileOutcome.NotFound;
            ProjectMutationResult result = Mutate("Remove file from project", project => RemoveEntry(project, path));
            // Any unsuccessful result, a refused conflict included, reports SaveFailed.
            return result.Succeeded ? RemoveFileOutcome.Removed : RemoveFileOutcome.SaveFailed;
        }

        /// <summary>Removes the files and saves once; one outcome per path.</summary>
        internal (IReadOnlyList<RemoveFileOutcome> Outcomes, ProjectMutationResult Mutation) RemoveFilesAndSave(IReadOnlyList<string> paths, string operation)
        {
            var outcomes = new List<RemoveFileOutcome>();
            ProjectMutationResult mutation = Mutate(operation, project =>
            {
                outcomes.Clear();
                foreach (string path in paths)
                    outcomes.Add(RemoveEntry(project, path) ? RemoveFileOutcome.Removed : RemoveFileOutcome.NotFound);
                return outcomes.Contains(RemoveFileOutcome.Removed);
            });
            // When the save or the change fails, paths the change had removed are reported
            // SaveFailed; NotFound stays as it is.
            if (!mutation.Succeeded)
            {
                for (int i = 0; i < outcomes.Count; i++)
                    if (outcomes[i] == RemoveFileOutcome.Removed) outcomes[i] = RemoveFileOutcome.SaveFailed;
            }
            return (outcomes, mutation);
        }

        /// <summary>Removes, without saving, every entry that is not a supported project file, and returns them.</summary>
        internal List<RtlProjectFile> RemoveUnsupportedEntries()
        {
            if (Project is null) return [];
            // Judged on the stored path as written, not on its resolved form.
            List<RtlProjectFile> removed = Project.RtlFiles.Where(f => !RtlProjectFilePolicy.IsAdmissibleProjectFile(f.FilePath)).ToList();
            if (removed.Count == 0) return removed;
            Project.RtlFiles.RemoveAll(removed.Contains);
            Project.IsDirty = true;
            return removed;
        }

        private bool RemoveEntry(RtlProject project, string path)
        {
            RtlProjectFile? entry = FindEntry(project, path);
            if (entry is null) return false;
            // Removing the top module's file also clears the top module name and path.
            if (IsTopModuleFile(path))
            {
                project.TopModuleName = "";
                project.TopModuleFilePath = "";
            }
            project.RtlFiles.Remove(entry);
            return true;
        }

        /// <summary>Points a (missing) project file at its new location and saves.</summary>
        internal ProjectMutationResult RelocateFileAndSave(string oldPath, string newPath)
        {
            const string operation = "Locate missing file";
            if (Project is null) return NoProject(operation);
            if (FindEntry(Project, oldPath) is null)
                return new ProjectMutationResult(operation, ProjectMutationOutcome.ValidationFailed, Detail: $"'{oldPath}' is not in the project.");
            if (!RtlProjectFilePolicy.IsAdmissibleProjectFile(newPath))
                return new ProjectMutationResult(operation, ProjectMutationOutcome.ValidationFailed,
                    Detail: RtlProjectFilePolicy.GetRejectionReason(newPath) ?? $"'{newPath}' cannot be added to the project.");
            // A new path that is the same file as the old one passes, so an entry can be
            // re-pointed at its own file.
            if (FindEntry(Project, newPath) is not null && !ProjectPathPolicy.AreSameFile(oldPath, newPath))
                return new ProjectMutationResult(operation, ProjectMutationOutcome.ValidationFailed, Detail: $"'{newPath}' is already in the project.");

            return Mutate(operation, project =>
            {
                // The entry exists; it was found above on the same project object.
                RtlProjectFile entry = FindEntry(project, oldPath)!;
                bool wasTop = IsTopModuleFile(oldPath);
                string stored = ProjectPathPolicy.ToStoredPath(ProjectDirectory, Path.GetFullPath(newPath));
                // No change only when the stored path is identical and the file was not missing. A
                // missing file re-located to the same path still has its availability re-checked.
                if (string.Equals(entry.FilePath, stored, StringComparison.Ordinal) && !entry.IsMissing) return false;
                entry.FilePath = stored;
                entry.IsMissing = !File.Exists(newPath);
                // The top module path follows its file.
                if (wasTop) project.TopModuleFilePath = stored;
                return true;
            });
        }

        /// <summary>Moves, without saving, every project path under <paramref name="oldPath"/> to <paramref name="newPath"/>; returns how many changed.</summary>
        internal int RemapFilePaths(string oldPath, string newPath)
        {
            if (Project is null) return 0;
            int count = 0;
            foreach (RtlProjectFile file in Project.RtlFiles)
            {
                // Entries whose path does not resolve, or that `Remap` gives no new path for, keep
                // their stored path.
                if (ResolveFilePath(file) is { } absolute && PathRemapper.Remap(absolute, oldPath, newPath) is { } moved)
                {
                    file.FilePath = ProjectPathPolicy.ToStoredPath(ProjectDirectory, moved);
                    count++;
                }
            }

            // The top module path is moved too but not counted, so the count and the dirty mark
            // reflect member files only.
            if (ProjectPathPolicy.Resolve(ProjectDirectory, Project.TopModuleFilePath).Absolute is { } top
                && PathRemapper.Remap(top, oldPath, newPath) is { } movedTop)
            {
                Project.TopModuleFilePath = ProjectPathPolicy.ToStoredPath(ProjectDirectory, movedTop);
            }

            if (count > 0) Project.IsDirty = true;
            return count;
        }

        /// <summary>Records whether a member is missing from disk; true when that changed.</summary>
        internal bool SetFileAvailability(string path, bool missing)
        {
            // Returns false with no project, for a path not in the project, or when nothing
            // changes. It never marks the project dirty.
            if (Project is null || FindEntry(Project, path) is not { } entry || entry.IsMissing == missing) return false;
            entry.IsMissing = missing;
            return true;
        }

        /// <summary>Re-checks which members are on disk.</summary>
        internal void RefreshFileAvailability()
        {
            foreach (RtlProjectFile file in Project?.RtlFiles ?? [])
            {
                // A stored path that does not resolve counts as missing.
                file.IsMissing = ResolveFilePath(file) is not { } absolute || !File.Exists(absolute);
            }
        }

        // ---- top module, markings, preferences -------------------------------------------

        /// <summary>True when <paramref name="path"/> holds the project's top module.</summary>
        internal bool IsTopModuleFile(string path) =>
            Project is { } project && !string.IsNullOrWhiteSpace(project.TopModuleFilePath)
            && ProjectPathPolicy.AreSameFile(ProjectPathPolicy.Resolve(ProjectDirectory, project.TopModuleFilePath).Absolute, path);

        /// <summary>Sets the top module without saving.</summary>
        internal void SetTopModule(string filePath, string moduleName)
        {
            // With no project open, the call does nothing.
            if (Project is null) return;
            Project.TopModuleName = moduleName;
            Project.TopModuleFilePath = ProjectPathPolicy.ToStoredPath(ProjectDirectory, filePath);
            Project.IsDirty = true;
        }

        /// <summary>Sets the top module and saves; a module declared more than once also pins the chosen declaration.</summary>
        internal ProjectMutationResult SetTopModuleAndSave(string filePath, string moduleName, bool hasDuplicates = false, int? line = null)
        {
            return Mutate("Set top module", project =>
            {
                string stored = ProjectPathPolicy.ToStoredPath(ProjectDirectory, filePath);
                // Compared before assigning, and ordinally, so a change in case alone counts.
                bool changed = !string.Equals(project.TopModuleName, moduleName, StringComparison.Ordinal)
                    || !string.Equals(project.TopModuleFilePath, stored, StringComparison.Ordinal);
                project.TopModuleName = moduleName;
                project.TopModuleFilePath = stored;
                // The definition preference is written only when the module is declared more than
                // once.
                if (hasDuplicates) changed |= SetPreference(project, moduleName, stored, line);
                return changed;
            });
        }

        /// <summary>Marks or unmarks a test file and saves; marking it a test file clears its supported marking.</summary>
        internal ProjectMutationResult SetTestFileMarkingAndSave(string path, bool isTestFile) =>
            MutateEntry("Mark test file", path, entry =>
            {
                // A file is never marked both test and supported; marking it a test file clears
                // the other mark, and that alone counts as a change.
                bool clearsSupport = isTestFile && entry.IsSupportedFile;
                if (entry.IsTestFile == isTestFile && !clearsSupport) return false;
                entry.IsTestFile = isTestFile;
                if (clearsSupport) entry.IsSupportedFile = false;
                return true;
            });

        /// <summary>Marks or unmarks a supported file and saves; marking it supported clears its test marking.</summary>
        internal ProjectMutationResult SetSupportedFileMarkingAndSave(string path, bool isSupported) =>
            MutateEntry("Mark supported file", path, entry =>
            {
                // Likewise, marking a file supported clears its test mark.
                bool clearsTest = isSupported && entry.IsTestFile == true;
                if (entry.IsSupportedFile == isSupported && !clearsTest) return false;
                entry.IsSupportedFile = isSupported;
                if (clearsTest) entry.IsTestFile = false;
                return true;
            });

        /// <summary>Sets how a file is compiled (its own unit or include material) and saves; a file already compiled that way is left unchanged.</summary>
        internal ProjectMutationResult SetCompilationRoleAndSave(string path, RtlCompilationRole role) =>
            MutateEntry("Set compilation role", path, entry =>
            {
                // A path that does not resolve falls back to the stored path. No override is
                // written when the file already gets that role without one.
                string resolved = ResolveFilePath(entry) ?? entry.FilePath;
                if (RtlProjectCompilationUnits.EffectiveRole(entry, resolved, Project) == role) return false;
                entry.CompilationRoleOverride = role;
                return true;
            });

        /// <summary>Designates a module as an IP component (a black box), or clears it, and saves.</summary>
        internal ProjectMutationResult SetIpComponentAndSave(string moduleName, bool designated) =>
            SetIpComponentsAndSave([moduleName], designated);

        /// <summary>Designates or clears several IP components and saves once.</summary>
        internal ProjectMutationResult SetIpComponentsAndSave(IReadOnlyCollection<string> moduleNames, bool designated) =>
            Mutate(designated ? "Designate IP component" : "Clear IP component", project =>
            {
                bool changed = false;
                foreach (string name in moduleNames)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Module names compare ordinally. Clearing removes every copy of the name, and
                    // blank names are skipped.
                    bool present = project.IpComponents.Contains(name, StringComparer.Ordinal);
                    if (designated && !present) { project.IpComponents.Add(name); changed = true; }
                    else if (!designated && present) { project.IpComponents.RemoveAll(n => string.Equals(n, name, StringComparison.Ordinal)); changed = true; }
                }
                return changed;
            });

        /// <summary>Chooses which declaration of a module declared more than once is used, and saves.</summary>
        internal ProjectMutationResult SetModuleDefinitionPreferenceAndSave(string moduleName, string filePath, int? line) =>
            Mutate("Use module definition", project =>
                SetPreference(project, moduleName, ProjectPathPolicy.ToStoredPath(ProjectDirectory, filePath), line));

        private static bool SetPreference(RtlProject project, string moduleName, string storedPath, int? line)
        {
            // One preference per module: it is replaced, not edited. The same file and line leave
            // it unchanged.
            RtlModuleDefinitionPreference? existing = project.ModuleDefinitionPreferences
                .FirstOrDefault(p => string.Equals(p.ModuleName, moduleName, StringComparison.Ordinal));
            if (existing is not null && ProjectPathPolicy.AreSameFile(existing.FilePath, storedPath) && existing.Line == line) return false;
            project.ModuleDefinitionPreferences.RemoveAll(p => string.Equals(p.ModuleName, moduleName, StringComparison.Ordinal));
            project.ModuleDefinitionPreferences.Add(new RtlModuleDefinitionPreference { ModuleName = moduleName, FilePath = storedPath, Line = line });
            return true;
        }

        // ---- helpers ----------------------------------------------------------------------

        private ProjectMutationResult MutateEntry(string operation, string path, Func<RtlProjectFile, bool> change)
        {
            if (Project is null) return NoProject(operation);
            if (FindEntry(Project, path) is null)
                return new ProjectMutationResult(operation, ProjectMutationOutcome.ValidationFailed, Detail: $"'{path}' is not in the project.");
            // The entry is looked up again on the project `Mutate` passes in; its existence was
            // checked just above.
            return Mutate(operation, project => change(FindEntry(project, path)!));
        }

        private RtlProjectFile? FindEntry(RtlProject project, string path)
        {
            foreach (RtlProjectFile file in project.RtlFiles)
            {
                // An entry matches by resolved file or by the exact stored string, so callers may
                // pass either form.
                if (ProjectPathPolicy.AreSameFile(ResolveFilePath(file), path)
                    || string.Equals(file.FilePath, path, StringComparison.Ordinal))
                    return file;
            }
            return null;
        }

        private static ProjectMutationResult NoProject(string operation) =>
            new(operation, ProjectMutationOutcome.ValidationFailed, Detail: "No project is open.");

        private IReadOnlyList<ProjectDifference> DifferencesFromDisk(RtlProject project, string path)
        {
            // When the file on disk cannot be read, no differences are listed and the prompt is
            // still asked.
            try { return ProjectComparison.Compare(project, _persistence.Load(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { return []; }
        }

        private static string Describe(ProjectFileChange change) => change switch
        {
            ProjectFileChange.Deleted => "deleted",
            ProjectFileChange.AppearedExternally => "created",
            ProjectFileChange.Unreadable => "made unreadable",
            _ => "changed",
        };

        /// <summary>Rewrites each stored path that resolves into its canonical stored form; returns how many changed.</summary>
        private static int CanonicalizeStoredPaths(RtlProject project)
        {
            string? directory = Path.GetDirectoryName(project.ProjectFilePath);
            int count = 0;
            foreach (RtlProjectFile file in project.RtlFiles)
            {
                ProjectPathResolution resolution = ProjectPathPolicy.Resolve(directory, file.FilePath);
                // Paths that are not usable are left as stored. The ordinal comparison counts a
                // rewrite that changes case only.
                if (!resolution.IsUsable) continue;
                string canonical = ProjectPathPolicy.ToStoredPath(directory, resolution.Absolute!);
                if (string.Equals(canonical, file.FilePath, StringComparison.Ordinal)) continue;
                file.FilePath = canonical;
                count++;
            }
            return count;
        }

        /// <summary>Re-stores every project-relative path against a new project folder.</summary>
        private static void Rebase(RtlProject project, string oldDirectory, string newDirectory)
        {
            // Only project-relative paths are re-stored against the new folder; every other kind
            // is kept verbatim.
            string Move(string stored)
            {
                ProjectPathResolution resolution = ProjectPathPolicy.Resolve(oldDirectory, stored);
                return resolution.Kind == ProjectPathKind.ProjectRelative
                    ? ProjectPathPolicy.ToStoredPath(newDirectory, resolution.Absolute!)
                    : stored;
            }

            foreach (RtlProjectFile file in project.RtlFiles) file.FilePath = Move(file.FilePath);
            for (int i = 0; i < project.ConstraintsFiles.Count; i++) project.ConstraintsFiles[i] = Move(project.ConstraintsFiles[i]);
            foreach (RtlModuleDefinitionPreference preference in project.ModuleDefinitionPreferences) preference.FilePath = Move(preference.FilePath);
            if (!string.IsNullOrWhiteSpace(project.TopModuleFilePath)) project.TopModuleFilePath = Move(project.TopModuleFilePath);
            for (int i = 0; i < project.IncludeDirectories.Count; i++)
            {
                ProjectPathResolution resolution = ProjectIncludeDirectoryService.ResolveEntry(oldDirectory, project.IncludeDirectories[i]);
                // Include directories also re-store external relative entries. Resolved against
                // the new folder, such a path would otherwise point to a different place.
                if (resolution.Kind is ProjectPathKind.ProjectRelative or ProjectPathKind.ExternalRelative && resolution.Absolute is { } absolute)
                    project.IncludeDirectories[i] = ProjectIncludeDirectoryService.ToStoredPath(newDirectory, absolute);
            }
        }
    }
}

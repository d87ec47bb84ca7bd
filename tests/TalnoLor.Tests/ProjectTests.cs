/*
 * Drives the project layer, through RtlProjectService and the static analysis helpers, against
 * real files in a temporary folder that each test gets for itself. The service writes each change
 * to disk as part of the call, and tests reload with RtlProjectFileStore to check what was saved:
 * project-relative paths, schema migration, conflict detection and rollback after a failed save.
 * ThreeFileProject builds a small design in which top instantiates sub twice plus an undeclared
 * module, with a testbench above top, and several checks run the hierarchy, elaboration, scope and
 * descriptor passes over it. Other facts cover file-list and folder import, Tcl export, path
 * policy, cancelling the project check and the hierarchy search.
 */
using System.IO;
using TalnoLor.Analysis;
using TalnoLor.AppServices;
using TalnoLor.Files;
using TalnoLor.Import;
using TalnoLor.Project;
using TalnoLor.ProjectExport;
using TalnoLor.ProjectImport;
using TalnoLor.WorkspaceCache;

namespace TalnoLor.Tests;

public sealed class ProjectTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own folder, since xUnit creates the class anew
    /// for every test and calls Dispose afterwards.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rtlproj-" + Guid.NewGuid().ToString("N"));
    private readonly string _projectDir;

    public ProjectTests()
    {
        // The project sits one level below _root, which leaves room for siblings such as the Save
        // As target and include folders outside the project.
        _projectDir = Path.Combine(_root, "proj");
        Directory.CreateDirectory(Path.Combine(_projectDir, "rtl"));
    }

    public void Dispose()
    {
        // Cleanup swallows IOException so that a locked file cannot fail the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Writes the text under the project folder, creating parent folders first, and returns the
    /// full path.
    /// </summary>
    private string WriteFile(string relative, string text)
    {
        string path = Path.Combine(_projectDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private RtlProjectService NewService(out string projectFile)
    {
        projectFile = Path.Combine(_projectDir, "demo.rtlstation");
        // Constructed with null persistence; files are still written, as the later loads of
        // projectFile show.
        var service = new RtlProjectService(null);
        // Creates the project file on disk, so tests can reload it straight away.
        service.NewProject(projectFile, "demo");
        return service;
    }

    [Fact]
    public void SavedAndLoadedProjectKeepsFilesProjectRelative()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        RtlProjectService service = NewService(out string projectFile);

        // top is given twice and a .txt once; one result comes back for each input, in the same
        // order.
        var (results, mutation) = service.AddFilesAndSave([top, top, Path.Combine(_projectDir, "notes.txt")], "Add files");
        var reopened = new RtlProjectService(null);
        // A second service reopens the saved file, so only what reached disk is checked.
        ProjectLoadResult load = reopened.OpenProjectChecked(projectFile, out ProjectPathMigrationReport migration);

        Assert.True(mutation.Succeeded);
        Assert.Equal([RtlFileAdmissionResult.Success, RtlFileAdmissionResult.AlreadyExists, RtlFileAdmissionResult.UnsupportedFileType], results);
        Assert.True(load.Succeeded);
        // The stored path is already relative, so no migration is reported.
        Assert.False(migration.AnyChange);
        RtlProjectFile stored = Assert.Single(reopened.Project!.RtlFiles);
        Assert.Equal("rtl/top.v", stored.FilePath);
        Assert.False(stored.IsMissing);
        Assert.Equal(Path.GetFullPath(top), reopened.ResolveFilePath(stored));
        string json = File.ReadAllText(projectFile);
        // Neither the absolute project folder nor a key for the project file path is written.
        Assert.DoesNotContain(_projectDir, json);
        Assert.DoesNotContain("projectFilePath", json, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void OpeningRejectsDamagedAndNewerProjectsAndKeepsTheOpenOne()
    {
        RtlProjectService service = NewService(out string projectFile);
        // Malformed JSON.
        string damaged = Path.Combine(_projectDir, "bad.rtlstation");
        File.WriteAllText(damaged, "{ not json");
        // A schema version higher than this code reads.
        string newer = Path.Combine(_projectDir, "newer.rtlstation");
        File.WriteAllText(newer, "{\"schemaVersion\": 9}");

        Assert.Equal(ProjectLoadStatus.Corrupt, service.OpenProjectChecked(damaged, out _).Status);
        Assert.Equal(ProjectLoadStatus.NewerSchema, service.OpenProjectChecked(newer, out _).Status);
        Assert.Equal(ProjectLoadStatus.NotFound, service.OpenProjectChecked(Path.Combine(_projectDir, "none.rtlstation"), out _).Status);
        Assert.Equal(ProjectLoadStatus.UnsupportedExtension, service.OpenProjectChecked(Path.Combine(_projectDir, "x.v"), out _).Status);
        // Each failed open leaves the project that was already open in place.
        Assert.Equal(Path.GetFullPath(projectFile), service.ProjectFilePath);
    }

    [Fact]
    public void OpeningAnOldProjectCanonicalizesItsPathsAndSavesThem()
    {
        string a = WriteFile("rtl/a.v", "module a; endmodule\n");
        string projectFile = Path.Combine(_projectDir, "old.rtlstation");
        // A schema 1 file with one absolute path inside the project and one relative path that
        // leaves it.
        File.WriteAllText(projectFile,
            "{\"schemaVersion\":1,\"rtlFiles\":[{\"filePath\":\"" + a.Replace("\\", "\\\\") + "\"},{\"filePath\":\"../elsewhere/b.v\"}]}");
        var service = new RtlProjectService(null);

        ProjectLoadResult load = service.OpenProjectChecked(projectFile, out ProjectPathMigrationReport migration);
        RtlProject saved = RtlProjectFileStore.Load(projectFile);

        Assert.True(load.Succeeded);
        // Only the absolute entry is rewritten, which gives a count of 1, and the result is saved.
        Assert.Equal(1, migration.Count);
        Assert.True(migration.PersistResult!.Succeeded);
        // The absolute path becomes rtl/a.v, and the relative path outside the project is stored
        // unchanged.
        Assert.Equal(["rtl/a.v", "../elsewhere/b.v"], saved.RtlFiles.Select(f => f.FilePath));
        // Saving raises the schema to 2 and gives every file entry an id.
        Assert.Equal(2, saved.SchemaVersion);
        Assert.All(saved.RtlFiles, f => Assert.False(string.IsNullOrEmpty(f.Id)));
        // ../elsewhere/b.v was never created, so it loads as missing.
        Assert.True(service.Project!.RtlFiles[1].IsMissing);
    }

    [Fact]
    public void ChangeIsRefusedWhenTheProjectFileChangedOnDiskUntilThePromptChoosesOverwrite()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        RtlProjectService service = NewService(out string projectFile);
        // Another writer changes the project file without going through the service.
        var outside = RtlProjectFileStore.Load(projectFile);
        outside.TopModuleName = "other";
        RtlProjectFileStore.Save(outside, projectFile);

        // Without a prompt, the change is refused as an external conflict.
        ProjectMutationResult refused = service.SetTopModuleAndSave(top, "top");
        var prompt = new RecordingPrompt(ProjectConflictChoice.Overwrite);
        // With a prompt, the service passes the kind of change and a field-by-field diff, then
        // overwrites because the prompt chose to.
        ProjectMutationResult overwritten = service.Mutate("Set top module", p => { p.TopModuleName = "top"; return true; }, prompt);

        Assert.Equal(ProjectMutationOutcome.ExternalConflict, refused.Outcome);
        Assert.Equal("other", prompt.Differences!.Single(d => d.Field == "Top module").Theirs);
        Assert.Equal(ProjectFileChange.ModifiedExternally, prompt.Change);
        Assert.True(overwritten.Succeeded);
        Assert.Equal("top", RtlProjectFileStore.Load(projectFile).TopModuleName);
    }

    /// <summary>
    /// Records what the service passes to Ask and always answers with the choice it was given.
    /// </summary>
    private sealed class RecordingPrompt(ProjectConflictChoice choice) : IProjectConflictPrompt
    {
        public ProjectFileChange Change { get; private set; }
        public IReadOnlyList<ProjectDifference>? Differences { get; private set; }

        public ProjectConflictChoice Ask(string projectPath, ProjectFileChange change, IReadOnlyList<ProjectDifference> differences)
        {
            Change = change;
            Differences = differences;
            return choice;
        }
    }

    [Fact]
    public void FailedSaveRollsTheChangeBack()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        var persistence = new FailingPersistence();
        var service = new RtlProjectService(persistence);
        service.NewProject(Path.Combine(_projectDir, "demo.rtlstation"), "demo");
        // Fail is set only after NewProject, so the first save succeeds and the project file
        // exists.
        persistence.Fail = true;

        // The save throws IOException; the service returns a failed result and undoes the add in
        // memory.
        var (_, mutation) = service.AddFilesAndSave([top], "Add files");

        Assert.Equal(ProjectMutationOutcome.PersistenceFailed, mutation.Outcome);
        Assert.True(mutation.RolledBack);
        Assert.Empty(service.Project!.RtlFiles);
    }

    /// <summary>
    /// Delegates to the file store and the fingerprint service, and throws from Save while Fail is
    /// true.
    /// </summary>
    private sealed class FailingPersistence : IProjectPersistence
    {
        public bool Fail { get; set; }
        public void Save(RtlProject project, string projectFilePath)
        {
            if (Fail) throw new IOException("disk full");
            RtlProjectFileStore.Save(project, projectFilePath);
        }
        public RtlProject Load(string projectFilePath) => RtlProjectFileStore.Load(projectFilePath);
        public ProjectFileFingerprint Fingerprint(string projectFilePath) => ProjectFingerprintService.Capture(projectFilePath);
    }

    [Fact]
    public void MarkingsTopModuleRemovalAndRelocationAreSaved()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        string sub = WriteFile("rtl/sub.v", "module sub; endmodule\n");
        RtlProjectService service = NewService(out string projectFile);
        service.AddFilesAndSave([top, sub], "Add files");

        // Setting the test marking after the supported marking leaves the file marked as test
        // only, as the saved entry shows.
        service.SetSupportedFileMarkingAndSave(sub, true);
        ProjectMutationResult test = service.SetTestFileMarkingAndSave(sub, true);
        // Setting the same marking a second time succeeds without writing to disk.
        ProjectMutationResult again = service.SetTestFileMarkingAndSave(sub, true);
        service.SetTopModuleAndSave(top, "top");
        service.SetIpComponentAndSave("vendor_ip", true);
        string moved = Path.Combine(_projectDir, "src", "top.v");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        // Moving the file on disk makes its entry missing once availability is refreshed.
        File.Move(top, moved);
        service.RefreshFileAvailability();
        bool missingBefore = service.Project!.RtlFiles[0].IsMissing;
        // Relocation points the entry at the moved file, and the removal that follows drops the
        // entry.
        ProjectMutationResult relocated = service.RelocateFileAndSave(top, moved);
        RemoveFileOutcome removed = service.RemoveFileAndSave(moved);
        RtlProject saved = RtlProjectFileStore.Load(projectFile);

        Assert.True(test.DiskChanged);
        Assert.Equal(ProjectMutationOutcome.SuccessNoDiskChange, again.Outcome);
        Assert.True(missingBefore);
        Assert.True(relocated.Succeeded);
        Assert.Equal(RemoveFileOutcome.Removed, removed);
        RtlProjectFile left = Assert.Single(saved.RtlFiles);
        Assert.Equal("rtl/sub.v", left.FilePath);
        Assert.True(left.IsTestFile);
        Assert.False(left.IsSupportedFile);
        // After top's file is relocated and removed, TopModuleName is empty.
        Assert.Equal("", saved.TopModuleName);
        Assert.Equal(["vendor_ip"], saved.IpComponents);
        // A second removal finds nothing to remove.
        Assert.Equal(RemoveFileOutcome.NotFound, service.RemoveFileAndSave(moved));
    }

    [Fact]
    public void DeletedMemberIsMissingAndRecreatedOneIsPresentAgain()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([top], "Add files");

        // As the window's file-watch handler calls it: true on Deleted/Renamed, false on Recreated.
        Assert.True(service.SetFileAvailability(top, true));
        Assert.True(service.Project!.RtlFiles[0].IsMissing);
        // Returns true again as it sets the missing flag back to false.
        Assert.True(service.SetFileAvailability(top, false));
        Assert.False(service.Project.RtlFiles[0].IsMissing);
    }

    [Fact]
    public void SaveAsRebasesProjectRelativePaths()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([top], "Add files");
        // One folder above the project, so stored paths gain the proj/ prefix.
        string elsewhere = Path.Combine(_root, "demo.rtlstation");

        Assert.True(service.SaveProjectAs(elsewhere).Succeeded);

        Assert.Equal("proj/rtl/top.v", RtlProjectFileStore.Load(elsewhere).RtlFiles[0].FilePath);
        // In memory, the entry still resolves to the same file.
        Assert.Equal(Path.GetFullPath(top), service.ResolveFilePath(service.Project!.RtlFiles[0]));
    }

    [Fact]
    public void FileListIsPlannedLineByLineAgainstTheProject()
    {
        string a = WriteFile("rtl/a.v", "module a; endmodule\n");
        WriteFile("rtl/b.sv", "module b; endmodule\n");
        // The lines are: a comment, an +incdir+ option, a file already in the project, a new file
        // with a trailing # comment, a repeat of that file, a missing file and an unsupported
        // type.
        string list = WriteFile("sources.f",
            "// sources\n+incdir+rtl\nrtl/a.v\nrtl/b.sv # main\nrtl/b.sv\nrtl/gone.v\ndoc/readme.txt\n");

        // The set of full paths already in the project decides which entries get AlreadyInProject.
        ProjectFileListPlan plan = ProjectFileListPlanner.Plan(list, File.ReadAllText(list), new HashSet<string> { Path.GetFullPath(a) });
        // Only the one new path is admitted, with one Success result.
        ProjectFileListResult result = ProjectFileListResult.Build(plan, plan.NewPaths, [RtlFileAdmissionResult.Success]);

        Assert.True(ProjectImportSources.IsImportSource(list));
        // The comment and option lines produce no entries, which leaves five.
        Assert.Equal(
            [ProjectFileListStatus.AlreadyInProject, ProjectFileListStatus.New, ProjectFileListStatus.Repeated, ProjectFileListStatus.Missing, ProjectFileListStatus.Unsupported],
            plan.Entries.Select(e => e.Status));
        Assert.Equal(4, plan.Entries[1].Line);
        Assert.True(result.HasProblems);
        // The missing entry and the unsupported entry give one detail line each.
        Assert.Equal(2, result.DetailLines.Count);
        Assert.StartsWith("Add files from list 'sources.f': 1 file(s) added, 1 already in project", result.ConsoleLine);
    }

    [Fact]
    public void OnePickedFileListPassesTheAddFilesCheckAndIsInTheDialogFilter()
    {
        string list = Path.Combine(_projectDir, "design.f");

        // A .f list picked in the add-files dialog gets no rejection reason.
        Assert.Null(RtlProjectFilePolicy.GetRejectionReason(list));
        Assert.True(ProjectImportSources.IsImportSource(list));
        // The filter is split on both | and ; to get the single patterns.
        string[] patterns = FileTypeCatalog.BuildProjectAddFilesFilter().Split('|', ';');
        Assert.Contains("*.f", patterns);
        Assert.Contains("*.vc", patterns);
    }

    [Fact]
    public void FolderScanListsProjectFilesAndMarksMembers()
    {
        string a = WriteFile("rtl/a.v", "module a; endmodule\n");
        WriteFile("rtl/deep/c.vhd", "entity c is end;\n");
        WriteFile("rtl/readme.txt", "x");
        var reports = new List<FolderImportProgress>();

        // Membership is checked against normalized paths without regard to case.
        FolderImportResult result = FolderDiscoveryService.Discover(Path.Combine(_projectDir, "rtl"),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { RtlProjectFilePolicy.NormalizePath(a) },
            new SyncProgress(reports.Add), CancellationToken.None);
        // A missing root folder gives RootFailed, and progress may be null.
        FolderImportResult missing = FolderDiscoveryService.Discover(Path.Combine(_projectDir, "nope"), new HashSet<string>(), null, CancellationToken.None);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // Only HDL files become candidates, with paths relative to the scanned folder.
        Assert.Equal(["a.v", Path.Combine("deep", "c.vhd")], result.Candidates.Select(c => c.RelativePath));
        Assert.Equal([true, false], result.Candidates.Select(c => c.AlreadyInProject));
        // rtl and rtl/deep are scanned, and each folder gives one progress report.
        Assert.Equal(2, result.DirectoriesScanned);
        Assert.Equal(2, reports.Count);
        Assert.True(missing.RootFailed);
        // A token cancelled beforehand gives WasCanceled in the result rather than an exception.
        Assert.True(FolderDiscoveryService.Discover(_projectDir, new HashSet<string>(), null, cancelled.Token).WasCanceled);
    }

    /// <summary>
    /// Reports on the caller's thread, so every report is in the list when Discover returns;
    /// Progress&lt;T&gt; would post them instead.
    /// </summary>
    private sealed class SyncProgress(Action<FolderImportProgress> report) : IProgress<FolderImportProgress>
    {
        public void Report(FolderImportProgress value) => report(value);
    }

    [Fact]
    public void TclExportJoinsProjectSourcesOntoTheProjectFolder()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        // Outside the project folder, with brackets in its folder name.
        string external = Path.Combine(_root, "ip [x]", "ip.v");

        string tcl = ProjectTclExporter.Build("demo", "top", _projectDir, [top, external]);

        Assert.Equal("demo_sources.tcl", ProjectTclExporter.SuggestedFileName("demo"));
        Assert.Contains("set rtlstation_top \"top\"", tcl);
        // Files under the project folder are joined onto the project-dir variable.
        Assert.Contains("[file join $rtlstation_project_dir \"rtl/top.v\"]", tcl);
        // Brackets are escaped because Tcl treats them as command substitution inside double
        // quotes.
        Assert.Contains("ip \\[x\\]/ip.v\"", tcl);
        // The project folder is written with forward slashes.
        Assert.Contains("set rtlstation_project_dir \"" + _projectDir.Replace('\\', '/') + "\"", tcl);
    }

    [Fact]
    public void UnknownFileKeysSurviveAndRetiredKeysAreDropped()
    {
        string projectFile = Path.Combine(_projectDir, "old.rtlstation");
        // An old file with an unknown per-file key, a retired key and a null list.
        File.WriteAllText(projectFile,
            "{\"schemaVersion\":1,\"rtlFiles\":[{\"filePath\":\"a.v\",\"isProjectRelated\":true,\"vendorTag\":7}],\"includeDirectories\":null}");

        RtlProject loaded = RtlProjectFileStore.Load(projectFile);
        RtlProjectFileStore.Save(loaded, projectFile);
        string json = File.ReadAllText(projectFile);

        // A null list loads as empty.
        Assert.Empty(loaded.IncludeDirectories);
        // The unknown key survives a load and save round trip, while the retired key is dropped.
        Assert.Contains("\"vendorTag\": 7", json);
        Assert.DoesNotContain("isProjectRelated", json);
    }

    [Fact]
    public void RelativePathLeavingTheProjectIsBlockedButAbsoluteIsAnExternalReference()
    {
        string outside = Path.Combine(_root, "shared", "x.v");

        // A relative path that climbs out of the project is blocked and gets no absolute path.
        Assert.Equal(ProjectPathKind.EscapesProjectRoot, ProjectPathPolicy.Resolve(_projectDir, "../shared/x.v").Kind);
        Assert.Null(ProjectPathPolicy.Resolve(_projectDir, "../shared/x.v").Absolute);
        Assert.Equal(ProjectPathKind.ExternalAbsolute, ProjectPathPolicy.Resolve(_projectDir, outside).Kind);
        Assert.Equal(ProjectPathKind.Invalid, ProjectPathPolicy.Resolve(_projectDir, "  ").Kind);
        // An absolute path outside the project is stored as its full absolute path.
        Assert.Equal(Path.GetFullPath(outside), ProjectPathPolicy.ToStoredPath(_projectDir, outside));
    }

    [Fact]
    public void IncludeDirectoryOutsideTheProjectRootIsStoredRelativeAndResolvesAsExternal()
    {
        string sibling = Path.Combine(_root, "common", "inc");
        Directory.CreateDirectory(sibling);

        // Unlike file paths, an include directory outside the root is stored relative, here
        // ../common/inc with the platform separator.
        string stored = ProjectIncludeDirectoryService.ToStoredPath(_projectDir, sibling);
        ProjectIncludeDirectory described = Assert.Single(ProjectIncludeDirectoryService.Describe([stored], _projectDir));

        Assert.Equal(Path.Combine("..", "common", "inc"), stored);
        Assert.Equal(ProjectPathKind.ExternalRelative, described.Kind);
        Assert.True(described.Exists);
        Assert.True(ProjectPathPolicy.AreSameFile(sibling, described.AbsolutePath));
        // Adding is allowed while the list does not hold the folder; once it is stored, a message
        // is returned.
        Assert.Null(ProjectIncludeDirectoryService.ValidateForAdd(sibling, _projectDir, []));
        Assert.NotNull(ProjectIncludeDirectoryService.ValidateForAdd(sibling, _projectDir, [stored]));
    }

    [Fact]
    public void CancellingTheProjectCheckCancelsItsTokenAndANewCheckSupersedesIt()
    {
        var coordinator = new AnalysisCoordinator();
        var project = new RtlProject();

        using AnalysisRequest first = coordinator.BeginProjectRequest(project);
        // Cancelling signals the first request's token but keeps the project marked as running
        // until a request completes.
        coordinator.CancelProjectRequest();
        bool stillRunning = coordinator.IsProjectRunning;
        using AnalysisRequest second = coordinator.BeginProjectRequest(project);
        // Completing the superseded first request leaves the second one running, with one active
        // operation.
        coordinator.CompleteProjectRequest(first.RequestId);

        Assert.True(first.CancellationToken.IsCancellationRequested);
        Assert.True(stillRunning);
        Assert.False(second.CancellationToken.IsCancellationRequested);
        Assert.False(coordinator.IsProjectRequestCurrent(first.RequestId, project));
        Assert.True(coordinator.IsProjectRequestCurrent(second.RequestId, project));
        Assert.Equal(1, coordinator.ActiveOperationCount);
        // Only completing the current request ends the run.
        coordinator.CompleteProjectRequest(second.RequestId);
        Assert.False(coordinator.IsProjectRunning);
        Assert.Equal(0, coordinator.ActiveOperationCount);
    }

    [Fact]
    public void HierarchyRowStateCombinesIdentityAmbiguityAndIpNesting()
    {
        // Two definitions of fifo, an explicit choice between them, and an enclosing IP component.
        var pinned = new RtlProjectHierarchyNode
        {
            ModuleName = "fifo",
            EnclosingIpComponent = "vendor_ip",
            AllDefinitions = [new RtlProjectModuleDefinition { Name = "fifo" }, new RtlProjectModuleDefinition { Name = "fifo" }],
            SelectionWasExplicit = true,
        };
        var missing = new RtlProjectHierarchyNode { FilePath = "rtl/gone.v", IsMissingFile = true, IsTestFile = true };

        // The state is a flags value made of an identity part plus modifier flags.
        ProjectRowState state = ProjectRowStateResolver.Resolve(pinned, isTopModule: false);
        ProjectRowState missingState = ProjectRowStateResolver.Resolve(missing, isTopModule: false);

        Assert.Equal(ProjectRowState.Normal, ProjectRowStateResolver.IdentityOf(state));
        Assert.True(state.HasFlag(ProjectRowState.DuplicateDefinition | ProjectRowState.PinnedDefinition | ProjectRowState.InsideIpComponent));
        // The duplicate definition makes the row a warning.
        Assert.Equal(ProjectRowSeverity.Warning, ProjectRowStateResolver.SeverityOf(state));
        Assert.Equal(ProjectRowState.Missing, ProjectRowStateResolver.IdentityOf(missingState));
        // A missing file has the Missing identity and is an error.
        Assert.Equal(ProjectRowSeverity.Error, ProjectRowStateResolver.SeverityOf(missingState));
        // The IP component node itself is not flagged as inside an IP component, even though
        // EnclosingIpComponent names it.
        Assert.False(ProjectRowStateResolver.Resolve(new RtlProjectHierarchyNode { ModuleName = "vendor_ip", EnclosingIpComponent = "vendor_ip", IsIpComponent = true }, false)
            .HasFlag(ProjectRowState.InsideIpComponent));
    }

    [Fact]
    public void ProjectWarningsCountOnlyProjectRulesByKind()
    {
        // Local factory in which only the rule id, title and severity vary; file, position and
        // message are fixed.
        HdlSyntaxError Diag(string? rule, string? title, HdlDiagnosticSeverity severity) =>
            new("top.v", RtlLanguage.Verilog, 1, 1, "m", severity) { RuleId = rule, RuleTitle = title };

        RtlProjectWarningSummary summary = RtlProjectWarningClassifier.Classify(
        [
            Diag("PROJ0003", "Unresolved module instance", HdlDiagnosticSeverity.Warning),
            Diag("PROJ0003", "Unresolved module instance", HdlDiagnosticSeverity.Warning),
            Diag("PROJ0002", "Duplicate module definition", HdlDiagnosticSeverity.Warning),
            Diag("PROJ0036", "File has no reachable module", HdlDiagnosticSeverity.Info),
            Diag("V1364_0001", "Syntax", HdlDiagnosticSeverity.Error),
        ]);

        // Only PROJ rules at Warning severity count: the PROJ0036 info and the V1364 error are
        // left out, and repeats of one rule are counted together.
        Assert.Equal(["Unresolved module instance (PROJ0003): 2", "Duplicate module definition (PROJ0002): 1"], summary.Warnings);
        // The header carries the total, 2 + 1 = 3, and each entry is prefixed with '- '.
        Assert.Equal(["Project Warnings (3)", "- Unresolved module instance (PROJ0003): 2", "- Duplicate module definition (PROJ0002): 1"],
            RtlProjectWarningConsoleFormatter.Format(summary));
        Assert.False(RtlProjectWarningClassifier.Classify([]).HasWarnings);
    }

    [Fact]
    public void HierarchySearchKeepsTheAncestorsOfEveryMatchVisible()
    {
        var leaf = new RtlProjectHierarchyNode { ModuleName = "fifo", InstanceName = "u_rx_fifo", FilePath = "rtl/fifo.v" };
        var mid = new RtlProjectHierarchyNode { ModuleName = "uart", InstanceName = "u_uart", FilePath = "rtl/uart.v", Children = { leaf } };
        var other = new RtlProjectHierarchyNode { ModuleName = "timer", InstanceName = "u_timer", FilePath = "rtl/timer.v" };
        var top = new RtlProjectHierarchyNode { ModuleName = "top", FilePath = "rtl/top.v", Children = { mid, other } };

        // RX matches u_rx_fifo without regard to case; its ancestors stay visible, and the
        // unrelated timer is left out.
        HashSet<RtlProjectHierarchyNode> visible = ProjectHierarchySearch.CollectVisible([top], "RX");

        Assert.Equal(new HashSet<RtlProjectHierarchyNode> { top, mid, leaf }, visible);
        // fifo.v matches the file name part of rtl/fifo.v.
        Assert.Equal(ProjectSearchMatchKind.FileName, ProjectHierarchySearch.MatchKind(leaf, "fifo.v"));
        // Whole-word matching rejects rx because it is only part of u_rx_fifo.
        Assert.Equal(ProjectSearchMatchKind.None, ProjectHierarchySearch.MatchKind(leaf, "rx", wholeWord: true));
        Assert.Equal(ProjectSearchMatchKind.Instance, ProjectHierarchySearch.MatchKind(leaf, "u_rx_fifo", wholeWord: true));
        Assert.Equal("  - module + file name match", ProjectHierarchySearch.MatchSuffix(ProjectSearchMatchKind.Module | ProjectSearchMatchKind.FileName));
    }

    [Fact]
    public void RecentProjectsListSkipsBlanksAndRepeatsAndStopsAtTheLimit()
    {
        string a = Path.Combine(_projectDir, "a.rtlstation");
        string b = Path.Combine(_root, "other", "b.rtlstation");

        // The blank entry and the repeat are skipped, and the limit of 2 stops the list before c.
        IReadOnlyList<RecentProjectEntry> entries = RecentProjectsModel.Build(["", a, a, b, Path.Combine(_root, "c.rtlstation")], 2);

        // Names are taken from the project file name without its extension.
        Assert.Equal(["a", "b"], entries.Select(e => e.ProjectName));
        Assert.Equal(Path.GetFullPath(_projectDir), entries[0].Directory);
        Assert.Contains(Path.GetFullPath(b), RecentProjectsModel.DescribeForTooltip(entries[1]));
    }

    [Fact]
    public void ReloadDiffNamesEveryChangedFieldAndPathsCompareBySpelling()
    {
        // Builds a project whose top module is top and whose files are the given paths, in order.
        RtlProject Make(params string[] files)
        {
            var project = new RtlProject { TopModuleName = "top" };
            foreach (string file in files) project.RtlFiles.Add(new RtlProjectFile { FilePath = file });
            return project;
        }

        RtlProject mine = Make("rtl/a.v", "rtl/b.v");
        // The same two files in reverse order, one spelled with upper case and a backslash; only
        // the order is reported, so the spelling does not count as a file change.
        RtlProject reordered = Make("rtl/b.v", "RTL\\A.v");
        // b.v is replaced by c.v, and the top module changes.
        RtlProject changed = Make("rtl/a.v", "rtl/c.v");
        changed.TopModuleName = "other";

        IReadOnlyList<ProjectDifference> order = ProjectComparison.Compare(mine, reordered);
        IReadOnlyList<ProjectDifference> diff = ProjectComparison.Compare(mine, changed);

        Assert.Equal(["Source order"], order.Select(d => d.Field));
        Assert.Equal(["Top module", "Project files", "File metadata"], diff.Select(d => d.Field));
        // The summary counts the differences and lists their fields.
        Assert.Equal("3 differences: Top module, Project files, File metadata.", ProjectComparison.Summarize(diff));
        // The same files in the same order compare as equivalent.
        Assert.True(ProjectComparison.AreEquivalent(mine, Make("rtl/a.v", "rtl/b.v")));
    }

    [Fact]
    public void SavingAProjectThatListsAnIncludeDirectoryUnderTwoSpellingsVerifies()
    {
        RtlProjectService service = NewService(out _);
        // The same folder under two spellings, with and without a trailing slash.
        service.Project!.IncludeDirectories.AddRange(["inc", "inc/"]);

        // The save succeeds with both spellings present.
        ProjectMutationResult saved = service.SaveProject();

        Assert.True(saved.Succeeded);
    }
    // A three-file project: the top instantiates "sub" twice (one with a WIDTH override) and a module nobody declares.
    private RtlProjectService ThreeFileProject()
    {
        string top = WriteFile("rtl/top.v",
            "module top(input clk, output [7:0] a, output [3:0] b);\n" +
            "  sub #(.WIDTH(8)) u_wide(.clk(clk), .q(a));\n" +
            "  sub u_narrow(.clk(clk), .q(b));\n" +
            "  missing_block u_missing(.clk(clk));\n" +
            "endmodule\n");
        // sub's q is WIDTH bits wide, and WIDTH defaults to 4.
        string sub = WriteFile("rtl/sub.v",
            "module sub #(parameter WIDTH = 4)(input clk, output reg [WIDTH-1:0] q);\n" +
            "  always @(posedge clk) q <= q + 1'b1;\n" +
            "endmodule\n");
        // The testbench instantiates top as dut.
        string tb = WriteFile("rtl/tb_top.v", "module tb_top; reg clk; wire [7:0] a; wire [3:0] b; top dut(.clk(clk), .a(a), .b(b)); endmodule\n");
        RtlProjectService service = NewService(out _);
        Assert.True(service.AddFilesAndSave([top, sub, tb], "Add files").Mutation.Succeeded);
        // The top module is set explicitly to top, not to the testbench.
        Assert.True(service.SetTopModuleAndSave(top, "top").Succeeded);
        return service;
    }

    [Fact]
    public void ProjectCheckGivesHierarchyFromTopAndUnresolvedModule()
    {
        RtlProjectService service = ThreeFileProject();

        // Runs the whole check, which returns the hierarchy, the diagnostics and the elaboration.
        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!);

        RtlProjectHierarchyNode root = Assert.IsType<RtlProjectHierarchyNode>(result.Hierarchy);
        Assert.Equal("top", root.ModuleName);
        // Children keep the source order of their instances.
        Assert.Equal(["u_wide", "u_narrow", "u_missing"], root.Children.Select(c => c.InstanceName));
        Assert.Equal(["sub", "sub", "missing_block"], root.Children.Select(c => c.ModuleName));
        Assert.True(root.Children[2].IsUnresolved);
        HdlSyntaxError unresolved = Assert.Single(result.Diagnostics, d => d.Message.Contains("'missing_block'", StringComparison.Ordinal));
        Assert.Equal(Path.GetFullPath(Path.Combine(_projectDir, "rtl", "top.v")), Path.GetFullPath(unresolved.FilePath));
        Assert.Equal(4, unresolved.Line);
        // Elaboration paths start at tb_top, above the chosen top: u_wide gets WIDTH 8 and an
        // 8-bit q, while u_narrow keeps 4 and a 4-bit q.
        var widths = result.Elaboration.Instances
            .Where(i => i.Instance.InstanceType == "sub")
            .ToDictionary(i => i.InstancePath, i => (i.ParameterValues["WIDTH"], i.Ports.Single(p => p.Name == "q").Width));
        Assert.Equal((8L, 8L), widths["tb_top.dut.u_wide"]);
        Assert.Equal((4L, 4L), widths["tb_top.dut.u_narrow"]);
    }

    [Fact]
    public void TopModuleCandidatesAreTheModulesNothingInstantiates()
    {
        RtlProjectService service = ThreeFileProject();
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(service.Project!, service.ProjectDirectory!);

        // tb_top is the only module that no other module instantiates; missing_block has no
        // declaration and is not a candidate.
        IReadOnlyList<TopModuleCandidate> candidates = TopModuleCandidates.Build(index, service.ProjectDirectory!);

        TopModuleCandidate only = Assert.Single(candidates);
        Assert.Equal("tb_top", only.ModuleName);
        Assert.Equal(Path.GetFullPath(Path.Combine(_projectDir, "rtl", "tb_top.v")), only.DeclaringFilePath);
    }

    [Fact]
    public void CancellingARunningProjectCheckStopsItBeforeElaboration()
    {
        RtlProjectService service = ThreeFileProject();
        using var cancellation = new CancellationTokenSource();
        // Cancels the token when the elaboration stage starts.
        var observer = new CancelAtStage("Elaborating parameters and generate blocks", cancellation);

        // Cancellation surfaces as OperationCanceledException or a subclass of it.
        Assert.ThrowsAny<OperationCanceledException>(() => RtlProjectAnalysisService.CheckProject(
            service.Project!, service.ProjectDirectory!, observer: observer, cancellationToken: cancellation.Token));
        Assert.Contains("Resolving cross-file references", observer.Stages);
        // No stage starts after the one that cancelled.
        Assert.Equal("Elaborating parameters and generate blocks", observer.Stages[^1]);
    }

    [Fact]
    public void ActiveDesignFollowsTheTopModuleAndNamesTestbenches()
    {
        RtlProjectService service = ThreeFileProject();
        RtlProject project = service.Project!;
        string dir = service.ProjectDirectory!;
        string File(string name) => Path.GetFullPath(Path.Combine(_projectDir, "rtl", name));
        // The index is built once and reused after the top module changes.
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, dir);

        RtlActiveDesignResult fromTop = RtlActiveDesignAnalyzer.Classify(project, dir, index);
        // Choosing sub as top leaves top.v out of the active design.
        project.TopModuleName = "sub";
        RtlActiveDesignResult fromSub = RtlActiveDesignAnalyzer.Classify(project, dir, index);

        Assert.Equal("top", fromTop.EffectiveTopModuleName);
        // The testbench above top is classed as a test file, not as active.
        Assert.Equal(
            [RtlActiveDesignFileStatus.Active, RtlActiveDesignFileStatus.Active, RtlActiveDesignFileStatus.TestFile],
            new[] { "top.v", "sub.v", "tb_top.v" }.Select(f => fromTop.StatusOf(File(f))));
        Assert.Empty(fromTop.InactiveFiles);
        Assert.Equal(RtlActiveDesignFileStatus.Inactive, fromSub.StatusOf(File("top.v")));
        // The inactive entry lists the modules that its file declares.
        RtlInactiveDesignFile inactive = Assert.Single(fromSub.InactiveFiles);
        Assert.Equal(["top"], inactive.ModuleNames);
        // The top file follows TopModuleName, here sub.v.
        Assert.Equal(File("sub.v"), Path.GetFullPath(RtlActiveDesignAnalyzer.TopFilePathOf(project, index)!));
    }

    [Fact]
    public void SubroutineOnlySourceIsIncludeMaterialUntilItsRoleIsSet()
    {
        // Only a function and a task, with no module.
        string funcs = WriteFile("rtl/funcs.v", "function [3:0] inc(input [3:0] v); inc = v + 1; endfunction\ntask show; $display(\"x\"); endtask\n");
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([funcs, top], "Add files");
        RtlProjectFile entry = service.Project!.RtlFiles[0];

        // Without a stored role, a file holding only subroutines defaults to include fragment.
        RtlCompilationRole before = RtlProjectCompilationUnits.EffectiveRole(entry, funcs, service.Project);
        ProjectMutationResult set = service.SetCompilationRoleAndSave(funcs, RtlCompilationRole.Standalone);
        ProjectMutationResult again = service.SetCompilationRoleAndSave(funcs, RtlCompilationRole.Standalone);

        Assert.Equal(RtlCompilationRole.IncludeFragment, before);
        Assert.Equal(RtlCompilationRole.Standalone, RtlProjectCompilationUnits.EffectiveRole(service.Project.RtlFiles[1], top, service.Project));
        // The role is stored by its name and written to disk.
        Assert.Equal(ProjectMutationOutcome.SuccessDiskChanged, set.Outcome);
        Assert.Equal("Standalone", service.Project.RtlFiles[0].CompilationRole);
        Assert.Equal(RtlCompilationRole.Standalone, RtlProjectCompilationUnits.EffectiveRole(service.Project.RtlFiles[0], funcs, service.Project));
        // Setting the same role again writes nothing.
        Assert.Equal(ProjectMutationOutcome.SuccessNoDiskChange, again.Outcome);
    }

    [Fact]
    public void SourceWithAForeignImportAndAModuleIsStandalone()
    {
        // A DPI import at file scope next to a module.
        string top = WriteFile("rtl/top.v", "import \"DPI-C\" function int c_add(input int a, input int b);\nmodule top; endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([top], "Add files");

        Assert.Equal(RtlCompilationRole.Standalone, RtlProjectCompilationUnits.EffectiveRole(service.Project!.RtlFiles[0], top, service.Project));
    }

    [Fact]
    public void HierarchicalReferencesResolveThroughInstancesAndGenerateScopes()
    {
        string leaf = WriteFile("rtl/leaf.v", "module leaf(output [1:0] q); assign q = 2'b01; endmodule\n");
        // mid's generate loop creates the scopes g[0] and g[1], each holding a leaf.
        string mid = WriteFile("rtl/mid.v",
            "module mid; genvar i;\n" +
            "  generate for (i = 0; i < 2; i = i + 1) begin : g\n    leaf u_leaf();\n  end endgenerate\n" +
            "endmodule\n");
        // g[1] exists, g[5] does not, and u_none is not an instance of mid.
        string top = WriteFile("rtl/top.v",
            "module top; wire [1:0] a, b, c;\n  mid u_mid();\n" +
            "  assign a = mid.g[1].u_leaf.q;\n  assign b = mid.g[5].u_leaf.q;\n  assign c = mid.u_none.q;\n" +
            "endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([leaf, mid, top], "Add files");

        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(service.Project!, service.ProjectDirectory!);

        // The filter takes three rules but only two fire: PROJ0034 for the missing instance and
        // PROJ0062 for the out-of-range index.
        var found = index.Diagnostics.Where(d => d.RuleId is "PROJ0034" or "PROJ0062" or "PROJ0035").ToList();
        Assert.Equal(["PROJ0034", "PROJ0062"], found.Select(d => d.RuleId).Order());
        Assert.Contains("no instance named 'u_none' in module 'mid'", found.Single(d => d.RuleId == "PROJ0034").Message);
        // The index message lists the indices the loop generated.
        Assert.Contains("(generated indices: 0, 1)", found.Single(d => d.RuleId == "PROJ0062").Message);
    }

    [Fact]
    public void CheckScopeKeepsTheActiveDesignAndLeavesUnreferencedFilesOut()
    {
        RtlProjectService service = ThreeFileProject();
        // No module in the project instantiates orphan.
        string orphan = WriteFile("rtl/orphan.v", "module orphan; endmodule\n");
        service.AddFilesAndSave([orphan], "Add files");
        RtlProject project = service.Project!;
        string dir = service.ProjectDirectory!;
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, dir);
        // All three flags are false, AnalyzeFilesOutsideActiveDesign among them, which the
        // with-copy below turns on.
        var activeOnly = new AnalysisPolicy(false, false, false);

        // Restricted: the active hierarchy and the test file are analysed, while orphan is
        // excluded and reported by path.
        ProjectAnalysisContext check = ProjectAnalysisGate.ForCheck(activeOnly, project, dir, index, false, null, null);
        // true in the fifth position gives a Pending scope.
        ProjectAnalysisContext stale = ProjectAnalysisGate.ForCheck(activeOnly, project, dir, index, true, null, null);
        // The record copy turns on analysis outside the active design, which lifts the
        // restriction.
        ProjectAnalysisContext everything = ProjectAnalysisGate.ForCheck(activeOnly with { AnalyzeFilesOutsideActiveDesign = true }, project, dir, index, false, null, null);

        Assert.Equal(ProjectAnalysisScopeState.Restricted, check.Scope.State);
        Assert.Equal(ProjectAnalysisScopeReason.AnalysisSetRetainedRisky, check.Scope.Reason);
        Assert.Equal(
            ["top.v:ActiveHierarchy:True", "sub.v:ActiveHierarchy:True", "tb_top.v:TestFile:True", "orphan.v:UnreferencedOutOfScope:False"],
            check.Scope.Files.Select(f => $"{Path.GetFileName(f.Path)}:{f.Reason}:{f.InAnalysis}"));
        Assert.Equal([Path.GetFullPath(orphan)], check.Scope.ExcludedPaths.Select(Path.GetFullPath));
        Assert.Equal(ProjectAnalysisScopeState.Pending, stale.Scope.State);
        Assert.Equal(ProjectAnalysisScopeState.Unrestricted, everything.Scope.State);
    }

    [Fact]
    public void HierarchyRefreshAndSearchKeepTheMatchAndItsAncestors()
    {
        RtlProjectService service = ThreeFileProject();
        // snapshotProject true makes the context work on a copy instead of the service's project.
        ProjectAnalysisContext refresh = ProjectAnalysisGate.ForHierarchy(
            new AnalysisPolicy(false, false, false), service.Project!, service.ProjectDirectory!, null,
            RtlProjectIndexMode.Full, snapshotProject: true);

        RtlProjectHierarchyResult hierarchy = ProjectAnalysisGate.RunHierarchy(refresh, null, CancellationToken.None);
        // narrow matches u_narrow, and the root, which has no instance name, stays visible as its
        // ancestor.
        HashSet<RtlProjectHierarchyNode> visible = ProjectHierarchySearch.CollectVisible([hierarchy.Root!], "narrow");

        Assert.NotSame(service.Project, refresh.Project);
        Assert.Equal([null, "u_narrow"], visible.Select(n => n.InstanceName).Order(StringComparer.Ordinal));
        Assert.Equal(ProjectSearchMatchKind.Instance, ProjectHierarchySearch.MatchKind(hierarchy.Root!.Children[1], "narrow"));
        // The root matches top both as its module name and in the file name top.v.
        Assert.Equal(ProjectSearchMatchKind.Module | ProjectSearchMatchKind.FileName, ProjectHierarchySearch.MatchKind(hierarchy.Root, "top"));
    }

    [Fact]
    public void ProjectCheckStreamsEachFilesDiagnosticsToTheObserver()
    {
        RtlProjectService service = ThreeFileProject();
        var stages = new Collect<AnalysisProgress>();
        var files = new Collect<AnalysisFileDiagnostics>();

        // The observer tags every report with request id 7.
        RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!,
            observer: new AnalysisProgressObserver(7, stages, files));

        // Per-file results may arrive in any order, so they are sorted before comparing;
        // CompletedFiles runs from 1 to 3 of 3.
        Assert.Equal(["sub.v", "tb_top.v", "top.v"], files.Items.Select(f => Path.GetFileName(f.NormalizedPath)).Order(StringComparer.Ordinal));
        Assert.All(files.Items, f => Assert.Equal(3, f.TotalFiles));
        Assert.Equal([1, 2, 3], files.Items.Select(f => f.CompletedFiles).Order());
        Assert.All(stages.Items, p => Assert.Equal(7, p.RequestId));
        Assert.Contains(stages.Items, p => p.Stage == "Elaborating parameters and generate blocks");
    }

    /// <summary>
    /// Collects reports; Report locks the list so that reports from several threads cannot corrupt
    /// it.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];

        public void Report(T value)
        {
            lock (Items) Items.Add(value);
        }
    }

    [Fact]
    public void DescriptorMetadataStampsFilesAndListsThemBeforeTheNextBuild()
    {
        RtlProjectService service = ThreeFileProject();
        RtlProject project = service.Project!;
        string dir = service.ProjectDirectory!;
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, dir);
        // Classification and declared units are computed from the index and the active-design
        // result.
        var computed = ProjectDescriptorMetadata.Compute(project, dir, index, RtlActiveDesignAnalyzer.Classify(project, dir, index), null);

        // Apply returns true when it changes the project; the second call finds nothing new to
        // apply.
        bool first = ProjectDescriptorMetadata.Apply(project, computed);
        bool second = ProjectDescriptorMetadata.Apply(project, computed);
        // Rows for the project panel, built from the stamped metadata alone.
        var rows = ProjectDescriptorPlaceholder.Rows(project, dir);

        Assert.True(first);
        Assert.False(second);
        Assert.Equal(["Active", "Active", "TestFile"], project.RtlFiles.Select(f => f.Classification));
        Assert.Equal(["sub"], project.RtlFiles[1].DeclaredUnits!.Select(u => u.Name));
        Assert.Equal(3, ProjectDescriptorPlaceholder.ClassifiedCount(project));
        Assert.Equal(
            [(ProjectPanelSection.Hierarchy, "top"), (ProjectPanelSection.Hierarchy, "sub"), (ProjectPanelSection.TestFiles, "tb_top")],
            rows.Select(r => (r.Section, r.Node.ModuleName)));
    }

    [Fact]
    public void InstanceOverrideOfAParameterNamedLikeAnImportedPackageParameterIsKept()
    {
        // Package p declares W = 4, and sub both imports p and declares its own W.
        string pkg = WriteFile("rtl/pkg.sv", "package p;\n  parameter W = 4;\nendpackage\n");
        string sub = WriteFile("rtl/sub.sv", "module sub import p::*; #(parameter W = 2)(output logic [W-1:0] q);\n  assign q = '0;\nendmodule\n");
        string top = WriteFile("rtl/top.sv", "module top; logic [7:0] q;\n  sub #(.W(8)) u(.q(q));\nendmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([pkg, sub, top], "Add files");
        service.SetTopModuleAndSave(top, "top");

        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!);

        RtlProjectElaboratedInstance u = result.Elaboration.Instances.Single(i => i.InstancePath == "top.u");
        // The instance override of 8 wins over both the local default 2 and the package value.
        Assert.Equal(8L, u.ParameterValues["W"]);
        Assert.Equal(8L, u.Ports.Single().Width);
        Assert.DoesNotContain(result.Diagnostics, d => d.RuleId == "PROJ0005");
    }

    [Fact]
    public void UnnamedGenerateBlocksAreNumberedAcrossRegionsAndAfterALabeledLoop()
    {
        string leaf = WriteFile("rtl/leaf.v", "module leaf; endmodule\n");
        // A labeled loop g, then an unnamed if in the same region, then an unnamed if in a second
        // generate region.
        string top = WriteFile("rtl/top.v",
            "module top; genvar i;\n" +
            "  generate for (i = 0; i < 1; i = i + 1) begin : g leaf a(); end\n  if (1) begin leaf b(); end endgenerate\n" +
            "  generate if (1) begin leaf c(); end endgenerate\n" +
            "endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([leaf, top], "Add files");
        service.SetTopModuleAndSave(top, "top");

        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!);

        // Unnamed blocks are numbered by their position among the module's generate constructs,
        // counting the labeled loop, which gives 2 and 3.
        Assert.Equal(["g[0].a", "genblk2.b", "genblk3.c"], result.ModuleIndex.InstancesByParentModule["top"]
            .Where(i => i.GeneratedScopePath is not null).Select(i => i.DisplayName).Order(StringComparer.Ordinal));
        Assert.Equal(["top.g[0].a", "top.genblk2.b", "top.genblk3.c"], result.Elaboration.Instances
            .Where(i => i.Instance.GeneratedScopePath is not null).Select(i => i.InstancePath).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void BindToAnInterfaceFindsItsInstancesAndNamesTheMissingOne()
    {
        string bus = WriteFile("rtl/bus_if.sv", "interface bus_if; logic v; endinterface\n");
        string chk = WriteFile("rtl/chk.sv", "module chk(input logic v); endmodule\n");
        string top = WriteFile("rtl/top.sv", "module top; bus_if u_bus(); endmodule\n");
        // Binds chk into two bus_if instances, one of which, u_none, does not exist.
        string binds = WriteFile("rtl/binds.sv", "bind bus_if : u_bus, u_none chk c(.v(v));\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([bus, chk, top, binds], "Add files");
        service.SetTopModuleAndSave(top, "top");

        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!);

        HdlSyntaxError missing = Assert.Single(result.Diagnostics, d => d.RuleId == "PROJ0033");
        Assert.Contains("'bus_if : u_none'", missing.Message);
    }

    [Fact]
    public void UnusedFileWhoseModulesOtherFilesDefineIsSuspectedOfBelongingElsewhere()
    {
        // old.v declares only helper, which top.v also declares, and nothing uses old.v.
        string old = WriteFile("rtl/old.v", "module helper; endmodule\n");
        string top = WriteFile("rtl/top.v", "module top; endmodule\nmodule helper; endmodule\n");
        RtlProjectService service = NewService(out _);
        service.AddFilesAndSave([old, top], "Add files");
        service.SetTopModuleAndSave(top, "top");

        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!);

        HdlSyntaxError suspect = Assert.Single(result.Diagnostics, d => d.RuleId == "PROJ0038");
        // The diagnostic is reported on old.v.
        Assert.Equal(Path.GetFullPath(old), Path.GetFullPath(suspect.FilePath));
    }

    /// <summary>
    /// Records each stage name and cancels the token as the named stage starts; checkpoints are
    /// ignored.
    /// </summary>
    private sealed class CancelAtStage(string stage, CancellationTokenSource cancellation) : IAnalysisStageObserver
    {
        public List<string> Stages { get; } = [];

        public void OnStageStarted(string name)
        {
            Stages.Add(name);
            if (name == stage)
                cancellation.Cancel();
        }

        public void OnCheckpoint(string? currentFile, int? currentItem, int? totalItems) { }
    }
}

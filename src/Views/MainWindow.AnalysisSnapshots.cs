using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.Snapshots;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // Saved analysis results: one snapshot repository per open project. A project check publishes
        // its results into it; the first verified hierarchy after opening restores them.

        /// <summary>Opens the snapshot repository of the open project (replacing any previous one).</summary>
        private void OpenAnalysisSnapshotRepository()
        {
            CloseAnalysisSnapshotRepository();
            _snapshotRestoreAttempted = false;
            _activeSnapshotId = -1;
            _activeSnapshotFiles = null;
            _snapshotStaleFiles.Clear();
            if (ProjectService.ProjectFilePath is not { Length: > 0 } projectFilePath)
                return;

            var repository = new AnalysisSnapshotRepository(projectFilePath);
            _snapshotRepository = repository;
            MemoryTelemetry.SnapshotRepository = repository;
            // Opening checks and may create the database file: kept off the UI thread.
            _ = Task.Run(repository.Open);
        }

        /// <summary>Closes the snapshot repository for good; its files stay on disk.</summary>
        private void CloseAnalysisSnapshotRepository()
        {
            if (_snapshotRepository is not { } repository)
                return;
            _snapshotRepository = null;
            if (ReferenceEquals(MemoryTelemetry.SnapshotRepository, repository))
                MemoryTelemetry.SnapshotRepository = null;
            repository.Dispose();
        }

        /// <summary>
        /// Saves a finished project check as the project's current snapshot, off the UI thread. The
        /// snapshot is committed only while the repository and the hierarchy are still the ones it was
        /// computed for. Files the check read from unsaved editors carry the fingerprint of that text.
        /// </summary>
        private void PublishAnalysisSnapshot(RtlProject project, RtlProjectCheckResult result,
            long analysisVersion, long hierarchyStamp)
        {
            if (_snapshotRepository is not { } repository || result.Coverage.Faulted
                || ProjectService.ProjectDirectory is not { } projectDirectory)
                return;

            var identity = SnapshotIdentityOf(project);
            var overrides = BuildProjectSourceOverrides();
            _ = Task.Run(() =>
            {
                var payload = SnapshotPayloadBuilder.FromCheck(identity, result, hierarchyStamp, analysisVersion,
                    path => overrides != null && overrides.TryGetValue(path, out string? text)
                        ? RtlSourceFingerprint.Compute(text)
                        : RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint(path),
                    project, projectDirectory);
                repository.PublishProject(payload,
                    () => ReferenceEquals(_snapshotRepository, repository) && _hierarchyRevision.Current == hierarchyStamp);
            });
        }

        // What a snapshot of this project must have been computed from to be restored.
        private SnapshotIdentity SnapshotIdentityOf(RtlProject project) =>
            SnapshotIdentity.ForProject(project, CurrentProjectId,
                AnalysisPolicyFactory.Create(_appSettings), AnalysisSnapshotRepository.EngineCompatibility());

        /// <summary>
        /// Restores the saved results of the last project check once per opened project, on its first
        /// verified hierarchy, when no project check has run or is running. Files changed since the
        /// snapshot are marked stale in Problems.
        /// </summary>
        private void TryRestoreAnalysisSnapshot(RtlProjectHierarchyResult hierarchy)
        {
            if (_snapshotRestoreAttempted || _snapshotRepository is not { } repository
                || _analysisCoordinator.IsProjectRunning || ProjectService.Project is not { } project
                || hierarchy.ModuleIndex is null)
                return;

            _snapshotRestoreAttempted = true;
            var identity = SnapshotIdentityOf(project);
            _ = RestoreAnalysisSnapshotAsync(repository, identity, hierarchy,
                _hierarchyRevision.Current, _projectDiagnosticsGeneration, NextSemanticAnalysisVersion());
        }

        private async Task RestoreAnalysisSnapshotAsync(AnalysisSnapshotRepository repository,
            SnapshotIdentity identity, RtlProjectHierarchyResult hierarchy, long revision, long generation,
            long analysisVersion)
        {
            RestoredAnalysis? restored;
            try
            {
                restored = await Task.Run(() => LoadAnalysisSnapshot(repository, identity, hierarchy.ModuleIndex, analysisVersion));
            }
            catch (Exception ex)
            {
                AppLog.Logger.Warning(AnalysisSnapshotRepository.LogCategory, "The saved analysis results could not be restored.", ex);
                return;
            }

            // Applied only to the state it was read for: nothing published or changed since.
            if (restored is null || !ReferenceEquals(_snapshotRepository, repository)
                || _hierarchyRevision.Current != revision || _projectDiagnosticsGeneration != generation
                || _analysisCoordinator.IsProjectRunning)
                return;

            hierarchy.ModuleIndex.SnapshotProvider = restored.Provider;
            DiagnosticPublicationModel.ReplaceProjectSnapshot(_projectCheckDiagnostics, restored.Diagnostics);
            _projectDiagnosticsGeneration++;
            _diagnosticSession = DiagnosticSessionKind.ActiveProject;
            foreach (var (path, items) in restored.StructureByFile)
                _projectCheckStructureByFile[path] = items;

            _activeSnapshotId = restored.Header.Descriptor.Id;
            _activeSnapshotFiles = restored.Header.Files;
            _snapshotStaleFiles = new HashSet<string>(restored.Header.StaleFiles, StringComparer.OrdinalIgnoreCase);
            _projectDiagnosticsRestoredFromSnapshot = true;

            TryAdoptHierarchySnapshot(ProjectHierarchySnapshot.FromElaboration(
                revision, hierarchy.Root, hierarchy.ModuleIndex, restored.Elaboration, null, analysisVersion,
                CurrentHierarchy.Scope) with { IsSnapshotBacked = true, IsRestored = true });

            UpdateProblemsPanel();
            ApplyErrorMarkersForActiveTab();
            RefreshProblemsScopeLabel();
            AppLog.Logger.Information(AnalysisSnapshotRepository.LogCategory,
                $"Restored the saved project results: {restored.Diagnostics.Count} diagnostic(s), " +
                $"{restored.Header.StaleFiles.Count} stale file(s) of {restored.Header.Files.Count}, in {restored.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Reads the current project snapshot valid for <paramref name="identity"/>: its header (with the
        /// files changed since), diagnostics, structure and elaboration, the last resolved against
        /// <paramref name="index"/>. Null when there is nothing valid to restore.
        /// </summary>
        private static RestoredAnalysis? LoadAnalysisSnapshot(AnalysisSnapshotRepository repository,
            SnapshotIdentity identity, RtlProjectModuleIndex index, long analysisVersion)
        {
            var stopwatch = Stopwatch.StartNew();
            RestoredSnapshotHeader? header = repository.TryLoadProjectHeader(identity,
                RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint);
            if (header is null)
                return null;

            long snapshotId = header.Descriptor.Id;
            RtlProjectElaborationResult? elaboration = repository.ReadElaboration(snapshotId, index);
            if (elaboration is null)
                return null;

            List<HdlSyntaxError> diagnostics = repository.ReadAllDiagnostics(snapshotId);
            var structure = new Dictionary<string, List<HdlStructureItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in repository.StructurePaths(snapshotId))
            {
                if (repository.ReadStructure(snapshotId, path) is { } items)
                    structure[path] = items;
            }

            var provider = new SnapshotIndexProvider(repository, snapshotId, repository.SemanticsPaths(snapshotId), analysisVersion);
            return new RestoredAnalysis(header, diagnostics, structure, elaboration, provider, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// After the project was verified again, re-reads the restored snapshot's files so the ones
        /// changed on disk since are marked stale (and ones changed back are not).
        /// </summary>
        private void RefreshSnapshotStaleFiles()
        {
            if (!_projectDiagnosticsRestoredFromSnapshot || _activeSnapshotId < 0
                || _activeSnapshotFiles is not { } files)
                return;
            _ = RefreshSnapshotStaleFilesAsync(_activeSnapshotId, files);
        }

        private async Task RefreshSnapshotStaleFilesAsync(long snapshotId, IReadOnlyList<SnapshotFileEntry> files)
        {
            HashSet<string> stale = await Task.Run(() => AnalysisSnapshotRepository.ChangedFiles(
                files, RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint));

            if (snapshotId != _activeSnapshotId || stale.SetEquals(_snapshotStaleFiles))
                return;
            _snapshotStaleFiles = stale;
            UpdateProblemsPanel();
        }
    }
}

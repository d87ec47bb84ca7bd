/*
 * Runs a whole-project HDL check and reduces it to per-file and summary views. CheckProject
 * contains every failure except cancellation, turning it into a single internal-failure
 * diagnostic, and delegates the real work to CheckProjectCore. CheckProjectCore loads sources,
 * fingerprints them together with constraint files, and may return a cached whole-project result.
 * Otherwise it builds the hierarchy and module index, then runs elaboration, semantic, lint and
 * constraint analysis on that index before merging, deduplicating and sorting their diagnostics.
 * CheckFile runs the same project check and keeps only what belongs to one file, and the summary
 * builder turns a result into report lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TalnoLor.Analysis;
using TalnoLor.Constraints;
using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor
{
    /// <summary>
    /// The outcome of a whole-project check: diagnostics, hierarchy, module index,
    /// elaboration, metrics, constraint index and coverage.
    /// </summary>
    internal sealed class RtlProjectCheckResult
    {
        /// <summary>
        /// Null constraint index and coverage are replaced by Empty and Unknown, so readers never
        /// get null for them; only the hierarchy may be null.
        /// </summary>
        public RtlProjectCheckResult(
            List<HdlSyntaxError> diagnostics,
            RtlProjectHierarchyNode hierarchy,
            RtlProjectModuleIndex moduleIndex,
            RtlProjectElaborationResult elaboration,
            HdlProjectAnalysisMetrics metrics,
            ConstraintDesignIndex? constraintIndex = null,
            ProjectAnalysisCoverage? coverage = null)
        {
            Diagnostics = diagnostics;
            Hierarchy = hierarchy;
            ModuleIndex = moduleIndex;
            Elaboration = elaboration;
            Metrics = metrics;
            ConstraintIndex = constraintIndex ?? ConstraintDesignIndex.Empty;
            Coverage = coverage ?? ProjectAnalysisCoverage.Unknown;
        }

        public List<HdlSyntaxError> Diagnostics { get; }

        /// <summary>
        /// Null on the internal-failure path in CheckProject, which has no hierarchy to report.
        /// </summary>
        public RtlProjectHierarchyNode? Hierarchy { get; }

        public RtlProjectModuleIndex ModuleIndex { get; }

        public RtlProjectElaborationResult Elaboration { get; }

        public HdlProjectAnalysisMetrics Metrics { get; }

        // Semantic-constraint index; Empty when none was supplied.
        public ConstraintDesignIndex ConstraintIndex { get; }

        /// <summary>
        /// How many IP components the run analysed as black boxes.
        /// 0 for an ordinary project.
        /// </summary>
        public int IpBlackBoxModuleCount { get; init; }

        // Per-file coverage of this run; Unknown when none was supplied.
        public ProjectAnalysisCoverage Coverage { get; }
    }

    /// <summary>
    /// The single-file view built by CheckFile: that file's diagnostics plus its structure outline,
    /// which is null when the module index has no entry for the file or analysis failed.
    /// </summary>
    internal sealed class RtlProjectFileCheckResult
    {
        public RtlProjectFileCheckResult(
            List<HdlSyntaxError> diagnostics,
            List<TalnoLor.HdlEngine.FileStructure.HdlStructureItem>? structure)
        {
            Diagnostics = diagnostics;
            Structure = structure;
        }

        public List<HdlSyntaxError> Diagnostics { get; }

        public List<TalnoLor.HdlEngine.FileStructure.HdlStructureItem>? Structure { get; }
    }

    // Runs project and file checks. CheckProject throws nothing but cancellation,
    // and CheckFile returns a result for the requested file rather than dropping it.
    internal static class RtlProjectAnalysisService
    {
        /// <summary>
        /// Public entry point; see CheckProjectCore for the stages, which this wrapper turns into a
        /// one-diagnostic result on any failure other than cancellation.
        /// </summary>
        public static RtlProjectCheckResult CheckProject(
            RtlProject project,
            string projectDir,
            HdlProjectAnalysisCache? cache = null,
            IReadOnlyDictionary<string, string>? sourceOverrides = null,
            IAnalysisStageObserver? observer = null,
            CancellationToken cancellationToken = default,
            RtlSymbolIndexRequest? symbolIndexRequest = null,
            IReadOnlySet<string>? excludedPaths = null,
            bool ipBlackBox = false,
            RtlProjectCheckOptions? options = null)
        {
            try
            {
                return CheckProjectCore(
                    project, projectDir, cache, sourceOverrides, observer, cancellationToken,
                    symbolIndexRequest, excludedPaths, ipBlackBox, options);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged, so a cancelled run is never reported as
                // an analysis fault.
                throw;
            }
            catch (Exception ex)
            {
                // The anchor comes from a helper with its own try/catch, so a second failure while
                // choosing it cannot escape this handler.
                string anchor = InternalFailureAnchorFile(project, projectDir);
                HdlSyntaxError fault = HdlDiagnosticFactory.InternalFailure(
                    "RTLC0001",
                    anchor,
                    RtlLanguage.SystemVerilog,
                    1,
                    1,
                    "Unhandled exception during project analysis (projectDir='" + projectDir + "').",
                    ex,
                    HdlDiagnosticSourceStage.InternalFailure);

                // The fault result has empty index, elaboration and metrics, no hierarchy and
                // Fault coverage; it is never stored in the cache, because storing happens only
                // inside CheckProjectCore.
                return new RtlProjectCheckResult(
                    new List<HdlSyntaxError> { fault },
                    null,
                    new RtlProjectModuleIndex(),
                    new RtlProjectElaborationResult(),
                    new HdlProjectAnalysisMetrics(),
                    constraintIndex: null,
                    coverage: ProjectAnalysisCoverage.Fault());
            }
        }

        // Anchor file for the containment diagnostic: the first project-relative
        // source path, resolved against the project dir, or the dir itself.
        private static string InternalFailureAnchorFile(RtlProject project, string projectDir)
        {
            try
            {
                // Guards the RtlFiles[0] access. For example, dir "C:/p" and path "rtl/top.sv"
                // combine to "C:/p/rtl/top.sv" before normalizing, while a rooted path replaces
                // the dir, as Path.Combine does.
                if (project.RtlFiles.Count > 0)
                {
                    return RtlProjectModuleIndexBuilder.NormalizePath(
                        System.IO.Path.Combine(projectDir, project.RtlFiles[0].FilePath));
                }
            }
            catch
            {
                // Best-effort diagnostic anchor; fall back to the project dir.
            }

            // A null projectDir becomes an empty string, so the diagnostic always has a non-null
            // file.
            return projectDir ?? string.Empty;
        }

        private static RtlProjectCheckResult CheckProjectCore(
            RtlProject project,
            string projectDir,
            HdlProjectAnalysisCache? cache = null,
            IReadOnlyDictionary<string, string>? sourceOverrides = null,
            IAnalysisStageObserver? observer = null,
            CancellationToken cancellationToken = default,
            RtlSymbolIndexRequest? symbolIndexRequest = null,
            IReadOnlySet<string>? excludedPaths = null,
            bool ipBlackBox = false,
            RtlProjectCheckOptions? options = null)
        {
            // Lets tests throw at the very start of a run and exercise the containment in
            // CheckProject.
            HdlEngineTestHooks.FaultInjector?.Invoke();

            if (observer != null)
                observer.OnStageStarted("Preparing project");

            var totalStopwatch = Stopwatch.StartNew();
            var metrics = new HdlProjectAnalysisMetrics();
            // An empty override dictionary counts as none. With any overrides present, the
            // whole-project cache is neither read nor written below.
            bool hasSourceOverrides = sourceOverrides != null && sourceOverrides.Count > 0;
            var coverageEntries = new List<ProjectFileCoverageEntry>();

            // Besides files and load errors, this call fills coverageEntries, which later becomes
            // the run's coverage.
            var (allRtlFiles, loadErrors) = RtlProjectModuleIndexBuilder.LoadProjectFiles(
                project,
                projectDir,
                sourceOverrides,
                cancellationToken,
                coverageEntries,
                excludedPaths);

            // The whole-project fingerprint covers constraint file contents too.
            var constraintFiles = ConstraintFileLoader.Load(project, projectDir, sourceOverrides, cancellationToken);
            // Keys compare case-insensitively, and a constraint file with the same normalized path
            // as an RTL file overwrites that file's fingerprint.
            var freshFingerprints = allRtlFiles.ToDictionary(f => f.Path, f => f.Fingerprint, StringComparer.OrdinalIgnoreCase);
            foreach (var constraint in constraintFiles)
                freshFingerprints[constraint.NormalizedPath] = constraint.Fingerprint;

            // Seed the run's source provider with every file not overridden by an
            // editor draft.
            RtlProjectRunSources runSources = new RtlProjectRunSources();
            // Overridden paths are skipped, so the provider holds only on-disk text. Its
            // CurrentFingerprint then feeds the whole-project cache key.
            foreach ((string Path, RtlLanguage Language, string Text, string Fingerprint) rtlFile in allRtlFiles)
            {
                if (sourceOverrides == null || !sourceOverrides.ContainsKey(rtlFile.Path))
                    runSources.Seed(rtlFile.Path, rtlFile.Text, rtlFile.Fingerprint);
            }

            if (cache != null && !hasSourceOverrides)
            {
                // The key mixes project settings, every fresh file fingerprint, the black-box flag
                // and the run-source fingerprint, so a change to any of them misses the cache.
                string wholeProjectFingerprint = HdlProjectAnalysisCache.ComputeFingerprint(
                    project,
                    projectDir,
                    freshFingerprints,
                    cache,
                    ipBlackBox,
                    runSources.CurrentFingerprint);

                // A cached result without symbol indexes or context artifacts cannot serve a
                // symbol-index request, so that case falls through to a full run.
                if (cache.TryGetWholeProjectResult(wholeProjectFingerprint, out RtlProjectCheckResult? cachedWholeResult) &&
                    // Reuse only when no symbol-index request is present or the
                    // cached result already holds the symbol indexes and context
                    // artifacts it needs.
                    (symbolIndexRequest is null ||
                        (cachedWholeResult!.ModuleIndex.HasSymbolIndexes &&
                         cachedWholeResult.ModuleIndex.HasContextArtifacts)))
                {
                    // Fresh metrics describe only this lookup. The reused-file count is taken from
                    // the cached coverage's analysed-file count.
                    var reusedMetrics = new HdlProjectAnalysisMetrics
                    {
                        WholeProjectResultReused = true,
                        ReusedFileCount = cachedWholeResult!.Coverage.AnalyzedCount
                    };

                    reusedMetrics.AddStage("Whole-project result reuse", totalStopwatch.ElapsedMilliseconds);
                    reusedMetrics.TotalElapsedMilliseconds = totalStopwatch.ElapsedMilliseconds;

                    // A new result object wraps the cached parts with the new metrics.
                    // IpBlackBoxModuleCount is an init property, not a constructor argument, so it
                    // must be copied explicitly or it would read 0.
                    return new RtlProjectCheckResult(
                        cachedWholeResult.Diagnostics,
                        cachedWholeResult.Hierarchy,
                        cachedWholeResult.ModuleIndex,
                        cachedWholeResult.Elaboration,
                        reusedMetrics,
                        cachedWholeResult.ConstraintIndex,
                        cachedWholeResult.Coverage)
                    {
                        IpBlackBoxModuleCount = cachedWholeResult.IpBlackBoxModuleCount
                    };
                }
            }

            // Receives the files and errors already loaded, plus runSources, cache and metrics.
            // The module index it returns is the input to every later stage.
            RtlProjectHierarchyResult hierarchyResult = RtlProjectHierarchyBuilder.Build(
                project,
                projectDir,
                cache,
                metrics,
                sourceOverrides,
                observer,
                cancellationToken,
                (allRtlFiles, loadErrors),
                symbolIndexRequest,
                runSources,
                ipBlackBox: ipBlackBox,
                options: options);

            // Reaching this point with a cache means whole-project reuse did not happen, so the
            // indexes count as rebuilt.
            if (cache != null)
            {
                metrics.ModuleIndexRebuilt = true;
                metrics.PackageIndexRebuilt = true;
            }

            if (observer != null)
                observer.OnStageStarted("Elaborating parameters and generate blocks");

            // One stopwatch is restarted before each stage, so each AddStage records only that
            // stage's time.
            var stageStopwatch = Stopwatch.StartNew();

            // Elaboration, semantic, lint and constraint analysis all read the same module index;
            // each honours the cancellation token.
            RtlProjectElaborationResult elaborationResult = RtlProjectElaborationService.Elaborate(
                hierarchyResult.ModuleIndex,
                cancellationToken);

            metrics.AddStage("Recursive elaboration", stageStopwatch.ElapsedMilliseconds);

            if (observer != null)
                observer.OnStageStarted("Running semantic checks");

            stageStopwatch.Restart();

            List<HdlSyntaxError> projectSemanticErrors = RtlProjectSemanticAnalyzer.Analyze(
                hierarchyResult.ModuleIndex,
                cancellationToken);

            metrics.AddStage("Project semantic analysis", stageStopwatch.ElapsedMilliseconds);

            if (observer != null)
                observer.OnStageStarted("Running lint checks");

            stageStopwatch.Restart();

            List<HdlSyntaxError> lintDiagnostics = RtlProjectLintAnalyzer.Analyze(
                hierarchyResult.ModuleIndex,
                project,
                projectDir,
                cancellationToken);

            metrics.AddStage("Lint / project diagnostics", stageStopwatch.ElapsedMilliseconds);

            if (observer != null)
                observer.OnStageStarted("Checking constraints");

            stageStopwatch.Restart();

            ConstraintSemanticResult constraintResult = ConstraintSemanticAnalyzer.Analyze(
                project,
                hierarchyResult.ModuleIndex,
                constraintFiles,
                cancellationToken);

            metrics.AddStage("Constraint semantics", stageStopwatch.ElapsedMilliseconds);

            // Diagnostics are merged in stage order: hierarchy, elaboration, semantic, lint,
            // constraints.
            var combinedForOrdering = new List<HdlSyntaxError>(hierarchyResult.Diagnostics);
            combinedForOrdering.AddRange(elaborationResult.Diagnostics);
            combinedForOrdering.AddRange(projectSemanticErrors);
            combinedForOrdering.AddRange(lintDiagnostics);
            combinedForOrdering.AddRange(constraintResult.Diagnostics);

            // Called for its effect on the merged list before deduplication; its return value is
            // not used.
            TalnoLor.HdlEngine.RuleEngine.HdlRuleExecutionEngine.FinalizeDiagnostics(combinedForOrdering);

            if (observer != null)
                observer.OnStageStarted("Organizing diagnostics");

            // Deduplication and sorting produce the final list that is stored in the result and
            // the cache.
            List<HdlSyntaxError> consolidatedDiagnostics = HdlDiagnosticOrdering.DedupeAndSort(
                combinedForOrdering,
                cancellationToken);

            // Counts only black-box names that also have a definition in the index; for example,
            // black boxes {a, b, c} with definitions for a and c gives 2.
            int ipBlackBoxModuleCount = hierarchyResult.ModuleIndex.IpBlackBoxModules
                .Count(hierarchyResult.ModuleIndex.DefinitionsByName.ContainsKey);

            if (observer != null)
                observer.OnStageStarted("Finalizing results");

            metrics.TotalElapsedMilliseconds = totalStopwatch.ElapsedMilliseconds;
            // The top module is looked up only when a name is set; an empty name yields a coverage
            // record with no top definition.
            string topModuleName = project.TopModuleName;
            bool topNameSpecified = !string.IsNullOrEmpty(topModuleName);
            RtlProjectModuleDefinition? topDefinition = topNameSpecified
                ? hierarchyResult.ModuleIndex.GetPrimaryDefinition(topModuleName)
                : null;
            // Records whether a top name was given, whether it resolved, and the file of its
            // primary definition.
            var coverage = new ProjectAnalysisCoverage(
                coverageEntries,
                topNameSpecified,
                topModuleName,
                topDefinition != null,
                topDefinition?.FilePath);

            var result = new RtlProjectCheckResult(
                consolidatedDiagnostics,
                hierarchyResult.Root,
                hierarchyResult.ModuleIndex,
                elaborationResult,
                metrics,
                constraintResult.Index,
                coverage)
            {
                IpBlackBoxModuleCount = ipBlackBoxModuleCount
            };

            // The key is recomputed from runSources after the run instead of reusing the pre-run
            // value, because runSources was handed to the hierarchy builder.
            if (cache != null && !hasSourceOverrides)
            {
                string wholeProjectFingerprint = HdlProjectAnalysisCache.ComputeFingerprint(
                    project,
                    projectDir,
                    freshFingerprints,
                    cache,
                    ipBlackBox,
                    runSources.CurrentFingerprint);

                // Overwrites any entry under this key; a later call with the same fingerprint
                // returns this result through the reuse branch.
                cache.StoreWholeProjectResult(wholeProjectFingerprint, result);
            }

            return result;
        }

        /// <summary>
        /// Costs a full project check, made cheap only by whole-project reuse when there are no
        /// overrides; no observer, symbol request or options are passed on.
        /// </summary>
        public static RtlProjectFileCheckResult CheckFile(
            RtlProject project,
            string projectDir,
            string targetFilePath,
            HdlProjectAnalysisCache? cache = null,
            IReadOnlyDictionary<string, string>? sourceOverrides = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                RtlProjectCheckResult fullResult = CheckProject(project, projectDir, cache, sourceOverrides, cancellationToken: cancellationToken);
                // Diagnostic paths are compared through this normalizer, while the structure
                // lookup below uses the module-index normalizer, matching how each map was keyed.
                string target = RtlDiagnosticKeyBuilder.NormalizePath(targetFilePath);

                // Filtering can leave an unordered subset, so it is deduplicated and sorted again
                // with the same routine as the full list.
                List<HdlSyntaxError> fileDiagnostics = HdlDiagnosticOrdering.DedupeAndSort(
                    fullResult.Diagnostics
                        // Internal-failure diagnostics are always shown in the
                        // active file, wherever they are anchored; all others only
                        // when they belong to it.
                        .Where(d => d.SourceStage == HdlDiagnosticSourceStage.InternalFailure
                            || RtlDiagnosticKeyBuilder.NormalizePath(d.FilePath) == target)
                        .ToList(),
                    cancellationToken);

                // When the file has no structure entry, structure stays null and the result
                // carries no outline.
                fullResult.ModuleIndex.StructureByFile.TryGetValue(
                    RtlProjectModuleIndexBuilder.NormalizePath(targetFilePath),
                    out List<TalnoLor.HdlEngine.FileStructure.HdlStructureItem>? structure);

                return new RtlProjectFileCheckResult(fileDiagnostics, structure);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Covers failures in CheckFile's own filtering and lookup, since CheckProject
                // contains its own; the fault is anchored to the requested file.
                HdlSyntaxError fault = HdlDiagnosticFactory.InternalFailure(
                    "RTLC0001",
                    targetFilePath ?? string.Empty,
                    RtlLanguage.SystemVerilog,
                    1,
                    1,
                    "Unhandled exception during active-file analysis of '" + targetFilePath + "'.",
                    ex,
                    HdlDiagnosticSourceStage.InternalFailure);

                // The file result is never dropped: a failure still yields a list with one fault
                // diagnostic.
                return new RtlProjectFileCheckResult(new List<HdlSyntaxError> { fault }, null);
            }
        }
    }

    /// <summary>
    /// How a whole-project check spends its machine: the bounded worker count,
    /// whether per-file results may be reused, and which paths go first.
    /// </summary>
    internal sealed record RtlProjectCheckOptions
    {
        /// <summary>
        /// The default worker count: leave one core for the editor and OS, never
        /// dropping below one.
        /// </summary>
        public static int DefaultWorkerCount => Math.Max(1, Environment.ProcessorCount - 1);

        /// <summary>
        /// The serial configuration: a single worker and no reuse.
        /// </summary>
        public static RtlProjectCheckOptions Serial { get; } = new()
        {
            MaxDegreeOfParallelism = 1,
        };

        /// <summary>
        /// Created once when the type initializes, so its worker count reflects the processor count
        /// at that moment.
        /// </summary>
        public static RtlProjectCheckOptions Default { get; } = new();
        /// <summary>
        /// Unbounded above by the record; WorkersFor applies the real limits. For example, 8
        /// processors give 7 workers.
        /// </summary>
        public int MaxDegreeOfParallelism { get; init; } = DefaultWorkerCount;

        /// <summary>
        /// Whether per-file results may be reused. Off by default.
        /// </summary>
        public bool ReuseFileResults { get; init; }

        /// <summary>
        /// Project-relative normalized paths to schedule first. Empty by default.
        /// </summary>
        public IReadOnlyList<string> PriorityPaths { get; init; } = Array.Empty<string>();

        /// <summary>The worker count actually used for a set of [fileCount] files:
        /// never more workers than files, never fewer than one.</summary>
        public int WorkersFor(int fileCount) =>
            Math.Max(1, Math.Min(MaxDegreeOfParallelism, Math.Max(1, fileCount)));
    }

    /// <summary>
    /// Builds the plain-text lines printed at the end of a project check, in a fixed order.
    /// </summary>
    internal static class RtlProjectCheckSummaryBuilder
    {
        // The end-of-check summary lines.
        public static IReadOnlyList<string> Build(
            RtlProject project,
            RtlProjectCheckResult result,
            RtlProjectWarningSummary warnings)
        {
            // Only Error and Warning severities are counted; any other severity appears in neither
            // total.
            int errorCount = result.Diagnostics.Count(d => d.Severity == HdlDiagnosticSeverity.Error);
            int warningCount = result.Diagnostics.Count(d => d.Severity == HdlDiagnosticSeverity.Warning);
            // On whole-project reuse every analysable file counts as a hit. For example, 12
            // analysable files report 12 even though the metrics' reused count came from coverage;
            // otherwise the per-file reused count is shown.
            int cachedFileCount = result.Metrics.WholeProjectResultReused
                ? RtlProjectFilePolicy.CountAnalyzableHdlFiles(project.RtlFiles)
                : result.Metrics.ReusedFileCount;

            // An empty or null top name prints as "(none selected)".
            string topName = string.IsNullOrEmpty(project.TopModuleName) ? "(none selected)" : project.TopModuleName;
            var summaryLines = new List<string>
            {
                "Project Check Summary",
                ($"Files checked: {RtlProjectFilePolicy.CountAnalyzableHdlFiles(project.RtlFiles)}"),
                ($"Modules found: {result.ModuleIndex.DefinitionsByName.Count}"),
                ("Top module: " + topName),
                ($"Errors: {errorCount}"),
                ($"Warnings: {warningCount}")
            };

            // Shown only when IP components were analysed as black boxes.
            if (result.IpBlackBoxModuleCount > 0)
            {
                // Skipped for ordinary projects, where the count is 0.
                summaryLines.Add($"IP components analysed as black boxes: {result.IpBlackBoxModuleCount}");
            }

            summaryLines.Add($"Analysis time: {result.Metrics.TotalElapsedMilliseconds} ms");
            // Follows the elapsed time, so the summary order is the same with or without the
            // black-box line.
            summaryLines.Add($"Cache hits: {cachedFileCount}");

            // Project Warnings section, when there are any.
            if (warnings.HasWarnings)
            {
                // A blank line separates the warnings block from the counts above it.
                summaryLines.Add("");
                summaryLines.Add("Project Warnings");
                // Each warning gets its own line with a "- " prefix, in the order the summary
                // holds them.
                summaryLines.AddRange(warnings.Warnings.Select(w => "- " + w));
            }

            return summaryLines;
        }
    }

    /// <summary>
    /// Positional record: equality compares all six values, and Includers is compared by list
    /// reference, not element by element.
    /// </summary>
    internal sealed record RtlCompilationUnitEntry(
        string StoredPath,
        string NormalizedPath,
        RtlCompilationRole Role,
        bool IsExplicit,
        IReadOnlyList<string> Includers,
        bool IncludedByOtherMember);
}

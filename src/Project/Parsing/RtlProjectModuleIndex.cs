/*
 * Builds the inputs for a project-wide module index. Two fingerprints serve as cache keys: the
 * context key covers what a file depends on from outside, and the declaration fingerprint covers
 * what a file exports. Each one writes its fields into a delimited string in a fixed order and
 * hashes it with RtlSourceFingerprint.Compute, so equal inputs always give equal keys. Other
 * members collect where modules, interfaces and packages are declared, compute a deterministic
 * processing order of file indexes of the kind RunBounded takes, and ingest single files.
 * ModuleIndexBuildScope holds the state that a build shares, and read failures become diagnostics
 * plus coverage records instead of exceptions.
 */
using System.Buffers;
using System.IO;
using System.Text;

using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.Analysis;
using TalnoLor.WorkspaceCache;

namespace TalnoLor;

/// <summary>
/// Builds the project-wide <see cref="RtlProjectModuleIndex"/>.
/// </summary>
internal static partial class RtlProjectModuleIndexBuilder
{
    /// <summary>Deterministic context key for the post-pass project index (never a wall-clock value).
    /// Derived from the active language, the package generation, the black-box set, and the external
    /// interface and module-port signatures the file refers to: a change to any of these is a context
    /// change.</summary>
    internal static string ContextKey(
        RtlLanguage language,
        HdlParsedFileCacheEntry entry,
        IReadOnlyDictionary<string, IReadOnlySet<string>> externalInterfaces,
        IReadOnlyDictionary<string, HdlModulePortSignature> externalModulePorts,
        long packageGeneration,
        IReadOnlySet<string>? blackBoxModules = null)
    {
        StringBuilder builder = new();
        // The "ctx1|" prefix keeps these key strings apart from the "decl1|" strings built by
        // DeclarationFingerprint, even before hashing.
        builder.Append("ctx1|").Append(language).Append("|pkg=").Append(packageGeneration).Append('|');
        // A different black-box set changes the context even when the file content is unchanged.
        string bbKey = HdlAnalysisService.BlackBoxKeyFor(blackBoxModules, entry.Ast);
        // The bb segment is written only for a non-empty key, so a null or empty black-box key
        // gives the same string as having no black-box set at all.
        if (bbKey != null && bbKey.Length > 0)
        {
            builder.Append("bb=").Append(bbKey).Append('|');
        }
        IReadOnlySet<string> names = entry.IdentifierNames;
        // Only external interfaces whose names appear among this file's identifiers are included,
        // so unrelated project changes leave the key alone. Sorting ordinally makes the result
        // independent of dictionary enumeration order. For example, a file naming "bus" with
        // externals {bus, mem} contributes only an "i:bus=" segment.
        foreach (string value in externalInterfaces.Keys.Where(names.Contains).OrderBy(n => n, StringComparer.Ordinal))
        {
            builder.Append("i:").Append(value).Append('=');
            // Modports are sorted as well, so a change in their declaration order does not change
            // the key.
            foreach (string modport in externalInterfaces[value].OrderBy(m => m, StringComparer.Ordinal))
            {
                builder.Append(modport).Append(',');
            }

            builder.Append('|');
        }

        foreach (string value in externalModulePorts.Keys.Where(names.Contains).OrderBy(n => n, StringComparer.Ordinal))
        {
            HdlModulePortSignature signature = externalModulePorts[value];
            builder.Append("m:").Append(value).Append('=');
            // Ports are written in signature order and are not sorted, so reordering a module's
            // ports counts as a context change.
            foreach (HdlModulePortEntry port in signature.Ports)
            {
                builder.Append(port.Name).Append(':').Append(port.Direction).Append(',');
            }

            // Two letters follow the ports: c or p for a complete or partial port list, then a or
            // u for ambiguous or not. A complete, unambiguous signature therefore ends with "cu|".
            builder.Append(signature.HasCompletePortList ? "c" : "p").Append(signature.IsAmbiguous ? "a" : "u").Append('|');
        }

        return RtlSourceFingerprint.Compute(builder.ToString());
    }

    /// <summary>Fingerprint over the file's module port signatures, interface names/modports, and
    /// package presence — the exported declarations of the file.</summary>
    internal static string DeclarationFingerprint(string normalizedPath, HdlParsedFileCacheEntry entry)
    {
        StringBuilder builder = new("decl1|");
        // Modules are taken in the order FindModules returns them, not sorted, and unnamed modules
        // are skipped.
        foreach (HdlModuleNode module in HdlAstQuery.FindModules(entry.Ast).Where(m => !string.IsNullOrEmpty(m.Name)))
        {
            HdlModulePortSignature signature = HdlModulePortIndex.SignatureOf(module);
            builder.Append("m:").Append(module.Name).Append('=');
            foreach (HdlModulePortEntry port in signature.Ports)
            {
                builder.Append(port.Name).Append(':').Append(port.Direction).Append(',');
            }

            // Only the completeness letter is written here; unlike ContextKey, there is no
            // ambiguity letter.
            builder.Append(signature.HasCompletePortList ? "c" : "p").Append('|');
        }

        foreach (HdlInterfaceDeclarationNode interfaceNode in HdlAstQuery.FindInterfaces(entry.Ast).Where(i => !string.IsNullOrEmpty(i.Name)))
        {
            builder.Append("i:").Append(interfaceNode.Name).Append('=');
            foreach (string modport in interfaceNode.Children.OfType<HdlModportDeclarationNode>().Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal))
            {
                builder.Append(modport).Append(',');
            }

            builder.Append('|');
        }

        // Package presence is keyed by the file's whole content fingerprint, so any text edit to a
        // file with a named package changes its declaration fingerprint. For other files, only the
        // shapes of their modules and interfaces count.
        if (HdlAstQuery.FindPackages(entry.Ast).Any(p => !string.IsNullOrEmpty(p.Name)))
        {
            builder.Append("pkg:").Append(entry.ContentFingerprint).Append('|');
        }

        return RtlSourceFingerprint.Compute(builder.ToString());
    }

    /// <summary>
    /// Maps module and interface names to the paths that declare them, in file order, plus the
    /// files that contain at least one named package.
    /// </summary>
    internal sealed record DeclarationSites(
        Dictionary<string, List<string>> Modules,
        Dictionary<string, List<string>> Interfaces,
        List<string> PackageFiles);

    /// <summary>Per-project ordered declaration sites: module/interface declarations and package
    /// presence (a file may contain several of each, in source order). File order is preserved.</summary>
    private static DeclarationSites CollectDeclarationSites(
        List<(string Path, RtlLanguage Language, string Text)> files,
        Dictionary<string, HdlParsedFileCacheEntry> parsedEntries)
    {
        // The ordinal comparer makes name lookup case-sensitive.
        Dictionary<string, List<string>> modules = new(StringComparer.Ordinal);
        Dictionary<string, List<string>> interfaces = new(StringComparer.Ordinal);
        List<string> packageFiles = [];
        foreach ((string Path, RtlLanguage Language, string Text) in files)
        {
            // Every path in files must have an entry in parsedEntries, otherwise the indexer
            // throws KeyNotFoundException.
            HdlAstResult ast = parsedEntries[Path].Ast;
            foreach (HdlModuleNode module in HdlAstQuery.FindModules(ast).Where(m => !string.IsNullOrEmpty(m.Name)))
            {
                if (!modules.TryGetValue(module.Name, out List<string>? sites))
                {
                    // The path is appended once per declaration, so a file declaring the same
                    // module twice appears twice, and a list longer than one means the name has
                    // several declarations.
                    modules[module.Name] = sites = [];
                }

                sites.Add(Path);
            }

            foreach (HdlInterfaceDeclarationNode interfaceNode in HdlAstQuery.FindInterfaces(ast).Where(i => !string.IsNullOrEmpty(i.Name)))
            {
                if (!interfaces.TryGetValue(interfaceNode.Name, out List<string>? sites))
                {
                    interfaces[interfaceNode.Name] = sites = [];
                }

                sites.Add(Path);
            }

            // A file is added once, however many named packages it holds.
            if (HdlAstQuery.FindPackages(ast).Any(p => !string.IsNullOrEmpty(p.Name)))
            {
                packageFiles.Add(Path);
            }
        }

        return new DeclarationSites(modules, interfaces, packageFiles);
    }

    /// <summary>Deterministic schedule: priority paths first, then estimated cost descending, then
    /// the project file order ascending as the tiebreak.</summary>
    internal static List<int> ScheduleOrder(
        List<(string Path, RtlLanguage Language, string Text)> files,
        RtlProjectCheckOptions options,
        HdlProjectAnalysisCache cache)
    {
        // Priority paths match case-insensitively after normalization, and TryAdd keeps the first
        // rank when a path is listed twice.
        Dictionary<string, int> priority = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < options.PriorityPaths.Count; i++)
        {
            priority.TryAdd(NormalizePath(options.PriorityPaths[i]), i);
        }

        // Example: with PriorityPaths [b] and files a (cost 5), b (cost 1), c (cost 5), b comes
        // first with rank 0. a and c both get int.MaxValue and tie on cost, so index order
        // decides, giving [1, 0, 2].
        return [.. Enumerable.Range(0, files.Count)
            .OrderBy(i => priority.TryGetValue(NormalizePath(files[i].Path), out int rank) ? rank : int.MaxValue)
            .ThenByDescending(i => EstimateCost(files[i], cache))
            .ThenBy(i => i)];
    }

    /// <summary>Runs the supplied body for each index in <paramref name="order"/> with a bounded
    /// worker pool.</summary>
    internal static void RunBounded(
        IReadOnlyList<int> order,
        int workers,
        CancellationToken cancellationToken,
        Action<int> body)
    {
        // With one worker or at most one item, the loop runs inline and checks cancellation before
        // each body call.
        if (workers <= 1 || order.Count <= 1)
        {
            foreach (int index in order)
            {
                cancellationToken.ThrowIfCancellationRequested();
                body(index);
            }

            return;
        }

        // Shared claim counter starting at -1 so the first Interlocked.Increment yields slot 0.
        // Each slot is claimed exactly once, so bodies start in schedule order, though they can
        // finish in any order.
        int next = -1;
        try
        {
            // Only min(workers, count) iterations are created, and each one is a long-lived worker
            // that keeps claiming slots, not a single item.
            Parallel.For(
                0,
                Math.Min(workers, order.Count),
                new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = cancellationToken },
                (_, state) =>
                {
                    // This flag turns true once another worker has faulted, so the remaining
                    // workers stop claiming new slots.
                    while (!state.ShouldExitCurrentIteration)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int slot = Interlocked.Increment(ref next);
                        if (slot >= order.Count)
                        {
                            return;
                        }

                        body(order[slot]);
                    }
                });
        }
        catch (AggregateException ex)
        {
            // The first exception that is not a cancellation is rethrown with its original stack
            // trace through ExceptionDispatchInfo. Only when every inner exception is a
            // cancellation does the method throw OperationCanceledException instead.
            Exception? original = ex.Flatten().InnerExceptions.FirstOrDefault(e => e is not OperationCanceledException);
            if (original is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(original).Throw();
            }

            throw new OperationCanceledException(cancellationToken);
        }
    }

    // Hierarchy diagnostics without the HDLW0006 reference diagnostics.
    private static IReadOnlyList<HdlSyntaxError> StreamableDiagnostics(IReadOnlyList<HdlSyntaxError> diagnostics)
        => [.. RtlProjectHierarchyBuilder.FilterHierarchyDiagnostics(diagnostics)
            .Where(d => d.InternalId != "HDLW0006")];

    /// <summary>Primitive gate keywords handled by the generic primitive-instance path.</summary>
    internal static readonly HashSet<string> PrimitiveGateTypes = new(StringComparer.Ordinal)
    {
        "and", "nand", "or", "nor", "xor", "xnor", "buf", "not",
        "bufif0", "bufif1", "notif0", "notif1",
        "nmos", "pmos", "cmos", "rnmos", "rpmos", "rcmos",
        "tran", "rtran", "tranif0", "tranif1", "rtranif0", "rtranif1", "pullup", "pulldown",
    };

    /// <summary>
    /// The counter starts at 1 and, being a class, is shared by reference, so every holder that
    /// increments Next sees the same sequence.
    /// </summary>
    internal sealed class GenblkCounter { public int Next = 1; }

    private sealed partial class ModuleIndexBuildScope
    {
        public RtlProjectModuleIndex index;
        public RtlProject? project;
        public IReadOnlySet<string>? includedDesignlessForBuild;
        public RtlProjectRunSources? runSources;
        public Dictionary<string, HdlParsedFileCacheEntry>? parsedEntries;
        public HdlProjectAnalysisMetrics? metrics;
        public HdlProjectAnalysisCache? cache;
        public Dictionary<string, string>? fingerprintByPath;
        public string? projectDir;
        public IReadOnlyDictionary<string, string>? sourceOverrides;
        public CancellationToken cancellationToken;
        public IReadOnlyList<string>? memberIncludeRoots;
        public bool declarationsOnly;

        // Workspace structural records: merged map, the cache handle, trusted unchanged paths,
        // per-run counters, and write-back state.
        public Dictionary<string, HdlStructuralRecord> records;
        /// <summary>
        /// Fields from here through files are the structural-record bookkeeping: hit, miss and
        /// uncacheable counts and records waiting to be stored back.
        /// </summary>
        public HashSet<string> unreadable;
        public WorkspaceCacheStore? workspaceCache;
        public HashSet<string>? trustedPaths;
        public int recordHits;
        public int recordMisses;
        public List<HdlStructuralRecord> recordsToStore;
        public int recordUncacheable;
        public List<(string Path, RtlLanguage Language, string Text)> files;
        /// <summary>
        /// The checks short-circuit: project compilation-unit lookups run only when neither the
        /// index nor the file policy already marks the path. The role fallback applies only when
        /// the project has no entry for the path.
        /// </summary>
        internal bool IsIncludeFragment(string normalized)
            => index.IncludeFragmentPaths.Contains(normalized)
               || RtlProjectFilePolicy.IsIncludeOnlyFragment(normalized)
               || (RtlProjectCompilationUnits.FindEntry(project, normalized) is null
                   && RtlProjectCompilationUnits.EffectiveRole(null, normalized, project, includedDesignlessForBuild) == RtlCompilationRole.IncludeFragment);
        /// <summary>
        /// This assumes runSources has been assigned before the call.
        /// </summary>
        internal string? LookupFingerprint(string includePath) => runSources!.CurrentFingerprint(includePath);
    }

    /// <summary>
    /// When Coverage is null, no coverage entry is recorded and only the diagnostics remain.
    /// </summary>
    private static void RecordFileFault(
        RtlProjectFile file,
        string normalized,
        ProjectFileAnalysisState state,
        string? detail,
        ref IngestState args) =>
        args.Coverage?.Add(new ProjectFileCoverageEntry(file.FilePath, normalized, state, detail));

    /// <summary>Reads one project file with a bounded source read. Oversized, unavailable and
    /// unreadable files get a load diagnostic and a coverage record and yield null; files with
    /// decoding errors get a warning and are still returned together with their fingerprint.</summary>
    private static (string NormalizedPath, RtlLanguage Language, string Text, string Fingerprint)?
        TryIngestProjectFile(RtlProjectFile file, string resolvedPath, string normalizedPath, RtlLanguage language,
            ref IngestState args)
    {
        string text;
        try
        {
            // Bounded read; oversized inputs surface HDLX0021 instead.
            HdlSourceLoadOutcome loaded = HdlSourceTextLoader.TryLoad(resolvedPath, HdlSourceSizeLimit.MaxSourceBytes, args.CancellationToken);
            if (loaded.Status == HdlSourceLoadStatus.TooLarge)
            {
                args.LoadDiagnostics.Add(MakeDiagnostic(normalizedPath, language, 1,
                    HdlPreprocessor.BuildTooLargeMessage(resolvedPath, loaded.ObservedBytes),
                    "HDLX0021", "Source file exceeds the safe analysis limit"));
                RecordFileFault(file, normalizedPath, ProjectFileAnalysisState.TooLarge, null, ref args);
                return null;
            }
            if (loaded.Status == HdlSourceLoadStatus.Unavailable)
            {
                // An unavailable file yields a warning, not an error, and the file drops out of
                // the analyzed set.
                args.LoadDiagnostics.Add(MakeDiagnostic(normalizedPath, language, 0, $"Could not read project file: {loaded.FailureReason}", "PROJ0001", "Missing project file", HdlDiagnosticSeverity.Warning));
                RecordFileFault(file, normalizedPath, ProjectFileAnalysisState.Unreadable, loaded.FailureReason, ref args);
                return null;
            }

            // Any status other than TooLarge or Unavailable is expected to carry a non-null
            // Result.
            HdlSourceLoadResult loadedResult = loaded.Result!;
            text = loadedResult.Text;
            // Decoding problems produce a warning, and analysis continues with the decoded text.
            if (loadedResult.HadDecodingErrors)
            {
                // Non-fatal: the file is still analyzed.
                args.LoadDiagnostics.Add(MakeDiagnostic(normalizedPath, language, 1,
                    $"File {loadedResult.ProblemDescription}. Re-save it as UTF-8.", "PROJ0054", "Source file encoding is not valid", HdlDiagnosticSeverity.Warning));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the general catch below cannot turn it into a PROJ0001
            // diagnostic.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception produces the same warning and Unreadable coverage as an
            // Unavailable status, with the exception message as the detail.
            args.LoadDiagnostics.Add(MakeDiagnostic(normalizedPath, language, 0, $"Could not read project file: {ex.Message}", "PROJ0001", "Missing project file", HdlDiagnosticSeverity.Warning));
            RecordFileFault(file, normalizedPath, ProjectFileAnalysisState.Unreadable, ex.Message, ref args);
            return null;
        }

        // Files with decoding errors are also recorded as Analyzed.
        RecordFileFault(file, normalizedPath, ProjectFileAnalysisState.Analyzed, null, ref args);
        // The fingerprint is computed over the decoded text, not the raw bytes.
        return (normalizedPath, language, text, RtlSourceFingerprint.Compute(text));
    }
}

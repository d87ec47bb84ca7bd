using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.WorkspaceCache;
using System.IO;
using System.Text;

namespace TalnoLor;
internal static partial class RtlProjectModuleIndexBuilder
{
    /// <summary>The project's designated IP-scope unit names, when any are set.</summary>
    internal static IReadOnlySet<string> DesignatedIpModulesOf(RtlProject project)
    {
        // The method returns null rather than an empty set, both when the list is absent and when
        // every entry is blank.
        if (project.IpComponents is not { Count: > 0 } components)
            return null;

        // Names are trimmed and compared ordinally, so case matters and repeated names collapse to
        // one.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (string component in project.IpComponents)
        {
            if (!string.IsNullOrWhiteSpace(component))
                names.Add(component.Trim());
        }

        return names.Count > 0 ? names : null;
    }

    /// <summary>Paths of the project files marked library-only.</summary>
    internal static HashSet<string> LibraryOnlyFilePaths(RtlProject project, string projectDir)
    {
        // Keys use the same NormalizePath form and case-insensitive comparison as the other path
        // sets, so lookups against normalized paths match.
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (RtlProjectFile file in project.RtlFiles)
        {
            if (file.IsLibraryOnly)
                result.Add(NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, file.FilePath)));
        }

        return result;
    }

    /// <summary>
    /// Emits Warning-severity 'file has no reachable content' diagnostics for every loaded project file
    /// that recorded no HDL content. Library-only files and header-role files are exempt.
    /// </summary>
    private static void CheckFilesWithNoReachableContent(
        List<(string Path, RtlLanguage Language, string Text)> files,
        HashSet<string> filesWithHdlContent,
        IReadOnlySet<string> libraryOnlyPaths,
        RtlProjectModuleIndex index)
    {
        foreach ((string normalized, RtlLanguage lang, string _) in files)
        {
            if (filesWithHdlContent.Contains(normalized))
                continue;
            if (libraryOnlyPaths.Contains(normalized))
                continue; // Library-only files are exempt by design.
            if (RtlActiveDesignAnalyzer.IsHeaderRole(normalized))
                continue; // Header-role files are exempt.

            index.Diagnostics.Add(MakeDiagnostic(normalized, lang, 1, "This file declares no module, package, or interface - it contributes nothing to the project.",
                "PROJ0036", "File has no reachable module", HdlDiagnosticSeverity.Warning));
        }
    }

    /// <summary>
    /// Records include instances into the project's includers index and fragment-splice target list.
    /// The host file's per-file include instances are grouped by resolved target; each target gains an
    /// entry in <c>includersByFile</c>. When the target is include-only fragment content, the host's
    /// instances are further queued for deferred fragment analysis by host.
    /// </summary>
    private static void RecordIncludeInstances(
        RtlProjectModuleIndex index,
        string normalizedPath,
        RtlLanguage lang,
        HdlCheckResult result,
        Dictionary<string, List<(string HostFile, RtlLanguage Language, HdlCheckResult ParsedResult, HdlIncludeInstance Instance)>> fragmentSplices,
        Func<string, bool> isFragment)
    {
        if (result.IncludeInstances.Count == 0)
            return;

        // Includes are grouped by normalized resolved path, so two spellings of one include
        // collapse to one host entry. The count is how many times this host includes that file.
        foreach (IGrouping<string, HdlIncludeInstance> byFile in result.IncludeInstances.GroupBy(
            i => NormalizePath(i.ResolvedFilePath), StringComparer.OrdinalIgnoreCase))
        {
            if (!index.IncludersByFile.TryGetValue(byFile.Key, out List<RtlIncludeHost> hosting))
                index.IncludersByFile[byFile.Key] = hosting = [];

            hosting.Add(new RtlIncludeHost(normalizedPath, lang, byFile.Count()));
            // An include-only fragment is analyzed where the host splices it; the instance is
            // remembered against the host so fragment files are resolved after every host's
            // modules are indexed.
            if (isFragment(byFile.Key))
            {
                if (!fragmentSplices.TryGetValue(byFile.Key, out List<(string HostFile, RtlLanguage Language, HdlCheckResult ParsedResult, HdlIncludeInstance Instance)> forFragment))
                    fragmentSplices[byFile.Key] = forFragment = [];
                // Fragment splices keep every instance separately, not the grouped count, and each
                // one shares the host's single result object.
                foreach (HdlIncludeInstance instance in byFile)
                    forFragment.Add((normalizedPath, lang, result, instance));
            }
        }
    }

    /// <summary>
    /// Records include-instance host information into includersByFile without queuing any
    /// fragment splices.
    /// </summary>
    private static void RecordIncludeHosts(
        RtlProjectModuleIndex index,
        string normalizedPath,
        RtlLanguage lang,
        IReadOnlyList<HdlIncludeInstance> includeInstances)
    {
        if (includeInstances.Count == 0)
            return;

        foreach (IGrouping<string, HdlIncludeInstance> byFile in includeInstances.GroupBy(
            i => NormalizePath(i.ResolvedFilePath), StringComparer.OrdinalIgnoreCase))
        {
            if (!index.IncludersByFile.TryGetValue(byFile.Key, out List<RtlIncludeHost> hosting))
                index.IncludersByFile[byFile.Key] = hosting = [];

            // Each call appends a host entry and does not check for one already recorded from an
            // earlier call.
            hosting.Add(new RtlIncludeHost(normalizedPath, lang, byFile.Count()));
        }
    }

    /// <summary>
    /// Folds a file's parse-layer facts - module syntax, protected regions, primitives, checkers, and
    /// programs - into the module index, recording the file in <c>filesWithHdlContent</c> whenever it
    /// contributes any of them.
    /// </summary>
    private static void CollectParseLayerUnits(
        RtlProjectModuleIndex index,
        string normalizedPath,
        HashSet<string> filesWithHdlContent,
        bool hasModuleSyntax,
        int protectedRegionCount,
        IReadOnlyList<HdlDesignUnitName> primitives,
        IReadOnlyList<HdlDesignUnitName> checkers,
        IReadOnlyList<HdlDesignUnitName> programs)
    {
        if (hasModuleSyntax)
            filesWithHdlContent.Add(normalizedPath);
        if (protectedRegionCount > 0)
            filesWithHdlContent.Add(normalizedPath); // Encrypted content counts as real content.

        // Primitive UDPs are recorded with their declaration site. The first file in index order that
        // declares a given name defines it.
        if (primitives.Count > 0)
        {
            // A file declaring a primitive counts as content even when an earlier file already
            // owns that name. TryAdd keeps the first declaration.
            filesWithHdlContent.Add(normalizedPath);
            foreach (HdlDesignUnitName primitive in primitives)
                index.PrimitivesByName.TryAdd(primitive.Name, (normalizedPath, primitive.Line, primitive.Column));
        }

        // Checker definitions are recorded by their first declaration site.
        foreach (HdlDesignUnitName checker in checkers)
        {
            if (string.IsNullOrEmpty(checker.Name))
                continue;
            // First declaration wins. Only a checker with a non-empty name marks the file as
            // having content.
            if (!index.CheckersByName.ContainsKey(checker.Name))
                index.CheckersByName[checker.Name] = (normalizedPath, checker.Line, checker.Column);
            filesWithHdlContent.Add(normalizedPath);
        }

        // Program definitions follow the same discipline as checkers.
        foreach (HdlDesignUnitName program in programs)
        {
            if (string.IsNullOrEmpty(program.Name))
                continue;
            if (!index.ProgramsByName.ContainsKey(program.Name))
                index.ProgramsByName[program.Name] = (normalizedPath, program.Line, program.Column);
            filesWithHdlContent.Add(normalizedPath);
        }
    }

    /// <summary>
    /// Adds every AST-derived module, package, and interface to the index. Each module's definition is
    /// mapped to its AST node in <see cref="RtlProjectModuleIndex.AstByDefinition"/>.
    /// </summary>
    /// <returns>
    /// The (module, AST) tuples in AST order.
    /// </returns>
    private static List<(RtlProjectModuleDefinition Module, HdlModuleNode AstModule)> CollectAstUnits(
        RtlProjectModuleIndex index,
        string normalizedPath,
        RtlLanguage lang,
        HdlAstResult ast,
        HashSet<string> filesWithHdlContent)
    {
        List<(RtlProjectModuleDefinition Module, HdlModuleNode AstModule)> result = [];

        // AstByDefinition is keyed by the definition object, so a later assignment for the same
        // definition replaces the node.
        foreach (HdlModuleNode module in HdlAstQuery.FindModules(ast))
        {
            RtlProjectModuleDefinition definition = CollectModule(module, normalizedPath, lang, index);
            index.AstByDefinition[definition] = module;
            result.Add((definition, module));
        }

        foreach (HdlPackageDeclarationNode package in HdlAstQuery.FindPackages(ast))
        {
            CollectPackage(package, normalizedPath, lang, index);
            filesWithHdlContent.Add(normalizedPath);
        }

        foreach (HdlInterfaceDeclarationNode interfaceDeclaration in HdlAstQuery.FindInterfaces(ast))
        {
            // A nameless interface is skipped entirely. It neither marks the file as content nor
            // reaches CollectInterface.
            if (string.IsNullOrEmpty(interfaceDeclaration.Name))
                continue;

            index.InterfaceNames.Add(interfaceDeclaration.Name);
            index.FilesWithInterfaces.Add(normalizedPath);
            filesWithHdlContent.Add(normalizedPath);
            CollectInterface(interfaceDeclaration, normalizedPath, lang, index);
        }

        return result;
    }

    /// <summary>
    /// Resolves a project-cache parsed-file entry, parsing fresh on a miss/stale/no-cache. When
    /// <paramref name="store"/> is true, the fresh parse is written back through <c>StoreParsedFile</c>;
    /// when it is false, the entry is returned without being stored.
    ///
    /// A <paramref name="sourceOverrides"/> hit (in-memory text for this path, or for any include the
    /// cached entry resolved) forces a fresh parse and suppresses write-back.
    /// </summary>
    private static HdlParsedFileCacheEntry ParseWithCache(
        HdlProjectAnalysisCache cache,
        HdlProjectAnalysisMetrics metrics,
        string normalizedPath,
        RtlLanguage lang,
        string text,
        string fingerprint,
        string projectDir,
        Func<string, string> currentIncludeFingerprint,
        IReadOnlyList<string> includeDirectories,
        IReadOnlyDictionary<string, string> sourceOverrides,
        CancellationToken cancellationToken,
        IReadOnlyList<string> projectMemberDirectories,
        RtlProjectRunSources runSources,
        bool store = true)
    {
        // Check the cached entry's resolved includes for active overrides before asking the cache for
        // the entry itself.
        bool forceByOverride = sourceOverrides != null && sourceOverrides.ContainsKey(normalizedPath);
        // The cached include list is consulted only when there are overrides to match against. Its
        // keys are normalized first, so an override keyed by a normalized path still matches an
        // include recorded under another spelling.
        if (!forceByOverride && cache is not null && sourceOverrides is { Count: > 0 })
        {
            IReadOnlyDictionary<string, string> known = cache.TryGetKnownIncludeFingerprints(normalizedPath);
            if (known is not null)
                forceByOverride = known.Keys.Any(k => sourceOverrides.ContainsKey(NormalizePath(k)));
        }

        // The override path never writes back, whatever 'store' says, so in-memory text never
        // enters the project cache. It counts as a parse, but not as an invalidation.
        if (cache is null || forceByOverride)
        {
            HdlParsedFileCacheEntry noCache = HdlAnalysisService.ParseOnly(
                normalizedPath,
                text,
                lang,
                fingerprint,
                Encoding.UTF8.GetByteCount(text),
                projectDir,
                includeDirectories,
                cancellationToken,
                projectMemberDirectories,
                sourceOverrides,
                runSources);
            if (metrics is not null)
                metrics.ParsedFileCount++;
            return noCache;
        }

        // The cache compares each recorded include fingerprint against currentIncludeFingerprint.
        // includeInvalidated reports that a miss was caused by a changed include rather than by
        // the file's own fingerprint.
        HdlParsedFileCacheEntry cached = cache.TryGetParsedFile(
            normalizedPath,
            lang,
            fingerprint,
            currentIncludeFingerprint,
            out bool includeInvalidated,
            out string _);
        if (cached is not null)
        {
            if (metrics is not null)
                metrics.ReusedFileCount++;
            return cached;
        }

        HdlParsedFileCacheEntry fresh = HdlAnalysisService.ParseOnly(
            normalizedPath,
            text,
            lang,
            fingerprint,
            Encoding.UTF8.GetByteCount(text),
            projectDir,
            includeDirectories,
            cancellationToken,
            projectMemberDirectories,
            sourceOverrides,
            runSources);
        // With store false, the fresh entry is returned but the cache keeps whatever it held
        // before.
        if (store)
            cache.StoreParsedFile(fresh);
        if (metrics is not null)
        {
            metrics.ParsedFileCount++;
            // Only a fresh parse after a cache lookup can count as include-invalidated. The
            // no-cache and override paths above never raise this count.
            if (includeInvalidated)
                metrics.InvalidatedFileCount++;
        }
        return fresh;
    }

    /// <summary>One project file's parsed entry through the project cache, include changes checked against the files on disk.</summary>
    private static HdlParsedFileCacheEntry ParseFileCached(
        string normalizedPath,
        RtlLanguage lang,
        string text,
        HdlProjectAnalysisCache cache,
        HdlProjectAnalysisMetrics metrics,
        string fingerprint,
        IReadOnlyList<string> includeDirectories,
        IReadOnlyList<string> projectMemberDirectories,
        string projectDir,
        CancellationToken cancellationToken) =>
        ParseWithCache(cache, metrics, normalizedPath, lang, text, fingerprint, projectDir,
            ComputeCurrentFileFingerprint, includeDirectories, null, cancellationToken,
            projectMemberDirectories, null);

    /// <summary>A file's expected analysis cost: its last measured analysis time when the cache has one, else its text length.</summary>
    private static long EstimateCost((string Path, RtlLanguage Language, string Text) file, HdlProjectAnalysisCache cache) =>
        cache?.LastAnalysisDuration(NormalizePath(file.Path)) is { } ticks
            ? ticks * 1_000_000L
            : file.Text.Length;

    /// <summary>
    /// Computes the current on-disk fingerprint for an include path, used by the project cache to
    /// detect include-driven invalidation. Returns a stable sentinel string on missing or
    /// unreadable files so cached parent entries cannot silently survive an exception in this path.
    /// </summary>
    internal static string ComputeCurrentFileFingerprint(string path)
    {
        // Any exception from the load or the fingerprint is caught, so include checks for a parent
        // never throw from this method.
        try
        {
            if (!File.Exists(path))
                return "MISSING";
            HdlSourceLoadResult source = HdlSourceTextLoader.Load(path);
            return RtlSourceFingerprint.Compute(source.Text);
        }
        catch
        {
            // Two distinct sentinels keep a change from missing to unreadable, or back, visible as
            // a fingerprint change. A file deleted between the Exists check and the load lands
            // here.
            return "UNREADABLE";
        }
    }

    /// <summary>
    /// Reads the project's analyzable HDL files into memory. Blocked, duplicate, missing, or unsupported
    /// files become Warning-severity diagnostics in the returned tuple rather than throwing; every file
    /// that is not loaded records its coverage state.
    /// </summary>
    internal static (List<(string Path, RtlLanguage Language, string Text, string Fingerprint)> Files, List<HdlSyntaxError> LoadDiagnostics) LoadProjectFiles(
        RtlProject project, string projectDir,
        IReadOnlyDictionary<string, string> sourceOverrides, CancellationToken cancellationToken = default,
        ICollection<Analysis.ProjectFileCoverageEntry> coverage = null,
        IReadOnlySet<string> excludedPaths = null,
        IDictionary<string, (long Size, long LastWriteUtcTicks)> fileStats = null,
        WorkspaceCache.WorkspaceCacheStore statTrust = null,
        ISet<string> trustedPaths = null,
        IReadOnlyList<string> priorityPaths = null)
    {
        // IngestState is declared without 'new' and passed by ref, so every one of its fields must
        // be assigned here before first use. A field added to IngestState has to be set in this
        // block as well, or the method stops compiling.
        IngestState state;
        state.Coverage = coverage;
        state.CancellationToken = cancellationToken;
        state.LoadDiagnostics = [];

        List<(string Path, RtlLanguage Language, string Text, string Fingerprint)> files = [];
        List<(int Index, RtlProjectFile File, string AbsolutePath, string Normalized, RtlLanguage Language, long FileSize)> ingestPending = [];
        HashSet<string> seenNormalized = new(StringComparer.OrdinalIgnoreCase);
        IReadOnlySet<string> includedPaths = RtlIncludedSourceProbe.IncludedDesignlessSources(project, projectDir);
        foreach (RtlProjectFile file in project.RtlFiles)
        {
            state.CancellationToken.ThrowIfCancellationRequested();

            // Project file paths are resolved against the project's own directory, never the process
            // working directory.
            TalnoLor.Project.ProjectSourceAccessDecision accessDecision =
                TalnoLor.Project.ProjectSourceAccess.Evaluate(projectDir, file.FilePath);
            if (accessDecision.IsBlocked)
            {
                state.LoadDiagnostics.Add(MakeDiagnostic(file.FilePath, RtlLanguage.Verilog, 0,
                    accessDecision.UserMessage, "PROJ0068", "Project file path is outside the project",
                    HdlDiagnosticSeverity.Warning));
                // No normalized path exists for a blocked entry, so the raw project path is used
                // as the key.
                RecordFileFault(file, file.FilePath, Analysis.ProjectFileAnalysisState.Blocked, accessDecision.UserMessage, ref state);
                continue;
            }

            string absolutePath = accessDecision.AbsolutePath;
            string normalized = NormalizePath(absolutePath);
            // The same file reached under two spellings (relative vs. canonical, "x.sv" vs "./x.sv") is
            // one file. Dedupe by normalized path; the first entry wins and the duplicate gets its own state.
            if (!seenNormalized.Add(normalized))
            {
                state.LoadDiagnostics.Add(MakeDiagnostic(normalized, RtlLanguage.Verilog, 0,
                    "The project lists '" + file.FilePath + "' more than once; it resolves to a file another entry already names. The duplicate entry is ignored.",
                    "PROJ0069", "Duplicate project file entry",
                    HdlDiagnosticSeverity.Warning));
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.DuplicateEntry,
                    null, ref state);
                continue;
            }

            // This check runs before overrides are consulted. An override for a path that is
            // absent on disk still yields PROJ0001 and is not loaded.
            if (!File.Exists(absolutePath))
            {
                state.LoadDiagnostics.Add(MakeDiagnostic(normalized, RtlLanguage.Verilog, 0, "Project file not found: " + file.FilePath,
                    "PROJ0001", "Missing project file", HdlDiagnosticSeverity.Warning));
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.MissingOnDisk, null, ref state);
                continue;
            }

            RtlProjectFileRole role = RtlProjectFilePolicy.ClassifyFile(absolutePath);
            // Project support files never reach the analyzer.
            if (RtlProjectFilePolicy.IsProjectSupportRole(role))
            {
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.ExcludedSupportRole,
                    RtlProjectFilePolicy.DescribeSupportRole(role), ref state);
                continue;
            }

            if (!RtlProjectFilePolicy.IsAnalyzableHdlSource(absolutePath))
            {
                state.LoadDiagnostics.Add(MakeDiagnostic(normalized, RtlLanguage.Verilog, 0,
                    RtlProjectFilePolicy.GetRejectionReason(absolutePath) ?? "Unsupported project file.",
                    "PROJ0053", "Unsupported file type in project",
                    HdlDiagnosticSeverity.Warning));
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.Unsupported,
                    null, ref state);
                continue;
            }

            // An explicit, accepted language override takes precedence over the role's language.
            // When neither yields a value, GetValueOrDefault returns the enum's default member.
            RtlLanguage language = RtlProjectFilePolicy.SanitizeLanguageOverride(file.Language)
                ?? RtlProjectFilePolicy.GetLanguage(role).GetValueOrDefault();
            // The engine parses Verilog and SystemVerilog only; a VHDL file is recorded with its
            // own coverage state instead of being loaded.
            if (language == RtlLanguage.Vhdl)
            {
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.ExcludedVhdl,
                    "VHDL is not analyzed: the engine parses Verilog and SystemVerilog.", ref state);
                continue;
            }

            // An include-only fragment is analyzed where a project source includes it, never on its own.
            if (RtlProjectCompilationUnits.EffectiveRole(file, absolutePath, project, includedPaths)
                == RtlCompilationRole.IncludeFragment)
            {
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.ExcludedIncludeFragment,
                    RtlProjectFilePolicy.IsIncludeOnlyFragmentRole(role)
                        ? "Task file: analyzed where a project source `includes it, never on its own."
                        : "Include fragment: analyzed where a project source `includes it, never on its own.", ref state);
                continue;
            }
            // Exclusion is tested after the fragment check. An excluded fragment is therefore
            // reported as ExcludedIncludeFragment, not as outside the active design.
            if (excludedPaths is not null && excludedPaths.Contains(normalized))
            {
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.ExcludedNotInActiveDesign,
                    "Outside the active design: 'Analyze files outside the active design' is off.", ref state);
                continue;
            }

            // Override text is used before any stat trust, so an open editor buffer always wins
            // over a cached fingerprint.
            if (sourceOverrides is not null && sourceOverrides.TryGetValue(normalized, out string overrideText))
            {
                // In-memory source text takes the place of the file on disk.
                files.Add((normalized, language, overrideText, RtlSourceFingerprint.Compute(overrideText)));
                RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.Analyzed, null, ref state);
                continue;
            }

            // The file's current (size, last-write time) is recorded for the caller, and a file whose
            // stamp the workspace cache still trusts is taken with its cached fingerprint without a read.
            long fileSize = -1;
            // fileSize stays -1 when no stat is taken, or when FileInfo throws before Length is
            // read. -1 is under the 2 MiB cut, so such a file sorts with the small files.
            if (fileStats is not null || statTrust is not null)
            {
                try
                {
                    FileInfo info = new(absolutePath);
                    fileSize = info.Length;
                    if (fileStats is not null)
                        fileStats[normalized] = (info.Length, info.LastWriteTimeUtc.Ticks);
                    if (statTrust is not null && trustedPaths is not null
                        && statTrust.TryTrustByStat(normalized, language, info.Length, info.LastWriteTimeUtc.Ticks, out string statTrustedFingerprint))
                    {
                        // A stat-trusted file is added with empty text and only its cached
                        // fingerprint. trustedPaths is how the caller learns that this entry's
                        // text was never read.
                        files.Add((normalized, language, string.Empty, statTrustedFingerprint));
                        trustedPaths.Add(normalized);
                        RecordFileFault(file, normalized, Analysis.ProjectFileAnalysisState.Analyzed, null, ref state);
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // fileSize may already hold the length here when a later stat call threw.
                    fileStats?.Remove(normalized); // a recorded stamp must be the file's exact current one
                }
            }

            // Without priority paths, each file is read immediately in project order. A failed
            // read is simply not added.
            if (priorityPaths is null)
            {
                (string Path, RtlLanguage Language, string Text, string Fingerprint)? syncRead =
                    TryIngestProjectFile(file, absolutePath, normalized, language, ref state);
                if (syncRead is { } inlineLoaded)
                    files.Add(inlineLoaded);
                continue;
            }

            // A parked slot keeps the file's place in project order while its read is deferred.
            // Its empty text and fingerprint are placeholders until the loop below either replaces
            // the slot or drops it.
            files.Add((normalized, language, string.Empty, string.Empty)); // parked slot; filled below in priority order
            ingestPending.Add((files.Count - 1, file, absolutePath, normalized, language, fileSize));
        }

        if (ingestPending.Count > 0)
        {
            // ingestPending fills only when priorityPaths is non-null, so priorityPaths can be
            // used here. TryAdd keeps a path's first index if it is listed twice. A pending file
            // missing from the list ranks int.MaxValue, which puts it after all listed files. The
            // size cut in the ordering below is 2097152 = 2 * 1024 * 1024 bytes.
            Dictionary<string, int> rank = new(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < priorityPaths.Count; index++)
                rank.TryAdd(NormalizePath(priorityPaths[index]), index);

            // Files under 2 MiB are read first, then in priority-path order, then in project order.
            List<(int Index, RtlProjectFile File, string AbsolutePath, string Normalized, RtlLanguage Language, long FileSize)> ordered = ingestPending
                .Select((pending, order) => (Pending: pending, Order: order))
                .OrderBy(x => x.Pending.FileSize >= 2097152 ? 1 : 0)
                .ThenBy(x => rank.TryGetValue(x.Pending.Normalized, out int priority) ? priority : int.MaxValue)
                .ThenBy(x => x.Order)
                .Select(x => x.Pending)
                .ToList();

            // Failed slots are collected and removed only after every read finishes. Removing them
            // inside the loop would shift the indices still held by later entries in 'ordered'.
            List<int> failedSlots = [];
            foreach ((int slot, RtlProjectFile pendingFile, string pendingPath, string pendingNormalized, RtlLanguage pendingLanguage, long _) in ordered)
            {
                // Cancellation is checked again before each deferred read, not only while entries
                // are classified.
                state.CancellationToken.ThrowIfCancellationRequested();
                (string Path, RtlLanguage Language, string Text, string Fingerprint)? loaded =
                    TryIngestProjectFile(pendingFile, pendingPath, pendingNormalized, pendingLanguage, ref state);
                if (loaded is { } pendingLoaded)
                    files[slot] = pendingLoaded;
                else
                    failedSlots.Add(slot);
            }

            // A parked slot whose file did not load is dropped; removing from the end keeps the other slots valid.
            foreach (int slot in failedSlots.OrderByDescending(i => i))
                files.RemoveAt(slot);
        }

        return (files, state.LoadDiagnostics);
    }

    /// <summary>
    /// Resolves the transitive closure of every indexed package.
    /// </summary>
    private static void ResolvePackageTransitiveClosures(RtlProjectModuleIndex index)
    {
        // visitedPackages is shared across all roots, while each root gets a fresh set of its own.
        HashSet<string> visitedPackages = new(StringComparer.Ordinal);
        // Iterate a snapshot of the package names.
        foreach (string packageName in index.PackagesByName.Keys.ToList())
            ResolveOnePackageClosure(packageName, index, visitedPackages, new HashSet<string>(StringComparer.Ordinal));
    }
}

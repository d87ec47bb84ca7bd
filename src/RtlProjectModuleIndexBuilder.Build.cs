using System.Diagnostics;
using System.Text;
using System.IO;
using TalnoLor;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.WorkspaceCache;

namespace TalnoLor;

internal static partial class RtlProjectModuleIndexBuilder
{
    /// <summary>
    /// Builds the project index in one of two modes. Full parses every file in parallel and runs
    /// the semantic check per file. Declarations replays per-file structural records from the
    /// workspace cache, one file at a time, with no semantic check. Cancellation can throw at many
    /// points. Caches are written only after a cancellation check.
    /// </summary>
    public static RtlProjectModuleIndex Build(
        RtlProject project,
        string projectDir,
        HdlProjectAnalysisCache? cache = null,
        HdlProjectAnalysisMetrics? metrics = null,
        IReadOnlyDictionary<string, string>? sourceOverrides = null,
        IAnalysisStageObserver? observer = null,
        CancellationToken cancellationToken = default,
        (List<(string Path, RtlLanguage Language, string Source, string Fingerprint)> Parsed, List<HdlSyntaxError> Errors)? preloaded = null,
        RtlSymbolIndexRequest? symbolIndexRequest = null,
        RtlProjectRunSources? runSources = null,
        RtlProjectIndexMode indexMode = RtlProjectIndexMode.Full,
        WorkspaceCacheStore? workspaceCache = null,
        WorkspaceCacheFreshness freshness = WorkspaceCacheFreshness.Content,
        IReadOnlyList<string>? priorityPaths = null,
        RtlProjectCheckOptions? options = null,
        bool ipBlackBox = false)
    {
        // Only an explicit IP-component checkout is treated as a boundary. The project's
        // own components stay fully modelled and unit-level elaboration covers them.
        IReadOnlySet<string>? designatedIpModules = ipBlackBox ? DesignatedIpModulesOf(project) : null;
        options ??= RtlProjectCheckOptions.Default;
        bool declarationsOnly = indexMode == RtlProjectIndexMode.Declarations;

        // Guardrails, not the documented contract: "missing symbol indexes" asks whether the
        // caller has examined a Complete index, and a declaration index is always empty for
        // that question. Likewise a Declarations build reads its own files, so a caller
        // handing decoded sources would believe they were used while the mode was ignored.
        if (declarationsOnly && symbolIndexRequest is not null)
        {
            throw new ArgumentException(
                "A declaration index carries no symbol indexes; request a Full build.",
                nameof(symbolIndexRequest));
        }
        if (declarationsOnly && preloaded is not null)
        {
            throw new ArgumentException(
                "A declaration index loads its own files; preloaded is a Full-build parameter.",
                nameof(preloaded));
        }

        // Both flags follow the symbol request alone. Context artifacts are still recorded only
        // for files whose check produced a parse, scopes and references, so a set flag does not
        // promise an entry for every file.
        var index = new RtlProjectModuleIndex
        {
            HasSymbolIndexes = symbolIndexRequest is not null,
            HasContextArtifacts = symbolIndexRequest is not null,
        };
        var sw = Stopwatch.StartNew();

        // 1. Daten laden — own source files only. Dependency/library modules are
        //    never globbed or included here; they load on demand.
        //    The (length, ticks) a successful read resolved to, keyed by the exact path read.
        //    A miss can mean the file was read and failed — the store then leaves it uncached
        //    and reports it unreadable — or that the cache served a verified copy without
        //    reading at all. A coincidental path collision is harmless either way, because
        //    the stats are only ever stored under the path they were read from.
        Dictionary<string, (long Length, long Ticks)> observedStats =
            new(StringComparer.OrdinalIgnoreCase);

        // Every path the coordinator supplied, normalised the way the store normalises it, so
        // the served ones can be counted. This is what "a second open does no source file
        // content or hashing work" is measured against.
        HashSet<string> trustedPaths = new(StringComparer.OrdinalIgnoreCase);

        // The include roots are derived from the member files. Both caches receive them before any
        // parse, so a change of roots reaches the cached results that depend on them.
        var memberIncludeRoots = ProjectSourceAccess.BuildMemberIncludeRoots(
            projectDir, project.RtlFiles.Select(f => f.FilePath));
        cache?.EnsureIncludeDirectoriesCurrent(project.IncludeDirectories, memberIncludeRoots);
        cache?.BeginRun();

        workspaceCache?.EnsureIncludeDirectoriesCurrent(
            HdlProjectAnalysisCache.IncludeDirectoriesKey(project.IncludeDirectories, memberIncludeRoots));

        index.IncludeFragmentPaths.UnionWith(
            RtlProjectCompilationUnits.IncludeFragmentPaths(project, projectDir));

        // Included files that compile nothing on their own, gathered in parallel from their
        // bytes (the project store cached that read at load). They also cover fragments
        // already declared as compilation units; the two sets do not overlap.
        IReadOnlySet<string> includedDesignlessForBuild =
            RtlIncludedSourceProbe.IncludedDesignlessSources(project, projectDir);

        observer?.OnStageStarted("Loading source files");
        List<(string Path, RtlLanguage Language, string Source, string Fingerprint)> sourceFiles;
        // An empty override dictionary counts as no overrides.
        bool hasSourceOverrides = sourceOverrides is not null && sourceOverrides.Count > 0;
        // Preloaded files skip loading, and their read errors become index diagnostics. Otherwise
        // LoadProjectFiles reads the files. Stats, trusted paths and priority order are gathered
        // only in Declarations mode, and stat trust is passed only with StatOnly freshness.
        if (preloaded is var (preloadedFiles, readErrors))
        {
            sourceFiles = preloadedFiles;
            index.Diagnostics.AddRange(readErrors);
        }
        else
        {
            (sourceFiles, List<HdlSyntaxError> loadErrors) = LoadProjectFiles(
                project, projectDir, sourceOverrides, cancellationToken, fileStats: declarationsOnly ? observedStats : null,
                statTrust: declarationsOnly && freshness == WorkspaceCacheFreshness.StatOnly ? workspaceCache : null,
                trustedPaths: declarationsOnly ? trustedPaths : null,
                priorityPaths: declarationsOnly ? priorityPaths : null);
            index.Diagnostics.AddRange(loadErrors);
        }

        List<(string Path, RtlLanguage Language, string Source)> files =
            sourceFiles.Select(f => (f.Path, f.Language, f.Source)).ToList();
        // Keys ignore case. ToDictionary throws if two loaded paths differ only by case.
        Dictionary<string, string> fingerprintByPath = sourceFiles.ToDictionary(
            f => f.Path, f => f.Fingerprint, StringComparer.OrdinalIgnoreCase);
        // Any override, even for an unrelated file, keeps the workspace manifest from being
        // published below. Records may still be stored.
        bool storageBlockedByOverrides = hasSourceOverrides;
        // Provenance the session registers alongside the coordinator's bytes, so a later
        // context build it keeps alive can re-serve them instead of hitting the disk again.
        // "Not on disk with these bytes" is how a member means its own text and a fragment
        // means the synthesized text — the seed order below decides which the store keeps.
        runSources ??= new RtlProjectRunSources();
        foreach (var file in sourceFiles)
        {
            // A dirty buffer's bytes are not its on-disk bytes, so seeding it here would
            // let a later read that raced the load return the buffer to the build. The
            // overrides still win at the store, but a seed of disk text must not stand.
            if (sourceOverrides is not null && sourceOverrides.ContainsKey(file.Path))
                continue;
            // A served path is never seeded: doing so would overwrite the recorded
            // provenance with the wrong kind, and — the part that matters — would erase the
            // only copy of that file's bytes, which this session would then have to reopen.
            if (trustedPaths.Contains(file.Path))
                continue;
            runSources.Seed(file.Path, file.Source, file.Fingerprint);
        }

        // The session's parsed entries, keyed by path.
        Dictionary<string, HdlParsedFileCacheEntry> parsedEntries = new(StringComparer.OrdinalIgnoreCase);

        // The declaration layer for this build: the record each file resolved to, and the
        // records still to be stored.
        Dictionary<string, HdlStructuralRecord?> records = new(StringComparer.OrdinalIgnoreCase);
        List<HdlStructuralRecord> recordsToStore = new();
        HashSet<string> unreadable = new(StringComparer.OrdinalIgnoreCase);
        // Only RecordFor changes these counters, so they stay zero in a Full build.
        int recordHits = 0, recordMisses = 0, recordUncacheable = 0;

        metrics?.AddStage("File loading", sw.ElapsedMilliseconds);

        // Computed in both modes but only used for parsing and analysis in Full mode.
        int workers = options.WorkersFor(files.Count);
        if (metrics is not null)
            // Declarations never go wide: the mode reads its files one at a time, so a
            // worker count above one would only describe threads that did not run.
            metrics.WorkerCount = declarationsOnly ? 1 : workers;

        // A. Parallel per-file parse (+ cross-file interface pre-pass).
        if (!declarationsOnly && files.Count > 0)
        {
            Stopwatch stageSw = Stopwatch.StartNew();
            // One slot per file position, so workers write without locking. The merge below then
            // replays diagnostics and metrics in file order, whatever order the threads finished
            // in.
            var parseSlots = new (
                HdlParsedFileCacheEntry Entry,
                HdlProjectAnalysisMetrics Local,
                List<string> Diagnostics)[files.Count];

            RunBounded(Enumerable.Range(0, files.Count).ToList(), workers, cancellationToken, i =>
            {
                var file = files[i];
                // A private metrics object per worker. The shared metrics are summed afterwards on
                // this thread and never written concurrently.
                var local = new HdlProjectAnalysisMetrics();
                HdlParsedFileCacheEntry entry = ParseFileCached(
                    file.Path, file.Language, file.Source, cache, local,
                    fingerprintByPath[file.Path], project.IncludeDirectories, memberIncludeRoots, projectDir, cancellationToken);
                parseSlots[i] = (entry, local, CacheDiagnostics.FileIncluding(entry, file.Path));
            });

            // The parsed entries are filled only here, after RunBounded returns, because the
            // dictionary is not safe for concurrent writes.
            for (int i = 0; i < files.Count; i++)
            {
                var (entry, local, diagnostics) = parseSlots[i];
                parsedEntries[files[i].Path] = entry;
                CacheDiagnostics.Replay(diagnostics);
                if (metrics is not null)
                {
                    metrics.ParsedFileCount += local.ParsedFileCount;
                    metrics.ReusedFileCount += local.ReusedFileCount;
                    metrics.InvalidatedFileCount += local.InvalidatedFileCount;
                }
            }

            if (metrics is not null)
                metrics.ParallelParseMs = stageSw.ElapsedMilliseconds;
        }

        // The declared IP boundary, resolved to the modules this file set defines. Nested
        // modules count: a checkout often wraps the shipped design in a wrapper of its own.
        IReadOnlySet<string>? ipModules = designatedIpModules is null
            ? null
            : RtlIpComponentBoundary.BlackBoxModules(
                files.Select(f => ParsedAst(f.Path, f.Language, f.Source)), designatedIpModules, project.TopModuleName);

        // B. Cross-file resolution + everything that needs it.
        sw.Restart();
        observer?.OnStageStarted("Resolving cross-file references");
        // (a) Interface pre-pass FIRST so port-carrying modportrefs below are accepted.
        var definedModportsByInterface = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (absoluteFilePath, language, source) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var ast = ParsedAst(absoluteFilePath, language, source);
            if (ast is null)
                continue;
            foreach (var @interface in HdlAstQuery.FindInterfaces(ast))
            {
                if (string.IsNullOrEmpty(@interface.Name))
                    continue;
                // Modports merge across every declaration of an interface name, so duplicate
                // interfaces contribute the union of their modports.
                if (!definedModportsByInterface.TryGetValue(@interface.Name, out var modports))
                    definedModportsByInterface[@interface.Name] = modports = new HashSet<string>(StringComparer.Ordinal);
                foreach (var modport in @interface.Children.OfType<HdlModportDeclarationNode>())
                {
                    if (!string.IsNullOrEmpty(modport.Name))
                        modports.Add(modport.Name);
                }
            }

            // Wider than Modules, which drops a definition whose Verilog end label disagrees.
            // Port indexing must see those, or the instantiations inside obey a net guess.
            foreach (var module in HdlAstQuery.FindModules(ast))
            {
                if (string.IsNullOrEmpty(module.Name))
                    continue;
                var signature = HdlModulePortIndex.SignatureOf(module);
                var preference = ModuleDefinitionPreferences.Find(project, module.Name);
                if (preference is not null)
                {
                    // A deliberate alternative: the chosen definition's ports describe it even
                    // though other definitions share the name. Every other module stays
                    // ambiguous, so an instance of the default still obeys no guessed signature.
                    if (ModuleDefinitionPreferences.IsChosenFile(project, projectDir, module.Name, absoluteFilePath))
                        index.ModulePortSignatures[module.Name] = signature;
                    // A module with a preference never enters the ambiguity merge below. If no
                    // file of it is the chosen one, it gets no signature at all.
                    continue;
                }
                // The first declaration is stored as is. A later one with different ports turns
                // the entry ambiguous. For example, ports (a, b) followed by (a, c) become
                // ambiguous, while a repeat of (a, b) leaves it unchanged.
                index.ModulePortSignatures[module.Name] = index.ModulePortSignatures.TryGetValue(module.Name, out var previous)
                    && !previous.SamePortsAs(signature)
                        ? signature.AsAmbiguous()
                        : signature;
            }
        }

        // The module index's port layer is immutable and shared across runs, so the raw
        // module names it holds do not satisfy case-sensitive references the document's own
        // matchers accept. Its global name table stays empty: that is what forces each
        // document to pose its own static profile, which is the case-sensitive one — exactly
        // what this global's case-insensitive order would otherwise make the first document
        // dump impose on every other one it clones.
        Dictionary<string, HdlModulePortSignature> caseSensitive = new(StringComparer.Ordinal);
        foreach ((string moduleName, HdlModulePortSignature signature) in index.ModulePortSignatures)
        {
            // New signature objects go into an ordinal table, so this copy does not share
            // signature instances with ModulePortSignatures.
            caseSensitive[moduleName] = new HdlModulePortSignature(
                signature.Ports, signature.HasCompletePortList, signature.IsAmbiguous);
        }

        // The same immutability applies here, so the per-document `.*` facts are sealed
        // too rather than left for every build result to convert itself.
        index.ModulePortIndex = HdlModulePortIndex.Build(null, caseSensitive);
        var itemsForPrepass = definedModportsByInterface.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<string>)kv.Value, StringComparer.Ordinal);

        metrics?.AddStage("Interface pre-pass", sw.ElapsedMilliseconds);

        // (b) Package fixed point SECOND: converge each file's package scopes (imports resolved
        // against this checked file's own reachable scope), then seed preprocessed
        // syntax checking with the converged package scopes.
        sw.Restart();
        var scopeByPackage = new Dictionary<string, HdlScope>(StringComparer.Ordinal);
        // Stays at its initial value in a Declarations build and whenever no cache is given.
        // Otherwise it becomes zero with no packages, or the id the cache stores or returns.
        long packageKeyId = -1;
        if (!declarationsOnly)
        {
            var packageScopes = new List<(string Path, RtlLanguage Language, string Source, HdlParsedFileCacheEntry Entry)>();
            foreach (var (absoluteFilePath, language, source) in files)
            {
                HdlParsedFileCacheEntry entry = parsedEntries[absoluteFilePath];
                if (HdlAstQuery.FindPackages(entry.Ast).Any(p => !string.IsNullOrEmpty(p.Name)))
                    packageScopes.Add((absoluteFilePath, language, source, entry));
            }
            // The key covers each package file's path, language, content fingerprint and include
            // fingerprints. Any change to these forces a fresh fixed point instead of reuse.
            string? packageSetFingerprint = null;
            if (packageScopes.Count > 0 && cache is not null)
            {
                StringBuilder packageSetBuilder = new();
                foreach (var (path, language, _, entry) in packageScopes)
                {
                    packageSetBuilder.Append(path).Append('|').Append(language).Append('|').Append(entry.ContentFingerprint).Append('|');
                    // Sorted so the key does not depend on dictionary enumeration order.
                    foreach (var item in entry.IncludeFingerprints.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                        packageSetBuilder.Append(item.Key).Append('=').Append(item.Value).Append(';');
                    packageSetBuilder.Append('\n');
                }
                packageSetFingerprint = packageSetBuilder.ToString();
            }
            long packageDependencyKeyId = -1;
            Dictionary<string, HdlScope>? convergedPackageScopes = packageSetFingerprint is null
                ? null
                : cache!.TryGetConvergedPackageScopes(packageSetFingerprint, out packageDependencyKeyId);
            if (convergedPackageScopes is not null)
            {
                scopeByPackage = convergedPackageScopes;
                packageKeyId = packageDependencyKeyId;
                if (metrics is not null)
                    metrics.PackageScopesReused = true;
            }
            else
                for (int round = 0; round < (packageScopes.Count == 0 ? 0 : 8); round++)
                {
                cancellationToken.ThrowIfCancellationRequested();
                if (metrics is not null) metrics.PackageRoundCount++;
                var converged = new Dictionary<string, HdlScope>(StringComparer.Ordinal);
                // A copy of the previous round, so lookups within a round never see scopes
                // converged in that same round. The result of a round does not depend on file
                // order.
                var seedPackageScopes = new Dictionary<string, HdlScope>(scopeByPackage, StringComparer.Ordinal);
                foreach (var (absoluteFilePath, language, source, _) in packageScopes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HdlParsedFileCacheEntry lightEntry = EntryFor(absoluteFilePath, language, source);
                    if (metrics is not null) metrics.LightCheckCount++;
                    var symbols = HdlAnalysisService.BuildSymbolsOnly(
                        lightEntry, seedPackageScopes, cancellationToken);
                    // A file whose symbols fail to build contributes nothing to this round.
                    // Because the round's result replaces the previous one, its packages disappear
                    // until a later round succeeds.
                    if (symbols is null)
                        continue;
                    foreach (var package in HdlAstQuery.FindPackages(lightEntry.Ast))
                    {
                        if (!string.IsNullOrEmpty(package.Name)
                            && symbols.PackageScopes.TryGetValue(package.Name, out var scope)
                            && !converged.ContainsKey(package.Name))
                            converged[package.Name] = scope;
                    }
                }
                scopeByPackage = converged;
            }
            // Only a freshly computed set is stored. A reused set already has its id.
            if (packageSetFingerprint is not null && convergedPackageScopes is null)
                packageKeyId = cache!.StoreConvergedPackageScopes(packageSetFingerprint, scopeByPackage);
            foreach ((string name, HdlScope scope) in scopeByPackage)
                index.PackageScopeByName[name] = scope;
            // Packages seed every file's syntax check, so the package layer the check
            // keys on is the converged answer, computed or reused.
            if (packageScopes.Count == 0 && cache is not null)
                packageKeyId = 0;
        }
        metrics?.AddStage("Package fixed-point pre-pass", sw.ElapsedMilliseconds);

        // Full path: run the complete module/file semantic analysis and controlled
        // parallelism. Declarations path: replay only per-file declaration records
        // and avoid element-wise symbol snapshots and speculative checking.
        sw.Restart();
        var deferredBinds = new List<(string FilePath, RtlLanguage Language, BindDirectiveSyntax Bind, HdlModuleInstantiationNode Instantiation)>();
        var deferredModules = new List<(string FilePath, RtlLanguage Language, ModuleDeclarationSyntax Module, HdlScope? FileScope)>();
        var parseCoveredDesignUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (observer is not null)
            observer.OnStageStarted("Analyzing files");
        int semanticAnalyzed = 0;

        // Included files that host an instance: the unit that instantiates them has no
        // body to hang them off, but they are still part of the hierarchy and their own
        // diagnostics belong to the project. Bounded here, replayed once below, so no
        // caller has to keep the `HdlCheckResult`s of unchanged views alive.
        var includeInstanceHosts = new Dictionary<string, List<(string Path, RtlLanguage Language, HdlCheckResult Result, HdlIncludeInstance Instance)>>(StringComparer.OrdinalIgnoreCase);
        var includeGraph = new RtlIncludeGraph.Builder();

        // Full mode only. The merge loop below takes slots in the same order as the files, so the
        // slots must follow file order.
        RtlProjectFileAnalysisRun? parallelResult = declarationsOnly
            ? null
            : AnalyzeFilesInParallel(
                files, parsedEntries, index, cache, metrics, observer, options, workers, packageKeyId,
                itemsForPrepass, scopeByPackage, caseSensitive, project.IncludeDirectories,
                memberIncludeRoots, projectDir, symbolIndexRequest, cancellationToken, ipModules);

        if (parallelResult is not null && observer is not null)
            observer.OnStageStarted("Merging file results");

        var mergeSw = Stopwatch.StartNew();
        int slotIndex = 0;
        if (!declarationsOnly)
        foreach (var (absoluteFilePath, language, source) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (observer is not null)
                observer.OnCheckpoint(absoluteFilePath, ++semanticAnalyzed, files.Count);

            HdlParsedFileCacheEntry entry = EntryFor(absoluteFilePath, language, source);
            // slotIndex advances once per file, in the same order the slots were produced.
            RtlProjectFileAnalysisSlot slot = parallelResult!.Slots[slotIndex++];
            HdlCheckResult result = slot.Result;
            if (metrics is not null && !slot.Reused)
                metrics.FullCheckCount++;

            index.Diagnostics.AddRange(result.Diagnostics);
            if (observer is not null)
                observer.OnDiagnosticsSoFar(index.Diagnostics.Count);

            RecordIncludeInstances(
                index, absoluteFilePath, language, result, includeInstanceHosts, IsDesignlessInclude);

            // The graph records closure membership and every unresolved include, so a
            // fragment's exclusions and include guards are answered without reopening
            // the file. Edges come from `result.Includes` once; `Reachable` (inside the
            // graph) owns the total step bound.
            includeGraph.Add(absoluteFilePath, result.Includes, result.UnresolvedIncludes);

            // The structure side is cheap — a cached result carries it as a field — and
            // every read needs it, so it is not part of the bounded layer.
            index.StructureByFile[absoluteFilePath] = result.Structure;

            // The bounded side: the name-first symbol index always, and the parse result
            // plus scope only when the check produced all three of them.
            if (symbolIndexRequest is RtlSymbolIndexRequest symbolRequest)
            {
                // Uses the symbol index the parallel pass built when it exists, and builds one now
                // otherwise.
                index.SymbolIndexByFile[absoluteFilePath] = new RtlProjectFileSemantics(
                    slot.SymbolIndex
                    ?? HdlSymbolInfoExtractor.Build(
                        result, absoluteFilePath,
                        symbolRequest.ProjectId, long.MinValue, symbolRequest.AnalysisVersion,
                        cancellationToken),
                    source.Length);
                if (result.Parse is not null
                    && result.Scopes is not null
                    && result.References is not null)
                    index.ContextArtifactsByFile[absoluteFilePath] = new RtlProjectFileContextArtifacts(
                        language, result.Parse, result.Scopes, result.References,
                        result.SourceMap, source.Length, result.MacroEvents);
            }

            if (result.Parse is not null)
            {
                foreach (var bind in result.Parse.Binds)
                    deferredBinds.Add((
                        absoluteFilePath,
                        language,
                        bind,
                        result.Ast is not null
                            && result.Ast.BindCheckerInstantiations.TryGetValue(bind, out var instantiation)
                                ? instantiation
                                : null!));

                // Module bodies are file scoped until their owning declaration is converged,
                // but the AST/scope payload above is nonserializable and therefore available
                // only in this semantic run. Retain only the exact public declaration boundary:
                // its same file identifies the unique owner for serialized file-scoped units,
                // while the module scope (when present) is the synthesized-generate context.
                foreach (var module in result.Parse.Modules)
                    deferredModules.Add((
                        absoluteFilePath,
                        language,
                        module,
                        result.Scopes is not null
                            && result.Scopes.ModuleScopes.TryGetValue(module.Name, out var moduleScope)
                                ? moduleScope
                                : null));

                CollectParseLayerUnits(
                    index, absoluteFilePath, parseCoveredDesignUnits,
                    hasModuleSyntax: result.Parse.Modules.Count > 0,
                    protectedRegionCount: result.ProtectedRegions.Count,
                    primitives: result.Parse.Primitives.Select(
                        p => new HdlDesignUnitName(p.Name, p.Line, p.Column)).ToList(),
                    checkers: result.Parse.FileScopeCheckers.Select(
                        c => new HdlDesignUnitName(c.Name, c.Line, c.Column)).ToList(),
                    programs: result.Parse.Programs.Select(
                        p => new HdlDesignUnitName(p.Name, p.Line, p.Column)).ToList());
            }

            if (result.Ast is not null)
            {
                foreach (var (definition, module) in CollectAstUnits(
                    index, absoluteFilePath, language, entry.Ast, parseCoveredDesignUnits))
                {
                    if (result.Scopes is not null
                        && result.Scopes.ModuleScopes.TryGetValue(module.Name, out var moduleScope))
                        index.ScopeByDefinition[definition] = moduleScope;
                }

                if (result.Scopes is not null)
                {
                    foreach (var (ifaceName, ifaceScope) in result.Scopes.InterfaceScopes)
                    {
                        // The first file to define an interface scope keeps it.
                        if (!index.InterfaceScopeByName.ContainsKey(ifaceName))
                            index.InterfaceScopeByName[ifaceName] = ifaceScope;
                    }
                }
            }
        }
        else
        foreach (var (absoluteFilePath, language, source) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (observer is not null)
                observer.OnCheckpoint(absoluteFilePath, ++semanticAnalyzed, files.Count);

            // A file without a record (unreadable or not characterised) contributes nothing.
            HdlStructuralRecord? record = RecordFor(absoluteFilePath, language, source);
            // A null record is an unreadable file. It adds no units, includes or hosts.
            if (record is null)
                continue;

            if (observer is not null)
                observer.OnDiagnosticsSoFar(index.Diagnostics.Count);

            RecordIncludeHosts(index, absoluteFilePath, language, record.IncludeInstances);
            includeGraph.Add(absoluteFilePath, record.Includes, record.UnresolvedIncludes);

            CollectParseLayerUnits(
                index, absoluteFilePath, parseCoveredDesignUnits,
                hasModuleSyntax: record.HasModuleSyntax,
                protectedRegionCount: record.ProtectedRegionCount,
                primitives: record.Primitives, checkers: record.Checkers, programs: record.Programs);
            CollectAstUnits(index, absoluteFilePath, language, record.Ast, parseCoveredDesignUnits);
        }

        // An include fragment that hosts instances is indexed through the first view
        // that included it.
        if (symbolIndexRequest is RtlSymbolIndexRequest includeHostSymbolRequest)
        {
            // Occurrences follow the order of the host files, so a fragment is always indexed
            // through the first file in load order that included it.
            foreach (var (fragmentPath, occurrences) in includeInstanceHosts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (occurrences.Count == 0)
                    continue;

                var (firstPath, firstLanguage, firstResult, firstInstance) = occurrences[0];
                string firstFull = Editor.IncludeCaretTranslator.FullPath(firstInstance.ResolvedFilePath);
                index.SymbolIndexByFile[fragmentPath] = new RtlProjectFileSemantics(
                    HdlSymbolInfoExtractor.Build(
                        firstResult, firstFull,
                        includeHostSymbolRequest.ProjectId, long.MinValue,
                        includeHostSymbolRequest.AnalysisVersion,
                        cancellationToken,
                        firstPath),
                    firstInstance.TextLength);

                Editor.IncludeFragmentContext? context = Editor.IncludeContextAnalyzer.BuildContext(
                    firstResult, firstFull, firstPath, firstLanguage, firstInstance);
                if (context is not null)
                    index.FragmentContextByFile[fragmentPath] = new RtlProjectFragmentContext(
                        context, firstInstance.TextLength);
            }
        }

        if (metrics is not null && parallelResult is not null)
            metrics.MergeMs = mergeSw.ElapsedMilliseconds;

        metrics?.AddStage("Module/package/interface index build", sw.ElapsedMilliseconds);

        sw.Restart();
        if (observer is not null)
            observer.OnStageStarted("Elaborating parameters and generate blocks");

        // The final index is arranged here, where every package and every module is known together.
        ResolvePackageTransitiveClosures(index);

        // A project's preferences choose among an identically named module's definitions, so
        // the generic rule — an empty combination report rather than a guessed netlist — would
        // leave the very combinations this control exists to pick without a netlist. Applied
        // once, beside the package layer.
        ModulePreferenceResult preferences =
            ModuleDefinitionPreferences.Apply(project, projectDir, index);

        foreach (string moduleName in preferences.Applied)
            index.ExplicitlySelectedModules.Add(moduleName);
        index.ModulePreferenceProblems = preferences.Problems;

        // A large IP netlist, declared rather than guessed: cells of it elaborate with
        // port-connection rigour but are never reached (see the collector).
        if (project.IpComponents is { } ipComponents)
            foreach (string component in ipComponents)
                if (!string.IsNullOrWhiteSpace(component))
                    index.IpComponentModules.Add(component.Trim());

        // A full, undeclared checkout of an IP library: banded rather than driver-walked.
        if (ipModules is not null)
            index.IpBlackBoxModules.UnionWith(ipModules);

        // These steps run in sequence on the shared index. Generate expansion comes before
        // ResolveInstances so instances created inside generate blocks are resolved as well. IP
        // detection follows resolution.
        DetectDuplicateDefinitions(index);

        ExpandGenerateInstances(index, cancellationToken);

        ResolveInstances(index);

        DetectUninstantiatedIpComponents(index);

        cancellationToken.ThrowIfCancellationRequested();
        // `HdlAnalysisService.Build` reports per-file instantiation checking for unresolved
        // instances, but that is not an authoritative project-wide check: dependency library
        // modules load on demand and are legitimately outside the project. HDLW0006
        // belongs to the project-wide instance resolver and is recomputed correctly in
        // ResolveInstances — drop the per-file advisory duplicate so each trigger is reported
        // exactly once, at its correct (Warning) severity.
        index.Diagnostics.RemoveAll(d => d.InternalId == "HDLW0006");

        CheckCircularPackageImports(index);

        if (!declarationsOnly)
        {
            // The deferred binds and modules are filled only by the Full merge loop, so there is
            // nothing to resolve in a Declarations build.
            RtlProjectCrossFileResolver.ResolveBinds(index, deferredBinds, cancellationToken);
            RtlProjectCrossFileResolver.ResolveHierarchicalReferences(
                index, deferredModules, cancellationToken);
        }

        // A path excluded as a library source takes part in no build at all, so it has
        // no unit to fall back on: HDLW0039 reports it.
        IReadOnlySet<string> projectLibraryPaths = LibraryOnlyFilePaths(project, projectDir);

        // Unreadable files have no declaration sets, which would read as "declares nothing"
        // and fire HDLW0039 on every pass over a project that has them, so they are left out.
        CheckFilesWithNoReachableContent(
            unreadable.Count == 0 ? files : files.Where(f => !unreadable.Contains(f.Path)).ToList(),
            parseCoveredDesignUnits,
            projectLibraryPaths,
            index);

        metrics?.AddStage("Package closures / generate expansion / instance resolution", sw.ElapsedMilliseconds);

        index.IncludeGraph = includeGraph.Build();

        // A declaration build records each file beside its exact content after every
        // project source input above is already known.
        if (declarationsOnly && workspaceCache is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A Store call that returns false is not counted as written.
            int recordsStored = 0;
            foreach (HdlStructuralRecord record in recordsToStore)
                if (workspaceCache.Store(record))
                    recordsStored++;

            int pruned = 0;
            if (!storageBlockedByOverrides)
            {
                // Only the files this build ran against and agrees with on disk may be
                // published as complete. A file submitted through an override is not the
                // content this namespace describes, and a path that could not be characterised
                // has nothing to report either.
                var liveFiles = new List<WorkspaceCacheLiveFile>();
                foreach (var (path, language, _, contentFingerprint) in sourceFiles)
                {
                    if (unreadable.Contains(path))
                        continue;
                    // A path with no observed stats, such as one served by the cache without being
                    // read, is not listed as live.
                    if (!observedStats.TryGetValue(path, out var stat))
                        continue;
                    string identity = fingerprintByPath.TryGetValue(path, out string? preserved)
                        ? preserved
                        : contentFingerprint;
                    liveFiles.Add(new WorkspaceCacheLiveFile(
                        path, language, stat.Length, stat.Ticks, identity));
                }
                pruned = workspaceCache.Complete(liveFiles);
            }

            if (metrics is not null)
            {
                metrics.RecordHitCount = recordHits;
                metrics.RecordMissCount = recordMisses;
                metrics.RecordUncacheableCount = recordUncacheable;
                metrics.RecordsWritten = recordsStored;
                metrics.RecordsPruned = pruned;
            }
            AppLog.Logger.Information(nameof(WorkspaceCache),
                $"Workspace cache ({(freshness == WorkspaceCacheFreshness.StatOnly ? "warm" : "verified")}): " +
                $"{recordHits} records reused, {recordMisses} parsed, {recordUncacheable} uncacheable " +
                "(declare a function), " +
                $"{recordsStored} written, {pruned} pruned, {files.Count} files" +
                (metrics is not null ? $"; invalidated {metrics.InvalidatedFileCount}" : "") +
                (storageBlockedByOverrides
                    ? "; manifest not published (unsaved buffers)"
                    : $"; {workspaceCache.Describe()}") +
                (cache is not null ? "; parse cache [" + cache.Statistics.Describe() + "]" : "") + ".");

            // Only a run that actually held a large transient set may reclaim heap. The flag
            // is the store's own, not this build's alone: a build that wrote nothing left the
            // previous build's records registered for collection, so its pass is the one that
            // reclaims them.
            bool meaningfulRecordPass = recordMisses + recordUncacheable >= MemoryTelemetry.ColdBuildCompactionThreshold;
            // The pending flag carries across builds. A large cold build compacts now and sets the
            // flag, so the next build compacts too even if it parsed little. That next build then
            // clears the flag unless it was large itself.
            if (meaningfulRecordPass || workspaceCache.CompactionPending)
                MemoryTelemetry.CompactAfterLargeBuild(
                    recordMisses + recordUncacheable, cache: cache);
            workspaceCache.CompactionPending = meaningfulRecordPass;
        }

        // Once every file is resolved the converged package set is known for real, so each
        // parse is keyed by the package environment it was analysed under. A cancelled
        // build stores nothing.
        if (parallelResult is not null && cache is not null)
        {
            // Checked just before storing, so a cancelled build writes no analysis results.
            cancellationToken.ThrowIfCancellationRequested();
            StoreAnalysisResults(
                parallelResult, files, parsedEntries, cache, options, packageKeyId);
        }

        if (metrics is not null)
        {
            metrics.IncludeReadCount = runSources.ReadCount;
            metrics.IncludeReadReusedCount = runSources.ServedCount;
        }

        if (cache is not null)
        {
            var projectPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in project.RtlFiles)
            {
                // A path that fails to resolve is left out of the set the parse cache is pruned
                // against.
                try { projectPaths.Add(NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, file.FilePath))); }
                catch { }
            }
            int pruned = cache.PruneParsedFiles(projectPaths);
            if (metrics is not null)
                metrics.PrunedFileCount = pruned;
        }

        return index;

        // The parsed entry of a file, parsed on first use when the parallel pass did not cover it.
        HdlParsedFileCacheEntry EntryFor(string path, RtlLanguage language, string source)
        {
            // After pass A a Full build always hits here. A Declarations build parses on first
            // request. Either way ParsedAst and RecordFor share one parse per path.
            if (parsedEntries.TryGetValue(path, out HdlParsedFileCacheEntry? parsed))
                return parsed;
            parsed = ParseFileCached(
                path, language, source, cache, metrics, fingerprintByPath[path],
                project.IncludeDirectories, memberIncludeRoots, projectDir, cancellationToken);
            parsedEntries[path] = parsed;
            return parsed;
        }

        // The syntax tree of a file: from its declaration record in a declaration build,
        // from its parse otherwise.
        HdlAstResult? ParsedAst(string path, RtlLanguage language, string source) =>
            declarationsOnly
                ? RecordFor(path, language, source)?.Ast
                : EntryFor(path, language, source).Ast;

        // The declaration record of a file: a stored one that still matches its content,
        // otherwise one built from its parse and queued for storing.
        HdlStructuralRecord? RecordFor(string path, RtlLanguage language, string source)
        {
            // Null records are memoised too, so an unreadable file is counted only once.
            if (records.TryGetValue(path, out HdlStructuralRecord? known))
                return known;

            // An overridden file neither reads nor queues a stored record, because its text is not
            // what is on disk. It is counted as uncacheable instead.
            bool overridden = sourceOverrides is not null && sourceOverrides.ContainsKey(path);
            HdlStructuralRecord? record = overridden
                ? null
                : workspaceCache?.TryGetRecord(path, language, fingerprintByPath[path]);
            if (record is not null)
            {
                recordHits++;
            }
            else
            {
                record = HdlStructuralRecord.FromEntry(EntryFor(path, language, source));
                // Unreadable files are left out of the no-reachable-content check and out of the
                // live-file list published below.
                if (record is null)
                    unreadable.Add(path);
                else if (overridden)
                    recordUncacheable++;
                else
                {
                    recordMisses++;
                    recordsToStore.Add(record);
                }
            }
            records[path] = record;
            return record;
        }

        bool IsDesignlessInclude(string includePath) =>
            includedDesignlessForBuild.Contains(includePath);
    }
}

/*
 * Builds and queries a project-wide module index from parsed RTL files. It collects instance edges
 * per module, including instances expanded out of generate blocks, and resolves each instance type
 * against the module definitions. It finds root, reachable and disconnected modules and emits
 * project diagnostics for duplicate definitions, unresolved instances and IP components that are
 * never instantiated. It also analyzes files in parallel with optional cache reuse, then stores
 * the fresh results. The shared state is the RtlProjectModuleIndex. FindRootModules and
 * reachability follow only references that ResolveInstances has marked resolved, and
 * StoreAnalysisResults expects the run that AnalyzeFilesInParallel returned for the same files
 * list in the same order.
 */
using System.IO;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Coverage;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Analysis;
using System.Diagnostics;

namespace TalnoLor
{
    internal static partial class RtlProjectModuleIndexBuilder
    {
        /// <summary>
        /// Collects a module's instance references in two passes. The first pass takes direct
        /// instances. The second walks each top-level generate block, taking its own instantiations
        /// and then expanding its nested for, if and case constructs against paramValues. Every
        /// reference goes into one list in that order, and the iteration-limit diagnostics list is
        /// handed to every helper.
        /// </summary>
        internal static List<RtlProjectInstanceReference> BuildInstanceEdgesForModule(
            RtlProjectModuleDefinition def,
            HdlModuleNode moduleNode,
            string moduleName,
            IReadOnlyDictionary<string, long?> paramValues,
            List<HdlSyntaxError> iterationLimitDiagnostics,
            CancellationToken cancellationToken = default,
            List<RtlProjectDefparamDirective>? scopedDefparams = null)
        {
            var refs = new List<RtlProjectInstanceReference>();

            // Direct instances (not in generate blocks)
            foreach (var inst in HdlAstQuery.FindInstances(moduleNode))
                AddInstanceOrArray(inst, moduleName, def, paramValues, null, refs, iterationLimitDiagnostics);

            // Instances inside generate blocks — expanded with concrete param values
            var sourceOrderGenCounter = new GenblkCounter();
            foreach (var genBlk in moduleNode.Children.OfType<HdlGenerateBlockNode>())
            {
                // Cancellation is checked once per top-level generate block, not per instance.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var inst in genBlk.Instantiations)
                    AddInstanceOrArray(inst, moduleName, def, paramValues, null, refs, iterationLimitDiagnostics);

                ExpandNestedGenerateConstructsInSourceOrder(
                    genBlk.NestedForLoops,
                    genBlk.NestedConditionals,
                    genBlk.NestedCases,
                    moduleName,
                    def,
                    paramValues,
                    refs,
                    iterationLimitDiagnostics,
                    null,
                    sourceOrderGenCounter,
                    cancellationToken,
                    scopedDefparams);
            }

            return refs;
        }

        /// <summary>
        /// A root is a defined module name that is never the resolved target of any instance. For
        /// example, if A instantiates B and B instantiates C, the result is [A]. A module that
        /// instantiates itself is excluded, and a cycle with no outside parent yields no root.
        /// Unresolved references mark nothing. Ordinal sorting keeps the output deterministic, and
        /// an empty index gives an empty list.
        /// </summary>
        internal static List<string> FindRootModules(RtlProjectModuleIndex index)
        {
            var instantiated = new HashSet<string>(StringComparer.Ordinal);
            foreach (var refs in index.InstancesByParentModule.Values)
                foreach (var r in refs)
                    if (r.IsResolved && r.ResolvedDefinition is not null)
                        instantiated.Add(r.ResolvedDefinition.Name);

            return index.DefinitionsByName.Keys
                .Where(m => !instantiated.Contains(m))
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns the explicit TopModuleName if set, else null.
        /// </summary>
        internal static string? ResolveEffectiveTopModuleName(RtlProject project, RtlProjectModuleIndex index)
        {
            // An empty string counts as unset. No root is inferred, so a null result makes
            // FindDisconnectedModules skip its analysis.
            if (!string.IsNullOrEmpty(project.TopModuleName))
                return project.TopModuleName;
            return null;
        }

        /// <summary>
        /// The result always contains topModuleName, even when it has no instances. Every other
        /// name is the resolved target of a reference reached from it.
        /// </summary>
        internal static HashSet<string> CollectReachableModules(
            string topModuleName,
            RtlProjectModuleIndex index)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            CollectReachableModulesInto(topModuleName, index, visited);
            return visited;
        }

        private static void CollectReachableModulesInto(
            string moduleName,
            RtlProjectModuleIndex index,
            HashSet<string> visited)
        {
            // Adding the name before visiting its children stops the recursion on cycles such as
            // A→B→A and skips modules already seen through another path. Recursion depth grows
            // with the hierarchy depth.
            if (!visited.Add(moduleName)) return;
            if (!index.InstancesByParentModule.TryGetValue(moduleName, out var refs)) return;
            foreach (var r in refs)
                if (r.IsResolved && r.ResolvedDefinition is not null)
                    CollectReachableModulesInto(r.ResolvedDefinition.Name, index, visited);
        }

        /// <summary>
        /// Matching ignores case, so "TB_top" and "alu_TB" match while "tbx_core" does not.
        /// </summary>
        internal static bool IsTestbenchName(string name) =>
            name.StartsWith("tb_", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("_tb", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The module qualifies if either its own name or its file's base name matches, so module
        /// "alu" in "alu_tb.v" counts.
        /// </summary>
        internal static bool IsTestbenchModule(RtlProjectModuleDefinition def) =>
            IsTestbenchName(def.Name) ||
            IsTestbenchName(Path.GetFileNameWithoutExtension(def.FilePath));

        /// <summary>
        /// Returns the primary definition of every indexed module that cannot be reached from the
        /// explicit top module and is not classified as a test file. The order follows the
        /// enumeration of DefinitionsByName. Without a top module, or when the top is not defined,
        /// the result is empty.
        /// </summary>
        internal static List<RtlProjectModuleDefinition> FindDisconnectedModules(
            RtlProject project,
            RtlProjectModuleIndex index,
            string? projectDir = null)
        {
            var result = new List<RtlProjectModuleDefinition>();
            
            // Only perform disconnect analysis if user has explicitly selected a top module.
            string? topName = ResolveEffectiveTopModuleName(project, index);
            if (string.IsNullOrEmpty(topName))
                return result;

            // Only check if the top module exists in our index
            if (index.GetPrimaryDefinition(topName) == null)
                return result;

            // BFS only from an explicitly user-selected TopModuleName.
            var reachable = CollectReachableModules(topName, index);
            
            // Pre-resolve entries once instead of per module
            var entryByPath = BuildEntryByPathIndex(project, projectDir);

            foreach (var moduleName in index.DefinitionsByName.Keys)
            {
                if (!reachable.Contains(moduleName))
                {
                    var def = index.GetPrimaryDefinition(moduleName);
                    if (def is not null)
                    {
                        // Ensure the file isn't intentionally marked as a test file
                        RtlProjectFile? entry = null;
                        // The map keys are normalized absolute paths compared without regard to
                        // case, so the lookup succeeds only when def.FilePath is in that form. If
                        // projectDir was empty the map is null, entry stays null, and the
                        // classifier decides from the path and module name alone.
                        entryByPath?.TryGetValue(def.FilePath, out entry);
                        
                        if (!RtlProjectTestFileClassifier.IsTestFile(entry, def.FilePath, new[] { def.Name }))
                            result.Add(def);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Counts every '[' in the text as one dimension. For example, "[3:0][7:0]" gives 2. Text
        /// without brackets gives 1 when a range expression exists and 0 otherwise.
        /// </summary>
        private static int CountUnpackedDimensions(string text, HdlRangeExpressionNode? expression)
        {
            int brackets = 0;
            foreach (var ch in text)
            {
                if (ch == '[') brackets++;
            }
            if (brackets == 0 && expression != null) return 1;
            return brackets;
        }

        /// <summary>
        /// Returns null when no project directory is given. When two entries normalize to the same
        /// path, the later one overwrites the earlier.
        /// </summary>
        private static Dictionary<string, RtlProjectFile>? BuildEntryByPathIndex(RtlProject project, string? projectDir)
        {
            if (string.IsNullOrEmpty(projectDir))
                return null;

            var entryByPath = new Dictionary<string, RtlProjectFile>(StringComparer.OrdinalIgnoreCase);
            // Pre-resolve known entries to absolute paths to avoid repeated IO.Path queries
            foreach (var f in project.RtlFiles)
            {
                var abs = NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, f.FilePath));
                entryByPath[abs] = f;
            }
            return entryByPath;
        }

        // ── Diagnostics ───────────────────────────────────────────────────────

        private static void DetectDuplicateDefinitions(RtlProjectModuleIndex index)
        {
            foreach (var kvp in index.DefinitionsByName)
            {
                if (kvp.Value.Count <= 1) continue;

                var locList = string.Join(", ", kvp.Value.Select(
                    d => $"{Path.GetFileName(d.FilePath)}:{d.Line}"));
                var primaryDef = kvp.Value[0];   // already in project file order
                bool explicitlySelected = index.ExplicitlySelectedModules.Contains(kvp.Key);
                string selectionReason = explicitlySelected
                    ? "because you chose it"
                    : "because it is the first in project file order";
                var diagMsg =
                    $"Module '{kvp.Key}' is declared {kvp.Value.Count} times: {locList}. " +
                    $"The definition in '{Path.GetFileName(primaryDef.FilePath)}' is used for the project " +
                    $"hierarchy, {selectionReason}.";

                var diag = MakeDiagnostic(primaryDef.FilePath, primaryDef.Language,
                    primaryDef.Line, diagMsg, "PROJ0002",
                    "Duplicate module definition");

                // Every definition, the primary included, becomes a related location that
                // highlights the module name for its full length.
                foreach (var dup in kvp.Value)
                {
                    // Reference identity singles out exactly the list entry used as primary, even
                    // if another entry holds equal values.
                    bool isPrimary = ReferenceEquals(dup, primaryDef);
                    string repeatedDeclarationNote = isPrimary
                        ? explicitlySelected
                            ? "Selected definition - chosen by you, used for the project hierarchy."
                            : "Selected definition - used for the project hierarchy."
                        : "Additional definition - not used for the project hierarchy.";
                    diag.RelatedLocations.Add(new HdlRelatedLocation(
                        "moduleDefinition", dup.FilePath, dup.Line, dup.Column, repeatedDeclarationNote, dup.Name.Length,
                        "PROJ0002"));
                }

                index.Diagnostics.Add(diag);
            }
        }

        /// <summary>
        /// Resolves instance type references against the module registry.
        /// Unresolved types produce a diagnostic unless the parent module is an IP black box.
        /// Duplicate definitions all resolve to the primary (first) definition.
        /// </summary>
        private static void ResolveInstances(RtlProjectModuleIndex index)
        {
            // A type with a primary definition is marked resolved, whatever its classification.
            // The classification matters only when no definition exists. A diagnostic is raised
            // only for a type classified Unresolved whose parent is not an IP black box. Every
            // diagnostic is tagged Verilog, whatever the file's language.
            foreach (var (_, instList) in index.InstancesByParentModule)
            {
                foreach (var inst in instList)
                {
                    var classification = ClassifyInstance(index, inst);

                    var def = index.GetPrimaryDefinition(inst.InstanceType);
                    if (def is not null)
                    {
                        inst.IsResolved         = true;
                        inst.ResolvedDefinition = def;
                        continue;
                    }

                    if (classification != RtlModuleClassification.Unresolved ||
                        index.IpBlackBoxModules.Contains(inst.ParentModuleName))
                        continue;

                    // The diagnostic points at the type name when it has a position. TypeLine 12
                    // with TypeColumn 5 gives 12:5, and TypeLine 0 falls back to the instance's
                    // own Line and Column.
                    int typeLine = inst.TypeLine > 0 ? inst.TypeLine : inst.Line;
                    int typeCol  = inst.TypeLine > 0 ? inst.TypeColumn : inst.Column;
                    index.Diagnostics.Add(MakeDiagnostic(
                        inst.FilePath, RtlLanguage.Verilog, typeLine,
                        $"Instance '{inst.DisplayName}' in module '{inst.ParentModuleName}' has type " +
                        $"'{inst.InstanceType}', which was not found in any project file.",
                        "PROJ0003",
                        "Unresolved module instance",
                        column: typeCol, length: inst.InstanceType.Length));
                }
            }
        }

        internal static RtlModuleClassification ClassifyInstance(
            RtlProjectModuleIndex index,
            RtlProjectInstanceReference inst) =>
            index.ClassifyModule(inst.InstanceType);

        /// <summary>
        /// Uses the same filter as the diagnostic branch of ResolveInstances, so these lists match
        /// the PROJ0003 diagnostics. It checks the classification, not IsResolved.
        /// </summary>
        internal static bool IsReportableUnresolvedInstance(
            RtlProjectModuleIndex index,
            RtlProjectInstanceReference inst) =>
            ClassifyInstance(index, inst) == RtlModuleClassification.Unresolved &&
            !index.IpBlackBoxModules.Contains(inst.ParentModuleName);

        internal static bool IsIpComponentInstance(
            RtlProjectModuleIndex index,
            RtlProjectInstanceReference inst) =>
            ClassifyInstance(index, inst) == RtlModuleClassification.IpComponent;

        /// <summary>
        /// Unresolved real module/subsystem references only — not IP components, interfaces,
        /// primitives, or excluded parent scopes.
        /// </summary>
        internal static List<(string ModuleName, List<RtlProjectInstanceReference> References)>
            CollectUnresolvedModuleReferences(RtlProjectModuleIndex index)
        {
            // Groups references by type name with ordinal keys. Groups come out sorted by name.
            // Inside a group, references are sorted by file path ignoring case, then by type line
            // with the same fallback to Line. OrderBy is stable, so ties keep their enumeration
            // order.
            var map = new Dictionary<string, List<RtlProjectInstanceReference>>(StringComparer.Ordinal);
            foreach (var (_, instList) in index.InstancesByParentModule)
                foreach (var inst in instList)
                {
                    if (!IsReportableUnresolvedInstance(index, inst)) continue;
                    if (!map.TryGetValue(inst.InstanceType, out var list))
                        map[inst.InstanceType] = list = new List<RtlProjectInstanceReference>();
                    list.Add(inst);
                }

            return map
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (kv.Key, kv.Value
                    .OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.TypeLine > 0 ? r.TypeLine : r.Line)
                    .ToList()))
                .ToList();
        }

        /// <summary>
        /// IP component types with occurrences grouped by type name.
        /// </summary>
        internal static List<(string ModuleName, List<RtlProjectInstanceReference> References)>
            CollectIpComponentReferences(RtlProjectModuleIndex index)
        {
            // Uses the same grouping and ordering as CollectUnresolvedModuleReferences, but keeps
            // only references whose type is classified as an IP component.
            var map = new Dictionary<string, List<RtlProjectInstanceReference>>(StringComparer.Ordinal);
            foreach (var (_, instList) in index.InstancesByParentModule)
                foreach (var inst in instList)
                {
                    if (!IsIpComponentInstance(index, inst)) continue;
                    if (!map.TryGetValue(inst.InstanceType, out var list))
                        map[inst.InstanceType] = list = new List<RtlProjectInstanceReference>();
                    list.Add(inst);
                }

            return map
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (kv.Key, kv.Value
                    .OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.TypeLine > 0 ? r.TypeLine : r.Line)
                    .ToList()))
                .ToList();
        }

        private static void DetectUninstantiatedIpComponents(RtlProjectModuleIndex index)
        {
            // With no IP component names there is nothing to check, and UninstantiatedIpComponents
            // is left as it was.
            if (index.IpComponentModules.Count == 0) return;

            var instantiated = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (_, instList) in index.InstancesByParentModule)
            {
                foreach (var inst in instList)
                {
                    if (index.IpComponentModules.Contains(inst.InstanceType))
                        instantiated.Add(inst.InstanceType);
                }
            }

            // A name counts as uninstantiated only if no instance uses it and it is not also
            // defined as a module, interface or primitive. The sorted list is assigned only when
            // it is non-empty.
            var uninstantiated = index.IpComponentModules
                .Where(name => !instantiated.Contains(name) &&
                               !index.DefinitionsByName.ContainsKey(name) &&
                               !index.InterfaceNames.Contains(name) &&
                               !index.PrimitivesByName.ContainsKey(name))
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            if (uninstantiated.Count > 0)
                index.UninstantiatedIpComponents = uninstantiated;
        }

        public static string NormalizePath(string path)
        {
            // Relative paths resolve against the process's current directory. When GetFullPath
            // throws, the input comes back unchanged.
            try { return Path.GetFullPath(path); } catch { return path; }
        }

        internal static HdlSyntaxError MakeDiagnostic(string filePath, RtlLanguage lang,
            int line, string message, string ruleId, string ruleTitle,
            HdlDiagnosticSeverity severity = HdlDiagnosticSeverity.Warning,
            int column = 0, int? length = null)
        {
            // The project diagnostic catalog is consulted first. The rule registry is used only
            // when the catalog has no non-empty suggestion for the rule.
            string? suggestion = HdlProjectDiagnosticCatalog.Entries
                .FirstOrDefault(e => e.RuleId == ruleId)?.Suggestion;
            if (string.IsNullOrEmpty(suggestion))
            {
                // The registry is initialized lazily, on the first call that needs it.
                if (!HdlRuleRegistry.IsInitialized)
                    HdlRuleRegistry.Initialize();
                // Every language other than SystemVerilog looks up the "verilog" variant of the
                // rule.
                string lc = lang == RtlLanguage.SystemVerilog ? "systemverilog" : "verilog";
                suggestion = HdlRuleRegistry.GetRuleById(ruleId, lc)?.SafeSuggestion;
            }
            // RuleId and InternalId both carry the same rule id. An empty suggestion is stored as
            // null.
            return new HdlSyntaxError(filePath, lang, line, column, message, severity)
            {
                RuleId          = ruleId,
                InternalId      = ruleId,
                RuleTitle       = ruleTitle,
                RuleSuggestion  = string.IsNullOrEmpty(suggestion) ? null : suggestion,
                SourceStage     = HdlDiagnosticSourceStage.ProjectAnalyzer,
                Length          = length,
            };
        }

        /// <summary>
        /// Builds declaration sites and the dependency graph, computes a context key per file, then
        /// analyzes files in scheduled order with a bounded number of workers. Each worker writes
        /// only its own slot index, so the slots array needs no locking. Metrics and declaration
        /// fingerprints are updated afterwards, sequentially.
        /// </summary>
        private static RtlProjectFileAnalysisRun AnalyzeFilesInParallel(
            List<(string Path, RtlLanguage Language, string Text)> files,
            Dictionary<string, HdlParsedFileCacheEntry> parsedEntries,
            RtlProjectModuleIndex index,
            HdlProjectAnalysisCache? cache,
            HdlProjectAnalysisMetrics? metrics,
            IAnalysisStageObserver? observer,
            RtlProjectCheckOptions options,
            int workers,
            long packageGeneration,
            IReadOnlyDictionary<string, IReadOnlySet<string>> externalInterfaces,
            IReadOnlyDictionary<string, HdlScope> externalPackageScopes,
            IReadOnlyDictionary<string, TalnoLor.HdlEngine.Analysis.HdlModulePortSignature> externalModulePorts,
            IReadOnlyList<string> includeDirectories,
            IReadOnlyList<string> memberIncludeRoots,
            string projectDir,
            RtlSymbolIndexRequest? symbolIndexRequest,
            CancellationToken cancellationToken,
            IReadOnlySet<string>? blackBoxModules = null)
        {
            var analysisWall = Stopwatch.StartNew();
            int count = files.Count;
            var slots = new RtlProjectFileAnalysisSlot[count];
            // Reuse needs the option, a cache and a non-negative package generation. A negative
            // generation turns reuse off for the whole run.
            bool reuse = options.ReuseFileResults && cache is not null && packageGeneration >= 0;

            var sites   = CollectDeclarationSites(files, parsedEntries);
            index.DependencyGraph = RtlProjectDependencyGraph.Build(files.Select(f => f.Path).ToList(), parsedEntries, sites);

            var keys = new string[count];
            // Keys are computed before the parallel run and returned with the slots, so
            // StoreAnalysisResults stores results under the same key that was looked up. A file
            // whose key is null is never reused.
            for (int i = 0; i < count; i++)
                keys[i] = ContextKey(files[i].Language, parsedEntries[files[i].Path],
                    externalInterfaces, externalModulePorts, packageGeneration,
                    blackBoxModules);

            var order = ScheduleOrder(files, options, cache);
            int completed = 0;
            RunBounded(order, workers, cancellationToken, i =>
            {
                var (path, language, text) = files[i];
                var parsed = parsedEntries[path];
                var stopwatch = Stopwatch.StartNew();
                HdlCheckResult? result = null;
                bool reused = false;
                // With reuse turned off the reason is "ReuseOff". Otherwise the cache lookup sets
                // it, or it stays null, for example when there is no cache. Metrics count null as
                // "Unknown".
                string? reason = options.ReuseFileResults ? null : "ReuseOff";

                if (reuse && keys[i] is { } key)
                {
                    var cached = cache!.TryGetFileResult(path, parsed, key, packageGeneration, out reason);
                    if (cached is not null) { result = cached.Result; reused = true; }
                }
                // A full check runs whenever no cached result was found.
                result ??= HdlAnalysisService.Check(
                    path, text, language, projectDir,
                    externalInterfaces, externalPackageScopes,
                    HdlAnalysisService.InterfaceView(parsed, blackBoxModules, cancellationToken),
                    includeDirectories, externalModulePorts, cancellationToken,
                    projectMemberDirectories: memberIncludeRoots);

                HdlSymbolInfoIndex? symbolIndex = symbolIndexRequest is { } req
                    ? TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfoExtractor.Build(result, path, req.ProjectId, long.MinValue, req.AnalysisVersion, cancellationToken)
                    : null;
                slots[i] = new RtlProjectFileAnalysisSlot(result, reused, reason, stopwatch.ElapsedMilliseconds, symbolIndex);

                // Interlocked.Increment gives each finished file a distinct progress count from 1
                // to count, even when workers finish at the same time.
                var doneCount = Interlocked.Increment(ref completed);
                observer?.OnCheckpoint(path, doneCount, count);
                observer?.OnFileAnalyzed(path, StreamableDiagnostics(result.Diagnostics), doneCount, count);
            });

            // ParallelAnalysisMs is wall time for the whole parallel section, including
            // declaration sites, dependency graph, keys and the workers.
            if (metrics is not null)
            {
                metrics.ParallelAnalysisMs = analysisWall.ElapsedMilliseconds;
                for (int i = 0; i < count; i++)
                {
                    var slot = slots[i];
                    if (slot.Reused) metrics.FileResultsReused++;
                    else
                    {
                        metrics.FileResultsAnalyzed++;
                        string reason = slot.InvalidationReason ?? "Unknown";
                        // Tallies each invalidation reason. For example, two re-analyzed files
                        // with reason "SourceOrIncludeChanged" leave that entry at 2.
                        metrics.FileResultInvalidations[reason] = metrics.FileResultInvalidations.TryGetValue(reason, out int v) ? v + 1 : 1;
                        if (reason is "ExternalContextChanged" or "PackageGenerationChanged")
                            metrics.DependentsInvalidated++;
                    }
                }
                // Keeps the ten slowest re-analyzed files, with ties ordered by path so the list
                // is deterministic.
                foreach (var entry in Enumerable.Range(0, count).Where(i => !slots[i].Reused)
                    .Select(i => (Path: files[i].Path, slots[i].ElapsedMilliseconds)).OrderByDescending(x => x.ElapsedMilliseconds).ThenBy(x => x.Path, StringComparer.Ordinal).Take(10))
                {
                    metrics.SlowestFiles.Add(entry);
                }
            }

            // The declaration fingerprint is exchanged for every file, reused ones included. An
            // early cutoff is counted when a file was re-analyzed because its source changed but
            // its declaration fingerprint matches the stored one.
            if (reuse)
            {
                for (int i = 0; i < count; i++)
                {
                    var path        = files[i].Path;
                    var fingerprint = DeclarationFingerprint(path, parsedEntries[path]);
                    var storedFp    = cache!.ExchangeDeclarationFingerprint(path, fingerprint);
                    if (metrics is not null && slots[i].InvalidationReason == "SourceOrIncludeChanged" &&
                        storedFp is not null && storedFp == fingerprint)
                        metrics.EarlyCutoffCount++;
                }
            }

            return new RtlProjectFileAnalysisRun { Slots = slots, ContextKeys = keys };
        }

        /// <summary>
        /// Slots and context keys must be index-aligned with files. Reused slots are skipped. Every
        /// fresh analysis records its duration, even when its result is not cached.
        /// </summary>
        private static void StoreAnalysisResults(
            RtlProjectFileAnalysisRun run,
            List<(string Path, RtlLanguage Language, string Text)> files,
            Dictionary<string, HdlParsedFileCacheEntry> parsedEntries,
            HdlProjectAnalysisCache cache,
            RtlProjectCheckOptions options,
            long packageGeneration)
        {
            for (int i = 0; i < files.Count; i++)
            {
                var slot = run.Slots[i];
                var path = files[i].Path;
                if (slot.Reused) continue;
                cache.RecordAnalysisDuration(path, slot.ElapsedMilliseconds);
                if (!options.ReuseFileResults || packageGeneration < 0) continue;
                if (run.ContextKeys[i] is not { } key) continue;
                // Results that contain an RTLC0001 diagnostic are never stored, so those files are
                // checked again on the next run.
                if (slot.Result.Diagnostics.Any(d => d.RuleId == "RTLC0001")) continue;
                cache.StoreFileResult(new HdlFileAnalysisEntry(path, parsedEntries[path], key, packageGeneration, slot.Result, slot.ElapsedMilliseconds));
            }
        }
    }
}

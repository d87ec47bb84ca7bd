/*
 * Turns one HDL source into analysis results. It runs preprocessing, lexing, parsing and AST
 * building, then the symbol table, type resolution, the module port index, the reference graph,
 * semantic analysis and RTL analysis. AnalyzeText is the shared pipeline. Check wraps CheckCore in
 * a fault boundary, and CheckCore adds rule execution and several analyzers, maps their findings
 * back to include files through the source map, then dedupes, sorts and splits the diagnostics.
 * ParseOnly builds a reusable cache entry with include fingerprints, which AnalyzeText and Check
 * accept as cachedParse. InterfaceView derives a black-boxed variant of that entry, memoized under
 * the key from BlackBoxKeyFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine
{
    /// <summary>
    /// Stateless entry points. The only static state touched here is the test-hook fields and the
    /// lazily initialized rule and grammar registries.
    /// </summary>
    internal static class HdlAnalysisService
    {
        /// <summary>
        /// Runs the whole pipeline for one source and bundles every intermediate result. When
        /// cachedParse is supplied, the four front-end results come from it, so source,
        /// projectRootDirectory, includeDirectories and the include overrides are not used. The
        /// symbol, reference, semantic and RTL stages always run fresh. onStage receives a stage
        /// name before each phase.
        /// </summary>
        public static AnalysisResult AnalyzeText(
            string source,
            bool isSystemVerilog = false,
            string? filePath = null,
            string? projectRootDirectory = null,
            IReadOnlyDictionary<string, IReadOnlySet<string>>? externalInterfaces = null,
            IReadOnlyDictionary<string, HdlScope>? externalPackageScopes = null,
            HdlParsedFileCacheEntry? cachedParse = null,
            IReadOnlyList<string>? includeDirectories = null,
            IReadOnlyDictionary<string, HdlModulePortSignature>? externalModulePorts = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStage = null,
            IReadOnlyList<string>? projectMemberDirectories = null,
            IReadOnlyDictionary<string, string>? includeTextOverrides = null,
            IHdlIncludeTextSource? includeTextSource = null)
        {
            // Front-end results, taken either from the cache entry or computed in the else branch
            // below.
            HdlPreprocessResult preprocess;
            LexResult lex;
            ParseResult parse;
            HdlAstResult ast;

            // Cache hit: nothing here checks that the entry matches source or the language flag,
            // so the caller has to pass an entry built for the same file and mode.
            if (cachedParse != null)
            {
                preprocess = cachedParse.Preprocess;
                lex = cachedParse.Lex;
                parse = cachedParse.Parse;
                ast = cachedParse.Ast;
            }
            else
            {
                // The null-conditional call makes progress reporting optional.
                onStage?.Invoke("Preprocessing");
                // A null source is processed as an empty string, not rejected.
                preprocess = HdlPreprocessor.Process(
                    source ?? "",
                    isSystemVerilog,
                    filePath,
                    projectRootDirectory,
                    includeDirectories,
                    cancellationToken,
                    projectMemberDirectories,
                    includeTextOverrides,
                    includeTextSource);
                // The same budget instance goes to both the lexer and the parser, capped at
                // MaxDiagnosticsPerAnalysis.
                var diagnosticBudget = new HdlDiagnosticBudget(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis);
                onStage?.Invoke("Parsing");
                lex = HdlLexer.Lex(preprocess.PreprocessedText, isSystemVerilog, cancellationToken, diagnosticBudget);
                // hasIncludes is true when the preprocessor recorded any include, whether it
                // resolved or not.
                parse = HdlParser.Parse(lex, cancellationToken, diagnosticBudget, hasIncludes: HasIncludes(preprocess));
                // The language mode enum is derived from the same isSystemVerilog flag used for
                // lexing.
                ast = HdlAstBuilder.Build(
                    parse,
                    lex,
                    preprocess.SourceMap,
                    filePath,
                    isSystemVerilog ? HdlLanguageMode.SystemVerilog : HdlLanguageMode.Verilog,
                    cancellationToken);
            }
            // Checked once after the front end, including on a cache hit, so a cancelled run stops
            // before any symbol work starts.
            cancellationToken.ThrowIfCancellationRequested();

            onStage?.Invoke("Resolving symbols");
            // Order matters: the table is built first, types are resolved on it, and only then do
            // the reference graph and the analyzers read it. ResolveAll's result is not captured,
            // so later stages see the table as ResolveAll left it.
            SymbolTableResult symbols = HdlSymbolTableBuilder.Build(parse, externalPackageScopes, cancellationToken);
            HdlTypeResolver.ResolveAll(symbols, cancellationToken);
            // Port signatures come from this file's AST combined with externalModulePorts. The
            // reference graph and the RTL analyzer both consume them.
            var modulePorts = HdlModulePortIndex.Build(ast, externalModulePorts);
            var references = HdlReferenceGraphBuilder.Build(parse, symbols, modulePorts, cancellationToken);
            onStage?.Invoke("Semantic analysis");
            // Semantic analysis also gets the preprocessor's active default nettype, the caller's
            // external interfaces, and the language mapped to RtlLanguage.
            var semantic = HdlSemanticAnalyzer.Analyze(parse, symbols, references, preprocess.ActiveDefaultNettype, externalInterfaces,
                isSystemVerilog ? RtlLanguage.SystemVerilog : RtlLanguage.Verilog,
                cancellationToken);
            var rtl = HdlRtlAnalyzer.Analyze(parse, symbols, modulePorts, cancellationToken);

            // Every stage result is returned, so callers can reuse the parse, symbols and
            // references without recomputing them.
            return new AnalysisResult(
                preprocess,
                lex,
                parse,
                symbols,
                semantic,
                rtl,
                ast,
                references,
                modulePorts);
        }

        /// <summary>
        /// Per-file parse — preprocess, lex, parse, and AST for one source, with no
        /// symbol resolution, semantic analysis or checks. The result also records
        /// the fingerprints of the resolved includes and of every missing include
        /// candidate, so the cached entry can be invalidated when one changes or
        /// appears.
        /// </summary>
        public static HdlParsedFileCacheEntry ParseOnly(
            string filePath,
            string source,
            RtlLanguage language,
            string contentFingerprint,
            long fileLength,
            string? projectRootDirectory = null,
            IReadOnlyList<string>? includeDirectories = null,
            CancellationToken cancellationToken = default,
            IReadOnlyList<string>? projectMemberDirectories = null,
            IReadOnlyDictionary<string, string>? includeTextOverrides = null,
            IHdlIncludeTextSource? includeTextSource = null)
        {
            // Only SystemVerilog enables the SystemVerilog lexer and AST mode; every other
            // language value is treated as Verilog.
            bool isSystemVerilog = language == RtlLanguage.SystemVerilog;
            // Multi-file project path: compute the include fingerprints needed
            // to invalidate a cross-file-expanded entry when either an active
            // include OR a failed-to-resolve include's file later appears on
            // disk (see HdlParsedFileCacheEntry.IncludeFingerprints).
            var preprocess = HdlPreprocessor.Process(source ?? string.Empty, isSystemVerilog, filePath, projectRootDirectory,
                includeDirectories, cancellationToken, projectMemberDirectories, includeTextOverrides, includeTextSource);
            // This budget is fresh for this parse and shared by the lexer and the parser.
            var diagnosticBudget = new HdlDiagnosticBudget(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis);
            var lex = HdlLexer.Lex(preprocess.PreprocessedText, isSystemVerilog, cancellationToken, diagnosticBudget);
            var parse = HdlParser.Parse(lex, cancellationToken, diagnosticBudget, hasIncludes: HasIncludes(preprocess));
            var ast = HdlAstBuilder.Build(parse, lex, preprocess.SourceMap, filePath,
                isSystemVerilog ? HdlLanguageMode.SystemVerilog : HdlLanguageMode.Verilog, cancellationToken);
            // Keys are compared case-insensitively, so two include paths that differ only in
            // letter case share one entry, and the later one wins.
            var includeFingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var include in preprocess.Includes)
            {
                string path;
                // Paths are normalized to full paths when possible. If GetFullPath throws for any
                // reason, the resolved path is kept as given rather than failing the parse.
                try { path = System.IO.Path.GetFullPath(include.ResolvedFilePath); }
                catch { path = include.ResolvedFilePath; }
                includeFingerprints[path] = include.ContentFingerprint;
            }
            // Missing candidates are added after the resolved includes and with TryAdd. A real
            // fingerprint is therefore never replaced by the MISSING marker, and a candidate
            // shared by several includes is stored once. Example: candidates d1/a.vh and d2/a.vh
            // are missing and d3/a.vh resolves, giving d3/a.vh its fingerprint and the other two
            // MISSING.
            foreach (var include in preprocess.Includes)
                MarkCandidates(include.Resolution);
            // Unresolved includes contribute only their missing candidates, since they have no
            // content to fingerprint.
            foreach (var unresolved in preprocess.UnresolvedIncludes)
                MarkCandidates(unresolved.Resolution);
            // The empty key and null regions mark this as the plain entry. InterfaceView fills
            // both for black-boxed views, and CheckCore reads the regions back.
            return new HdlParsedFileCacheEntry(filePath, language, contentFingerprint, fileLength, includeFingerprints,
                preprocess, lex, parse, ast, "", null);

            // Local function: it closes over includeFingerprints, so it must run after the
            // resolved includes have been recorded.
            void MarkCandidates(HdlIncludeResolution? resolution)
            {
                // An include with no resolution record adds no candidates.
                if (resolution is null) return;
                foreach (var candidate in resolution.MissingCandidatePaths)
                    includeFingerprints.TryAdd(candidate, "MISSING");
            }
        }

        /// <summary>
        /// The memoized black-box-stripped view of a cached parse for the given
        /// black-box module set. Returns <paramref name="entry"/> unchanged when no
        /// module of the file is in the set; otherwise a view where each
        /// black-boxed module is degraded to port-only
        /// (<see cref="HdlIpBlackBoxBoundary"/>) and re-parsed once. Memoized per
        /// distinct key on the entry.
        /// </summary>
        internal static HdlParsedFileCacheEntry InterfaceView(
            HdlParsedFileCacheEntry entry,
            IReadOnlySet<string>? blackBoxModules,
            CancellationToken cancellationToken = default)
        {
            // An empty key means no black-boxed module is defined in this file, so the cached
            // entry is used as is and nothing is memoized.
            string key = BlackBoxKeyFor(blackBoxModules, entry.Ast);
            if (key.Length == 0) return entry;
            // The factory runs only the first time a key is requested on this entry; later calls
            // with the same module subset reuse the stored view.
            return entry.InterfaceViewFor(key, () =>
            {
                // The set is rebuilt from the key, not from blackBoxModules, so the view depends
                // only on the key. Example: {fifo, ram, uart} with a file defining ram and fifo
                // gives key "fifo,ram" and this set.
                var set = new HashSet<string>(key.Split(','), StringComparer.Ordinal);
                // Works on the cached tokens, so preprocessing and lexing are not repeated; only
                // parsing and AST building run again.
                var boundary = HdlIpBlackBoxBoundary.Apply(entry.Lex, set, entry.Preprocess.SourceMap, entry.NormalizedPath);
                // When the boundary finds nothing to strip, the original entry is returned and
                // memoized under this key.
                if (boundary.Regions.Count == 0) return entry; // no entry module matched — pure cached
                bool isSystemVerilog = entry.Language == RtlLanguage.SystemVerilog;
                // The re-parse gets its own fresh budget.
                var budget = new HdlDiagnosticBudget(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis);
                var parse = HdlParser.Parse(boundary.Lex, cancellationToken, budget, hasIncludes: HasIncludes(entry.Preprocess));
                var ast = HdlAstBuilder.Build(parse, boundary.Lex, entry.Preprocess.SourceMap, entry.NormalizedPath,
                    isSystemVerilog ? HdlLanguageMode.SystemVerilog : HdlLanguageMode.Verilog, cancellationToken);
                // Diagnostics the preprocessor attributed to a blanked body line
                // are dropped; the rest are kept.
                var preprocessDiagnostics = entry.Preprocess.Diagnostics
                    .Where(d => !boundary.Regions.Any(r => r.IsBodyLine(string.IsNullOrEmpty(d.FilePath) ? entry.NormalizedPath : d.FilePath, d.Line)))
                    .ToList();
                // File identity, fingerprints and include fingerprints are copied from the base
                // entry, so the view is invalidated under the same conditions. Lex, parse, AST and
                // preprocess diagnostics are replaced.
                return new HdlParsedFileCacheEntry(
                    entry.NormalizedPath,
                    entry.Language,
                    entry.ContentFingerprint,
                    entry.FileLength,
                    entry.IncludeFingerprints,
                    entry.Preprocess.WithDiagnostics(preprocessDiagnostics),
                    boundary.Lex,
                    parse,
                    ast,
                    key,
                    boundary.Regions);
            });
        }

        /// <summary>
        /// The sorted, comma-separated black-box module names that actually occur
        /// in <paramref name="ast"/> — the memo key. Empty when none of them
        /// occurs in this file.
        /// </summary>
        internal static string BlackBoxKeyFor(IReadOnlySet<string>? blackBoxModules, HdlAstResult ast)
        {
            // A null or empty set yields the empty key, which InterfaceView treats as "no view".
            if (blackBoxModules is not { Count: > 0 }) return "";
            // Names are deduplicated and sorted ordinally, so the same effective subset always
            // produces the same key. Membership uses the caller's set comparer.
            return string.Join(",", HdlAstQuery.FindModules(ast)
                .Select(m => m.Name)
                .Where(n => !string.IsNullOrEmpty(n) && blackBoxModules.Contains(n))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// Symbol extraction only (no checks) from a cached parse, without
        /// re-lexing or re-parsing. Returns null on a per-file fault so the caller
        /// can degrade to an empty table.
        /// </summary>
        public static SymbolTableResult? BuildSymbolsOnly(
            HdlParsedFileCacheEntry parsed,
            IReadOnlyDictionary<string, HdlScope>? externalPackageScopes,
            CancellationToken cancellationToken)
        {
            // Runs only the symbol table and type resolution on the cached parse, in the same
            // order as AnalyzeText.
            try
            {
                SymbolTableResult symbols = HdlSymbolTableBuilder.Build(parsed.Parse, externalPackageScopes, cancellationToken);
                HdlTypeResolver.ResolveAll(symbols, cancellationToken);
                return symbols;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is never mistaken for a per-file fault.
                throw;
            }
            catch (Exception ex)
            {
                // The last failure is stored in a static hook, and each new failure overwrites it.
                TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.LastBoundaryException = ex;
                return null;
            }
        }

        /// <summary>
        /// Single-file HDL check entry point. A per-file fault is degraded to an
        /// internal-failure diagnostic rather than letting one malformed file abort
        /// the whole run.
        /// </summary>
        public static HdlCheckResult Check(
            string filePath,
            string source,
            RtlLanguage language,
            string? projectRootDirectory = null,
            IReadOnlyDictionary<string, IReadOnlySet<string>>? externalInterfaces = null,
            IReadOnlyDictionary<string, HdlScope>? externalPackageScopes = null,
            HdlParsedFileCacheEntry? cachedParse = null,
            IReadOnlyList<string>? includeDirectories = null,
            IReadOnlyDictionary<string, HdlModulePortSignature>? externalModulePorts = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStage = null,
            IReadOnlyList<string>? projectMemberDirectories = null,
            IReadOnlyDictionary<string, string>? includeTextOverrides = null,
            IHdlIncludeTextSource? includeTextSource = null)
        {
            // Any cancellation, including one thrown inside the pipeline, propagates. Any other
            // exception becomes a single diagnostic.
            try { return CheckCore(filePath, source, language, projectRootDirectory, externalInterfaces,
                externalPackageScopes, cachedParse, includeDirectories, externalModulePorts, cancellationToken, onStage,
                projectMemberDirectories, includeTextOverrides, includeTextSource); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Records the fault the same way BuildSymbolsOnly does before degrading.
                TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.LastBoundaryException = ex;
                var diagnostic = HdlDiagnosticFactory.InternalFailure(
                    "RTLC0001", filePath ?? "", language, 1, 1,
                    $"Unhandled exception during single-file analysis of '{filePath}'.", ex,
                    HdlDiagnosticSourceStage.InternalFailure);
                // The degraded result carries only that diagnostic and an empty structure list;
                // every other slot is null.
                return new HdlCheckResult(
                    new List<HdlSyntaxError> { diagnostic },
                    null, new List<HdlStructureItem>(), null, null, null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// True if the preprocessor saw any include directive, resolved or not.
        /// </summary>
        private static bool HasIncludes(HdlPreprocessResult preprocess) =>
            preprocess.Includes.Count > 0 || preprocess.UnresolvedIncludes.Count > 0;

        /// <summary>
        /// The real single-file check, reached only through Check's fault boundary.
        /// </summary>
        private static HdlCheckResult CheckCore(
            string filePath,
            string source,
            RtlLanguage language,
            string? projectRootDirectory = null,
            IReadOnlyDictionary<string, IReadOnlySet<string>>? externalInterfaces = null,
            IReadOnlyDictionary<string, HdlScope>? externalPackageScopes = null,
            HdlParsedFileCacheEntry? cachedParse = null,
            IReadOnlyList<string>? includeDirectories = null,
            IReadOnlyDictionary<string, HdlModulePortSignature>? externalModulePorts = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStage = null,
            IReadOnlyList<string>? projectMemberDirectories = null,
            IReadOnlyDictionary<string, string>? includeTextOverrides = null,
            IHdlIncludeTextSource? includeTextSource = null)
        {
            // The optional fault injector runs first. An exception it throws takes the same
            // degradation path as a real failure.
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.FaultInjector?.Invoke();
            bool isSystemVerilog = language == RtlLanguage.SystemVerilog;
            // Lowercase language key passed to the rule engine.
            string languageKey = isSystemVerilog ? "systemverilog" : "verilog";
            var analysis = AnalyzeText(source, isSystemVerilog, filePath, projectRootDirectory, externalInterfaces, externalPackageScopes,
                cachedParse, includeDirectories, externalModulePorts, cancellationToken, onStage, projectMemberDirectories,
                includeTextOverrides, includeTextSource);
            onStage?.Invoke("Running checks");
            // Rule execution consumes the complete analysis result.
            var rawRuleResults = HdlRuleExecutionEngine.Run(
                languageKey, filePath, language, analysis, cancellationToken);
            var structure = HdlStructureExtractor.ExtractFromAst(analysis.Ast);
            // The analyzers below append to this same list instance from the rule results.
            var diagnostics = rawRuleResults.Diagnostics;
            // Checks that walk the expanded text may land in a shared include;
            // relocate those to the include file + line.
            var expandedMap = analysis.Preprocess.SourceMap;
            // SVA, incomplete-case, sensitivity-list and unused-parameter findings pass through
            // RelocateExpanded. Output-drive and assignment-target findings are added as returned.
            diagnostics.AddRange(RelocateExpanded(
                TalnoLor.HdlEngine.Analysis.HdlSvaAnalyzer.Analyze(analysis.Parse, analysis.Symbols, filePath, language, cancellationToken),
                expandedMap, filePath));
            // Modules black-boxed in the cached parse, passed to the drive and
            // unused-parameter checks.
            IReadOnlySet<string>? blackBoxModules = cachedParse?.IpBlackBoxRegions is { Count: > 0 } boundaryRegions
                ? boundaryRegions.Select(r => r.ModuleName).ToHashSet(System.StringComparer.Ordinal)
                : null;
            // Receives the black-boxed module names taken from the cached parse, or null when
            // there are none.
            diagnostics.AddRange(TalnoLor.HdlEngine.Analysis.HdlOutputDriveDiagnostics.Analyze(
                analysis.Ast, analysis.ModulePorts, filePath, language, cancellationToken, blackBoxModules));
            // Works on the AST and symbols; its results are not relocated.
            diagnostics.AddRange(TalnoLor.HdlEngine.Analysis.HdlAssignmentTargetAnalyzer.Analyze(
                analysis.Ast, analysis.Symbols, filePath, language, cancellationToken));
            // Parse-based, so it goes through the expanded-text relocation.
            diagnostics.AddRange(RelocateExpanded(
                TalnoLor.HdlEngine.Analysis.HdlIncompleteCaseAnalyzer.Analyze(analysis.Parse, analysis.Symbols, filePath, language, cancellationToken),
                expandedMap, filePath));
            // Also parse-based and relocated the same way.
            diagnostics.AddRange(RelocateExpanded(
                TalnoLor.HdlEngine.Analysis.HdlSensitivityListAnalyzer.Analyze(analysis.Parse, analysis.Symbols, filePath, language, cancellationToken),
                expandedMap, filePath));
            // Besides parse and symbols, this one needs the reference graph and the black-boxed
            // module set.
            diagnostics.AddRange(RelocateExpanded(
                TalnoLor.HdlEngine.Analysis.HdlUnusedParameterAnalyzer.Analyze(
                    analysis.Parse,
                    analysis.Symbols,
                    analysis.References,
                    filePath,
                    language,
                    cancellationToken,
                    blackBoxModules),
                expandedMap, filePath));
            onStage?.Invoke("Finalizing diagnostics");
            // Finalization runs on the combined list before deduplication and ordering.
            HdlRuleExecutionEngine.FinalizeDiagnostics(diagnostics);
            // Dedupe and sort first, then split the secondary diagnostics out
            // from the primaries.
            diagnostics = HdlDiagnosticOrdering.DedupeAndSort(diagnostics, cancellationToken);
            // Secondaries are split out after sorting, so both lists keep the sorted order. When
            // there are none, the primary list is kept as is.
            var secondaries = diagnostics.Where(d => d.IsSecondary).ToList();
            if (secondaries.Count > 0)
                diagnostics = diagnostics.Where(d => !d.IsSecondary).ToList();

            // The grammar registry is initialized on demand before its capability report is read.
            if (!HdlGrammarRegistry.IsInitialized)
                HdlGrammarRegistry.Initialize();

            // Besides the main results, the preprocessor's include, macro and protected-region
            // records are copied onto the check result.
            return new HdlCheckResult(
                diagnostics,
                rawRuleResults.Stats,
                structure,
                HdlRuleRegistry.CapabilityReport,
                HdlGrammarRegistry.CapabilityReport,
                analysis.Ast,
                analysis.Symbols,
                analysis.References,
                analysis.Parse,
                secondaries,
                analysis.Preprocess.SourceMap)
            {
                IncludeInstances = analysis.Preprocess.IncludeInstances,
                MacroEvents = analysis.Preprocess.MacroEvents,
                MacroUsages = analysis.Preprocess.MacroUsages,
                Includes = analysis.Preprocess.Includes,
                UnresolvedIncludes = analysis.Preprocess.UnresolvedIncludes,
                ProtectedRegions = analysis.Preprocess.ProtectedRegions,
            };
        }

        /// <summary>
        /// Move diagnostics emitted against a file's expanded text back to their
        /// include location: the include file and line, resolved through the
        /// source map. Diagnostics whose position stays in the root file are left
        /// untouched. Returns the list unchanged when it is empty or the source map
        /// has no entries.
        /// </summary>
        internal static List<HdlSyntaxError> RelocateExpanded(
            List<HdlSyntaxError> diagnostics, HdlSourceMap sourceMap, string? filePath)
        {
            // Returns the same list instance, not a copy, when there is nothing to relocate or no
            // source map entries.
            if (diagnostics.Count == 0 || sourceMap.Count == 0) return diagnostics;
            // Same length and order as the input. Diagnostics that did not move are the original
            // instances.
            var result = new List<HdlSyntaxError>(diagnostics.Count);
            foreach (var d in diagnostics) result.Add(Relocate(d, sourceMap, filePath));
            return result;
        }

        private static HdlSyntaxError Relocate(HdlSyntaxError d, HdlSourceMap sourceMap, string? filePath)
        {
            if (d.Line < 1 || !string.Equals(d.FilePath, filePath, StringComparison.Ordinal)) return d;
            // The position is resolved through the source map of the expanded text.
            var (mappedFilePath, line, column) = MapPosition(sourceMap, d.FilePath, d.Line, d.Column);
            bool primaryMoved = !ReferenceEquals(mappedFilePath, d.FilePath) || line != d.Line || column != d.Column;
            // Every related location resolves to its include provenance the same
            // way as the primary.
            var related = new List<HdlRelatedLocation>(d.RelatedLocations.Count);
            bool relatedMoved = false;
            foreach (var r in d.RelatedLocations)
            {
                if (r.Line >= 1 && string.Equals(r.FilePath, filePath, StringComparison.Ordinal))
                {
                    var (rf, rl, rc) = MapPosition(sourceMap, r.FilePath, r.Line, r.Column);
                    // An unmoved related location is added as the original value.
                    if (!ReferenceEquals(rf, r.FilePath) || rl != r.Line || rc != r.Column)
                    {
                        related.Add(r with { FilePath = rf, Line = rl, Column = rc });
                        relatedMoved = true;
                        continue;
                    }
                }
                related.Add(r);
            }
            // Nothing moved, so the original diagnostic is returned with no copy.
            if (!primaryMoved && !relatedMoved) return d;
            // Move the diagnostic; the end position is kept only when it maps into
            // the same file.
            var relocated = d.WithLocation(mappedFilePath, line, column);
            if (d.EndLine is >= 1)
            {
                var (endFile, endLine, endColumn) = MapPosition(sourceMap, d.FilePath, d.EndLine.Value, d.EndColumn ?? 0);
                bool sameFile = string.Equals(endFile, mappedFilePath, StringComparison.OrdinalIgnoreCase);
                relocated.EndLine = sameFile ? endLine : null;
                relocated.EndColumn = sameFile && endColumn > 0 ? endColumn : null;
                if (!sameFile) relocated.Length = null;
            }
            // The copied related list is replaced with the mapped one.
            relocated.RelatedLocations.Clear();
            relocated.RelatedLocations.AddRange(related);
            return relocated;
        }

        private static (string filePath, int line, int column) MapPosition(HdlSourceMap sourceMap, string rootPath, int line, int column)
        {
            var mapping = sourceMap.Resolve(line, column);
            return mapping.IsFromInclude && mapping.OriginalFilePath.Length > 0
                ? (mapping.OriginalFilePath, mapping.OriginalLine, mapping.ColumnsReliable ? column : 0)
                : (rootPath, mapping.OriginalLine > 0 ? mapping.OriginalLine : line, column);
        }

        /// <summary>
        /// Initializes the rule registry on first use, then returns its report.
        /// </summary>
        public static HdlCapabilityReport GetCapabilityReport()
        {
            if (!HdlRuleRegistry.IsInitialized)
                HdlRuleRegistry.Initialize();
            return HdlRuleRegistry.CapabilityReport;
        }

        /// <summary>
        /// Same lazy pattern for the grammar registry.
        /// </summary>
        public static HdlGrammarCapabilityReport GetGrammarCapabilityReport()
        {
            if (!HdlGrammarRegistry.IsInitialized)
                HdlGrammarRegistry.Initialize();
            return HdlGrammarRegistry.CapabilityReport;
        }

        /// <summary>
        /// Lexes raw text directly: no preprocessing, no cancellation token and no diagnostic
        /// budget are passed.
        /// </summary>
        public static LexResult Tokenize(string source, bool isSystemVerilog = false)
        {
            return HdlLexer.Lex(source, isSystemVerilog);
        }
    }
}

/*
 * Caches parsing and declaration records per project file while the module index is built.
 * ReadFullEntry parses through ParseWithCache and keeps full entries in memory. GetRecord layers
 * an in-memory record table, an unreadable set and an optional workspace store on top, and GetAst
 * picks one path or the other by declarationsOnly. ParallelParseScope parses files by index into a
 * preallocated slot array, and ParseOrderScope ranks files and estimates their cost.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using TalnoLor.Analysis;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.WorkspaceCache;

namespace TalnoLor;

internal static partial class RtlProjectModuleIndexBuilder
{
    private sealed partial class ModuleIndexBuildScope
    {
        /// <summary>
        /// Returns an already parsed entry and counts it as reused; otherwise it parses, passing
        /// !declarationsOnly as ParseWithCache's last argument. Only full mode keeps the new entry
        /// in parsedEntries, so in declarations-only mode a repeat call parses again unless
        /// GetRecord has already cached the record.
        /// </summary>
        internal HdlParsedFileCacheEntry ReadFullEntry(string normalizedPath, RtlLanguage lang, string text)
        {
            if (parsedEntries.TryGetValue(normalizedPath, out var existing))
            {
                if (metrics != null)
                    metrics.ReusedFileCount++;
                return existing;
            }

            var entry = ParseWithCache(
                cache,
                metrics,
                normalizedPath,
                lang,
                text,
                fingerprintByPath[normalizedPath],
                projectDir,
                LookupFingerprint,
                project.IncludeDirectories,
                sourceOverrides,
                cancellationToken,
                memberIncludeRoots,
                runSources,
                !declarationsOnly);
            if (!declarationsOnly)
                parsedEntries[normalizedPath] = entry;
            return entry;
        }

        /// <summary>
        /// True when every include recorded with the record still has the same fingerprint under
        /// ordinal comparison; a record with no includes always matches.
        /// </summary>
        internal bool IncludesMatchRecord(HdlStructuralRecord record)
        {
            foreach (var (path, fingerprint) in record.IncludeFingerprints)
            {
                if (!string.Equals(LookupFingerprint(path), fingerprint, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        internal bool ReadFingerprintTolerantly(string normalizedPath, RtlLanguage lang, out string text, out string fingerprint)
        {
            // Both outputs start as empty strings so every false return leaves them defined.
            text = "";
            fingerprint = "";
            try
            {
                var snapshot = HdlSourceTextLoader.TryLoad(normalizedPath, HdlSourceSizeLimit.MaxSourceBytes, cancellationToken);
                if (snapshot.Status == HdlSourceLoadStatus.TooLarge)
                {
                    index.Diagnostics.Add(MakeDiagnostic(normalizedPath, lang, 1, HdlPreprocessor.BuildTooLargeMessage(normalizedPath, snapshot.ObservedBytes), "HDLX0021", "Source file exceeds the safe analysis limit", HdlDiagnosticSeverity.Error));
                    return false;
                }
                if (!snapshot.IsLoaded)
                {
                    index.Diagnostics.Add(MakeDiagnostic(normalizedPath, lang, 0, $"Could not read project file: {snapshot.FailureReason}", "PROJ0001", "Missing project file", HdlDiagnosticSeverity.Warning));
                    return false;
                }
                text = snapshot.Result.Text;
                fingerprint = RtlSourceFingerprint.Compute(text);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it stops the build instead of becoming a diagnostic.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with the same warning as an unreadable file.
                index.Diagnostics.Add(MakeDiagnostic(normalizedPath, lang, 0, $"Could not read project file: {ex.Message}", "PROJ0001", "Missing project file", HdlDiagnosticSeverity.Warning));
                return false;
            }
        }

        // Read a file's record once: cached records are reused while their includes still match; otherwise the file is
        // parsed and its record derived from the full entry.
        internal HdlStructuralRecord? GetRecord(string normalizedPath, RtlLanguage lang, string text)
        {
            if (records.TryGetValue(normalizedPath, out var cached))
                return cached;

            // A file that failed to read once is not retried within this scope.
            if (unreadable.Contains(normalizedPath))
                return null;

            // The workspace store is consulted only in declarations-only mode, when a store exists
            // and the file's text is not overridden in memory.
            var useStore = declarationsOnly
                && workspaceCache is not null
                && !(sourceOverrides?.ContainsKey(normalizedPath) ?? false);
            var fingerprint = fingerprintByPath[normalizedPath];
            // A stored record is accepted when the path is trusted or all its includes still carry
            // the fingerprints recorded with it.
            if (useStore
                && workspaceCache!.TryGetRecord(normalizedPath, lang, fingerprint) is { } cachedRecord
                && (trustedPaths.Contains(normalizedPath) || IncludesMatchRecord(cachedRecord)))
            {
                recordHits++;
                records[normalizedPath] = cachedRecord;
                return cachedRecord;
            }

            // A trusted path that missed the store is read now. Its fingerprint is replaced with
            // the freshly computed one, it stops being trusted, and its text is seeded into
            // runSources before parsing. A failed read marks it unreadable and returns null.
            if (trustedPaths.Contains(normalizedPath))
            {
                if (!ReadFingerprintTolerantly(normalizedPath, lang, out text, out fingerprint))
                {
                    unreadable.Add(normalizedPath);
                    return null;
                }
                fingerprintByPath[normalizedPath] = fingerprint;
                trustedPaths.Remove(normalizedPath);
                runSources!.Seed(normalizedPath, text, fingerprint);
            }

            var entry = ReadFullEntry(normalizedPath, lang, text);
            var record = HdlStructuralRecord.FromEntry(entry);
            // Only cacheable records are pruned in declarations-only mode; when ToPrunedForm
            // returns null, the unpruned record is kept.
            if (declarationsOnly && record.UncacheableReason is null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pruned = record.ToPrunedForm();
                if (pruned is not null)
                {
                    record = pruned;
                    // Not stored, so the encoded-size estimate from creation would never be consumed - drop it.
                    if (!useStore)
                        record.SerializedBytes = null;
                }
            }
            // The record is cached in memory in every mode, so later calls for this path return at
            // the first check.
            records[normalizedPath] = record;
            // A cacheable record counts as a miss and is queued for storing, otherwise as
            // uncacheable; nothing is counted when the store is not used.
            if (useStore)
            {
                if (record.UncacheableReason is null)
                {
                    recordMisses++;
                    recordsToStore.Add(record);
                }
                else
                {
                    recordUncacheable++;
                }
            }
            return record;
        }

        // Yields the file's AST: from its declaration record in declarations-only mode, otherwise from the full entry.
        internal HdlAstResult? GetAst(string normalizedPath, RtlLanguage lang, string text)
        {
            // Full mode takes the AST from the parsed entry, parsing on first use;
            // declarations-only mode goes through GetRecord and yields null for unreadable files.
            if (!declarationsOnly)
            {
                return parsedEntries.TryGetValue(normalizedPath, out var existing)
                    ? existing.Ast
                    : ReadFullEntry(normalizedPath, lang, text).Ast;
            }
            return GetRecord(normalizedPath, lang, text)?.Ast;
        }

        internal HdlAstResult? GetAstOf((string NormalizedPath, RtlLanguage Language, string Text) file)
            => GetAst(file.NormalizedPath, file.Language, file.Text);

        internal bool IsReadable((string NormalizedPath, RtlLanguage Language, string Text) file)
            => !unreadable.Contains(file.NormalizedPath);
    }

    private sealed class ParallelParseScope
    {
        public (HdlParsedFileCacheEntry Entry, HdlProjectAnalysisMetrics Metrics, List<string> ParseWarnings)[] parseSlots;
        public ModuleIndexBuildScope buildScope;

        /// <summary>
        /// Each call builds its own metrics and captures warnings into its own list, so calls for
        /// different indices share no counters. Capture ends in finally even if parsing throws, and
        /// slot i then keeps its default value. Parsing always requests the full entry.
        /// </summary>
        internal void ParseFile(int i)
        {
            var (normalizedPath, language, text) = buildScope.files[i];
            var metrics = new HdlProjectAnalysisMetrics();
            var parseWarnings = CacheDiagnostics.BeginCapture();
            try
            {
                var entry = ParseWithCache(
                    buildScope.cache,
                    metrics,
                    normalizedPath,
                    language,
                    text,
                    buildScope.fingerprintByPath[normalizedPath],
                    buildScope.projectDir,
                    buildScope.LookupFingerprint,
                    buildScope.project.IncludeDirectories,
                    buildScope.sourceOverrides,
                    buildScope.cancellationToken,
                    buildScope.memberIncludeRoots,
                    buildScope.runSources,
                    true);
                // Distinct indices: race-free
                parseSlots[i] = (entry, metrics, parseWarnings);
            }
            finally
            {
                CacheDiagnostics.EndCapture();
            }
        }
    }

    private sealed class ParseOrderScope
    {
        public Dictionary<string, int> priority;
        public List<(string NormalizedPath, RtlLanguage Language, string Text)> files;
        public HdlProjectAnalysisCache? cache;

        /// <summary>
        /// Files absent from the priority map get int.MaxValue, the largest possible rank.
        /// </summary>
        internal int RankOf(int i)
            => priority.TryGetValue(files[i].NormalizedPath, out var rank) ? rank : int.MaxValue;

        /// <summary>
        /// A recorded prior duration costs its ticks times one million; otherwise cost is the text
        /// length. So 3 recorded ticks give 3,000,000, while an unrecorded 50,000-character file
        /// gives 50,000.
        /// </summary>
        internal long CostOf(int i)
            => cache?.LastAnalysisDuration(files[i].NormalizedPath) is { } ticks
                ? ticks * 1_000_000L
                : files[i].Text.Length;
    }

    /// <summary>
    /// Auto layout lets the runtime arrange these fields in any order.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct IngestState
    {
        public ICollection<ProjectFileCoverageEntry>? Coverage;

        public CancellationToken CancellationToken;

        public List<HdlSyntaxError>? LoadDiagnostics;
    }
}

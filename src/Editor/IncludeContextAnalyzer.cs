using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Editor
{
    /// <summary>A resolved includer for the include-context request: the host file, its language, its open-document
    /// text (null when the host is not open in the editor), its instance count of the fragment (a host with more than
    /// one instance of the same fragment reports an explicit context picker), and its
    /// project-list order (the deterministic MRU tiebreak).</summary>
    internal sealed record IncludeContextHost(
        string Path,
        RtlLanguage Language,
        string OpenText,
        int InstanceCount,
        int ProjectOrder = int.MaxValue);

    /// <summary>The background include-context analysis request: the include fragment, its in-editor
    /// text, the included-file-search host candidates (MRU / project list / single-file-mode chain order), the project
    /// directory and include directories that make resolution identical to a normal parse, the project-member basenames
    /// the resolver consults (so a `include "x.v"` that is also a top-level project member resolves the same way the
    /// project's own analysis resolves it), the document revision, the analysis version, and the
    /// cache identity (project id).</summary>
    internal sealed record IncludeContextRequest(
        string FragmentPath,
        string FragmentText,
        IReadOnlyList<IncludeContextHost> Hosts,
        string ProjectDirectory,
        IReadOnlyList<string> IncludeDirectories,
        IReadOnlyList<string> ProjectMemberDirectories,
        string ProjectId,
        long DocumentRevision,
        long AnalysisVersion);

    /// <summary>The analyzer's complete output for one fragment: the include-semantics state, the distinct including-file
    /// paths, the deduped/sorted diagnostics (the fragment's own errors plus the including file's errors inside the
    /// included text), and the captured preprocessor context of the unambiguous host (one distinct includer →
    /// fragment context). <see cref="Context"/> is null outside `HasContext`.</summary>
    internal sealed class IncludeContextResult
    {
        public required IncludeContextKind Kind { get; init; }
        public required IReadOnlyList<string> Includers { get; init; }
        public required List<HdlSyntaxError> Diagnostics { get; init; }
        public HdlSymbolInfoIndex SymbolIndex { get; init; }
        public IncludeFragmentContext Context { get; init; }
    }

    /// <summary>Background include-context analysis: the included-file-search host resolution,
    /// expanded ranges, fragment preprocessor context, fragment + including-file diagnostics, and the preprocessor-aware
    /// symbol index of an open `` `include `` fragment. Pure (no <c>System.Windows</c>) and deterministic; cancellable
    /// between includer parses. Every analysis is bounded to at most <see cref="MaxHosts"/> candidate hosts — a fragment's
    /// include tree is unbounded otherwise.</summary>
    internal static class IncludeContextAnalyzer
    {
        /// <summary>The upper bound on candidate hosts analyzed per fragment (a performance limit: a
        /// fragment included from many hosts is analyzed through this prefix of the MRU/project-list order — the
        /// remaining hosts are not consulted, so the reported `includers` list can grow beyond <c>MaxHosts</c> but the
        /// number of full host analyses never does).</summary>
        public const int MaxHosts = 8;

        public static IncludeContextResult Analyze(IncludeContextRequest request, CancellationToken cancellationToken = default)
        {
            string fragment = IncludeCaretTranslator.FullPath(request.FragmentPath);
            // The host parses see the live fragment content instead of the saved file (a host whose parse reads the
            // include from disk would otherwise attribute nothing until the fragment is saved).
            var textOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [fragment] = request.FragmentText ?? "" };
            // Deterministic host prefix: one host per distinct path (first wins in MRU / project-list order), bounded
            // to MaxHosts — the analysis cost is independent of how many hosts include the fragment.
            List<IncludeContextHost> hosts = request.Hosts
                .Where(h => !string.IsNullOrEmpty(h.Path) && !IncludeCaretTranslator.SamePath(h.Path, fragment))
                .GroupBy(h => IncludeCaretTranslator.FullPath(h.Path), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(h => h.ProjectOrder)
                .ThenBy(h => IncludeCaretTranslator.FullPath(h.Path), StringComparer.OrdinalIgnoreCase)
                .Take(MaxHosts)
                .ToList();

            // 1. Per-host includer discovery: parse each host with the assembled parse context and keep the hosts whose
            // include attribution names the fragment.
            var includers = new List<(IncludeContextHost Host, HdlCheckResult Check, List<HdlIncludeInstance> Instances)>();
            foreach (IncludeContextHost host in hosts)
            {
                // Cancellation is checked once per host, before any disk read or parse.
                cancellationToken.ThrowIfCancellationRequested();
                string hostPath = IncludeCaretTranslator.FullPath(host.Path);
                string text = host.OpenText;
                // A host that is not open is read from disk under the source size limit. Any load
                // status other than Loaded silently drops that host.
                if (text == null)
                {
                    HdlSourceLoadOutcome load = HdlSourceTextLoader.TryLoad(hostPath, HdlSourceSizeLimit.MaxSourceBytes, cancellationToken);
                    if (load.Status != HdlSourceLoadStatus.Loaded) continue;
                    text = load.Result.Text;
                }

                // The include directories, project members and the fragment override are the same
                // ones a normal project parse uses, so attribution matches.
                HdlCheckResult check = HdlAnalysisService.Check(
                    hostPath, text, host.Language,
                    request.ProjectDirectory, includeDirectories: request.IncludeDirectories, cancellationToken: cancellationToken,
                    projectMemberDirectories: request.ProjectMemberDirectories, includeTextOverrides: textOverrides);
                // A host can include the fragment several times, and every instance resolving to
                // the fragment is kept.
                List<HdlIncludeInstance> instances = check.IncludeInstances
                    .Where(i => IncludeCaretTranslator.SamePath(i.ResolvedFilePath, fragment))
                    .ToList();
                if (instances.Count > 0) includers.Add((host, check, instances));
            }

            // This counts instances, not hosts. One host including the fragment twice yields
            // Multiple.
            int totalInstances = includers.Sum(a => a.Instances.Count);
            List<string> allIncluders = includers.Select(a => IncludeCaretTranslator.FullPath(a.Host.Path)).ToList();

            // No host includes the fragment. SymbolIndex and Context are left null.
            if (totalInstances == 0)
            {
                return new IncludeContextResult
                {
                    Kind = IncludeContextKind.NoKnownParent,
                    Includers = allIncluders,
                    Diagnostics = new List<HdlSyntaxError>(),
                };
            }

            // Diagnostics: the fragment's own (real-file) errors plus the including files' errors whose FilePath is the
            // fragment (includer diagnostics inside the included text).
            List<HdlSyntaxError> diagnostics = HdlDiagnosticOrdering.DedupeAndSort(includers
                .SelectMany(a => a.Check.Diagnostics)
                .Where(d => IncludeCaretTranslator.SamePath(d.FilePath, fragment)), cancellationToken);

            // Zero is handled above, so Single means exactly one instance across all hosts.
            IncludeContextKind kind = totalInstances <= 1 ? IncludeContextKind.Single : IncludeContextKind.Multiple;

            // The preprocessor-aware symbol index is built whenever the fragment is found in at least one host, from the
            // first (MRU / project-list) host.
            (IncludeContextHost Host, HdlCheckResult Check, List<HdlIncludeInstance> Instances) first = includers[0];
            // includers is non-empty here because totalInstances is above zero. Its first entry is
            // the first host in the ordered prefix.
            string firstHost = IncludeCaretTranslator.FullPath(first.Host.Path);
            HdlSymbolInfoIndex symbolIndex = HdlSymbolInfoExtractor.Build(
                first.Check, fragment, request.ProjectId, request.DocumentRevision, request.AnalysisVersion,
                cancellationToken, includeContextFilePath: firstHost);

            // Context always uses the first instance of the first host, even when Kind is
            // Multiple.
            return new IncludeContextResult
            {
                Kind = kind,
                Includers = allIncluders,
                Diagnostics = diagnostics,
                SymbolIndex = symbolIndex,
                Context = BuildContext(first.Check, fragment, firstHost, first.Host.Language, first.Instances[0]),
            };
        }

        /// <summary>Builds the captured preprocessor state of the one resolved include instance: the fragment's tree/scopes/
        /// references, the host's macro events, the range map, and the includer path.</summary>
        internal static IncludeFragmentContext BuildContext(
            HdlCheckResult check, string fragmentPath, string includerPath, RtlLanguage language, HdlIncludeInstance instance)
        {
            // If the check lacks a parse tree, scopes, references or a source map, no context is
            // built, and the result's Context is null.
            if (check.Parse == null || check.Scopes == null || check.References == null || check.SourceMap == null)
                return null;

            return new IncludeFragmentContext(
                fragmentPath, includerPath, language,
                check.Parse, check.Scopes, check.References, check.SourceMap,
                instance, check.MacroEvents);
        }
    }
}

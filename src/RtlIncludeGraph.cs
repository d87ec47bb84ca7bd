using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor
{
    /// <summary>
    /// Snapshot reverse‑include graph. Every node is a normalised file path;
    /// edges come from include telemetry, merged across one or more analysed
    /// roots.
    ///
    /// Edges carry both physical (<c>IncludedPath</c>) and logical
    /// (<c>RawPath</c>) identities; the 4‑tuple unresolved‑include identity
    /// is preserved here verbatim so two unresolved includes with the same
    /// path but different reasons do not collapse into one entry.
    /// </summary>
    internal sealed class RtlIncludeGraph
    {
        // ── Defaults ───────────────────────────────────────────────────────
        public const int MaxDepth = 32;
        public const int DefaultChainCap = 50;
        /// <summary>
        /// Counts entries into the chain walker across one GetIncludeChains call, leaves included,
        /// not chains found.
        /// </summary>
        private const int ChainSearchBudget = 20_000;

        // ── Comparers ──────────────────────────────────────────────────────
        // Two edges collide only when all three of includer A, line L, and
        // included B collide. Line is in the key because one file may
        // include B at L1 and again at L2; collapsing them erases a
        // diagnostic location the user asked for.
        private sealed class EdgeComparer : IEqualityComparer<(string A, int Line, string B)>
        {
            public static readonly EdgeComparer Instance = new();
            public bool Equals((string A, int Line, string B) x, (string A, int Line, string B) y)
                => x.Line == y.Line
                && StringComparer.OrdinalIgnoreCase.Equals(x.A, y.A)
                && StringComparer.OrdinalIgnoreCase.Equals(x.B, y.B);
            /// <summary>
            /// The path parts are hashed case-insensitively to agree with Equals; otherwise keys
            /// differing only in case could land in different buckets and never merge.
            /// </summary>
            public int GetHashCode((string A, int Line, string B) k)
                => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.A),
                                    k.Line,
                                    StringComparer.OrdinalIgnoreCase.GetHashCode(k.B));
        }

        private sealed class RefComparer : IEqualityComparer<(string Req, int Line, string Raw, string Reason)>
        {
            public static readonly RefComparer Instance = new();
            /// <summary>
            /// Only the requesting path ignores case. Raw and Reason compare ordinally, so
            /// directives differing only in letter case stay separate rows.
            /// </summary>
            public bool Equals((string Req, int Line, string Raw, string Reason) x, (string Req, int Line, string Raw, string Reason) y)
                => x.Line == y.Line
                && StringComparer.OrdinalIgnoreCase.Equals(x.Req, y.Req)
                && string.Equals(x.Raw, y.Raw, StringComparison.Ordinal)
                && string.Equals(x.Reason, y.Reason, StringComparison.Ordinal);
            /// <summary>
            /// Raw and Reason use the default string hash, which is ordinal and matches their
            /// ordinal equality.
            /// </summary>
            public int GetHashCode((string Req, int Line, string Raw, string Reason) k)
                => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Req),
                                    k.Line,
                                    k.Raw,
                                    k.Reason);
        }

        // ── Builder ────────────────────────────────────────────────────────
        internal sealed class Builder
        {
            private readonly Dictionary<(string A, int Line, string B), RtlIncludeEdge>
                _edges = new(EdgeComparer.Instance);
            private readonly Dictionary<(string Req, int Line, string Raw, string Reason), RtlUnresolvedIncludeRef>
                _refs = new(RefComparer.Instance);
            private readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _roots = new(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Merge one analysed root into the graph. Idempotent: re‑adding
            /// the same root with the same includes produces the same graph.
            /// When a second root reaches a shared file with the same edge,
            /// the edge collapses into one entry and the first reason wins.
            /// </summary>
            /// <param name="analysedRootPath">The root passed to the lexer.</param>
            /// <param name="includes">Resolved includes from telemetry.</param>
            /// <param name="unresolved">Unresolved includes from telemetry.</param>
            public void Add(
                string analysedRootPath,
                IEnumerable<HdlIncludeRecord> includes,
                IEnumerable<HdlUnresolvedIncludeRecord> unresolved)
            {
                var root = Full(analysedRootPath);
                // The root is registered as a file even with no includes, so ContainsFile and
                // IsEmpty see a root that pulls nothing in.
                _files.Add(Key(root)!);
                _roots.Add(Key(root)!);

                foreach (var inc in includes)
                {
                    // The requesting file may be missing from telemetry —
                    // fall back to the analysed root rather than dropping the
                    // edge so the graph stays connected.
                    var includer = Full(inc.RequestingFilePath ?? root);
                    var included = Full(inc.ResolvedFilePath);
                    AddEdge(new RtlIncludeEdge(includer, inc.OriginalLine, included,
                        inc.RawPath, inc.Resolution, IsCycle: false));
                    // Missing candidates are collected from resolved includes too, so
                    // IsUnresolvedCandidate reports every path a lookup tried and did not find.
                    RecordMissing(inc.Resolution);
                }

                foreach (var uf in unresolved)
                {
                    var requesting = Full(uf.RequestingFilePath ?? root);
                    RecordMissing(uf.Resolution);

                    // Cycle-severity rows keep the resolved cycle root as the edge's
                    // included file so Direct/Transitive display the actual file that
                    // triggered the cycle rather than dropping the strongest reverse
                    // implication as a separate diagnostic-only row.
                    if (uf.Reason == "Recursive include cycle"
                        && uf.Resolution?.ResolvedFilePath is { Length: > 0 } cycleTarget)
                    {
                        AddEdge(new RtlIncludeEdge(requesting, uf.OriginalLine,
                            Full(cycleTarget), uf.RawPath, uf.Resolution, IsCycle: true));
                        // A cycle row becomes an edge only, never also an unresolved ref.
                        continue;
                    }

                    var refKey = (Key(requesting)!, uf.OriginalLine, uf.RawPath, uf.Reason);
                    // The requesting file becomes known even without edges, so GetDepth returns 0
                    // for it rather than null.
                    _files.Add(Key(requesting)!);
                    // First reason wins on key collision — matches the
                    // edge merge rule above.
                    _refs.TryAdd(refKey, new RtlUnresolvedIncludeRef(
                        requesting, uf.OriginalLine, uf.RawPath, uf.Reason, uf.Resolution));
                }
            }

            private void AddEdge(RtlIncludeEdge edge)
            {
                // Keys use normalised paths while the edge keeps its full paths, so every lookup
                // must go through Key.
                var key = (Key(edge.IncluderPath)!, edge.Line, Key(edge.IncludedPath)!);
                _files.Add(key.Item1);
                _files.Add(key.Item3);
                if (_edges.TryGetValue(key, out var prev))
                {
                    // Second root reaches the same edge with a non-cycle
                    // reason — first reason wins, matching the unresolved
                    // tuple semantics. A cycle reason is the strongest
                    // observation, so we upgrade an existing non-cycle edge
                    // to cycle: the user wants to see the loop on the
                    // strongest implication edge.
                    if (edge.IsCycle && !prev.IsCycle)
                    {
                        // The record copy keeps the first edge's raw path and resolution; only
                        // IsCycle changes.
                        _edges[key] = prev with { IsCycle = true };
                    }
                    return;
                }
                _edges[key] = edge;
            }

            private void RecordMissing(HdlIncludeResolution? resolution)
            {
                if (resolution is null) return;
                foreach (var c in resolution.MissingCandidatePaths)
                {
                    var k = Key(c);
                    if (k is not null) _missing.Add(k);
                }
            }

            public RtlIncludeGraph Build()
            {
                // Two indexes: forward by includer, reverse by included.
                // Sorting is by Line so a popover reading IncludedFile[] in
                // order gets "Y includes A at line 5; Y includes C at line 8"
                // deterministically rather than dictionary‑order noise.
                var fwd = new Dictionary<string, List<RtlIncludeEdge>>(StringComparer.OrdinalIgnoreCase);
                var rev = new Dictionary<string, List<RtlIncludeEdge>>(StringComparer.OrdinalIgnoreCase);
                // Index keys are the normalised includer and included paths, the same form Key
                // produces for the lookup methods.
                foreach (var ((src, _, dst), edge) in _edges)
                {
                    if (!fwd.TryGetValue(src, out var list)) fwd[src] = list = new List<RtlIncludeEdge>();
                    list.Add(edge);
                    if (!rev.TryGetValue(dst, out var l2)) rev[dst] = l2 = new List<RtlIncludeEdge>();
                    l2.Add(edge);
                }
                foreach (var l in fwd.Values)
                    l.Sort((a, b) => a.Line == b.Line
                        ? StringComparer.OrdinalIgnoreCase.Compare(a.IncludedPath, b.IncludedPath)
                        : a.Line.CompareTo(b.Line));
                // Reverse lists sort by includer path, then line. GetIncludeChains walks them in
                // this order, so chain order and which chains fall under the cap depend on it.
                foreach (var l in rev.Values)
                    l.Sort((a, b) => {
                        int c1 = StringComparer.OrdinalIgnoreCase.Compare(a.IncluderPath, b.IncluderPath);
                        return c1 != 0 ? c1 : a.Line.CompareTo(b.Line);
                    });

                var unresolvedFwd = new Dictionary<string, List<RtlUnresolvedIncludeRef>>(StringComparer.OrdinalIgnoreCase);
                foreach (var ((req, _, _, _), r) in _refs)
                {
                    if (!unresolvedFwd.TryGetValue(req, out var list))
                        unresolvedFwd[req] = list = new List<RtlUnresolvedIncludeRef>();
                    list.Add(r);
                }
                // Rows on the same line have no guaranteed relative order, because List.Sort is
                // not stable.
                foreach (var l in unresolvedFwd.Values)
                    l.Sort((a, b) => a.Line.CompareTo(b.Line));

                return new RtlIncludeGraph(
                    forward: fwd,
                    reverse: rev,
                    unresolved: unresolvedFwd,
                    files: new HashSet<string>(_files, StringComparer.OrdinalIgnoreCase),
                    roots: new HashSet<string>(_roots, StringComparer.OrdinalIgnoreCase),
                    missingCandidates: new HashSet<string>(_missing, StringComparer.OrdinalIgnoreCase));
            }

            /// <summary>
            /// GetFullPath resolves relative paths against the process's current directory. It
            /// throws on empty or malformed input; the raw text is then kept so the merge does not
            /// abort.
            /// </summary>
            private static string Full(string path)
            {
                try { return Path.GetFullPath(path); }
                catch { return path; }
            }
        }

        // ── Public state ───────────────────────────────────────────────────
        public static readonly RtlIncludeGraph Empty = new Builder().Build();

        private readonly Dictionary<string, List<RtlIncludeEdge>> _forward;
        private readonly Dictionary<string, List<RtlIncludeEdge>> _reverse;
        private readonly Dictionary<string, List<RtlUnresolvedIncludeRef>> _unresolved;
        private readonly HashSet<string> _files;
        private readonly HashSet<string> _roots;
        private readonly HashSet<string> _missingCandidates;

        private RtlIncludeGraph(
            Dictionary<string, List<RtlIncludeEdge>> forward,
            Dictionary<string, List<RtlIncludeEdge>> reverse,
            Dictionary<string, List<RtlUnresolvedIncludeRef>> unresolved,
            HashSet<string> files,
            HashSet<string> roots,
            HashSet<string> missingCandidates)
        {
            _forward = forward;
            _reverse = reverse;
            _unresolved = unresolved;
            _files = files;
            _roots = roots;
            _missingCandidates = missingCandidates;
        }

        public IReadOnlyCollection<string> Files => _files;
        public IReadOnlyCollection<string> AnalysedRoots => _roots;
        /// <summary>
        /// Every deduplicated edge sits in exactly one forward list, so each is counted once.
        /// </summary>
        public int EdgeCount => _forward.Values.Sum(l => l.Count);
        /// <summary>
        /// Based on files, not edges: a graph holding only roots is not empty.
        /// </summary>
        public bool IsEmpty => _files.Count == 0;

        public bool ContainsFile(string path)
        {
            var k = Key(path);
            return k is not null && _files.Contains(k);
        }

        /// <summary>
        /// Top-level disposition for a *requested* include path that did not
        /// resolve. True whenever the shared missing-candidate set records it.
        /// Disposition belongs here so any future storage change affects one
        /// method.
        /// </summary>
        public bool IsUnresolvedCandidate(string path)
        {
            var k = Key(path);
            return k is not null && _missingCandidates.Contains(k);
        }

        /// <summary>Direct includes from <paramref name="path"/>, ordered by line.</summary>
        public IReadOnlyList<RtlIncludeEdge> GetIncludedFiles(string path)
        {
            var k = Key(path);
            // Returns the graph's own sorted list, not a copy. Unknown or blank paths get the
            // shared empty array.
            return k is not null && _forward.TryGetValue(k, out var l)
                ? l : Array.Empty<RtlIncludeEdge>();
        }

        /// <summary>Direct includers of <paramref name="path"/>, ordered by includer path.</summary>
        public IReadOnlyList<RtlIncludeEdge> GetFilesIncluding(string path)
        {
            var k = Key(path);
            return k is not null && _reverse.TryGetValue(k, out var l)
                ? l : Array.Empty<RtlIncludeEdge>();
        }

        /// <summary>Unresolved requests originating in <paramref name="path"/>, ordered by line.</summary>
        public IReadOnlyList<RtlUnresolvedIncludeRef> GetUnresolved(string path)
        {
            var k = Key(path);
            return k is not null && _unresolved.TryGetValue(k, out var l)
                ? l : Array.Empty<RtlUnresolvedIncludeRef>();
        }

        /// <summary>
        /// Every unresolved-include row in this graph, unioned across every
        /// requesting file. Ordered deterministically by (RequestingFile,
        /// Line) so a listing diffs cleanly across runs.
        /// </summary>
        public IEnumerable<RtlUnresolvedIncludeRef> AllUnresolved =>
            _unresolved
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(p => p.Value);

        /// <summary>Forward walk: files transitively included, ordered by depth ascending.</summary>
        public IReadOnlyList<(string File, int Depth)>
            GetTransitiveIncludes(string path, int maxDepth = MaxDepth)
            => Walk(path, _forward, e => e.IncludedPath, maxDepth);

        /// <summary>Reverse walk: files that transitively include <paramref name="path"/>, ordered by depth ascending.</summary>
        public IReadOnlyList<(string File, int Depth)>
            GetTransitiveIncluders(string path, int maxDepth = MaxDepth)
            => Walk(path, _reverse, e => e.IncluderPath, maxDepth);

        /// <summary>
        /// Length of the shortest *terminal* include chain *above* this file:
        /// the number of edges in the shortest path walking from the file via
        /// its includers up to a file with no observed includers. Cycle
        /// safe (visited set), bounded by <see cref="MaxDepth"/>. Returns
        /// <c>null</c> when the file is unknown to the graph or no terminal
        /// includer is reached within the bound. Returns <c>0</c> for a
        /// top‑level file with no includers.
        ///
        /// For a linear chain <c>A → B → C → D → E</c> the depth of <c>E</c>
        /// is <c>4</c> (D → E, C → D, B → C, A → B).
        /// </summary>
        public int? GetDepth(string path)
        {
            var k = Key(path);
            if (k is null || !_files.Contains(k)) return null;
            // A known file with no reverse entry has no includers and is top-level.
            if (!_reverse.ContainsKey(k)) return 0;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { k };
            var frontier = new List<string> { k };
            // Breadth-first, so the first includer found without includers gives the shortest
            // terminal distance. For A → B → C, asking about C returns 2 once A is seen at depth
            // 2.
            for (int depth = 1; depth <= MaxDepth && frontier.Count > 0; depth++)
            {
                var next = new List<string>();
                foreach (var node in frontier)
                    foreach (var e in GetFilesIncluding(node))
                    {
                        var key = Key(e.IncluderPath)!;
                        // Already-seen includers are skipped. If every upward path loops back, the
                        // frontier empties and the result is null.
                        if (!seen.Add(key)) continue;
                        if (!_reverse.ContainsKey(key)) return depth;
                        next.Add(key);
                    }
                frontier = next;
            }
            return null;
        }

        /// <summary>
        /// Top <paramref name="cap"/> include chains ending at <paramref name="path"/>:
        /// each chain runs <c>C3 → C2 → … → C1</c> where <c>C3</c> is a terminal
        /// includer (no further includers) and <c>C1</c> includes <paramref name="path"/>
        /// directly. DFS ordered by <see cref="GetFilesIncluding"/>'s sort
        /// (includer path asc, line asc); a global iteration budget caps total
        /// visits at <c>20 000</c>. <c>Omitted</c> counts the chains found
        /// beyond the cap; when the budget runs out (<c>SearchTruncated</c>)
        /// it is only a lower bound.
        /// </summary>
        public RtlIncludeChainSet GetIncludeChains(string path, int cap = DefaultChainCap)
        {
            var k = Key(path);
            // Unknown files and files with no includers both return None, never a zero-length
            // chain.
            if (k is null || !_reverse.ContainsKey(k)) return RtlIncludeChainSet.None;

            var chains = new List<RtlIncludeChain>();
            int omitted = 0;
            int budget = ChainSearchBudget;
            bool truncated = false;

            // onPath lets us reject any back-edge on the current chain. It is
            // added to and removed from around each recursion, because the
            // same node may legitimately appear in two different chains.
            //
            // Iteration order is the `GetFilesIncluding` sort: primarily by
            // `IncluderPath` ascending, secondarily by `Line` ascending.
            // Callers that need a different order re-sort; the walker does
            // not encode UI preferences.
            var onPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { k };
            var stack = new List<RtlIncludeEdge>();

            // The stack runs from the target upward. Reversing it puts the terminal includer's
            // edge first, as RtlIncludeChain expects: stack [B→T, A→B] becomes [A→B, B→T].
            void EmitOrCount()
            {
                if (chains.Count < cap)
                {
                    var reversed = new List<RtlIncludeEdge>(stack);
                    reversed.Reverse();
                    chains.Add(new RtlIncludeChain(reversed));
                }
                else omitted++;
            }

            void Walk(string node)
            {
                // Every entry spends budget, leaves included. Once it goes negative, truncated
                // stays set and the loops below stop at their next check.
                if (--budget < 0) { truncated = true; return; }
                // Includers already on the current path are dropped. A file whose only includers
                // are on the path is treated as terminal and ends a chain.
                var outs = GetFilesIncluding(node).Where(e => !onPath.Contains(Key(e.IncluderPath)!)).ToList();
                // A chain that reaches MaxDepth edges is emitted as if it had reached a terminal
                // includer.
                if (outs.Count == 0 || stack.Count >= MaxDepth)
                {
                    // Only emit when at least one edge is already on the
                    // stack, so no empty chain leaks in here.
                    if (stack.Count > 0) EmitOrCount();
                    return;
                }
                foreach (var e in outs)
                {
                    // Stops remaining siblings once any deeper call has exhausted the budget.
                    if (truncated) return;
                    var key = Key(e.IncluderPath)!;
                    onPath.Add(key);
                    stack.Add(e);
                    Walk(key);
                    // Pop in reverse order of push, so the stack and onPath keep describing the
                    // same path.
                    stack.RemoveAt(stack.Count - 1);
                    onPath.Remove(key);
                }
            }

            // onPath already holds the target, so the target never appears as an includer inside
            // its own chains.
            Walk(k);
            return new RtlIncludeChainSet(chains, omitted, truncated);
        }

        private IReadOnlyList<(string File, int Depth)> Walk(
            string path,
            Dictionary<string, List<RtlIncludeEdge>> edges,
            Func<RtlIncludeEdge, string> next,
            int maxDepth)
        {
            var result = new List<(string File, int Depth)>();
            var k = Key(path);
            if (k is null) return result;

            // Visited set defends against both cycles and multi-path joins
            // (File A→B→D, A→C→D): breadth ensures the shortest depth per
            // file is reported.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { k };
            var frontier = new List<string> { k };
            // The caller's depth cannot exceed MaxDepth. Zero or negative gives an empty result.
            int limit = Math.Min(maxDepth, MaxDepth);
            for (int depth = 1; depth <= limit && frontier.Count > 0; depth++)
            {
                var nextFrontier = new List<string>();
                foreach (var node in frontier)
                    if (edges.TryGetValue(node, out var list))
                        foreach (var e in list)
                        {
                            var np = next(e);
                            // Files are marked at discovery, so each appears once at its shortest
                            // depth. The start file is never listed, even when a cycle leads back
                            // to it.
                            if (!seen.Add(Key(np)!)) continue;
                            result.Add((np, depth));
                            nextFrontier.Add(Key(np)!);
                        }
                frontier = nextFrontier;
            }
            return result;
        }

        // ── Path helpers ───────────────────────────────────────────────────
        internal static string? Key(string? path)
            => string.IsNullOrWhiteSpace(path)
                ? null
                : RtlProjectModuleIndexBuilder.NormalizePath(path);
    }
}

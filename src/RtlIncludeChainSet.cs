using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor
{
    /// <summary>
    /// One include chain terminating at a specific file. <c>Edges[0]</c>
    /// names the terminal includer; walking forward from there by
    /// <c>Edges[i].IncluderPath</c> reaches the target, with
    /// <c>Edges[i].IncludedPath</c> as the next hop. Chains are rooted
    /// *upward* — every hop is a "who pulled this in" relationship.
    /// </summary>
    internal sealed record RtlIncludeChain(IReadOnlyList<RtlIncludeEdge> Edges)
    {
        /// <summary>
        /// Yields one more path than there are edges: the terminal includer, then each hop's
        /// included file. Edges (A→B), (B→T) give [A, B, T]; no edges give no files. The list is
        /// rebuilt on every read.
        /// </summary>
        public IReadOnlyList<string> Files => Edges.Count == 0
            ? Array.Empty<string>()
            : new[] { Edges[0].IncluderPath }
                   .Concat(Edges.Select(e => e.IncludedPath))
                   .ToList();
    }

    /// <summary>
    /// Result of a per-file include-chain search. <c>Chains</c> is the
    /// top-N sample (the cap is exposed by
    /// <see cref="RtlIncludeGraph.GetIncludeChains"/>). <c>Omitted</c>
    /// reflects the chains the user could still pivot to by raising
    /// the cap; if the per-call visit budget runs out first
    /// (<c>SearchTruncated == true</c>) the count is a lower bound and
    /// the UI must say so rather than pretend completeness.
    /// </summary>
    internal sealed record RtlIncludeChainSet(
        IReadOnlyList<RtlIncludeChain> Chains,
        int Omitted,
        bool SearchTruncated)
    {
        /// <summary>
        /// Shared empty result: no chains, TotalFound 0, not truncated. Returned for blank paths
        /// and for files with no includers.
        /// </summary>
        public static readonly RtlIncludeChainSet None = new(
            Array.Empty<RtlIncludeChain>(), 0, SearchTruncated: false);

        /// <summary>Total chains discovered, including the ones the cap suppressed.</summary>
        public int TotalFound => Chains.Count + Omitted;
    }
}

/*
 * Builds an include summary for one file by querying the include graph for its direct includers,
 * direct includes, include chains, depth, transitive includes and unresolved includes. When the
 * graph cannot be used, it instead makes a summary that carries only the reason.
 */
namespace TalnoLor.Inspector;

/// <summary>Reads one file's include relationships out of the project's include graph.</summary>
internal static class InspectorIncludeProjection
{
    public static InspectorIncludeSummary Unavailable(string reason) => new() { UnavailableReason = reason };

    public static InspectorIncludeSummary FromGraph(RtlIncludeGraph graph, string filePath, Func<string, string> displayPath)
    {
        IReadOnlyList<RtlIncludeEdge> includers = graph.GetFilesIncluding(filePath);
        IReadOnlyList<RtlIncludeEdge> includes = graph.GetIncludedFiles(filePath);
        RtlIncludeChainSet chains = graph.GetIncludeChains(filePath);

        return new InspectorIncludeSummary
        {
            FilePath = filePath,
            DisplayPath = displayPath(filePath),
            Includers = includers,
            IncluderFileCount = includers.Select(e => e.IncluderPath).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            Chains = chains.Chains,
            ChainCount = chains.TotalFound,
            ChainSearchTruncated = chains.SearchTruncated,
            Depth = graph.GetDepth(filePath),
            Includes = includes,
            DirectIncludeCount = includes.Select(e => e.IncludedPath).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            TransitiveIncludeCount = graph.GetTransitiveIncludes(filePath).Count,
            Unresolved = graph.GetUnresolved(filePath),
        };
    }
}

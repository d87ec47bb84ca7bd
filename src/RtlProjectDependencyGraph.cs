/*
 * Builds and queries a file-level dependency graph from parsed files and declaration sites. Build
 * walks each file and adds an include edge for each resolved include and a package edge to every
 * other package file. It also adds an interface or module edge to each other file that declares a
 * name the file uses. Each edge is stored twice: under its source in the forward map and under its
 * target in the reverse map. That makes either lookup direction a single dictionary hit, and
 * TransitiveDependentsOf walks the reverse map breadth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine;

namespace TalnoLor;

/// <summary>
/// The file-level dependency graph. One node per source file; edges point from the file that
/// DEPENDS to the file it needs: include, package, interface or module (missing includes excluded).
/// This graph tells the analyzer which files a change can possibly affect.
/// </summary>
internal sealed class RtlProjectDependencyGraph
{
    /// <summary>
    /// Shared graph with no edges; Add is private, so it cannot be filled after creation.
    /// </summary>
    public static RtlProjectDependencyGraph Empty { get; } = new();

    public enum EdgeKind { Include, Package, Interface, Module }

    public sealed record Edge(string From, string To, EdgeKind Kind, string Name);

    private readonly Dictionary<string, List<Edge>> _forward = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Edge>> _reverse = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Query paths are normalized first, and a path with no edges gets an empty array rather than
    /// null.
    /// </summary>
    public IReadOnlyList<Edge> DependenciesOf(string path)
        => _forward.TryGetValue(RtlProjectModuleIndexBuilder.NormalizePath(path), out var list) ? list : Array.Empty<Edge>();

    public IReadOnlyList<Edge> DependentsOf(string path)
        => _reverse.TryGetValue(RtlProjectModuleIndexBuilder.NormalizePath(path), out var list) ? list : Array.Empty<Edge>();

    /// <summary>
    /// Each edge sits in exactly one forward list, so this sum counts every stored edge once.
    /// </summary>
    public int EdgeCount => _forward.Values.Sum(l => l.Count);

    /// <summary>
    /// Breadth-first over reverse edges; the visited set queues each dependent once, so cycles
    /// terminate. The start path appears only if a cycle leads back to it. With edges A→B and B→C,
    /// asking for C finds B first, then A.
    /// </summary>
    public IReadOnlyCollection<string> TransitiveDependentsOf(string path)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(RtlProjectModuleIndexBuilder.NormalizePath(path));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in DependentsOf(current))
            {
                if (visited.Add(edge.From)) queue.Enqueue(edge.From);
            }
        }
        return visited;
    }

    internal static RtlProjectDependencyGraph Build(
        IReadOnlyList<string> files,
        Dictionary<string, HdlParsedFileCacheEntry> parsedEntries,
        RtlProjectModuleIndexBuilder.DeclarationSites sites)
    {
        var graph = new RtlProjectDependencyGraph();

        foreach (var file in files)
        {
            // Every listed file must have a parsed entry, since the indexer throws on a missing
            // key.
            var entry = parsedEntries[file];

            // Includes are taken in case-insensitive key order so edge order is stable, and those
            // whose fingerprint is the "MISSING" marker get no edge.
            foreach (var includePath in entry.IncludeFingerprints
                         .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                         .Select(kv => kv.Key)
                         .Where(p => entry.IncludeFingerprints[p] != "MISSING"))
            {
                graph.Add(new Edge(file, RtlProjectModuleIndexBuilder.NormalizePath(includePath), EdgeKind.Include, ""));
            }

            // Package edges ignore what the file uses: every file gets an edge to every package
            // file other than itself.
            foreach (var packageFile in sites.PackageFiles)
            {
                if (!string.Equals(packageFile, file, StringComparison.OrdinalIgnoreCase))
                    graph.Add(new Edge(file, packageFile, EdgeKind.Package, ""));
            }

            // Edges per identifier name used in the file: every other file declaring that name gets an edge,
            // whether or not the usage actually binds to it.
            foreach (var (name, declarationFiles) in sites.Interfaces.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // Names are visited in ordinal order for deterministic edges, and a name the file
                // never mentions adds nothing.
                if (!entry.IdentifierNames.Contains(name)) continue;
                foreach (var declFile in declarationFiles)
                {
                    // Self-edges are skipped so a file that declares and uses the same name does
                    // not depend on itself.
                    if (!string.Equals(declFile, file, StringComparison.OrdinalIgnoreCase))
                        graph.Add(new Edge(file, declFile, EdgeKind.Interface, name));
                }
            }

            foreach (var (name, declarationFiles) in sites.Modules.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!entry.IdentifierNames.Contains(name)) continue;
                foreach (var declFile in declarationFiles)
                {
                    if (!string.Equals(declFile, file, StringComparison.OrdinalIgnoreCase))
                        graph.Add(new Edge(file, declFile, EdgeKind.Module, name));
                }
            }
        }

        return graph;
    }

    private void Add(Edge edge)
    {
        // Lists are created on first use, and both maps hold the same Edge instance; duplicate
        // edges are not filtered.
        if (!_forward.TryGetValue(edge.From, out var f)) _forward[edge.From] = f = [];
        f.Add(edge);
        if (!_reverse.TryGetValue(edge.To, out var r)) _reverse[edge.To] = r = [];
        r.Add(edge);
    }
}

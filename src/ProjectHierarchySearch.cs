namespace TalnoLor;

/// <summary>
/// Decides whether a node in the project hierarchy tree is a search match
/// and which part of the node matched.
///
/// Three kinds of match qualify:
/// <list type="bullet">
/// <item><term>Module</term><description>the module's own name</description></item>
/// <item><term>Instance</term><description>the instance name</description></item>
/// <item><term>File name</term><description>the leaf of the definition's file path</description></item>
/// </list>
/// </summary>
internal static class ProjectHierarchySearch
{
    /// <summary>
    /// Which parts of the node match the query, as combined flags.
    /// </summary>
    public static ProjectSearchMatchKind MatchKind(
        RtlProjectHierarchyNode? node,
        string? query,
        bool wholeWord = false)
    {
        // A null node or a blank query matches nothing.
        if (node is null || string.IsNullOrWhiteSpace(query))
            return ProjectSearchMatchKind.None;

        ProjectSearchMatchKind kind = ProjectSearchMatchKind.None;
        if (Matches(node.ModuleName, query, wholeWord)) kind |= ProjectSearchMatchKind.Module;
        if (Matches(node.InstanceName, query, wholeWord)) kind |= ProjectSearchMatchKind.Instance;
        // Only the leaf name is tested, so folder names in the path never produce a file-name
        // match.
        if (Matches(FileNameOf(node.FilePath), query, wholeWord)) kind |= ProjectSearchMatchKind.FileName;
        return kind;
    }

    /// <summary>
    /// The file's name, or null when the path is empty or malformed.
    /// </summary>
    private static string? FileNameOf(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Path.GetFileName can throw ArgumentException on invalid path characters on some
        // runtimes. Such a path is treated as having no file name.
        try { return Path.GetFileName(path); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>True when any part of the node matches.</summary>
    public static bool IsMatch(
        RtlProjectHierarchyNode? node,
        string? query,
        bool wholeWord = false)
    {
        return MatchKind(node, query, wholeWord) != ProjectSearchMatchKind.None;
    }

    /// <summary>
    /// Collects the set of nodes that should remain visible while filtering:
    /// the nodes whose own text matches the query, plus every ancestor of
    /// those nodes so the matching leaf stays reachable.
    /// </summary>
    public static HashSet<RtlProjectHierarchyNode> CollectVisible(
        IEnumerable<RtlProjectHierarchyNode> roots,
        string? query,
        bool wholeWord = false)
    {
        var visible = new HashSet<RtlProjectHierarchyNode>();
        // A blank query returns an empty set rather than every node, so callers must handle the
        // unfiltered case themselves.
        if (roots is null || string.IsNullOrWhiteSpace(query))
            return visible;

        // Non-recursive pre-order DFS with an explicit stack.
        var path = new List<RtlProjectHierarchyNode>();
        // Holds one entry per node in path. The top entry is the index of the next child to visit
        // under the last node in path.
        var childIndex = new Stack<int>();
        foreach (var root in roots)
        {
            if (root is null) continue;
            if (IsMatch(root, query, wholeWord))
                visible.Add(root);
            path.Add(root);
            childIndex.Push(0);
            while (childIndex.Count > 0)
            {
                int next = childIndex.Pop();
                var cur = path[^1];
                // All children of this node are done, so it leaves the path and its parent
                // resumes.
                if (next >= cur.Children.Count)
                {
                    path.RemoveAt(path.Count - 1);
                    continue;
                }
                // The sibling index is advanced before descending, so the parent resumes at the
                // next child and a null child is skipped without looping.
                childIndex.Push(next + 1);
                var child = cur.Children[next];
                if (child is null) continue;
                // A matching descendant adds its whole ancestor chain. A matching root adds only
                // itself. Children of a match stay hidden unless they match themselves.
                if (IsMatch(child, query, wholeWord))
                {
                    // Keep the whole root-to-match path visible.
                    foreach (var p in path) visible.Add(p);
                    visible.Add(child);
                }
                path.Add(child);
                childIndex.Push(0);
            }
            path.Clear();
        }
        return visible;
    }

    /// <summary>
    /// Describes a match kind as a suffix for row text. Null when nothing
    /// matched.
    /// </summary>
    public static string? MatchSuffix(ProjectSearchMatchKind kind)
    {
        var parts = DescribeParts(kind, module: "module", instance: "instance", fileName: "file name");
        // E.g. Module with FileName gives "  - module + file name match".
        return parts.Count == 0 ? null : "  - " + string.Join(" + ", parts) + " match";
    }

    /// <inheritdoc cref="MatchSuffix"/>
    /// <remarks>Same answer phrased for automation.</remarks>
    public static string? MatchAccessibleSuffix(ProjectSearchMatchKind kind)
    {
        var parts = DescribeParts(kind, module: "module name", instance: "instance name", fileName: "file name");
        // E.g. Module with FileName gives ", module name and file name match".
        return parts.Count == 0 ? null : ", " + string.Join(" and ", parts) + " match";
    }

    /// <summary>
    /// The parts of <paramref name="kind"/>, in reading order, phrased by the
    /// caller's terms. Empty when nothing matched so both suffixes can share it.
    /// </summary>
    private static List<string> DescribeParts(
        ProjectSearchMatchKind kind, string module, string instance, string fileName)
    {
        var parts = new List<string>(3);
        if (kind.HasFlag(ProjectSearchMatchKind.Module)) parts.Add(module);
        if (kind.HasFlag(ProjectSearchMatchKind.Instance)) parts.Add(instance);
        if (kind.HasFlag(ProjectSearchMatchKind.FileName)) parts.Add(fileName);
        return parts;
    }

    /// <summary>
    /// Both branches compare case-insensitively. Only whole-word mode needs a word boundary.
    /// </summary>
    private static bool Matches(string? haystack, string needle, bool wholeWord)
    {
        if (string.IsNullOrEmpty(haystack)) return false;
        // Plain containment when whole-word is off.
        if (!wholeWord)
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        // Whole-word defers to SearchMatcher for the word boundary.
        return SearchMatcher.FindMatches(haystack, needle, wholeWord: true, caseSensitive: false).Count > 0;
    }
}

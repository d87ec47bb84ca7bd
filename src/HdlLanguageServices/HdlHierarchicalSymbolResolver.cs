/*
 * Resolves a dotted instance path, one segment at a time, from a root module through the project's
 * module index. The walk keeps the current module definition and, between two instances, the
 * generate-scope path built from the segments passed so far. An instance found under that scope
 * moves to its module and clears the scope. A segment that begins some instance's generate path
 * extends the scope, and anything else ends with a failure reason. TryGetChain turns a
 * member-access expression into the root and segments this walk takes.
 */
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor;

/// <summary>Resolves hierarchical names (<c>top.u_a.gen[1].u_b</c>) through the project's instance tree, generate scopes included.</summary>
internal static class HdlHierarchicalSymbolResolver
{
    /// <summary>
    /// Walks <paramref name="segments"/> from the module <paramref name="rootName"/>: each segment names an
    /// instance (or an instance-array element) of the current module, or a generate scope on the way to one.
    /// </summary>
    public static HdlHierResolutionResult ResolveInstancePath(
        RtlProjectModuleIndex index,
        string rootName,
        IReadOnlyList<HdlHierSegment> segments,
        CancellationToken cancellationToken = default)
    {
        var current = index.GetPrimaryDefinition(rootName);
        if (current is null)
            return Fail(HdlHierResolutionFailure.UnknownRoot, null, rootName);

        // Null means module level; otherwise a dotted generate path such as "gen[1].blk".
        string? scope = null;
        foreach (var segment in segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A module with no instances gets an empty list, so its segments fail as unknown
            // children.
            var instances = index.InstancesByParentModule.TryGetValue(current.Name, out var list)
                ? list
                : new List<RtlProjectInstanceReference>();

            // Name and generate path must both match exactly, so an instance inside gen[1] is not
            // found at module level.
            var instance = instances.FirstOrDefault(i =>
                string.Equals(i.GeneratedScopePath, scope, StringComparison.Ordinal)
                && string.Equals(i.InstanceName, segment.Text, StringComparison.Ordinal));
            if (instance is not null)
            {
                // Without a resolved or primary definition the path cannot continue.
                var target = instance.ResolvedDefinition ?? index.GetPrimaryDefinition(instance.InstanceType);
                if (target is null)
                    return Fail(HdlHierResolutionFailure.UnsupportedConstruct, current, segment.Text);
                current = target;
                scope = null;
                continue;
            }

            var prefix = scope is null ? segment.Text : scope + "." + segment.Text;
            // The "." check means prefix "gen" matches "gen.u" but not "gen2.u", and "gen[1]"
            // matches "gen[1].blk.u".
            if (instances.Any(i => i.GeneratedScopePath is { } path
                                   && (path == prefix || path.StartsWith(prefix + ".", StringComparison.Ordinal))))
            {
                scope = prefix;
                continue;
            }

            if (segment.IndexText is not null)
            {
                var generated = GeneratedIndices(instances, scope, segment.BaseName);
                if (generated.Count > 0)
                {
                    // A numeric index that is not generated reports the valid indices; a
                    // non-numeric one, such as a parameter name, is unsupported.
                    return long.TryParse(segment.IndexText.Trim(), out _)
                        ? Fail(HdlHierResolutionFailure.InvalidGenerateIndex, current, segment.Text, generated)
                        : Fail(HdlHierResolutionFailure.UnsupportedConstruct, current, segment.Text);
                }
            }
            return Fail(HdlHierResolutionFailure.UnknownChildInstance, current, segment.Text);
        }

        // A path that ends inside a generate scope names no module.
        return scope is null
            ? new HdlHierResolutionResult(HdlHierResolutionFailure.None, current, current, null, Array.Empty<long>())
            : Fail(HdlHierResolutionFailure.UnsupportedConstruct, current, scope);
    }

    /// <summary>The root name and the segments of a member-access chain, or null when its root is not a plain identifier.</summary>
    public static (string, List<HdlHierSegment>)? TryGetChain(MemberAccessExpressionSyntax memberAccess)
    {
        var segments = new List<HdlHierSegment>();
        // Collect returns null for any unsupported root, which makes the whole chain null.
        return Collect(memberAccess, segments) is { } root ? (root, segments) : null;
    }

    private static string? Collect(ExpressionSyntax expression, List<HdlHierSegment> segments)
    {
        switch (expression)
        {
            case IdentifierExpressionSyntax identifier:
                return identifier.Name;
            case MemberAccessExpressionSyntax member:
                // Recursing before adding keeps segments in left-to-right order.
                var root = Collect(member.Target, segments);
                if (root is not null)
                    segments.Add(HdlHierSegment.Plain(member.MemberName, member.Line, member.Column));
                return root;
            // Only a literal index on a member access is taken; "top[0].x" has an identifier
            // target and yields null.
            case BitSelectExpressionSyntax select when select.Target is MemberAccessExpressionSyntax
                                                     && select.Index is LiteralExpressionSyntax literal:
                var selectedRoot = Collect(select.Target, segments);
                if (selectedRoot is null)
                    return null;
                var last = segments[^1];
                var indexText = literal.Token.Text;
                // Segment "gen" with index "1" becomes Text "gen[1]" with IndexText "1".
                segments[^1] = last with { Text = $"{last.BaseName}[{indexText}]", IndexText = indexText };
                return selectedRoot;
            default:
                return null;
        }
    }

    // The indices generated for the scope name directly under the current scope.
    private static List<long> GeneratedIndices(List<RtlProjectInstanceReference> instances, string? scope, string baseName)
    {
        // For scope "gen[1]" and base "blk" the head is "gen[1].blk[".
        var head = (scope is null ? "" : scope + ".") + baseName + "[";
        var indices = new SortedSet<long>();
        foreach (var path in instances.Select(i => i.GeneratedScopePath).OfType<string>())
        {
            if (!path.StartsWith(head, StringComparison.Ordinal))
                continue;
            var close = path.IndexOf(']', head.Length);
            // The index text must be non-empty and parse; the sorted set also drops duplicates, so
            // paths "blk[2].u", "blk[0].v" and "blk[2].w" give [0, 2].
            if (close > head.Length && long.TryParse(path[head.Length..close], out var value))
                indices.Add(value);
        }
        return indices.ToList();
    }

    /// <summary>
    /// A failure has no resolved module; parent is the module where resolution stopped.
    /// </summary>
    private static HdlHierResolutionResult Fail(
        HdlHierResolutionFailure failure,
        RtlProjectModuleDefinition? parent,
        string segment,
        IReadOnlyList<long>? indices = null) =>
        new(failure, null, parent, segment, indices ?? Array.Empty<long>());
}

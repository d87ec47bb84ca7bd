using System;
using System.Collections.Generic;

namespace TalnoLor.Inspector;

/// <summary>
/// The hierarchy-trace transformation's product: the mode-1 hierarchy trace the panel draws.
/// Value type, immutable content; the XAML renders the projection and owns no state.
/// </summary>
internal sealed record InspectorTraceHierarchy
{
    /// <summary>
    /// The port the play began at.
    /// </summary>
    public InspectorTraceOrigin Origin { get; init; }

    /// <summary>
    /// The mode-1 projection's root tree nodes: the origin's readers and writers.
    /// </summary>
    public IReadOnlyList<InspectorTraceNode> Roots { get; init; } = Array.Empty<InspectorTraceNode>();

    /// <summary>
    /// Non-empty when a table cannot be built. The panel draws it as a banner.
    /// </summary>
    public string UnavailableReason { get; init; }

    /// <summary>
    /// Non-empty when the reference site index hit its limit, drawn the same way as the
    /// unavailable banner.
    /// </summary>
    public string LimitNote { get; init; }

    /// <summary>Absence notes.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>The named inputs the projection was built from.</summary>
    public string TargetIdentity { get; init; } = "";

    /// <summary>
    /// The hierarchy generation read when the tree was built; <c>-1</c> on the <see cref="None"/>
    /// sentinel.
    /// </summary>
    public long HierarchyStamp { get; init; } = -1L;

    /// <summary>The "not built" value (never null): no origin, no roots.</summary>
    public static readonly InspectorTraceHierarchy None = new();

    /// <summary>Whether a projection is present to work with (banner-only or rooted).</summary>
    public bool IsPresent =>
        Roots.Count > 0 || !string.IsNullOrEmpty(UnavailableReason);

    /// <summary>
    /// Every node of the projection forest in forest order: for each root, its subtree as walked by
    /// <see cref="WalkSubtree"/>.
    /// </summary>
    public IEnumerable<InspectorTraceNode> Descendants()
    {
        // Roots are walked in list order, each subtree finished before the next root starts.
        foreach (var root in Roots)
        {
            foreach (var node in WalkSubtree(root))
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Walks one subtree: the node's <see cref="InspectorTraceRelation.Source"/> children's subtrees
    /// come before the node, its <see cref="InspectorTraceRelation.Destination"/> children's subtrees
    /// after it.
    /// </summary>
    internal static IEnumerable<InspectorTraceNode> WalkSubtree(InspectorTraceNode node)
    {
        // Two passes over Children: sources go before the node, destinations after it. Children S1
        // (Source), D1 (Destination), S2 (Source) yield S1, S2, node, D1.
        foreach (var child in node.Children)
        {
            // A child whose Relation is neither Source nor Destination is never yielded, and
            // neither is its subtree.
            if (child.Relation == InspectorTraceRelation.Source)
            {
                // Each level of nesting adds one iterator, so a node at depth d is passed up
                // through d enumerators.
                foreach (var descendant in WalkSubtree(child))
                {
                    yield return descendant;
                }
            }
        }
        yield return node;
        foreach (var child in node.Children)
        {
            if (child.Relation == InspectorTraceRelation.Destination)
            {
                foreach (var descendant in WalkSubtree(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// One node of the mode-1 trace projection: the immutable line a mode-1 consumer renders — both
/// trace rows and their inline warnings. No widget reference, no mutable state. Interactivity
/// lives entirely in the consumer.
/// </summary>
internal sealed record InspectorTraceNode
{
    /// <summary>
    /// Stable key for this node's path through the descent. Part of the value equality.
    /// </summary>
    public string Key { get; init; } = "";

    /// <summary>The projection's node-role discriminator.</summary>
    public InspectorTraceNodeKind Kind { get; init; }

    /// <summary>The origin's read or write move.</summary>
    public InspectorTraceMove Move { get; init; }

    /// <summary>
    /// How this node relates to its PARENT tree. <see cref="InspectorTraceRelation.Source"/> children
    /// are listed before their parent in forest order, <see cref="InspectorTraceRelation.Destination"/>
    /// children after it. Defaults to <see cref="InspectorTraceRelation.Destination"/>.
    /// </summary>
    public InspectorTraceRelation Relation { get; init; } = InspectorTraceRelation.Destination;

    /// <summary>The entity-resolution verdict on this node.</summary>
    public InspectorTraceResolution Resolution { get; init; }

    /// <summary>
    /// The inline-notice's document role — consulted ONLY when Kind is Notice.
    /// Names the reason the notice carries, independent of its display <see cref="Name"/>.
    /// </summary>
    public InspectorTraceNoticeKind NoticeKind { get; init; }

    /// <summary>The scope ingredient; empty by default.</summary>
    public InspectorTraceScope Scope { get; init; } = new InspectorTraceScope("", "", 0);

    /// <summary>The display name: the signal path (a selected pin) or the port name.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Site direction, carried as data rather than parsed from <see cref="PortDirectionText"/>.
    /// </summary>
    public HdlPortDirection PortDirection { get; init; }

    /// <summary>
    /// Direction display ("in"/"out"/"inout"); empty when unknown.
    /// </summary>
    public string PortDirectionText { get; init; } = "";

    /// <summary>
    /// The originating module INSTANCE of a port-card node. Null for local (pin) nodes.
    /// </summary>
    public InspectorTraceInstance Instance { get; init; }

    /// <summary>
    /// The ancestry of a node, nearest-enclosing first. Empty where there is no ancestry to show.
    /// Joined in order when drawn.
    /// </summary>
    public IReadOnlyList<InspectorTracePathStep> HierarchyPath { get; init; } = Array.Empty<InspectorTracePathStep>();

    /// <summary>
    /// The hyperlink target. Null where the node cannot be navigated — the renderer draws it plain.
    /// </summary>
    public InspectorSourceLink Link { get; init; }

    /// <summary>This node IS the origin. False on every crossing.</summary>
    public bool IsOrigin { get; init; }

    /// <summary>
    /// This node is the instance-list selection. Chrome for the renderer (highlight).
    /// </summary>
    public bool IsSelected { get; init; }

    /// <summary>
    /// This node carries no carrier card and offers a code-only navigation affordance.
    /// </summary>
    public bool IsCardWithheld { get; init; }

    /// <summary>
    /// The form of a writer path. Null when it could not be determined.
    /// </summary>
    public HdlReferenceForm? WriterForm { get; init; }

    /// <summary>
    /// The blocks' source keyword name (<c>generate</c>/<c>process</c>/<c>always</c>) on block nodes.
    /// </summary>
    public string BlockKeyword { get; init; }

    /// <summary>Table reference count at this path node.</summary>
    public int ReferenceCount { get; init; }

    /// <summary>
    /// The node's enclosing instance run (joined, instance-qualified) — provenance, never rendered as
    /// the path.
    /// </summary>
    public string ReferenceScopePath { get; init; } = "";

    /// <summary>
    /// The resolved pin's reference name. Empty when none was read from the resolver.
    /// </summary>
    public string PinDisplayName { get; init; } = "";

    /// <summary>As read from the resolver (current device); empty when unassigned.</summary>
    public string PackagePin { get; init; } = "";

    /// <summary>As read from the resolver; empty when unassigned.</summary>
    public string IoStandard { get; init; } = "";

    /// <summary>
    /// Non-zero on the projection's synthetic count element: the number of real references the
    /// node cap withheld. Zero on every real node.
    /// </summary>
    public int OverflowCount { get; init; }

    /// <summary>
    /// The key of the node this one repeats, on an identity stub; unset otherwise.
    /// </summary>
    public string RepeatsKey { get; init; }

    /// <summary>The next hop's nodes, in the projection's order; empty when terminal.</summary>
    public IReadOnlyList<InspectorTraceNode> Children { get; init; } = Array.Empty<InspectorTraceNode>();

    /// <summary>A mode-1 informed-absence notice node (kind <see cref="InspectorTraceNodeKind.Notice"/>).</summary>
    public bool IsNotice => Kind == InspectorTraceNodeKind.Notice;

    /// <summary>
    /// A crossing — moved a signal OR followed one.
    /// </summary>
    public bool IsCrossing => Kind is InspectorTraceNodeKind.EnterInstance or InspectorTraceNodeKind.LeaveInstance;

    /// <summary>
    /// True when this node offers nothing to drill into: a node without children that is not an
    /// inline notice.
    /// </summary>
    public bool IsTerminal => Children.Count == 0 && Kind != InspectorTraceNodeKind.Notice;
}

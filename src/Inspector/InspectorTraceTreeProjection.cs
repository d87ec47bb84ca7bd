using System.Windows;
using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor.Inspector;

/// <summary>
/// One row of the trace hierarchy, in the long label-then-detail form.
/// This is the single step representation shared by the flat trace view and the nested
/// tree view and the constraints projection.
/// </summary>
internal sealed record InspectorTraceStep
{
    /// <summary>The relationship between the previous step and this one - "Written", "Passed into instance",
    /// "FPGA pin".</summary>
    public string RelationshipLabel { get; init; } = "";

    /// <summary>The signal or element the step is about - "Module.Name".</summary>
    public string SubjectText { get; init; } = "";

    /// <summary>The port-connection or recorded text shown beneath the subject.</summary>
    public string Detail { get; init; } = "";

    /// <summary>An explicit direction or crossing label - "into the child instance", "FPGA output".</summary>
    public string DirectionLabel { get; init; } = "";

    /// <summary>Where the step leads (a known source location), or null.</summary>
    public InspectorSourceLink? Link { get; init; }

    /// <summary>The nesting depth, for indentation.</summary>
    public int Depth { get; init; }

    /// <summary>True on the step where inspection began.</summary>
    public bool IsSelectedSignal { get; init; }

    /// <summary>True for a step that is a notice.</summary>
    public bool IsNotice { get; init; }

    /// <summary>
    /// True on the first step of a sibling branch (a later root, a later destination of a node, a
    /// constraint binding), so a copied trace or automation reader sees a boundary where indentation
    /// alone can mislead.
    /// </summary>
    public bool IsBranchStart { get; init; }

    /// <summary>The "file:line" text, or "" when the step carries no known location.</summary>
    public string LocationText => Link?.DisplayText ?? "";

    /// <summary>
    /// Comma-separated plain text of the full step - relationship, subject, detail and resolved
    /// location - for copying what the user sees into a review or issue.
    /// </summary>
    public string CopyText
    {
        get
        {
            var builder = new System.Text.StringBuilder(140).Append(RelationshipLabel);
            if (SubjectText.Length > 0) builder.Append(", ").Append(SubjectText);
            if (Detail.Length > 0) builder.Append(", ").Append(Detail);
            // The direction label is left out of the copied text, and the link is added only when
            // navigable.
            if (Link is { IsNavigable: true }) builder.Append(", ").Append(Link.CopyText);
            return builder.ToString();
        }
    }

    /// <summary>
    /// A complete sentence-form name for the step for screen readers, which read the automation name rather than the
    /// text blocks. The status-card row (selected signal) is named apart, and a navigable step announces that
    /// activating it moves the selection.
    /// </summary>
    public string AccessibleName
    {
        get
        {
            var builder = new System.Text.StringBuilder(140);
            // The selected signal's name opens with "Selected signal." so a screen reader
            // announces it apart from the other rows.
            if (IsSelectedSignal) builder.Append("Selected signal. ");
            builder.Append(RelationshipLabel);
            if (SubjectText.Length > 0) builder.Append(", ").Append(SubjectText);
            if (DirectionLabel.Length > 0) builder.Append(", ").Append(DirectionLabel);
            if (Detail.Length > 0) builder.Append(", ").Append(Detail);
            // Only a navigable link adds its spoken name and the activation hint.
            if (Link is { IsNavigable: true })
                builder.Append(", ").Append(Link.AccessibleName).Append(". Activate to go there.");
            return builder.ToString();
        }
    }
}

/// <summary>
/// A signal's trace as shown: the hierarchy it came from, its flattened steps, and why there is
/// no trace when there is none.
/// </summary>
internal sealed record InspectorSignalTrace
{
    /// <summary>The hierarchy the steps were flattened from.</summary>
    public InspectorTraceHierarchy Hierarchy { get; init; } = InspectorTraceHierarchy.None;

    /// <summary>The ordered trace steps.</summary>
    public IReadOnlyList<InspectorTraceStep> Steps { get; init; } = [];

    /// <summary>Why the trace is empty, in plain words, or null.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>A note that the trace was cut at the hop limit, or null.</summary>
    public string? LimitNote { get; init; }

    /// <summary>Additional context notes shown beneath the trace.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The identity of the traced signal.</summary>
    public string TargetIdentity { get; init; } = "";

    /// <summary>The stamp of the hierarchy this trace was built from, or -1.</summary>
    public long HierarchyStamp { get; init; } = -1;

    /// <summary>True when there are steps or a reason to show.</summary>
    public bool IsPresent => Steps.Count > 0 || UnavailableReason is { Length: > 0 };

    /// <summary>State for "nothing to trace".</summary>
    public static readonly InspectorSignalTrace None = new();
}

/// <summary>
/// Projects a hierarchy - forest or one branch - into ordered trace steps in the long form:
/// every node is two small blocks - a relationship label and its subject. Shared by the flat
/// trace view, the nested forest view and the constraints tree, so those surfaces cannot drift in wording.
/// </summary>
internal static class InspectorTraceStepProjection
{
    /// <summary>Flattens an entire hierarchy's forest depth-first, in display order.</summary>
    public static List<InspectorTraceStep> Flatten(InspectorTraceHierarchy hierarchy)
    {
        List<InspectorTraceStep> steps = [];
        foreach (InspectorTraceNode root in hierarchy.Roots)
        {
            // Marks where this root's steps start. A root that produced no steps gets neither a
            // branch mark nor the origin prefix.
            int firstOfRoot = steps.Count;
            FlattenNode(root, depth: 0, enteredViaCrossing: false, steps);
            if (steps.Count == firstOfRoot) continue;
            // Every root after the first that produced steps starts a branch. The very first step
            // never does.
            if (firstOfRoot > 0) steps[firstOfRoot] = steps[firstOfRoot] with { IsBranchStart = true };
            if (!root.IsOrigin) continue;

            // The origin is the thing the user is looking at, so the group's first signal
            // step names it as the origin.
            for (int i = firstOfRoot; i < steps.Count; i++)
            {
                // Notices are skipped, so the prefix lands on the first signal step, for example
                // "Origin · Signal". A group made only of notices is left unchanged.
                if (steps[i].IsNotice) continue;
                steps[i] = steps[i] with { RelationshipLabel = "Origin · " + steps[i].RelationshipLabel };
                break;
            }
        }

        return steps;
    }

    /// <summary>
    /// Depth-first destination flattening. <paramref name="enteredViaCrossing"/> marks the first source step
    /// of a node reached through an instance crossing as a branch start; later sources and destinations of a
    /// node are marked too.
    /// </summary>
    private static void FlattenNode(
        InspectorTraceNode node,
        int depth,
        bool enteredViaCrossing,
        List<InspectorTraceStep> steps)
    {
        // A notice node becomes a single step, and its children are not flattened.
        if (node.Kind == InspectorTraceNodeKind.Notice)
        {
            steps.Add(NoticeStep(node, depth));
            return;
        }

        // When entered through a crossing, the counter starts at 1, so even the first source step
        // is a branch start. Otherwise writers W1, W2 give false, true; after a crossing they give
        // true, true.
        int pendingBranch = enteredViaCrossing ? 1 : 0;
        foreach (InspectorTraceNode descriptor in node.Children)
        {
            // Source children become one step each, and their own children are not flattened.
            if (descriptor.Relation != InspectorTraceRelation.Source) continue;
            switch (descriptor.Kind)
            {
                case InspectorTraceNodeKind.Writer:
                    steps.Add(ReferenceStep(descriptor, depth) with { IsBranchStart = pendingBranch++ > 0 });
                    break;
                case InspectorTraceNodeKind.Pin:
                    steps.Add(PinStep(descriptor, depth) with { IsBranchStart = pendingBranch++ > 0 });
                    break;
                // MorePins notices take part in the branch count. Other notices neither advance it
                // nor start a branch.
                case InspectorTraceNodeKind.Notice when descriptor.NoticeKind == InspectorTraceNoticeKind.MorePins:
                    steps.Add(NoticeStep(descriptor, depth) with { IsBranchStart = pendingBranch++ > 0 });
                    break;
                default:
                    steps.Add(NoticeStep(descriptor, depth));
                    break;
            }
        }

        // The card step carries the node's own link; a withheld card is omitted.
        if (!node.IsCardWithheld) steps.Add(CardStep(node, depth));

        // Destinations are counted apart from sources and ignore enteredViaCrossing. The first is
        // never a branch start; each later one is.
        int destinations = 0;
        bool StartBranch()
        {
            return destinations++ > 0;
        }

        foreach (InspectorTraceNode descriptor in node.Children)
        {
            if (descriptor.Relation != InspectorTraceRelation.Destination) continue;
            switch (descriptor.Kind)
            {
                case InspectorTraceNodeKind.Read:
                    steps.Add(ReferenceStep(descriptor, depth) with { IsBranchStart = StartBranch() });
                    break;
                case InspectorTraceNodeKind.EnterInstance or InspectorTraceNodeKind.LeaveInstance:
                    steps.Add(CrossingStep(descriptor, depth) with { IsBranchStart = StartBranch() });
                    // A crossing's children are the nodes on the far side. They are flattened one
                    // level deeper and marked as entered through a crossing. Only crossings
                    // recurse; read, pin and notice destinations stay single steps.
                    foreach (InspectorTraceNode child in descriptor.Children)
                        FlattenNode(child, depth + 1, enteredViaCrossing: true, steps);
                    break;
                case InspectorTraceNodeKind.Pin:
                    steps.Add(PinStep(descriptor, depth) with { IsBranchStart = StartBranch() });
                    break;
                case InspectorTraceNodeKind.Notice when descriptor.NoticeKind == InspectorTraceNoticeKind.MorePins:
                    steps.Add(NoticeStep(descriptor, depth) with { IsBranchStart = StartBranch() });
                    break;
                default:
                    steps.Add(NoticeStep(descriptor, depth));
                    break;
            }
        }
    }

    private static InspectorTraceStep CardStep(InspectorTraceNode node, int depth)
    {
        // A Port card is labelled by its direction text plus " port", and every other kind reads
        // "Signal". The subject is "module.name".
        return new InspectorTraceStep
        {
            RelationshipLabel = node.Kind == InspectorTraceNodeKind.Port
                ? node.PortDirectionText + " port"
                : "Signal",
            SubjectText = node.Scope.ModuleName + "." + node.Name,
            Link = node.Link,
            Depth = depth,
            IsSelectedSignal = node.IsSelected,
        };
    }

    private static InspectorTraceStep ReferenceStep(InspectorTraceNode node, int depth)
    {
        string label;
        // Label precedence: Read first, then a block keyword (an empty keyword reads "procedural
        // block"), then the writer form, then plain "Written".
        if (node.Kind == InspectorTraceNodeKind.Read)
        {
            label = "Read";
        }
        else if (node.BlockKeyword is { } keyword)
        {
            label = keyword.Length > 0 ? "Written in " + keyword + " block" : "Written in procedural block";
        }
        else
        {
            label = node.WriterForm is { } form && InspectorReferenceText.DriverFormLabel(form) is { } drives
                ? "Written - " + drives
                : "Written";
        }

        // The reference's scope, above the count: "4 assignments in this block".
        // A writer at module level says nothing - the module step names it.
        string scope = string.Equals(node.ReferenceScopePath, "module " + node.Scope.ModuleName, StringComparison.Ordinal)
            ? ""
            : node.ReferenceScopePath;
        // The count is shown only above 1. Scope "gen_a" with 4 references gives "gen_a - 4
        // assignments in this block"; with 1 it gives just "gen_a". A path of "module top" in
        // module "top" gives an empty scope.
        string detail = node.ReferenceCount > 1
            ? scope.Length > 0 ? $"{scope} - {node.ReferenceCount} assignments in this block" : $"{node.ReferenceCount} assignments in this block"
            : scope;
        // Every reference step says "within this module". Moves into other modules are left to
        // crossing steps.
        return new InspectorTraceStep
        {
            RelationshipLabel = label,
            SubjectText = node.Scope.ModuleName + "." + node.Name,
            Detail = detail,
            DirectionLabel = "within this module",
            Link = node.Link,
            Depth = depth,
        };
    }

    private static InspectorTraceStep CrossingStep(InspectorTraceNode node, int depth)
    {
        // The null-forgiving operator only quiets the compiler. A crossing node is expected to
        // carry an instance, and a missing one throws when its members are read below.
        InspectorTraceInstance instance = node.Instance!;

        // The instance owns the inspected signal only through a part-select connection.
        string partNote = instance.IsPartSelect ? " - part of this signal" : "";
        // Any kind other than EnterInstance is drawn as the upward move. Entering names the child
        // scope's module; leaving names the node's own scope.
        return node.Kind switch
        {
            InspectorTraceNodeKind.EnterInstance => new InspectorTraceStep
            {
                RelationshipLabel = "Passed into instance",
                SubjectText = instance.DisplayName + " : " + instance.ChildScope?.ModuleName,
                Detail = $".{instance.FormalPort}({instance.ActualText}){partNote}",
                DirectionLabel = "into the child instance",
                Link = node.Link,
                Depth = depth,
            },
            _ => new InspectorTraceStep
            {
                RelationshipLabel = "Drives the signal",
                SubjectText = instance.DisplayName + " : " + node.Scope.ModuleName,
                Detail = $".{instance.FormalPort}({instance.ActualText}){partNote}",
                DirectionLabel = "into the parent module",
                Link = node.Link,
                Depth = depth,
            },
        };
    }

    internal static InspectorTraceStep PinStep(InspectorTraceNode node, int depth)
    {
        // The IOSTANDARD detail appears only when a standard is assigned. Otherwise the detail
        // stays empty.
        return new InspectorTraceStep
        {
            RelationshipLabel = "FPGA pin",
            SubjectText = node.PinDisplayName + " -> " + node.PackagePin,
            Detail = node.IoStandard.Length > 0 ? "IOSTANDARD " + node.IoStandard : "",
            DirectionLabel = InspectorConstraintTraceProjection.DirectionLabelFor(node.PortDirectionText),
            Link = node.Link,
            Depth = depth,
        };
    }

    /// <summary>
    /// A notice row: a plain-words label and detail for where the trace stops or is shortened.
    /// </summary>
    internal static InspectorTraceStep NoticeStep(InspectorTraceNode node, int depth)
    {
        // A null Instance does not throw here. Only the notice kinds that read instance members
        // need one; AlreadyShown and the More kinds do not.
        InspectorTraceInstance instance = node.Instance!;
        string designName = node.Scope.ModuleName + "." + node.Name;
        // AlreadyShown and the More kinds carry no link. MorePins is shaped like a pin step, with
        // its count in the subject rather than the detail. An unknown kind gives an empty notice
        // that keeps the node's link.
        return node.NoticeKind switch
        {
            InspectorTraceNoticeKind.ConnectedThroughExpression => Notice(depth,
                "Connected through an expression",
                node.Move == InspectorTraceMove.IntoChild
                    ? $"{instance.DisplayName}: .{instance.FormalPort}({instance.ActualText}) - " +
                      "the expression is not followed further."
                    : $"{instance.DisplayName} in {instance.ParentScope.ModuleName}: " +
                      $".{instance.FormalPort}({instance.ActualText}) - the expression is not " +
                      "followed further.",
                node.Link),
            InspectorTraceNoticeKind.RedeclaredInInnerScope => Notice(depth,
                "Name redeclared in an inner scope",
                instance.DisplayName + ": an inner scope declares its own '" + node.Name +
                "', so this connection is not followed.",
                node.Link),
            InspectorTraceNoticeKind.UnresolvedModule => Notice(depth,
                "Unresolved module",
                "Module '" + instance.ModuleType + "' is not resolved in this project.",
                node.Link),
            InspectorTraceNoticeKind.IpComponentBoundary => Notice(depth,
                "IP component boundary",
                "Module '" + instance.ModuleType + "' is marked as an IP component, so it is implemented outside " +
                "this project and the trace stops here.",
                node.Link),
            InspectorTraceNoticeKind.OutsideActiveDesign => Notice(depth,
                "Not in the active design",
                node.Move == InspectorTraceMove.IntoChild
                    ? instance.DisplayName + " : " + instance.ModuleType + " is declared in a file outside the " +
                      "active design, so the trace does not follow it."
                    : $"{instance.DisplayName} in {instance.ParentScope.ModuleName}: " +
                      $".{instance.FormalPort}({instance.ActualText}) - {instance.ParentScope.ModuleName} " +
                      "is declared in a file outside the active design, so the trace does not follow it.",
                node.Link),
            InspectorTraceNoticeKind.UnknownPort => Notice(depth,
                "Unknown port",
                $"'{instance.FormalPort}' is not a declared port of module " +
                $"'{instance.ChildScope?.ModuleName}'.",
                node.Link),
            InspectorTraceNoticeKind.AlreadyShown => Notice(depth,
                "Already shown above",
                designName + " appears earlier in this trace.",
                link: null),
            InspectorTraceNoticeKind.MoreWrites => Notice(depth,
                "More recorded writes",
                $"Showing the first {InspectorSignalTraceBuilder.MaxReferenceSteps}; " +
                $"{node.OverflowCount} more recorded writers of {designName} are not listed.",
                link: null),
            InspectorTraceNoticeKind.MoreReads => Notice(depth,
                "More recorded reads",
                $"Showing the first {InspectorSignalTraceBuilder.MaxReferenceSteps}; " +
                $"{node.OverflowCount} more recorded reads of {designName} are not listed.",
                link: null),
            InspectorTraceNoticeKind.MorePins => new InspectorTraceStep
            {
                RelationshipLabel = "FPGA pin",
                SubjectText = $"{node.OverflowCount} more pinned bits of '{node.Name}' are not shown.",
                Depth = depth,
                IsNotice = true,
            },
            _ => Notice(depth, "", "", node.Link),
        };
    }

    /// <summary>
    /// Every notice built here sets IsNotice, which Flatten relies on to keep the origin prefix off
    /// notices.
    /// </summary>
    private static InspectorTraceStep Notice(int depth, string label, string detail, InspectorSourceLink? link) =>
        new()
        {
            RelationshipLabel = label,
            Detail = detail,
            Link = link,
            Depth = depth,
            IsNotice = true,
        };
}

using System;
using System.Collections.Generic;
using TalnoLor.Constraints;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// The optional FPGA-pin continuation of a port trace: appended after the
/// design-boundary step only when some shipped constraint file exists AND
/// names the inspected port of the top module. One
/// <see cref="InspectorTraceNodeKind.Pin"/> node per assignment: multiple
/// <c>set_property PACKAGE_PIN</c> commands for different copies of the same
/// port stay distinct rows, and a port with no constraint contributes nothing.
/// </summary>
internal static class InspectorConstraintTraceProjection
{
    internal const int MaxPinSteps = 16;
    internal const string PinLabel = "FPGA pin";

    public static IReadOnlyList<InspectorTraceNode> NodesFor(ConstraintDesignIndex? constraints, InspectorTraceScope scope, string portName, string direction, string parentKey, InspectorTraceRelation relation, int firstOrdinal, IReadOnlyList<InspectorTracePathStep> hierarchyPath, string? topFilePath = null)
    {
        if (constraints is null || !constraints.HasConstraintFiles)
            return Array.Empty<InspectorTraceNode>();
        if (!constraints.CanProvePortAbsence)
            return Array.Empty<InspectorTraceNode>();
        if (!string.Equals(constraints.TopModuleName, scope.ModuleName, StringComparison.Ordinal)) // Exact top module name.
            return Array.Empty<InspectorTraceNode>();
        if (topFilePath is null || !RtlProjectFilePolicy.AreSameFile(topFilePath, scope.FilePath)) // Same top source file.
            return Array.Empty<InspectorTraceNode>();
        if (!constraints.FindPort(portName).HasValue)
            return Array.Empty<InspectorTraceNode>();
        var usages = constraints.PinnedUsagesFor(portName);
        if (usages.Count == 0)
            return Array.Empty<InspectorTraceNode>();
        var nodes = new List<InspectorTraceNode>(Math.Min(usages.Count, MaxPinSteps) + 1);
        var ordinal = firstOrdinal;
        for (var usageIndex = 0; usageIndex < usages.Count && usageIndex < MaxPinSteps; usageIndex++)
        {
            var usage = usages[usageIndex];
            nodes.Add(new InspectorTraceNode
            {
                Key = $"{parentKey}/pin:{usage.DisplayName}#{ordinal++}",
                Kind = InspectorTraceNodeKind.Pin,
                Move = InspectorTraceMove.DesignBoundary,
                Relation = relation,
                Scope = scope,
                Name = portName,
                PortDirection = InspectorSignalTraceBuilder.ParseDirection(direction),
                PortDirectionText = direction,
                HierarchyPath = hierarchyPath,
                PinDisplayName = usage.DisplayName ?? "",
                PackagePin = usage.PackagePin ?? "",
                IoStandard = usage.IoStandard ?? "",
                Link = new InspectorSourceLink(usage.FilePath, usage.Span.Line, usage.Span.Column, IsCrossFile: true),
            });
        }
        if (usages.Count > MaxPinSteps)
        {
            nodes.Add(new InspectorTraceNode
            {
                Key = $"{parentKey}/more-pins#{ordinal}",
                Kind = InspectorTraceNodeKind.Notice,
                NoticeKind = InspectorTraceNoticeKind.MorePins,
                Resolution = InspectorTraceResolution.Bounded,
                Move = InspectorTraceMove.DesignBoundary,
                Relation = relation,
                Scope = scope,
                Name = portName,
                HierarchyPath = hierarchyPath,
                OverflowCount = usages.Count - MaxPinSteps,
            });
        }
        return nodes;
    }

    /// <summary>
    /// Builds the design-boundary pin steps used when the design-boundary step
    /// itself becomes the terminal of a bounded closed-design path (its row is
    /// then rendered once, by the Pin node). Returns an empty list when the
    /// port has no constraint, or when no constraint context is shipped. Caps
    /// identically to <see cref="NodesFor"/>, appending the same overflow
    /// notice when the index holds more.
    /// </summary>
    public static IReadOnlyList<InspectorTraceStep> StepsFor(ConstraintDesignIndex? constraints, string moduleName, string portName, string direction, int depth, string topFilePath)
    {
        var nodes = NodesFor(constraints, new InspectorTraceScope(moduleName, topFilePath, 0), portName, direction, "pins", InspectorTraceRelation.Destination, 0, Array.Empty<InspectorTracePathStep>(), topFilePath);
        var steps = new List<InspectorTraceStep>(nodes.Count);
        foreach (var node in nodes)
        {
            steps.Add(node.Kind == InspectorTraceNodeKind.Pin ? InspectorTraceStepProjection.PinStep(node, depth) : InspectorTraceStepProjection.NoticeStep(node, depth));
        }
        return steps;
    }

    internal static string DirectionLabelFor(string direction) => direction switch
    {
        "input" => "into the design",
        "output" => "out of the design",
        "inout" => "into and out of the design",
        _ => "at the design boundary",
    };
}

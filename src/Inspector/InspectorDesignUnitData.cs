/*
 * Immutable record with value equality, carrying one design unit's display data: name and kind,
 * instance details, source links, parameter and port summaries with optional notes, and
 * elaboration status.
 */
using System.Collections.Generic;

namespace TalnoLor.Inspector;

sealed record class InspectorDesignUnitData
{
    public string Name { get; init; } = "";
    public string KindLabel { get; init; } = "Module";
    public bool IsInstance { get; init; }
    public string? InstanceName { get; init; }
    public string? InstancePath { get; init; }
    public InspectorSourceLink? InstanceSite { get; init; }
    public InspectorSourceLink? DefinitionSite { get; init; }
    public string? ParentModuleName { get; init; }
    /// <summary>
    /// Both lists default to an empty array, so they can be enumerated without a null check unless
    /// an initializer sets them to null.
    /// </summary>
    public IReadOnlyList<InspectorParameterSummary> Parameters { get; init; } =
        System.Array.Empty<InspectorParameterSummary>();
    public IReadOnlyList<InspectorPortSummary> Ports { get; init; } =
        System.Array.Empty<InspectorPortSummary>();
    public string? ParametersNote { get; init; }
    public string? PortsNote { get; init; }
    public string ElaborationStatus { get; init; } = "";
    public string? PartialReason { get; init; }
}

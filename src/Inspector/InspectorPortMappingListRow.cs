namespace TalnoLor.Inspector;

/// <summary>One port connection of an instance.</summary>
internal sealed record InspectorPortMappingListRow(InspectorPortMappingRow Mapping) : InspectorListRow;

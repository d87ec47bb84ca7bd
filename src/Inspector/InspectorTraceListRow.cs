namespace TalnoLor.Inspector;

/// <summary>One step of a signal trace in the list view.</summary>
internal sealed record InspectorTraceListRow(InspectorTraceStep Step) : InspectorListRow;

namespace TalnoLor.Inspector;

/// <summary>The connector between two blocks of a trace: the signal moves into a child or up to a parent.</summary>
internal sealed record InspectorTraceTransitionRow(InspectorTraceMove Move, string Text) : InspectorListRow;

namespace TalnoLor.Inspector;

/// <summary>The heading of one module's block in the block view of a trace.</summary>
internal sealed record InspectorTraceGroupRow(string Text) : InspectorListRow;

namespace TalnoLor.Inspector;

/// <summary>The arrow between two consecutive causal links of a trace, at the later link's depth.</summary>
internal sealed record InspectorTraceArrowRow(int Depth) : InspectorListRow;

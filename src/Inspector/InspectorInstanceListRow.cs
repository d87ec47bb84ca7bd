namespace TalnoLor.Inspector;

/// <summary>One instance in a module summary's instance groups.</summary>
internal sealed record InspectorInstanceListRow(InspectorInstanceRow Instance) : InspectorListRow;

namespace TalnoLor.Inspector;

/// <summary>One existing diagnostic listed in a module or instance summary.</summary>
internal sealed record InspectorDiagnosticListRow(InspectorDiagnosticRow Diagnostic) : InspectorListRow;

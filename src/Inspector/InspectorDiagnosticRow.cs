using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor.Inspector;

/// <summary>One existing analysis diagnostic the Inspector lists beside a module, instance or port.</summary>
internal sealed record InspectorDiagnosticRow(
    HdlDiagnosticSeverity Severity,
    string? RuleId,
    string Message,
    InspectorSourceLink? Link)
{
    public bool IsError => Severity == HdlDiagnosticSeverity.Error;
}

using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor.Inspector;

/// <summary>
/// Turns analysis diagnostics into Inspector rows, each diagnostic once across the calls that
/// share <c>seen</c>, in source order, linked to its location.
/// </summary>
internal static class InspectorDiagnosticProjection
{
    public static List<InspectorDiagnosticRow> Project(IEnumerable<HdlSyntaxError> diagnostics, string? filePath, HashSet<string> seen)
    {
        var rows = new List<InspectorDiagnosticRow>();
        foreach (HdlSyntaxError d in diagnostics.OrderBy(d => d.Line).ThenBy(d => d.Column))
        {
            if (!seen.Add(RtlDiagnosticIdentity.BuildKey(d)))
                continue;

            bool crossFile = !string.IsNullOrEmpty(filePath) && !RtlProjectFilePolicy.AreSameFile(d.FilePath, filePath);
            InspectorSourceLink? link = d.FilePath.Length > 0 && d.Line > 0
                ? new InspectorSourceLink(d.FilePath, d.Line, d.Column, crossFile)
                : null;
            rows.Add(new InspectorDiagnosticRow(d.Severity, d.RuleId, d.DisplayMessage, link));
        }

        return rows;
    }
}

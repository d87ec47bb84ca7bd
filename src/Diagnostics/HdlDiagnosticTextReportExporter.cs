/*
 * Builds the plain-text report: diagnostics are mapped to DTOs, an optional header summarises the
 * export context and severity counts, then each DTO is written as a block. FormatOne exposes the
 * same block format for a single DTO.
 */
using System.Text;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Plain-text diagnostics report. When an export context is given, a header states the session id,
/// which view was exported and whether the results are current or stale.
/// </summary>
internal static class HdlDiagnosticTextReportExporter
{
    public static string Export(IEnumerable<HdlSyntaxError> diagnostics, string projectRoot)
    {
        return Export(diagnostics, projectRoot, null, null);
    }

    public static string Export(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        HdlDiagnosticExportContext? context,
        IReadOnlySet<string>? ignoredIdentities)
    {
        // The header counts are taken over these mapped DTOs, so they reflect whatever the mapper
        // returns for the given ignored set.
        var dtos = HdlDiagnosticDtoMapper.MapAll(diagnostics, projectRoot, ignoredIdentities);

        var sb = new StringBuilder();
        if (context != null)
            AppendHeader(sb, context, dtos);

        foreach (var d in dtos)
        {
            sb.Append(FormatBlock(d));
            // Each block already ends in a newline, so this leaves a blank line between blocks.
            sb.Append('\n');
        }

        return sb.ToString();
    }

    public static string FormatOne(HdlDiagnosticDto d) => FormatBlock(d);

    private static void AppendHeader(
        StringBuilder sb,
        HdlDiagnosticExportContext c,
        IReadOnlyList<HdlDiagnosticDto> dtos)
    {
        sb.Append("RTLStation Diagnostics Report\n");
        sb.Append("============================\n");
        Line(sb, "RTLStation version", c.ToolVersion);
        Line(sb, "Exported at", c.ExportedAtUtc);
        Line(sb, "Analysis scope", c.AnalysisScope);
        // Invariant culture keeps the id's text the same on every locale.
        Line(sb, "Session id", c.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Line(sb, "Session state", c.SessionState);
        Line(sb, "Results are stale", c.IsStale ? "yes" : "no");
        Line(sb, "Target", c.TargetDisplayName.Length > 0 ? c.TargetDisplayName : "(none)");
        if (c.ProjectName.Length > 0)
            Line(sb, "Project", c.ProjectName);

        // Only the exact value "VisibleResults" names a tab; any other mode is reported as the
        // complete session.
        Line(sb, "Export mode", c.ExportMode == "VisibleResults"
            ? $"visible results (tab: {c.VisibleTab})"
            : "complete current session");
        Line(sb, "Ignored diagnostics", c.IncludeIgnored ? "included" : "excluded");

        Line(sb, "Total diagnostics", dtos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Counts compare exact severity strings, so a severity outside these three appears only in
        // the total, and the three counts can sum to less than it.
        Line(sb, "Errors",   CountOf(dtos, "Error"));
        Line(sb, "Warnings", CountOf(dtos, "Warning"));
        Line(sb, "Info",     CountOf(dtos, "Info"));
        if (c.IncludeIgnored)
            Line(sb, "Of which ignored", dtos.Count(d => d.ignored).ToString(System.Globalization.CultureInfo.InvariantCulture));

        sb.Append('\n');
    }

    private static string CountOf(IReadOnlyList<HdlDiagnosticDto> dtos, string severity) =>
        dtos.Count(d => d.severity == severity).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static void Line(StringBuilder sb, string label, string value)
    {
        sb.Append(label).Append(": ").Append(value).Append('\n');
    }

    private static string FormatBlock(HdlDiagnosticDto d)
    {
        var sb = new StringBuilder();
        var sevLower = d.severity.ToLowerInvariant();
        var ignoredSuffix = d.ignored ? " (ignored)" : "";

        // Severity is lowercased, so "Error" prints as "error"; line and column print as stored,
        // zero included.
        sb.Append($"{d.file}:{d.line}:{d.column}: {sevLower} {d.ruleId} [{d.category}] {d.message}{ignoredSuffix}\n");

        // Each optional line is skipped when its value is null or empty.
        if (!string.IsNullOrEmpty(d.details))
            sb.Append($"Details: {d.details}\n");

        if (!string.IsNullOrEmpty(d.suggestion))
            sb.Append($"Suggestion: {d.suggestion}\n");

        if (!string.IsNullOrEmpty(d.module))
            sb.Append($"Design unit: {d.module}\n");

        if (d.relatedLocations.Count > 0)
        {
            sb.Append("Related:\n");
            foreach (var r in d.relatedLocations)
                sb.Append($"  {r.role}: {r.file}:{r.line}:{r.column} {r.message}\n");
        }

        return sb.ToString();
    }
}

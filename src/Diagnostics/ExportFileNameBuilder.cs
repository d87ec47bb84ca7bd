/*
 * Builds the suggested export file name from the request's project or target name, the export
 * scope and the UTC export time, and maps each export format to its extension, dialog label and
 * Save As filter. Sanitize keeps the name part free of separators and punctuation, and every
 * format switch sends any unlisted format to JSON.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace TalnoLor.Diagnostics;

/// <summary>Suggested file names, Save As filters and menu labels for the diagnostic exports.</summary>
internal static class ExportFileNameBuilder
{
    /// <summary>"{target}_diagnostics_{scope}_{yyyyMMdd-HHmmss}" with the format's extension.</summary>
    public static string Build(ProblemsExportRequest request)
    {
        // A non-empty project name wins; otherwise the target's file name without its extension is
        // used, and either is sanitized, e.g. "my core.v" becomes "my core" and then "my_core".
        string target = Sanitize(request.Session.ExportProjectName.Length > 0
            ? request.Session.ExportProjectName
            : Path.GetFileNameWithoutExtension(request.Session.TargetDisplayName));
        // Sanitize can return empty (e.g. "***" collapses to "_" and is trimmed away), so a fixed
        // name keeps the result from starting with the separator.
        if (target.Length == 0) target = "rtlstation";
        // Visible-result exports carry the active tab's enum name in lower case; every other
        // source is "session".
        string scope = request.Source == DiagnosticExportSource.VisibleResults
            ? "visible_" + request.ActiveTab.ToString().ToLowerInvariant()
            : "session";
        // Converted to UTC and formatted with the invariant culture, so the stamp has the same
        // digits on any machine, and the fixed-width year-first layout sorts in time order.
        string stamp = request.ExportedAtUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return target + "_diagnostics_" + scope + "_" + stamp + Extension(request.Format);
    }

    public static string Extension(DiagnosticExportFormat format) => format switch
    {
        DiagnosticExportFormat.Sarif => ".sarif",
        DiagnosticExportFormat.PlainText => ".txt",
        _ => ".json",
    };

    public static string FormatLabel(DiagnosticExportFormat format) => format switch
    {
        DiagnosticExportFormat.Sarif => "SARIF 2.1",
        DiagnosticExportFormat.PlainText => "Text report",
        _ => "JSON",
    };

    public static string FilterFor(DiagnosticExportFormat format) => format switch
    {
        DiagnosticExportFormat.Sarif => "SARIF files (*.sarif)|*.sarif|All files (*.*)|*.*",
        DiagnosticExportFormat.PlainText => "Text files (*.txt)|*.txt|All files (*.*)|*.*",
        _ => "JSON files (*.json)|*.json|All files (*.*)|*.*",
    };

    /// <summary>
    /// Keeps letters, digits, '-', '_' and '.'; every other run of characters becomes one '_'.
    /// Leading and trailing '_' and '.' are trimmed, so the result may be empty.
    /// </summary>
    public static string Sanitize(string? value)
    {
        // Null and empty both give "".
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            bool keep = char.IsLetterOrDigit(c) || c is '-' or '_' or '.';
            // Checking the last appended character collapses a run of dropped characters into one
            // '_', e.g. "a  b/c" becomes "a_b_c"; a kept '_' also absorbs a following dropped
            // character, so "a_ b" becomes "a_b".
            if (keep) sb.Append(c);
            else if (sb.Length == 0 || sb[^1] != '_') sb.Append('_');
        }

        // Both ends are trimmed of any mix of '_' and '.', e.g. "..x!" becomes "..x_" and then
        // "x".
        return sb.ToString().Trim('_', '.');
    }
}

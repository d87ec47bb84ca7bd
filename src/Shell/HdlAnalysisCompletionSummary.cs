/*
 * Builds the one-sentence status line for an analysis run. Canceled and superseded runs return
 * early with only the engine version. Otherwise diagnostics are counted by severity and by one
 * internal id, and the run is reported incomplete when the state says so or when a non-negative
 * expected file count differs from the checked count.
 */
namespace TalnoLor;

/// <summary>
/// Formats the file count and diagnostics of an HDL analysis run as one sentence.
///
/// This class only formats WPF-free values; it does not decide the completion state on its own.
/// </summary>
internal static class HdlAnalysisCompletionSummary
{
    /// <summary>
    /// Any diagnostic with this id counts as unsupported, whatever its severity.
    /// </summary>
    private const string UnsupportedConstructInternalId = "HDLP0081";

    public static string Build(
        HdlAnalysisCompletionState state,
        int filesChecked,
        IReadOnlyList<HdlSyntaxError> diagnostics,
        string version,
        int expectedFiles = -1)
    {
        if (state == HdlAnalysisCompletionState.Canceled)
        {
            return "Analysis canceled - HdlEngine v" + version;
        }

        if (state == HdlAnalysisCompletionState.Superseded)
        {
            return "Analysis superseded - HdlEngine v" + version;
        }

        var errors = 0;
        var warnings = 0;
        var unsupported = 0;

        // Severities other than error and warning add to neither count, but may still be counted
        // as unsupported.
        foreach (var diagnostic in diagnostics)
        {
            if (diagnostic.Severity == HdlDiagnosticSeverity.Error)
            {
                errors++;
            }
            else if (diagnostic.Severity == HdlDiagnosticSeverity.Warning)
            {
                warnings++;
            }

            if (diagnostic.InternalId == UnsupportedConstructInternalId)
            {
                unsupported++;
            }
        }

        var missing = state == HdlAnalysisCompletionState.Incomplete
                      || (expectedFiles >= 0 && expectedFiles != filesChecked);

        // For example, 3 checked of 5 expected gives "3 of 5 files analyzed". With the default
        // expectedFiles of -1, only the checked count is shown.
        var fileText = missing && expectedFiles >= 0
            ? $"{filesChecked} of {expectedFiles} {Plural(expectedFiles, "file", "files")} analyzed"
            : $"{filesChecked} {Plural(filesChecked, "file", "files")}";

        // Info-only diagnostics still give "no problems".
        var problemText = (errors == 0 && warnings == 0)
            ? "no problems"
            : $"{errors} {Plural(errors, "error", "errors")}, {warnings} {Plural(warnings, "warning", "warnings")}";

        var unsupportedText = unsupported > 0
            ? $", {unsupported} unsupported-feature {Plural(unsupported, "diagnostic", "diagnostics")}"
            : "";

        var headline = missing ? "Analysis incomplete" : "Analysis complete";
        return $"{headline} - {fileText}, {problemText}{unsupportedText} - HdlEngine v{version}";
    }

    /// <summary>
    /// Only exactly one takes the singular, so zero reads "0 errors".
    /// </summary>
    private static string Plural(int n, string one, string many) => n == 1 ? one : many;
}

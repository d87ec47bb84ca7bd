/*
 * Builds the fixed announcement sentences from counts, pluralising each noun through one helper.
 */
namespace TalnoLor.Accessibility;

/// <summary>The sentences screen readers hear when analysis or recovery finishes.</summary>
internal static class AnnouncementText
{
    /// <summary>
    /// With no errors and no warnings the counts are left out; otherwise both appear, so 1 error
    /// and 0 warnings gives "1 error, 0 warnings."
    /// </summary>
    public static string AnalysisComplete(string scope, int errors, int warnings) =>
        errors == 0 && warnings == 0
            ? $"{scope} analysis complete. No problems."
            : $"{scope} analysis complete. {Count(errors, "error")}, {Count(warnings, "warning")}.";

    public static string AnalysisCancelled(string scope) => $"{scope} analysis cancelled.";

    public static string RecoveryComplete(int restored, int discarded) =>
        $"Recovery complete. {Count(restored, "file")} restored, {discarded} discarded.";

    /// <summary>
    /// Only exactly 1 takes the singular; 0 and 2 both add an "s".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}

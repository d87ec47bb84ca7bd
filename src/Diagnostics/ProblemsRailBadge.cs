namespace TalnoLor.Diagnostics;

/// <summary>
/// The compact count marker shown on the Problems rail.
/// <para>
/// This is deliberately severity-only: it shows the error count when there are
/// errors, otherwise the warning count, and stays hidden when there are neither.
/// Accessibility comes from <see cref="AccessibleName"/>.
/// </para>
/// </summary>
internal readonly record struct ProblemsRailBadge(
    bool Visible,
    string Text,
    bool IsErrorStyle,
    string AccessibleName);

/// <summary>Pure rail-badge policy (text + accessible name). Unit-testable.</summary>
internal static class ProblemsRailBadgeModel
{
    /// <summary>
    /// Compute the rail badge from error/warning counts alone (never Info).
    /// Errors win the marker colour; clamped to "999+" so a runaway result cannot
    /// blow out the tiny rail geometry.  Zero errors AND zero warnings → hidden.
    /// </summary>
    public static ProblemsRailBadge Build(int errors, int warnings)
    {
        bool isError = errors > 0;
        bool visible = errors > 0 || warnings > 0;
        // Errors win the badge: 3 errors and 40 warnings show "3" in error style, and the warnings
        // appear only in the accessible name.
        int shown = isError ? errors : warnings;
        // Clamp example: 999 shows "999", 1000 shows "999+".
        string text = shown > 999 ? "999+" : shown.ToString();

        // The accessible name always states the exact counts, even when the badge text is clamped
        // or shows only errors.
        string accessible;
        if (errors == 0 && warnings == 0)
        {
            accessible = "Problems panel, no errors or warnings";
        }
        else if (errors == 0)
        {
            accessible = $"Problems panel, {Plural(warnings, "warning")}";
        }
        else if (warnings == 0)
        {
            accessible = $"Problems panel, {Plural(errors, "error")}";
        }
        else
        {
            accessible = $"Problems panel, {Plural(errors, "error")} and {Plural(warnings, "warning")}";
        }

        return new ProblemsRailBadge(visible, text, isError, accessible);
    }

    /// <summary>
    /// Example: 1 gives "1 error", 5 gives "5 errors".
    /// </summary>
    private static string Plural(int count, string noun)
        => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}

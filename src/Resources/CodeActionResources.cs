/*
 * Fixed user-visible text of the quick-fix feature: the menu header and messages for when analysis
 * is needed, no fix exists, or the file changed.
 */
namespace TalnoLor.CodeActions;

/// <summary>
/// User-visible text of the quick-fix engine.
/// </summary>
internal static class CodeActionText
{
    public const string MenuHeader = "Quick Fix...";

    public const string NeedsCurrentAnalysis = "Run Check File (F7) so the quick fix can be computed from current analysis.";

    public const string NoActionsAvailable = "RTLStation has no safe automatic fix for this diagnostic.";

    public const string StaleDocument = "This quick fix is no longer available because the file changed. Run analysis again to refresh the diagnostic.";
}

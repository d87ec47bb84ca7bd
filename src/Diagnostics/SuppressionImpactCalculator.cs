/*
 * Works out and describes how far a suppress or restore action reaches before it is applied.
 * SuppressionImpactCalculator.Compute builds a scope test from the target item. It counts eligible
 * matching items once over the whole snapshot and once over the currently visible items, then
 * packages the counts with labels into a SuppressionImpact. That object's methods render
 * confirmation and screen-reader text from those values alone.
 */
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.Project;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Set once through init accessors; its text methods only read these values.
/// </summary>
internal sealed class SuppressionImpact
{
    public string RuleId { get; init; } = "";
    public SuppressionScopeKind Scope { get; init; }
    public bool IsRestore { get; init; }
    public string FileLabel { get; init; } = "";
    public string FolderLabel { get; init; } = "";
    public string ProjectLabel { get; init; } = "";

    /// <summary>Affected by the action AND currently visible under the filters.</summary>
    public int VisibleAffected { get; init; }

    /// <summary>Affected by the action across the whole active session.</summary>
    public int SessionAffected { get; init; }

    /// <summary>True when SameRuleInFile/Folder/Project saves a rule that suppresses FUTURE matches too.</summary>
    public bool AffectsFutureMatches { get; init; }

    public SuppressionPersistenceTarget PersistsTo { get; init; }

    /// <summary>
    /// False only for a single-diagnostic action that matches nothing, since every other scope
    /// saves a rule.
    /// </summary>
    public bool HasEffect => SessionAffected > 0 || AffectsFutureMatches;

    /// <summary>
    /// True when the visible count differs from the session count, i.e. the
    /// current tab, search or filters hide some of the affected diagnostics.
    /// </summary>
    public bool VisibleUnderstatesReach => SessionAffected != VisibleAffected;

    /// <summary>
    /// Builds four paragraphs separated by blank lines: the scope sentence, the counts, the
    /// future-match sentence and the persistence sentence. The second count appears only when it
    /// differs from the visible one. The project name is left out when empty, and the text has no
    /// trailing newline.
    /// </summary>
    public string BuildConfirmationText()
    {
        var sb = new System.Text.StringBuilder(320);
        string verb = IsRestore ? "Restore" : "Suppress";

        sb.AppendLine(Scope switch
        {
            SuppressionScopeKind.SameRuleInFile
                => $"{verb} rule {RuleId} for the file '{FileLabel}'.",
            SuppressionScopeKind.SameRuleInFolder
                => $"{verb} rule {RuleId} for the folder '{FolderLabel}' and everything under it.",
            SuppressionScopeKind.SameRuleInProject
                => $"{verb} rule {RuleId} for the whole project" +
                   (ProjectLabel.Length > 0 ? $" '{ProjectLabel}'." : "."),
            _
                => $"{verb} this diagnostic ({RuleId})."
        });

        sb.AppendLine();
        sb.AppendLine(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "Diagnostics currently shown that this affects: {0}",
            VisibleAffected));

        if (VisibleUnderstatesReach)
        {
            sb.AppendLine(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Diagnostics in the complete current results that this affects: {0}",
                SessionAffected));
            sb.AppendLine("(The larger number includes diagnostics hidden by the current tab, search or filters.)");
        }

        sb.AppendLine();

        sb.AppendLine(AffectsFutureMatches
            ? (IsRestore
                ? "This removes a saved rule, so matching diagnostics found by future checks will be shown again."
                : "This saves a rule, so matching diagnostics found by future checks will also be hidden.")
            : (IsRestore
                ? "This affects only the diagnostics listed above."
                : "This hides only the diagnostic listed above; future checks are unaffected by it."));

        sb.AppendLine();
        sb.Append(PersistsTo == SuppressionPersistenceTarget.ProjectFile
            ? "The change is written to the project file (.rtlstation) and saved immediately. " +
              "If the save fails, the change is rolled back and reported."
            : "The change applies to this editing session only and is not written to disk.");

        return sb.ToString();
    }

    public string BuildAccessibleSummary()
    {
        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0} scope {1}, rule {2}. {3} shown, {4} in the complete results. {5}",
            IsRestore ? "Restore" : "Suppress",
            ScopeLabel(Scope),
            RuleId,
            VisibleAffected,
            SessionAffected,
            AffectsFutureMatches ? "Future matches are affected." : "Future matches are not affected.");
    }

    /// <summary>
    /// Short scope phrases used in the accessible summary; any unlisted scope reads as the
    /// single-diagnostic case.
    /// </summary>
    internal static string ScopeLabel(SuppressionScopeKind scope)
        => scope switch
        {
            SuppressionScopeKind.SameRuleInFile => "same rule in current file",
            SuppressionScopeKind.SameRuleInProject => "same rule in current project",
            SuppressionScopeKind.SameRuleInFolder => "same rule in folder",
            _ => "this diagnostic only"
        };
}

internal static class SuppressionImpactCalculator
{
    /// <summary>
    /// A restore counts items that are currently ignored; a suppress counts those that are not.
    /// File scope needs the same rule and the same canonical path, project scope only the same
    /// rule, folder scope the same rule inside the folder, and the default exact identity. Example:
    /// 3 unignored hits of the target's rule in its file, 2 of them visible, give SessionAffected 3
    /// and VisibleAffected 2.
    /// </summary>
    public static SuppressionImpact Compute(
        ProblemsDiagnosticItem target,
        SuppressionScopeKind scope,
        bool isRestore,
        ProblemsWorkspaceSnapshot snapshot,
        IReadOnlyList<ProblemsDiagnosticItem> visibleItems,
        SuppressionPersistenceTarget persistsTo,
        string? folderPath = null,
        string folderLabel = "")
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(visibleItems);

        Func<ProblemsDiagnosticItem, bool> isEligible = isRestore
            ? item => item.IsIgnored
            : item => !item.IsIgnored;

        Func<ProblemsDiagnosticItem, bool> inScope = scope switch
        {
            SuppressionScopeKind.SameRuleInFile
                => item => RuleEquals(item, target)
                           && string.Equals(item.CanonicalPath, target.CanonicalPath, StringComparison.Ordinal),
            SuppressionScopeKind.SameRuleInProject
                => item => RuleEquals(item, target),
            SuppressionScopeKind.SameRuleInFolder
                => item => RuleEquals(item, target)
                           && folderPath is not null &&
                              ProjectPathPolicy.IsStoredPathWithin(
                                  item.CanonicalPath.Replace('\\', '/'),
                                  RtlDiagnosticIdentity.CanonicalPath(folderPath).Replace('\\', '/').TrimEnd('/')),
            _
                => item => string.Equals(item.Identity, target.Identity, StringComparison.Ordinal)
        };

        // AllItems includes ignored items; the eligibility test decides which of them count.
        int sessionAffected = 0;

        foreach (ProblemsDiagnosticItem item in snapshot.AllItems)
        {
            if (isEligible(item) && inScope(item))
                sessionAffected++;
        }

        int visibleAffected = 0;

        foreach (ProblemsDiagnosticItem item in visibleItems)
        {
            if (isEligible(item) && inScope(item))
                visibleAffected++;
        }

        return new SuppressionImpact
        {
            Scope = scope,
            IsRestore = isRestore,
            RuleId = target.RuleId ?? "(no rule id)",
            FileLabel = target.DisplayPath,
            FolderLabel = folderLabel,
            ProjectLabel = snapshot.Session.ProjectName,
            VisibleAffected = visibleAffected,
            SessionAffected = sessionAffected,
            AffectsFutureMatches = scope != SuppressionScopeKind.ThisDiagnostic,
            PersistsTo = persistsTo
        };
    }

    /// <summary>
    /// Items with a null or empty rule id never match, so a target without one makes every
    /// rule-based scope count zero.
    /// </summary>
    private static bool RuleEquals(ProblemsDiagnosticItem a, ProblemsDiagnosticItem b)
        => !string.IsNullOrEmpty(a.RuleId) &&
           string.Equals(a.RuleId, b.RuleId, StringComparison.Ordinal);
}

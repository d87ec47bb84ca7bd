namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// Who owns a diagnostic: a project-wide pass, or the file being checked.
/// </summary>
internal static class HdlDiagnosticDomain
{
    /// <summary>
    /// A diagnostic produced by the project-wide pass.
    /// </summary>
    public static Boolean IsProjectOnly(HdlSyntaxError diagnostic) =>
        diagnostic.SourceStage == HdlDiagnosticSourceStage.ProjectAnalyzer;

    /// <summary>
    /// A project finding that names the project configuration itself — currently only
    /// <b>PROJ0006</b> ("Additional project source does not compile").
    /// </summary>
    public static Boolean IsProjectConfiguration(HdlSyntaxError diagnostic) =>
        ProjectConfigurationIds.Contains(diagnostic.InternalId ?? "");

    /// <summary>
    /// Ordinal comparison, so matching is case-sensitive and "proj0006" is not a configuration
    /// finding. Adding an ID here makes IsProjectConfiguration true for it.
    /// </summary>
    private static readonly HashSet<String> ProjectConfigurationIds =
        new(StringComparer.Ordinal) { "PROJ0006" };
}

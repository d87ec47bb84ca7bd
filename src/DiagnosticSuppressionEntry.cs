namespace TalnoLor
{
    /// <summary>One stored rule suppression as the project settings list it.</summary>
    internal sealed record DiagnosticSuppressionEntry(
        RtlDiagnosticSuppressionScope Scope,
        string RuleId,
        string? RuleTitle,
        string? StoredPath)
    {
        /// <summary>The scope in one word: Project, Folder or File.</summary>
        public string ScopeWord => Scope.ToString();

        /// <summary>What the rule covers: the whole project, a folder (with a trailing slash) or a file.</summary>
        public string Target => Scope switch
        {
            RtlDiagnosticSuppressionScope.Project => "whole project",
            RtlDiagnosticSuppressionScope.Folder => (StoredPath ?? "") + "/",
            _ => StoredPath ?? "",
        };

        /// <summary>The entry as a sentence for screen readers.</summary>
        public string AccessibleDescription => Scope == RtlDiagnosticSuppressionScope.Project
            ? $"rule {RuleId} suppressed for the whole project"
            : $"rule {RuleId} suppressed for the {Scope.ToString().ToLowerInvariant()} {Target}";
    }
}

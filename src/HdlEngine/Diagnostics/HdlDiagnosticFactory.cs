using System;

namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>
/// Builds diagnostics whose identity, title and suggestion come from a catalog: VHDL structure
/// findings and internal analysis failures.
/// </summary>
internal static class HdlDiagnosticFactory
{
    /// <summary>A VHDL structural finding, with the title and suggestion of its <see cref="HdlVhdlDiagnosticCatalog"/> entry.</summary>
    public static HdlSyntaxError Vhdl(string filePath, int line, int column, string ruleId, string message)
    {
        // For an id that is not in the catalog, entry is null. Title, suggestion and details are
        // then null, and the severity falls back to Error.
        var entry = HdlVhdlDiagnosticCatalog.TryGet(ruleId);
        return new HdlSyntaxError(filePath, RtlLanguage.Vhdl, line, column, message, SeverityOf(entry?.Severity))
        {
            InternalId = ruleId,
            RuleId = ruleId,
            RuleTitle = entry?.Title,
            RuleSuggestion = entry?.Suggestion,
            Details = entry?.Message,
            SourceStage = HdlDiagnosticSourceStage.VhdlStructural,
        };
    }

    /// <summary>
    /// A fault of the tool itself during analysis (an unexpected exception), reported under its
    /// <see cref="HdlInternalFailureCatalog"/> rule so one bad file never aborts a run.
    /// </summary>
    public static HdlSyntaxError InternalFailure(
        string ruleId,
        string filePath,
        RtlLanguage language,
        int line,
        int column,
        string message,
        Exception? exception,
        HdlDiagnosticSourceStage stage = HdlDiagnosticSourceStage.InternalFailure)
    {
        var entry = HdlInternalFailureCatalog.TryGet(ruleId);
        // For example, "Parse failed" with an InvalidOperationException("x") gives "Parse failed
        // InvalidOperationException: x".
        string details = exception == null ? message : message + " " + exception.GetType().Name + ": " + exception.Message;
        // A known catalog title replaces the message. The raw message then survives only in
        // Details.
        return new HdlSyntaxError(filePath, language, line, column, entry?.Title ?? message, SeverityOf(entry?.Severity))
        {
            InternalId = ruleId,
            RuleId = ruleId,
            RuleTitle = entry?.Title,
            RuleSuggestion = entry?.Suggestion,
            Details = details,
            SourceStage = stage,
        };
    }

    /// <summary>A constraint file that does not parse (an unclosed brace, bracket or quote).</summary>
    public static HdlSyntaxError Constraint(string filePath, int line, int column, string ruleId, string message, int? length)
        => new(filePath, RtlLanguage.Constraint, line, column, message, HdlDiagnosticSeverity.Error)
        {
            InternalId = ruleId,
            RuleId = ruleId,
            Length = length,
            SourceStage = HdlDiagnosticSourceStage.ConstraintParser,
        };

    /// <summary>
    /// A constraint that disagrees with the design (a port the top module does not declare, a bit
    /// outside its range, a pin assigned twice), with links to the places it concerns.
    /// </summary>
    public static HdlSyntaxError ConstraintSemantic(string filePath, int line, int column, string ruleId, string message,
        int? length, IEnumerable<HdlRelatedLocation>? relatedLocations, IReadOnlyList<string> stableArguments)
    {
        // Semantic constraint findings are always reported as Warning, whatever their rule id.
        var diagnostic = new HdlSyntaxError(filePath, RtlLanguage.Constraint, line, column, message, HdlDiagnosticSeverity.Warning)
        {
            InternalId = ruleId,
            RuleId = ruleId,
            Length = length,
            SourceStage = HdlDiagnosticSourceStage.ConstraintSemantic,
            StableArguments = stableArguments,
        };
        // A null relatedLocations leaves RelatedLocations as it was after construction.
        if (relatedLocations is not null) diagnostic.RelatedLocations.AddRange(relatedLocations);
        return diagnostic;
    }

    /// <summary>
    /// The match is exact and case-sensitive. "Warning", "Info", null and any other value all map
    /// to Error.
    /// </summary>
    private static HdlDiagnosticSeverity SeverityOf(string? catalogSeverity) => catalogSeverity switch
    {
        "warning" => HdlDiagnosticSeverity.Warning,
        "info" => HdlDiagnosticSeverity.Info,
        _ => HdlDiagnosticSeverity.Error,
    };
}

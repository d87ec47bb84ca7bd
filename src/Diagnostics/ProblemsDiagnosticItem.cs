using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.Project;

namespace TalnoLor.Diagnostics;

/// <summary>
/// One diagnostic of the shared session as the Problems panel projects it: the live
/// <see cref="HdlSyntaxError"/> plus its identity, scope, stale and ignored state and the
/// precomputed keys that sorting, grouping and search use.
/// </summary>
internal sealed class ProblemsDiagnosticItem
{
    public ProblemsDiagnosticItem(
        HdlSyntaxError diagnostic,
        ProblemsDiagnosticScope scope,
        long sessionId,
        bool isStale,
        bool isIgnored,
        string? suppressionDescription,
        string? projectRoot)
    {
        // Diagnostic must not be null; every forwarding property below reads it.
        ArgumentNullException.ThrowIfNull(diagnostic);
        Diagnostic = diagnostic;
        Scope = scope;
        SessionId = sessionId;
        IsStale = isStale;
        IsIgnored = isIgnored;
        SuppressionDescription = suppressionDescription;
        // A null root becomes empty, which makes DisplayPath the file path as given.
        ProjectRoot = projectRoot ?? "";

        // A null path becomes empty. Empty marks a project-level finding: canonical path, file
        // name and display path stay empty, and CanNavigate is false.
        FilePath = diagnostic.FilePath ?? "";
        Identity = RtlDiagnosticIdentity.BuildKey(diagnostic);
        CanonicalPath = FilePath.Length == 0 ? "" : RtlDiagnosticIdentity.CanonicalPath(FilePath);
        FileName = FilePath.Length == 0 ? "" : Path.GetFileName(FilePath);
        DisplayPath = BuildDisplayPath(FilePath, ProjectRoot);
        // A blank module name becomes null and so lands in the "No design unit" group. Other names
        // are trimmed so " top" and "top" share a group key.
        ModuleName = string.IsNullOrWhiteSpace(diagnostic.ModuleName) ? null : diagnostic.ModuleName.Trim();
    }

    public HdlSyntaxError Diagnostic { get; }
    public ProblemsDiagnosticScope Scope { get; }
    public long SessionId { get; }
    public bool IsStale { get; }
    public bool IsIgnored { get; }

    /// <summary>Which saved suppression hides this diagnostic, when it is ignored.</summary>
    public string? SuppressionDescription { get; }

    public string ProjectRoot { get; }

    /// <summary>Deterministic identity (<see cref="RtlDiagnosticIdentity.BuildKey"/>).</summary>
    public string Identity { get; }

    public string FilePath { get; }
    public string CanonicalPath { get; }
    public string FileName { get; }

    /// <summary>Project-relative path when the file lies under the project root, else the full path.</summary>
    public string DisplayPath { get; }

    public string? ModuleName { get; }

    public HdlDiagnosticSeverity Severity => Diagnostic.Severity;
    public string? RuleId => Diagnostic.RuleId;
    public string? InternalId => Diagnostic.InternalId;
    public int Line => Diagnostic.Line;
    public int Column => Diagnostic.Column;
    /// <summary>
    /// A missing length reads as 0.
    /// </summary>
    public int Length => Diagnostic.Length ?? 0;
    public int? EndLine => Diagnostic.EndLine;
    public int? EndColumn => Diagnostic.EndColumn;
    public string Message => Diagnostic.DisplayMessage;
    /// <summary>
    /// Empty details are treated the same as no details.
    /// </summary>
    public string? Details => string.IsNullOrEmpty(Diagnostic.Details) ? null : Diagnostic.Details;
    public IReadOnlyList<HdlRelatedLocation> RelatedLocations => Diagnostic.RelatedLocations;
    public int RelatedLocationCount => Diagnostic.RelatedLocations.Count;

    /// <summary>Whether the diagnostic names a file to open.</summary>
    public bool CanNavigate => FilePath.Length > 0;

    /// <summary>Error first, then warning, then info.</summary>
    public int SeverityRank => Severity switch
    {
        HdlDiagnosticSeverity.Error => 0,
        HdlDiagnosticSeverity.Warning => 1,
        _ => 2,
    };

    public string FileGroupKey => CanonicalPath;
    public string SeverityGroupKey => Severity.ToString();
    public string RuleGroupKey => RuleId ?? "";
    public string ModuleGroupKey => ModuleName ?? "";
    public string ModuleGroupLabel => ModuleName ?? "No design unit";

    /// <summary>Whether the diagnostic matches a query already passed through <see cref="NormalizeQuery"/>.</summary>
    public bool MatchesSearch(string loweredQuery)
        => loweredQuery.Length == 0
           || ProblemsPanelOrganizer.Matches(Diagnostic, loweredQuery)
           || DisplayPath.Contains(loweredQuery, StringComparison.OrdinalIgnoreCase);

    public string BuildAccessibleName() => BuildAccessibleName(Diagnostic, IsIgnored, IsStale);

    /// <summary>
    /// Null or whitespace gives an empty query, which matches everything; otherwise the query is
    /// trimmed and lowered, so "  Clk " becomes "clk".
    /// </summary>
    public static string NormalizeQuery(string? query)
        => string.IsNullOrWhiteSpace(query) ? "" : query.Trim().ToLowerInvariant();

    /// <summary>A finding of the project-wide pass rather than of one file's check.</summary>
    public static bool IsProjectAnalyzerDiagnostic(HdlSyntaxError diagnostic)
        => HdlDiagnosticDomain.IsProjectOnly(diagnostic);

    public static string SeverityWord(HdlDiagnosticSeverity severity) => severity switch
    {
        HdlDiagnosticSeverity.Error => "Error",
        HdlDiagnosticSeverity.Warning => "Warning",
        _ => "Info",
    };

    public static string BuildAccessibleName(HdlSyntaxError err, bool isIgnored, bool isStale)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        string rule = string.IsNullOrEmpty(err.RuleId) ? "" : " " + err.RuleId;
        string file = string.IsNullOrEmpty(err.FilePath) ? "project" : Path.GetFileName(err.FilePath);
        string position = err.Column > 0
            ? string.Format(culture, "line {0}, column {1}", err.Line, err.Column)
            : string.Format(culture, "line {0}", err.Line);
        string name = $"{SeverityWord(err.Severity)}{rule}: {err.DisplayMessage}, {file}, {position}";
        if (isIgnored) name += ", ignored";
        if (isStale) name += ", stale result";
        return name;
    }

    private static string BuildDisplayPath(string filePath, string projectRoot)
    {
        if (filePath.Length == 0) return "";
        if (projectRoot.Length == 0) return filePath;
        // Path.GetFullPath throws ArgumentException on malformed paths; the raw path is shown
        // then.
        try
        {
            string fullFile = Path.GetFullPath(filePath);
            string fullRoot = Path.GetFullPath(projectRoot);
            // For root C:\proj and file C:\proj\rtl\top.v this gives rtl\top.v. Files outside the
            // root keep their path as given.
            return ProjectPathPolicy.IsContainedIn(fullFile, fullRoot)
                ? Path.GetRelativePath(fullRoot, fullFile)
                : filePath;
        }
        catch (ArgumentException)
        {
            return filePath;
        }
    }
}

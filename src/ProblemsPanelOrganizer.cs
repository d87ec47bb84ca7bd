/*
 * Turns a list of HDL diagnostics into what a problems panel shows. Filter narrows the list by
 * severity toggles and a case-insensitive text search, and Group splits a list into headed buckets
 * by file, severity, rule id or module. The remaining helpers build display strings, theme brush
 * keys and clipboard text for single diagnostics. Nothing is stored between calls, so each method
 * depends only on its arguments, and grouping a filtered list works the same way as grouping a
 * full one.
 */
using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor;

internal static class ProblemsPanelOrganizer
{
    public static IReadOnlyList<HdlSyntaxError> Filter(
        IReadOnlyList<HdlSyntaxError> diagnostics,
        bool showErrors,
        bool showWarnings,
        bool showInfo,
        string searchText)
    {
        // Severities other than the three known values always pass, whatever the toggles say.
        IEnumerable<HdlSyntaxError> query = diagnostics.Where(d => d.Severity switch
        {
            HdlDiagnosticSeverity.Error => showErrors,
            HdlDiagnosticSeverity.Warning => showWarnings,
            HdlDiagnosticSeverity.Info => showInfo,
            _ => true,
        });

        // Search text that is empty or only whitespace is ignored, so entering "  " shows every
        // diagnostic that the severity toggles allow.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search text is not trimmed, so any leading or trailing spaces in it must also
            // appear in a field for that field to match.
            query = query.Where(d => Matches(d, searchText));
        }

        // Copying the results into a list evaluates the deferred query once, so later reads of the
        // result do not run the filters again.
        return query.ToList();
    }

    /// <summary>
    /// A diagnostic matches when any one of these ten text fields contains the search text. The
    /// check stops at the first field that hits, and blank search text matches everything.
    /// </summary>
    public static bool Matches(HdlSyntaxError d, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return true;
        return Contains(d.RuleId, searchText)
            || Contains(d.InternalId, searchText)
            || Contains(d.RuleTitle, searchText)
            || Contains(d.Message, searchText)
            || Contains(d.DisplayMessage, searchText)
            || Contains(d.Details, searchText)
            || Contains(d.RuleSuggestion, searchText)
            || Contains(d.RuleCategory, searchText)
            || Contains(d.ModuleName, searchText)
            || Contains(d.FileName, searchText);
    }

    /// <summary>
    /// A null or empty field never matches. The comparison is ordinal and ignores case, so it does
    /// not depend on the current culture.
    /// </summary>
    private static bool Contains(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack)
           && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    // ------------------------------------------------------------------
    //  Grouping
    // ------------------------------------------------------------------

    public static IReadOnlyList<ProblemsPanelGroup> Group(
        IReadOnlyList<HdlSyntaxError> diagnostics,
        ProblemsGroupMode mode)
    {
        // Empty input yields no groups in every mode, including the fallback mode, so the panel
        // never shows a header with zero items.
        if (diagnostics.Count == 0)
            return Array.Empty<ProblemsPanelGroup>();

        // Any mode not listed here returns the whole list as one group with an empty header and no
        // count.
        return mode switch
        {
            ProblemsGroupMode.File     => GroupByFile(diagnostics),
            ProblemsGroupMode.Severity => GroupBySeverity(diagnostics),
            ProblemsGroupMode.RuleId   => GroupByRuleId(diagnostics),
            ProblemsGroupMode.Module   => GroupByModule(diagnostics),
            _                          => new[] { new ProblemsPanelGroup(string.Empty, diagnostics) },
        };
    }

    private static IReadOnlyList<ProblemsPanelGroup> GroupByFile(IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        // Diagnostics with a null path share the empty key. Paths that differ only in letter case
        // fall into the same group, and groups keep the order in which each path first appears.
        var fileGroups = diagnostics
            .GroupBy(d => d.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Group headers show only the file name; when two project files share
        // a name (e.g. RTL/mem.sv and TB/mem.sv), each is qualified with its
        // parent folder so the groups stay distinguishable at a glance.
        var fileNameUse = fileGroups
            .Where(g => g.Key.Length > 0)
            .GroupBy(g => Path.GetFileName(g.Key), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count(), StringComparer.OrdinalIgnoreCase);

        var result = new List<ProblemsPanelGroup>();
        foreach (var g in fileGroups)
        {
            var items = g.ToList();
            string header;
            // Diagnostics with no file path are collected under the "Project" header.
            if (g.Key.Length == 0)
            {
                header = "Project";
            }
            else
            {
                string fileName = Path.GetFileName(g.Key);
                // For example, with RTL/mem.sv holding 3 diagnostics and TB/mem.sv holding 1, the
                // name mem.sv is used by 2 paths. The headers therefore become "mem.sv (RTL) (3)"
                // and "mem.sv (TB) (1)".
                if (fileNameUse.TryGetValue(fileName, out int uses) && uses > 1)
                {
                    string folder = Path.GetFileName(Path.GetDirectoryName(g.Key));
                    // A path with no parent folder gives an empty folder name, so the header falls
                    // back to the bare file name.
                    header = string.IsNullOrEmpty(folder) ? fileName : $"{fileName} ({folder})";
                }
                else
                {
                    header = fileName;
                }
            }

            // The item count is always appended after the header, and it follows any folder
            // qualifier.
            result.Add(new ProblemsPanelGroup($"{header} ({items.Count})", items));
        }

        return result;
    }

    private static IReadOnlyList<ProblemsPanelGroup> GroupBySeverity(IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        var result = new List<ProblemsPanelGroup>();

        // Groups always appear in the order errors, warnings, info, and a severity with no items
        // gets no group. Diagnostics with any other severity appear in no group.
        var errors   = diagnostics.Where(d => d.Severity == HdlDiagnosticSeverity.Error).ToList();
        var warnings = diagnostics.Where(d => d.Severity == HdlDiagnosticSeverity.Warning).ToList();
        var infos    = diagnostics.Where(d => d.Severity == HdlDiagnosticSeverity.Info).ToList();

        if (errors.Count > 0)
            result.Add(new ProblemsPanelGroup($"Errors ({errors.Count})", errors));
        if (warnings.Count > 0)
            result.Add(new ProblemsPanelGroup($"Warnings ({warnings.Count})", warnings));
        if (infos.Count > 0)
            result.Add(new ProblemsPanelGroup($"Info ({infos.Count})", infos));

        return result;
    }

    private static IReadOnlyList<ProblemsPanelGroup> GroupByModule(IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        // Module names are trimmed and then compared case-sensitively, so "top" and "Top" form
        // separate groups. Groups are sorted in ordinal order.
        var modules = diagnostics
            .Where(d => !string.IsNullOrWhiteSpace(d.ModuleName))
            .GroupBy(d => d.ModuleName!.Trim(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new ProblemsPanelGroup($"{g.Key} ({g.Count()})", g.ToList()))
            .ToList();

        // Diagnostics with a blank module name go into one final group that follows all the sorted
        // module groups.
        var unbound = diagnostics.Where(d => string.IsNullOrWhiteSpace(d.ModuleName)).ToList();
        if (unbound.Count > 0)
            modules.Add(new ProblemsPanelGroup($"No design unit ({unbound.Count})", unbound));

        return modules;
    }

    private static IReadOnlyList<ProblemsPanelGroup> GroupByRuleId(IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        // Rule ids are grouped and sorted ignoring case, and the group of unmapped diagnostics is
        // appended last.
        var mapped = diagnostics
            .Where(d => d.HasRuleMapping)
            .GroupBy(d => d.RuleId!, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProblemsPanelGroup($"Rule {g.Key} ({g.Count()})", g.ToList()))
            .ToList();

        var unmapped = diagnostics.Where(d => !d.HasRuleMapping).ToList();
        if (unmapped.Count > 0)
            mapped.Add(new ProblemsPanelGroup($"Unmapped ({unmapped.Count})", unmapped));

        return mapped;
    }

    /// <summary>
    /// Any severity other than Error or Warning, including Info, gets the info icon.
    /// </summary>
    public static string SeverityIcon(HdlDiagnosticSeverity severity) => severity switch
    {
        HdlDiagnosticSeverity.Error   => "✖",
        HdlDiagnosticSeverity.Warning => "⚠",
        _                             => "ℹ",
    };

    /// <summary>
    /// A column of zero or less is treated as unknown, so only the line is shown.
    /// </summary>
    public static string LocationText(HdlSyntaxError err) => err.Column > 0
        ? $"Line {err.Line}, Col {err.Column}"
        : $"Line {err.Line}";

    public static string? BuildSuggestionLine(HdlSyntaxError err)
    {
        // A suggestion is shown only for rule-mapped diagnostics, even when RuleSuggestion has
        // text.
        if (!err.HasRuleMapping || string.IsNullOrEmpty(err.RuleSuggestion))
            return null;
        return "Suggestion: " + err.RuleSuggestion;
    }

    /// <summary>Full metadata line: rule id, detection category and rule category.</summary>
    public static string MetadataLine(HdlSyntaxError err)
    {
        // The "-" placeholders keep the line at three parts in every case.
        string rule = !string.IsNullOrEmpty(err.RuleId) ? err.RuleId! : "-";
        string category = HdlDiagnosticCategories.Word(err.DiagnosticCategory);
        string cat = !string.IsNullOrEmpty(err.RuleCategory) ? err.RuleCategory! : "-";
        return $"{rule}  ·  {category}  ·  {cat}";
    }

    /// <summary>
    /// Compact classification line — severity, detection category and rule id.
    /// Unlike <see cref="MetadataLine"/> it never prints "-" placeholders.
    /// </summary>
    public static string ClassificationLine(HdlSyntaxError err)
    {
        string head = $"{ProblemsDiagnosticItem.SeverityWord(err.Severity)} · {HdlDiagnosticCategories.Word(err.DiagnosticCategory)}";
        return !string.IsNullOrEmpty(err.RuleId)
            ? $"{head} · {err.RuleId}"
            : head;
    }

    /// <summary>
    /// Count line for errors, warnings and info.
    /// </summary>
    public static string CheckSummaryCounts(int errors, int warnings, int info)
    {
        // Worked cases: (0,0,3) gives "3 info", (2,1,0) gives "2 errors, 1 warning", (1,0,2) gives
        // "1 error, 0 warnings, 2 info", and (0,0,0) gives "0 warnings".
        if (errors == 0 && warnings == 0 && info > 0)
            return $"{info} info";
        string main = errors > 0
            ? $"{errors} {(errors == 1 ? "error" : "errors")}, {warnings} {(warnings == 1 ? "warning" : "warnings")}"
            : $"{warnings} {(warnings == 1 ? "warning" : "warnings")}";
        if (info > 0)
            main = $"{main}, {info} info";
        return main;
    }

    /// <summary>
    /// These return the names of theme resources, not brushes. Info and any unknown severity share
    /// the accent brush.
    /// </summary>
    public static string SeverityBrushKey(HdlDiagnosticSeverity severity) => severity switch
    {
        HdlDiagnosticSeverity.Error => "ThemeErrorTextBrush",
        HdlDiagnosticSeverity.Warning => "ThemeWarningStrongBrush",
        _ => "ThemeAccentBrush",
    };

    public static string OriginLabel(HdlSyntaxError err)
    {
        // Project-level detection takes precedence over Origin, so a project-only diagnostic is
        // never labelled as recovery.
        if (HdlDiagnosticDomain.IsProjectOnly(err)
            || err.SourceStage == HdlDiagnosticSourceStage.ProjectAnalyzer)
            return "Project-context detection";

        // Recovery and Secondary origins share one label.
        return err.Origin switch
        {
            HdlDiagnosticOrigin.Recovery => "Detected after parser recovery",
            HdlDiagnosticOrigin.Secondary => "Detected after parser recovery",
            _ => "Direct detection",
        };
    }

    public static string RelatedLocationText(HdlSyntaxError primary, HdlRelatedLocation rel)
    {
        string loc = rel.Column > 0 ? $"Line {rel.Line}, Col {rel.Column}" : $"Line {rel.Line}";
        // A related location in the same file as the primary (compared ignoring case) omits the
        // file. A location in another file is prefixed with its file name only, not its full path.
        string fileLoc = string.Equals(rel.FilePath, primary.FilePath, StringComparison.OrdinalIgnoreCase)
            ? loc
            : $"{Path.GetFileName(rel.FilePath)}, {loc}";
        // An unknown role is shown as its raw key, and a null role leaves the label empty before
        // the dash.
        return $"{RoleLabel(rel.Role)} - {fileLoc}";
    }

    public static string? RoleLabel(string? role)
    {
        // Role keys are matched exactly and case-sensitively. Any role not listed passes through
        // unchanged.
        return role switch
        {
            "firstDriver" => "Previous driver",
            "secondDriver" => "Second driver",
            "declaration" => "Declaration",
            "instance" => "Instance",
            "moduleDefinition" => "Target module",
            "macroDefinition" => "Macro definition",
            "propertyDefinition" => "Property definition",
            "sequenceDefinition" => "Sequence definition",
            "bindTarget" => "Bind target",
            "checkerModuleDefinition" => "Checker module",
            "portDefinition" => "Port definition",
            "overrideSource" => "Override source",
            _ => role
        };
    }

    // ------------------------------------------------------------------
    //  Clipboard
    // ------------------------------------------------------------------

    /// <summary>
    /// Plain text for the clipboard.
    /// </summary>
    public static string BuildCopyText(HdlSyntaxError err)
    {
        // Severities outside the three known values fall back to the enum's own name.
        string severity = err.Severity switch
        {
            HdlDiagnosticSeverity.Error => "Error",
            HdlDiagnosticSeverity.Warning => "Warning",
            HdlDiagnosticSeverity.Info => "Info",
            _ => err.Severity.ToString(),
        };

        // The rule id appears in brackets only for mapped diagnostics.
        string code = err.HasRuleMapping && !string.IsNullOrEmpty(err.RuleId)
            ? $" [{err.RuleId}]"
            : string.Empty;

        // For mapped diagnostics with a title, the rule title replaces the display message.
        string message = err.HasRuleMapping && !string.IsNullOrEmpty(err.RuleTitle)
            ? err.RuleTitle!
            : err.DisplayMessage;

        string location = err.Column > 0
            ? $"Line: {err.Line}, Column: {err.Column}"
            : $"Line: {err.Line}";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{severity}{code}: {message}");
        sb.AppendLine($"File: {err.FilePath}");
        sb.AppendLine(location);

        if (!string.IsNullOrEmpty(err.Details))
            sb.AppendLine($"Details: {err.Details}");

        string? suggestion = BuildSuggestionLine(err);
        if (suggestion is not null)
            sb.AppendLine(suggestion);

        // Related entries here use raw role keys and full file paths, unlike RelatedLocationText.
        if (err.RelatedLocations.Count > 0)
        {
            sb.AppendLine("Related:");
            foreach (var loc in err.RelatedLocations)
            {
                string relLoc = loc.Column > 0
                    ? $"Line: {loc.Line}, Column: {loc.Column}"
                    : $"Line: {loc.Line}";
                sb.AppendLine($"  {loc.Role}: {loc.FilePath} ({relLoc}) - {loc.Message}");
            }
        }

        // Trimming drops the newline left by the last AppendLine, so joined copies separate
        // cleanly.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Diagnostics are joined with a blank line, a "---" line and another blank line between them.
    /// Empty input gives an empty string.
    /// </summary>
    public static string BuildCopyText(IEnumerable<HdlSyntaxError> diagnostics)
        => string.Join("\n\n---\n\n", diagnostics.Select(BuildCopyText));
}

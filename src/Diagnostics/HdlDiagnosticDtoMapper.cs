/*
 * Maps engine diagnostics into the flat records used by the diagnostic exporters. MapAll sends
 * each error through Map, flags it as ignored when its identity key is in the caller's set, and
 * then sorts the results so the output order does not depend on input order. Map settles the rule
 * ID and internal ID first, because InferCategory and InferStandard key off them. It then fills in
 * missing span ends and turns file paths into project-relative forward-slash paths. The class
 * holds no state apart from the compiled regex.
 */
using System.IO;
using System.Text.RegularExpressions;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.Project;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Converts an <see cref="HdlSyntaxError"/> to a boundary-only <see cref="HdlDiagnosticDto"/>
/// using deterministic, token-free path normalization.
/// </summary>
internal static class HdlDiagnosticDtoMapper
{
    /// <summary>
    /// Captures the first bracketed ID in a message, made of "HDL", one capital letter and four
    /// digits; for example "bad token [HDLP0081]" yields "HDLP0081".
    /// </summary>
    private static readonly Regex InternalIdPattern =
        new(@"\[(HDL[A-Z]\d{4})\]", RegexOptions.Compiled);

    public static IReadOnlyList<HdlDiagnosticDto> MapAll(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot) =>
        MapAll(diagnostics, projectRoot, ignoredIdentities: null);

    /// <summary>
    /// Each DTO gets a five-key ordinal sort (file, line, column, ruleId, message), so equal inputs
    /// always export in the same order. A null ignoredIdentities set leaves every diagnostic
    /// unignored.
    /// </summary>
    public static IReadOnlyList<HdlDiagnosticDto> MapAll(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        IReadOnlySet<string>? ignoredIdentities)
    {
        return diagnostics
            .Select(d => Map(d, projectRoot,
                ignored: ignoredIdentities?.Contains(RtlDiagnosticIdentity.BuildKey(d)) ?? false))
            .OrderBy(d => d.file, StringComparer.Ordinal)
            .ThenBy(d => d.line)
            .ThenBy(d => d.column)
            .ThenBy(d => d.ruleId, StringComparer.Ordinal)
            .ThenBy(d => d.message, StringComparer.Ordinal)
            .ToList();
    }

    public static HdlDiagnosticDto Map(HdlSyntaxError error, string projectRoot) =>
        Map(error, projectRoot, ignored: false);

    public static HdlDiagnosticDto Map(HdlSyntaxError error, string projectRoot, bool ignored)
    {
        // An InternalId stored on the error wins, and the message text is searched only when none
        // is stored.
        string? storedInternalId = string.IsNullOrEmpty(error.InternalId) ? null : error.InternalId;
        string? extractedInternalId = storedInternalId ?? ExtractInternalId(error.Message);

        // Only IDs listed in the fallback catalog count as real, so a bracketed token that merely
        // looks like an ID cannot replace the emitted rule ID.
        bool isRealInternalId = extractedInternalId != null &&
            HdlDiagnosticFallbackCatalog.Entries.Any(e => e.InternalId == extractedInternalId);

        // PROJ rules always keep their own ID. Otherwise a catalog-known internal ID, or an empty
        // RuleId, selects the extracted ID. For example, RuleId "V1364_12" with a known
        // "[HDLP0081]" becomes "HDLP0081", but with an unknown bracketed ID it stays "V1364_12".
        string ruleId = !string.IsNullOrEmpty(error.RuleId) && error.RuleId.StartsWith("PROJ", StringComparison.Ordinal) ? error.RuleId
            : isRealInternalId || string.IsNullOrEmpty(error.RuleId)
                ? (extractedInternalId ?? error.RuleId ?? "UNKNOWN")
                : error.RuleId;

        // Falls back to the rule ID so that InferCategory always gets a non-null value to
        // classify.
        string internalId = extractedInternalId ?? ruleId;

        // A missing length becomes 0, and 0 in the end fields means the end is unknown.
        int effectiveLength = error.Length ?? 0;
        int effectiveEndLine = error.EndLine
            ?? (effectiveLength > 0 ? error.Line : 0);
        int effectiveEndColumn = error.EndColumn
            ?? (effectiveLength > 0 && error.Column > 0 ? error.Column + effectiveLength : 0);

        return new HdlDiagnosticDto
        {
            ruleId = ruleId,
            severity = error.Severity.ToString(),
            file = NormalizeRelativePath(error.FilePath, projectRoot),
            line = error.Line,
            column = error.Column,
            length = effectiveLength,
            endLine = effectiveEndLine,
            endColumn = effectiveEndColumn,
            message = error.DisplayMessage,
            details = string.IsNullOrEmpty(error.Details) ? null : error.Details,
            suggestion = string.IsNullOrEmpty(error.RuleSuggestion) ? null : error.RuleSuggestion,
            standard = InferStandard(error.RuleStandard, ruleId),
            category = InferCategory(error.RuleCategory, ruleId, internalId),
            module = string.IsNullOrWhiteSpace(error.ModuleName) ? null : error.ModuleName.Trim(),
            ignored = ignored,
            relatedLocations = error.RelatedLocations.Select(r => new HdlRelatedLocationDto
            {
                role = r.Role,
                file = NormalizeRelativePath(r.FilePath, projectRoot),
                line = r.Line,
                column = r.Column,
                length = r.Length,
                message = r.Message,
                ruleId = r.RuleId
            }).ToList()
        };
    }

    private static string? ExtractInternalId(string message)
    {
        // A null message is matched as an empty string, so no ID is found and null is returned.
        var match = InternalIdPattern.Match(message ?? "");
        return match.Success ? match.Groups[1].Value : null;
    }

    internal static string NormalizeRelativePath(string filePath, string? projectRoot)
    {
        // An empty path stays empty instead of resolving to the current directory.
        if (string.IsNullOrEmpty(filePath)) return "";
        // Without a root, only the file name is kept and any directory part is dropped.
        if (string.IsNullOrEmpty(projectRoot)) return Path.GetFileName(filePath).Replace('\\', '/');

        // Both paths are made absolute first, so relative inputs resolve against the process
        // working directory before the containment check.
        string fullFile = Path.GetFullPath(filePath);
        string fullRoot = Path.GetFullPath(projectRoot);

        // Files outside the root keep their absolute path, with backslashes turned into forward
        // slashes.
        if (!ProjectPathPolicy.IsContainedIn(fullFile, fullRoot))
            return fullFile.Replace('\\', '/');

        // For example, root C:\proj and file C:\proj\rtl\top.v give "rtl/top.v".
        return Path.GetRelativePath(fullRoot, fullFile).Replace('\\', '/');
    }

    // ------------------------------------------------------------------
    // Semantic inference — populates standard/category when not already
    // set by the emitting rule.
    // ------------------------------------------------------------------
    private static string InferStandard(string existingStandard, string ruleId)
    {
        // A standard set by the rule wins. The prefix checks use ruleId, so an ID beginning with
        // "HDL" gets "Unknown" unless the rule supplied a standard.
        if (!string.IsNullOrEmpty(existingStandard))
            return existingStandard;
        if (ruleId.StartsWith("PROJ", StringComparison.Ordinal))
            return "RTLStation Project";
        if (ruleId.StartsWith("V1364_", StringComparison.Ordinal))
            return "Verilog-1364-2005";
        if (ruleId.StartsWith("SV1800_", StringComparison.Ordinal))
            return "SystemVerilog-1800-2023";
        return "Unknown";
    }

    /// <summary>
    /// Category is derived from the PROJ rule number for project rules and
    /// otherwise from the internal ID prefix (HDLL / HDLP / HDLW / HDLS / HDLX / HDLR).
    /// HDLP0081 (hierarchical reference) is always reported as "Unsupported".
    /// </summary>
    private static string InferCategory(string? existingCategory, string ruleId, string internalId)
    {
        // A category set by the rule is checked first, so it overrides even the HDLP0081 special
        // case below.
        if (!string.IsNullOrEmpty(existingCategory))
            return existingCategory;

        // HDLP0081: hierarchical reference — spec-unsupported, still Warning.
        if (internalId == "HDLP0081")
            return "Unsupported";

        // The PROJ ranges are checked before the ID family, so a numbered PROJ rule never reaches
        // the prefix switch. For example, "PROJ044" parses to 44 and gives "SVA".
        if (TryGetProjRuleNumber(ruleId, out int projRuleNumber))
        {
            // SVA sequence/property declarations and concurrent assertions
            // keep their dedicated SVA category.
            if (projRuleNumber is >= 43 and <= 49)
                return "SVA";

            // Bind declarations/directives.
            if (projRuleNumber is 50 or 51)
                return "Bind";

            // Generate-block findings.
            if (projRuleNumber is >= 39 and <= 42)
                return "Generate";

            // Model diagnostics are project-scope findings, not compiler diagnostics.
            if (projRuleNumber is >= 32 and <= 35)
                return "Hierarchy";

            return "Project";
        }

        // IDs shorter than four characters are compared whole and end in "Unknown". A PROJ ID with
        // a non-numeric tail also reaches this switch.
        string family = internalId.Length >= 4 ? internalId[..4] : internalId;
        return family switch
        {
            "HDLL" or "HDLP" => "Syntax",
            "HDLW" => "Semantic",
            "HDLS" => "Semantic",
            "HDLX" => "Preprocessor",
            "HDLR" => "Lint",
            _ => "Unknown",
        };
    }

    private static bool TryGetProjRuleNumber(string ruleId, out int number)
    {
        number = 0;
        // Parses everything after "PROJ" as an integer. A failed parse leaves number at 0 and
        // returns false.
        return ruleId.StartsWith("PROJ", StringComparison.Ordinal) &&
               int.TryParse(ruleId.AsSpan(4), out number);
    }
}

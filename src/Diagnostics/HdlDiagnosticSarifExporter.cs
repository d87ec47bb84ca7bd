/*
 * Turns diagnostics into a SARIF log and serialises it as indented JSON. Diagnostics are first
 * mapped to DTOs, then a rule table is built from their distinct rule ids, and each result points
 * back into that table by index. Positions become regions with unknown values dropped, and file
 * paths become artifact URIs. An optional export context becomes run properties, and DTOs flagged
 * as ignored carry an external suppression.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoLor.Diagnostics;

internal static class HdlDiagnosticSarifExporter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Matching is case-sensitive and falls through to "warning", so "Warning", "error" or any
    /// unknown severity all become "warning".
    /// </summary>
    private static string SeverityToLevel(string severity)
    {
        return severity switch
        {
            "Error" => "error",
            "Info" => "note",
            _ => "warning"
        };
    }

    /// <summary>
    /// Passes no context and no ignored set, so the run has no properties.
    /// </summary>
    public static SarifLog BuildLog(IEnumerable<HdlSyntaxError> diagnostics, string projectRoot)
    {
        return BuildLog(diagnostics, projectRoot, null, null);
    }

    public static SarifLog BuildLog(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        HdlDiagnosticExportContext? context,
        IReadOnlySet<string>? ignoredIdentities)
    {
        var dtos = HdlDiagnosticDtoMapper.MapAll(diagnostics, projectRoot, ignoredIdentities);

        // Sorting ordinally makes rule order, and so every ruleIndex, independent of diagnostic
        // order; ids "B2", "A1", "B2" give rules [A1, B2].
        var ruleIds = dtos.Select(d => d.ruleId).Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal).ToList();

        // Gives each result its rule's position in O(1); in the example above A1 maps to 0 and B2
        // to 1.
        var ruleIndexById = new Dictionary<string, int>(ruleIds.Count, StringComparer.Ordinal);
        for (var i = 0; i < ruleIds.Count; i++)
            ruleIndexById[ruleIds[i]] = i;

        var rules = ruleIds.Select(id =>
        {
            // A rule's descriptions come from the first DTO with that id, so when diagnostics of
            // one rule carry different messages, only the first one's text appears in the rule.
            var sample = dtos.First(d => d.ruleId == id);
            return new SarifRule
            {
                id = id,
                name = id,
                shortDescription = new SarifMessage { text = sample.message },
                fullDescription = new SarifMessage
                {
                    text = string.IsNullOrEmpty(sample.details) ? sample.message : sample.details
                },
                help = new SarifMessage { text = sample.suggestion ?? "" }
            };
        }).ToList();

        var results = dtos.Select(d => new SarifResult
        {
            ruleId = d.ruleId,
            ruleIndex = ruleIndexById[d.ruleId],
            level = SeverityToLevel(d.severity),
            message = new SarifMessage { text = d.message },
            locations = new List<SarifLocation>
            {
                new()
                {
                    // Only the main location keeps end line and column; related locations pass 0,
                    // 0 below, so their regions have a start only.
                    physicalLocation = BuildPhysicalLocation(d.file, d.line, d.column, d.endLine, d.endColumn)
                }
            },
            relatedLocations = d.relatedLocations.Select((r, i) => new SarifRelatedLocation
            {
                id = i,
                physicalLocation = BuildPhysicalLocation(r.file, r.line, r.column, 0, 0),
                message = new SarifMessage { text = $"{r.role}: {r.message}" }
            }).ToList(),
            suppressions = d.ignored
                ? new[] { new SarifSuppression { kind = "external", justification = "Ignored in RTLStation." } }
                : null
        }).ToList();

        return new SarifLog
        {
            runs = new List<SarifRun>
            {
                new()
                {
                    tool = new SarifTool { driver = new SarifToolDriver { rules = rules } },
                    results = results,
                    properties = context is null
                        ? null
                        : new SarifRunProperties
                        {
                            analysisScope = context.AnalysisScope,
                            sessionId = context.SessionId,
                            sessionState = context.SessionState,
                            stale = context.IsStale,
                            projectName = string.IsNullOrEmpty(context.ProjectName) ? null : context.ProjectName,
                            target = context.TargetDisplayName,
                            exportMode = context.ExportMode,
                            visibleTab = context.VisibleTab,
                            includeIgnored = context.IncludeIgnored,
                            ignoredCount = context.IgnoredCount,
                            exportedAt = context.ExportedAtUtc
                        }
                }
            }
        };
    }

    private static SarifPhysicalLocation BuildPhysicalLocation(
        string file,
        int line,
        int column,
        int endLine,
        int endColumn)
    {
        var region = new SarifRegion
        {
            startLine = line > 0 ? line : null,
            startColumn = column > 0 ? column : null,
            endLine = endLine > 0 ? endLine : null,
            endColumn = endColumn > 0 ? endColumn : null
        };

        // A region with no known position is left out entirely.
        return new SarifPhysicalLocation
        {
            artifactLocation = new SarifArtifactLocation { uri = ToSarifUri(file) },
            region = region.HasAnyPosition ? region : null
        };
    }

    /// <summary>
    /// Converts a path into a SARIF artifact uri. An absolute path becomes an absolute file URI; any
    /// other path is rebuilt from its segments, escaping each one rather than the whole string so the
    /// separators stay intact.
    /// </summary>
    internal static string ToSarifUri(string file)
    {
        // A null or empty path yields an empty uri.
        if (string.IsNullOrEmpty(file))
            return "";

        // Backslashes become forward slashes first, so IsRooted and the segment split below see a
        // single separator.
        var normalized = file.Replace('\\', '/');

        // Absolute path (UNC, leading slash or drive root) - let Uri build a file URI from it.
        if (IsRooted(normalized))
        {
            try
            {
                // Separators go back to the platform's own before parsing; if Uri rejects the
                // path, the relative form below is used instead.
                return new Uri(normalized.Replace('/', Path.DirectorySeparatorChar)).AbsoluteUri;
            }
            catch (Exception ex) when (ex is UriFormatException or ArgumentException)
            {
                // Fall through to the relative form below.
            }
        }

        // Relative form: escape each segment, keeping empty, "." and ".." segments as they are.
        var sb = new StringBuilder(normalized.Length + 8);
        var segments = normalized.Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            if (i > 0)
                sb.Append('/');

            // Each segment is escaped on its own, so "src/my file.v" becomes "src/my%20file.v" and
            // the slashes survive.
            sb.Append(segments[i] is "" or "." or ".." ? segments[i] : Uri.EscapeDataString(segments[i]));
        }

        return sb.ToString();
    }

    private static bool IsRooted(string forwardSlashPath)
    {
        // UNC root: "//" after slash normalisation.
        if (forwardSlashPath.StartsWith("//", StringComparison.Ordinal))
            return true;

        // Otherwise a leading '/' or a drive root such as "C:/".
        if (forwardSlashPath.StartsWith("/", StringComparison.Ordinal))
            return true;

        // The colon must be followed by a slash, so "C:foo" is not rooted; it takes the relative
        // path, where the colon is escaped to "C%3Afoo".
        return forwardSlashPath.Length >= 3
            && char.IsLetter(forwardSlashPath[0])
            && forwardSlashPath[1] == ':'
            && forwardSlashPath[2] == '/';
    }

    public static string Export(IEnumerable<HdlSyntaxError> diagnostics, string projectRoot)
    {
        var log = BuildLog(diagnostics, projectRoot);
        // The trailing newline ends the output with a line break.
        return JsonSerializer.Serialize(log, JsonOpts) + "\n";
    }

    public static string Export(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        HdlDiagnosticExportContext? context,
        IReadOnlySet<string>? ignoredIdentities)
    {
        var log = BuildLog(diagnostics, projectRoot, context, ignoredIdentities);
        return JsonSerializer.Serialize(log, JsonOpts) + "\n";
    }
}

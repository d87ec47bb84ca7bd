/*
 * Builds and serializes a versioned JSON document of HDL diagnostics. BuildDocument maps the
 * errors through HdlDiagnosticDtoMapper.MapAll, which sorts them and sets the ignored flags. It
 * adds a project block only when a project name is given and a session block only when a context
 * is given, then computes the summary from the mapped DTOs. The Export overloads serialize that
 * document as indented JSON with a trailing newline. ExportOne serializes a single DTO with no
 * wrapper. Lowercase property names are written as declared because no naming policy is set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Session metadata supplied by the caller. From copies its fields into the serialized session
/// block, but the document summary is recomputed by BuildSummary rather than taken from the count
/// properties here.
/// </summary>
internal sealed class HdlDiagnosticExportContext
{
    public string AnalysisScope { get; init; } = "None";

    /// <summary>
    /// -1 is the default when the caller gives no session.
    /// </summary>
    public long SessionId { get; init; } = -1;

    public string SessionState { get; init; } = "None";

    public bool IsStale { get; init; }

    public string ProjectName { get; init; } = "";

    public string TargetDisplayName { get; init; } = "";

    public string ExportMode { get; init; } = "CompleteSession";

    public string VisibleTab { get; init; } = "All";

    public bool IncludeIgnored { get; init; }

    public int TotalCount { get; init; }

    public int ErrorCount { get; init; }

    public int WarningCount { get; init; }

    public int InfoCount { get; init; }

    public int IgnoredCount { get; init; }

    public string ToolVersion { get; init; } = "1.0.74";

    public string ExportedAtUtc { get; init; } = "";
}

/// <summary>
/// Serialized form of the export context. Lowercase property names become the JSON keys unchanged.
/// </summary>
internal sealed class HdlDiagnosticExportSessionInfo
{
    public string analysisScope { get; init; } = "";

    public long sessionId { get; init; }

    public string sessionState { get; init; } = "";

    public bool stale { get; init; }

    /// <summary>
    /// Left null, and so omitted from the JSON, when the context has an empty project name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? projectName { get; init; }

    public string target { get; init; } = "";

    public string exportMode { get; init; } = "";

    public string visibleTab { get; init; } = "";

    public bool includeIgnored { get; init; }

    public int ignoredCount { get; init; }

    public string exportedAt { get; init; } = "";

    /// <summary>
    /// The only conversion from context to session block. IsStale is written as "stale", and
    /// TargetDisplayName as "target".
    /// </summary>
    public static HdlDiagnosticExportSessionInfo From(HdlDiagnosticExportContext context) => new()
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
    };
}

internal sealed class HdlDiagnosticExportProjectInfo
{
    public string root { get; init; } = "";

    public string name { get; init; } = "";
}

/// <summary>
/// Errors, warnings and info are counted by exact severity text, and unsupported by category. A
/// diagnostic can therefore count both as a warning and as unsupported.
/// </summary>
internal sealed class HdlDiagnosticExportSummary
{
    public int errors { get; init; }
    public int warnings { get; init; }
    public int info { get; init; }
    public int unsupported { get; init; }
    public int total { get; init; }
}

/// <summary>
/// Top-level JSON shape. Project and session are omitted entirely when null, while summary and
/// diagnostics are always written.
/// </summary>
internal sealed class HdlDiagnosticExportDocument
{
    /// <summary>
    /// A public const so that the exporter can reference the same schema value.
    /// </summary>
    public const string SchemaId = "2.0";

    public string tool { get; init; } = "RTLStation";
    public string version { get; init; } = "1.0.74";
    public string schemaVersion { get; init; } = SchemaId;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HdlDiagnosticExportProjectInfo? project { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HdlDiagnosticExportSessionInfo? session { get; init; }
    public HdlDiagnosticExportSummary summary { get; init; } = new();
    public IReadOnlyList<HdlDiagnosticDto> diagnostics { get; init; } = Array.Empty<HdlDiagnosticDto>();
}

/// <summary>
/// Serializes HDL diagnostics to a stable, versioned JSON document.
/// </summary>
internal static class HdlDiagnosticJsonExporter
{
    /// <summary>
    /// Only indentation is configured. The default naming policy keeps the declared lowercase
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Convenience overload with no context and no ignored set, so the session block is omitted and
    /// nothing is marked ignored.
    /// </summary>
    public static HdlDiagnosticExportDocument BuildDocument(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        string? projectName = null) =>
        BuildDocument(diagnostics, projectRoot, projectName, context: null, ignoredIdentities: null);

    public static HdlDiagnosticExportDocument BuildDocument(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        string? projectName,
        HdlDiagnosticExportContext? context,
        IReadOnlySet<string>? ignoredIdentities)
    {
        var dtos = HdlDiagnosticDtoMapper.MapAll(diagnostics, projectRoot, ignoredIdentities);
        return new HdlDiagnosticExportDocument
        {
            schemaVersion = SchemaId,
            project = string.IsNullOrEmpty(projectName) ? null : new HdlDiagnosticExportProjectInfo
            {
                root = "",
                name = projectName
            },
            session = context is null ? null : HdlDiagnosticExportSessionInfo.From(context),
            summary = BuildSummary(dtos),
            diagnostics = dtos
        };
    }

    private const string SchemaId = HdlDiagnosticExportDocument.SchemaId;

    public static string Export(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        string? projectName = null)
    {
        var doc = BuildDocument(diagnostics, projectRoot, projectName);
        // A trailing newline is appended, so the output ends with a line break.
        return JsonSerializer.Serialize(doc, JsonOpts) + "\n";
    }

    public static string Export(
        IEnumerable<HdlSyntaxError> diagnostics,
        string projectRoot,
        string? projectName,
        HdlDiagnosticExportContext? context,
        IReadOnlySet<string>? ignoredIdentities)
    {
        var doc = BuildDocument(diagnostics, projectRoot, projectName, context, ignoredIdentities);
        return JsonSerializer.Serialize(doc, JsonOpts) + "\n";
    }

    public static string ExportOne(HdlSyntaxError diagnostic, string projectRoot)
    {
        // Uses Map directly, so this output is neither sorted nor checked against any ignored set.
        var dto = HdlDiagnosticDtoMapper.Map(diagnostic, projectRoot);
        return JsonSerializer.Serialize(dto, JsonOpts) + "\n";
    }

    /// <summary>
    /// Counts the already-mapped DTOs, so the totals match the diagnostics list written in the same
    /// document.
    /// </summary>
    private static HdlDiagnosticExportSummary BuildSummary(IReadOnlyList<HdlDiagnosticDto> dtos) => new()
    {
        errors = dtos.Count(d => d.severity == "Error"),
        warnings = dtos.Count(d => d.severity == "Warning"),
        info = dtos.Count(d => d.severity == "Info"),
        unsupported = dtos.Count(d => d.category == "Unsupported"),
        total = dtos.Count
    };
}

using System.Text.Json.Serialization;

namespace TalnoLor.Diagnostics;

/// <summary>Boundary form of one diagnostic as exported to JSON, SARIF and the text report.</summary>
internal sealed class HdlDiagnosticDto
{
    /// <summary>
    /// The lower-case property names are the JSON field names as written, so renaming one changes
    /// the exported format.
    /// </summary>
    public string ruleId { get; init; } = "";
    public string severity { get; init; } = "";
    public string file { get; init; } = "";
    public int line { get; init; }
    public int column { get; init; }
    public int length { get; init; }
    public int endLine { get; init; }
    public int endColumn { get; init; }
    public string message { get; init; } = "";

    /// <summary>
    /// Details, suggestion and module are left out of the JSON when null rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? details { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? suggestion { get; init; }

    public string standard { get; init; } = "";
    public string category { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? module { get; init; }

    public bool ignored { get; init; }
    public IReadOnlyList<HdlRelatedLocationDto> relatedLocations { get; init; } = Array.Empty<HdlRelatedLocationDto>();
}

/*
 * Object model for a SARIF 2.1.0 log. A log holds runs, and each run holds a tool driver with its
 * rules, the results and optional properties. Each result points at files through locations, each
 * location through a physical location, and that through an artifact URI and an optional region.
 * Optional members are marked to be omitted when null, so absent data leaves no key in the JSON.
 * No construction or serialization logic lives here beyond these attributes and one computed
 * helper.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.Diagnostics;

// Internal SARIF model. Properties intentionally use camelCase so their
// serialized names do not depend on the serializer's naming policy.

internal sealed class SarifMessage
{
    public string text { get; init; } = "";
}

internal sealed class SarifArtifactLocation
{
    public string uri { get; init; } = "";
}

/// <summary>
/// Every position is nullable and dropped when null, so a region may carry only a start line.
/// </summary>
internal sealed class SarifRegion
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? startLine { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? startColumn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? endLine { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? endColumn { get; init; }

    /// <summary>
    /// Excluded from the JSON. Only a start line or start column counts, so end values alone give
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyPosition => startLine.HasValue || startColumn.HasValue;
}

internal sealed class SarifPhysicalLocation
{
    public SarifArtifactLocation artifactLocation { get; init; } = new();

    /// <summary>
    /// Omitted when null, leaving just the artifact URI.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SarifRegion? region { get; init; }
}

internal sealed class SarifLocation
{
    public SarifPhysicalLocation physicalLocation { get; init; } = new();
}

internal sealed class SarifRelatedLocation
{
    /// <summary>
    /// Identifier for this related location within its result.
    /// </summary>
    public int id { get; init; }
    public SarifPhysicalLocation physicalLocation { get; init; } = new();
    public SarifMessage message { get; init; } = new();
}

/// <summary>
/// The kind defaults to "external", and the justification is written only when set.
/// </summary>
internal sealed class SarifSuppression
{
    public string kind { get; init; } = "external";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? justification { get; init; }
}

internal sealed class SarifResult
{
    public string ruleId { get; init; } = "";
    /// <summary>
    /// In SARIF this is the position of the matching rule in the driver's rules list.
    /// </summary>
    public int ruleIndex { get; init; }
    public string level { get; init; } = "";
    public SarifMessage message { get; init; } = new();
    public IReadOnlyList<SarifLocation> locations { get; init; } = Array.Empty<SarifLocation>();
    public IReadOnlyList<SarifRelatedLocation> relatedLocations { get; init; } = Array.Empty<SarifRelatedLocation>();
    /// <summary>
    /// Null drops the key entirely, while an empty list would still serialize as an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SarifSuppression>? suppressions { get; init; }
}

internal sealed class SarifRule
{
    public string id { get; init; } = "";
    public string name { get; init; } = "";
    public SarifMessage shortDescription { get; init; } = new();
    public SarifMessage fullDescription { get; init; } = new();
    public SarifMessage help { get; init; } = new();
}

internal sealed class SarifToolDriver
{
    public string name { get; init; } = "RTLStation";
    public string version { get; init; } = "1.0.74";
    public IReadOnlyList<SarifRule> rules { get; init; } = Array.Empty<SarifRule>();
}

internal sealed class SarifTool
{
    public SarifToolDriver driver { get; init; } = new();
}

/// <summary>
/// Holds the same fields as HdlDiagnosticExportSessionInfo, so SARIF runs carry the same session
/// metadata as the JSON export.
/// </summary>
internal sealed class SarifRunProperties
{
    public string analysisScope { get; init; } = "";
    public long sessionId { get; init; }
    public string sessionState { get; init; } = "";
    public bool stale { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? projectName { get; init; }
    public string target { get; init; } = "";
    public string exportMode { get; init; } = "";
    public string visibleTab { get; init; } = "";
    public bool includeIgnored { get; init; }
    public int ignoredCount { get; init; }
    public string exportedAt { get; init; } = "";
}

internal sealed class SarifRun
{
    public SarifTool tool { get; init; } = new();
    public IReadOnlyList<SarifResult> results { get; init; } = Array.Empty<SarifResult>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SarifRunProperties? properties { get; init; }
}

internal sealed class SarifLog
{
    public string version { get; init; } = "2.1.0";
    /// <summary>
    /// The JSON key "$schema" is not a valid C# identifier, so the name is set through this
    /// attribute.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string schema { get; init; } =
        "https://raw.githubusercontent.com/oasis-tcs/sarif-spec/master/Schemata/sarif-schema-2.1.0.json";
    public IReadOnlyList<SarifRun> runs { get; init; } = Array.Empty<SarifRun>();
}

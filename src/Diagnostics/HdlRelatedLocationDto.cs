using System.Text.Json.Serialization;

namespace TalnoLor.Diagnostics;

/// <summary>Boundary form of a diagnostic's related location (role, place and message).</summary>
internal sealed class HdlRelatedLocationDto
{
    public string role { get; init; } = "";
    public string file { get; init; } = "";
    public int line { get; init; }
    public int column { get; init; }

    /// <summary>
    /// Length and ruleId are omitted from the JSON when null, so a related location may carry
    /// neither field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? length { get; init; }

    public string message { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ruleId { get; init; }
}

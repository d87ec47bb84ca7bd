/*
 * Holds one grammar coverage case bound from the manifest JSON through the JsonPropertyName
 * attributes. Every property is nullable, so a missing key deserializes as null. The Safe
 * accessors read those properties and substitute an empty string or an empty array, so callers can
 * compare and iterate without null checks.
 */
using System.Text.Json.Serialization;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>One grammar coverage fixture case as read from the manifest JSON; the Safe* members never return null.</summary>
internal sealed class HdlGrammarCoverageCase
{
    [JsonPropertyName("testId")] public string? TestId { get; set; }
    [JsonPropertyName("construct")] public string? Construct { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("expectedStatus")] public string? ExpectedStatus { get; set; }
    [JsonPropertyName("expectedDiagnosticIds")] public List<string>? ExpectedDiagnosticIds { get; set; }
    [JsonPropertyName("files")] public List<string>? Files { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }

    public string SafeTestId => TestId ?? "";
    public string SafeConstruct => Construct ?? "";
    public string SafeLanguage => Language ?? "";
    public string SafeCategory => Category ?? "";
    public string SafeStatus => ExpectedStatus ?? "";
    /// <summary>
    /// The cast gives both sides of ?? the same type, so a List and an empty array can share one
    /// result.
    /// </summary>
    public IReadOnlyList<string> SafeExpectedDiagnosticIds => ExpectedDiagnosticIds ?? (IReadOnlyList<string>)System.Array.Empty<string>();
    public IReadOnlyList<string> SafeFiles => Files ?? (IReadOnlyList<string>)System.Array.Empty<string>();
    public string SafeNotes => Notes ?? "";
}

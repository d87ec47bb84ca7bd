using System.Text.Json.Serialization;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>The grammar coverage fixture manifest (Tests/Fixtures/HdlGrammarCoverageManifest.json) as read from JSON.</summary>
internal sealed class HdlGrammarCoverageManifest
{
    [JsonPropertyName("cases")] public List<HdlGrammarCoverageCase>? Cases { get; set; }

    /// <summary>
    /// A manifest with no "cases" key reads as zero cases rather than null.
    /// </summary>
    public IReadOnlyList<HdlGrammarCoverageCase> SafeCases => Cases ?? (IReadOnlyList<HdlGrammarCoverageCase>)System.Array.Empty<HdlGrammarCoverageCase>();
}

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// One compatibility-oracle fixture: its identifier, category, expected outcome,
/// the relative path of its source file and, for cases expected to be rejected,
/// the diagnostic named in <see cref="ExpectedErrorId"/>.
/// </summary>
internal sealed record HdlCompatibilityCase(
    string Id,
    string Category,
    HdlCompatibilityExpectation Expectation,
    string RelativePath,
    string? ExpectedErrorId = null);

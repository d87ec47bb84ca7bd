namespace TalnoLor.HdlEngine.Coverage;

/// <summary>One individually approved error-severity finding on a corpus file: where, which rule, which construct, and the engine version it was reviewed in.</summary>
internal sealed record HdlCorpusErrorApproval(
    string ProjectName,
    string FileName,
    string DiagnosticId,
    string Construct,
    string ReviewedInVersion);

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>One reviewed diagnostic against a pinned corpus file: its count, the file hash it was reviewed against, and its disposition.</summary>
internal sealed record HdlCorpusFindingRecord(
    string ProjectName,
    string FileName,
    string DiagnosticId,
    int Occurrences,
    string FileHash,
    HdlCorpusFindingDisposition Disposition,
    string Rationale);

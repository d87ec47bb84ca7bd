namespace TalnoLor;

/// <summary>Asks a module index build to also extract each file's symbol index, stamped with the project and the analysis version.</summary>
internal sealed record RtlSymbolIndexRequest(string ProjectId, long AnalysisVersion);

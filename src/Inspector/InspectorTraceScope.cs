namespace TalnoLor.Inspector;

/// <summary>The module a trace step stands in: its name and where it is declared.</summary>
internal sealed record InspectorTraceScope(string ModuleName, string FilePath, int Line);

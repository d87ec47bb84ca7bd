using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor;

/// <summary>The symbol index of one project file and the length of the text it was built from.</summary>
internal sealed record RtlProjectFileSemantics(HdlSymbolInfoIndex Index, int AnalyzedTextLength);

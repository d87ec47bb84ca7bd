namespace TalnoLor.HdlEngine.Symbols;

/// <summary>A diagnostic of the symbol table builder (duplicate declarations, class qualifier and inheritance errors).</summary>
internal sealed record SymbolDiagnostic(
    string Id,
    SymbolSeverity Severity,
    string Message,
    string ModuleName,
    int Line,
    int Column,
    (int Line, int Column)? Related = null);

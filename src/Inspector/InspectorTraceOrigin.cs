using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

// The symbol a signal trace starts from: its key, name, scope, kind and
// source location.
internal sealed record InspectorTraceOrigin(
    string SymbolKey,
    string Name,
    InspectorTraceScope Scope,
    HdlSymbolKind Kind,
    InspectorSourceLink Link);

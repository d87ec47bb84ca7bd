using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion;

/// <summary>The module an instantiation names, with its ports and parameters in declaration order.</summary>
internal sealed record InstantiationTarget(string ModuleName, IReadOnlyList<HdlSymbol> Ports, IReadOnlyList<HdlSymbol> Parameters);

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>One modport entry: its direction text, the port name and the interface symbol it names (null when undeclared).</summary>
internal sealed record HdlModportEntryInfo(string Direction, string Name, HdlSymbol? Target, int Line, int Column);

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>One modport entry: its direction text, the signal name it lists and the interface symbol it names (null when undeclared).</summary>
internal sealed record HdlModportEntryInfo(string Direction, string SignalName, HdlSymbol? Signal, int Line, int Column);

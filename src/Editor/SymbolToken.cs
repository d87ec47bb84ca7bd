namespace TalnoLor.Editor;

/// <summary>The identifier under a position in the editor: its text, offset, length and line/column.</summary>
internal sealed record SymbolToken(string Text, int StartOffset, int Length, int Line, int Column);

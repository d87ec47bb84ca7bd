namespace TalnoLor.HdlEngine.Parser;

/// <summary>Base of the structured SVA sequence/property expression tree.</summary>
internal abstract class SvaExprSyntax(int line, int column)
{
    public int Line { get; } = line;

    public int Column { get; } = column;
}

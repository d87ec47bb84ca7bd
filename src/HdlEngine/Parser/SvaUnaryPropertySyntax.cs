namespace TalnoLor.HdlEngine.Parser;

/// <summary>A unary property operator: not, nexttime, always, eventually, s_ variants.</summary>
internal sealed class SvaUnaryPropertySyntax(string operatorText, SvaExprSyntax operand, int line, int column) : SvaExprSyntax(line, column)
{
    public string Operator { get; } = operatorText;

    public SvaExprSyntax Operand { get; } = operand;
}

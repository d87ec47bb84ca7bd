namespace TalnoLor.HdlEngine.Parser;

/// <summary>An assertion-local variable declared at the top of a property or sequence body.</summary>
internal sealed class SvaLocalVariableSyntax(string typeText, string name, ExpressionSyntax? initializer, int line, int column)
{
    public string TypeText { get; } = typeText;

    public string Name { get; } = name;

    public ExpressionSyntax? Initializer { get; } = initializer;

    public int Line { get; } = line;

    public int Column { get; } = column;
}

namespace TalnoLor.HdlEngine.Parser;

/// <summary>One cycle delay of a delay chain: ##n (Max null) or ##[min:max] (Max null for $).</summary>
internal sealed class SvaCycleDelaySyntax(ExpressionSyntax? min, ExpressionSyntax? max, bool isUnbounded, int line, int column)
{
    public ExpressionSyntax? Min { get; } = min;

    public ExpressionSyntax? Max { get; } = max;

    public bool IsUnbounded { get; } = isUnbounded;

    public int Line { get; } = line;

    public int Column { get; } = column;
}

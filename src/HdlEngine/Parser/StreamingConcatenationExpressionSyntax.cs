namespace TalnoLor.HdlEngine.Parser;

/// <summary>A streaming concatenation {&gt;&gt; [size] {items}} or {&lt;&lt; [size] {items}}.</summary>
internal sealed class StreamingConcatenationExpressionSyntax(
    bool pushLeft,
    ExpressionSyntax? sliceSize,
    ConcatenationExpressionSyntax items,
    int line,
    int column,
    string? sliceSizeTypeText = null) : ExpressionSyntax(line, column)
{
    /// <summary>True for {&gt;&gt; ...}; {&lt;&lt; ...} streams right to left.</summary>
    public bool IsLeftToRight { get; } = !pushLeft;

    /// <summary>The slice size written as an expression, else null.</summary>
    public ExpressionSyntax? SliceSize { get; } = sliceSize;

    /// <summary>The slice size written as a type keyword (byte, int...), else null.</summary>
    public string? SliceSizeTypeText { get; } = sliceSizeTypeText;

    public ConcatenationExpressionSyntax Items { get; } = items;
}

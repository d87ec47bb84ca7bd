namespace TalnoLor.HdlEngine.Parser;

/// <summary>One item of a property case: its expressions (none for default) and its property.</summary>
internal sealed class SvaCasePropertyItemSyntax(List<ExpressionSyntax> itemExpressions, SvaExprSyntax property, bool isDefault)
{
    public List<ExpressionSyntax> ItemExpressions { get; } = itemExpressions;

    public SvaExprSyntax Property { get; } = property;

    public bool IsDefault { get; } = isDefault;
}

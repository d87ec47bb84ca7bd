using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>A parameter, localparam or type parameter a module or package declares, with its default value.</summary>
internal sealed record RtlProjectParameterDeclaration(string Name, HdlExpressionAstNode? ValueExpression, bool IsLocalparam, int Line, int Column)
{
    /// <summary>
    /// Init-only, so these stay false and null unless the creator sets them.
    /// </summary>
    public bool IsTypeParameter { get; init; }
    public string? DefaultTypeText { get; init; }
}

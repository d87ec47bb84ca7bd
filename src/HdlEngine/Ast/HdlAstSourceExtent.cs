namespace TalnoLor.HdlEngine.Ast;

/// <summary>Start and end position of a construct in original file coordinates (0 = unknown).</summary>
internal readonly record struct HdlAstSourceExtent(int StartLine, int StartColumn, int EndLine, int EndColumn)
{
    public static HdlAstSourceExtent None => new(0, 0, 0, 0);

    public bool IsKnown => StartLine > 0 && EndLine > 0;
}

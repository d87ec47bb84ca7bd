namespace TalnoLor.HdlEngine.Constants;

/// <summary>Resource caps of one constant evaluation: value width, expression nesting and dependency depth.</summary>
internal sealed record HdlConstEvalLimits(int MaxValueBits, int MaxNodeDepth, int MaxSymbolDepth, int MaxLoopIterations)
{
    public static readonly HdlConstEvalLimits Default = new(65536, 256, 128, 100000);
}

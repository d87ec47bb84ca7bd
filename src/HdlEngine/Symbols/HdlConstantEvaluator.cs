using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>Evaluates a constant expression in a scope down to a known integer, or unknown.</summary>
internal static class HdlConstantEvaluator
{
    public static HdlResolvedValue Evaluate(ExpressionSyntax? expression, HdlScope? scope)
    {
        if (expression == null || scope == null)
            return HdlResolvedValue.Unknown;
        return HdlConstEvaluationEngine.EvaluateSyntax(expression, scope, new HdlConstEvalContext()).ToResolvedValue();
    }
}

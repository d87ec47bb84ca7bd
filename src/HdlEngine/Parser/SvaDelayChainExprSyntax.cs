namespace TalnoLor.HdlEngine.Parser;

/// <summary>A cycle-delay chain: terms joined by ##n or ##[min:max]; a leading delay has one more delay than terms minus one.</summary>
internal sealed class SvaDelayChainExprSyntax(List<SvaExprSyntax> terms, List<SvaCycleDelaySyntax> delays, int line, int column) : SvaExprSyntax(line, column)
{
    public List<SvaExprSyntax> Terms { get; } = terms;

    public List<SvaCycleDelaySyntax> Delays { get; } = delays;
}

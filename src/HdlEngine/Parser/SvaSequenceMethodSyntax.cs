namespace TalnoLor.HdlEngine.Parser;

/// <summary>A sequence method call receiver.triggered or receiver.matched.</summary>
internal sealed class SvaSequenceMethodSyntax(SvaExprSyntax receiver, string methodName, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Receiver { get; } = receiver;

    public string MethodName { get; } = methodName;
}

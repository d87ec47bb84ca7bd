namespace TalnoLor.HdlEngine.Parser;

/// <summary>The structured body of a property, sequence or concurrent assertion; no Body when the parser could not structure it.</summary>
internal sealed class SvaBodySyntax
{
    public SvaClockingEventSyntax? ClockingEvent { get; set; }

    public ExpressionSyntax? DisableIff { get; set; }

    public List<SvaLocalVariableSyntax> LocalVariables { get; } = [];

    public SvaExprSyntax? Body { get; set; }

    public bool IsStructured => Body != null;
}

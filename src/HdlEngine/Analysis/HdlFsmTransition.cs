namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>One FSM transition: from and to state names, the guarding condition text and where the assignment stands.</summary>
    internal sealed record HdlFsmTransition(
        string FromState,
        string ToState,
        string? ConditionText,
        int Line,
        int Column);
}

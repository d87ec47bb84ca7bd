namespace TalnoLor.Inspector;

/// <summary>One declared port of a module summary.</summary>
internal sealed record InspectorPortRow(InspectorPortSummary Summary) : InspectorListRow
{
    /// <summary>
    /// Same as the constructor; it gives callers a method to pass where a delegate is expected.
    /// </summary>
    public static InspectorPortRow For(InspectorPortSummary summary) => new(summary);
}

namespace TalnoLor.Inspector;

/// <summary>A line of explanatory text.</summary>
internal sealed record InspectorNoteRow(string Text) : InspectorListRow;

namespace TalnoLor.Inspector;

/// <summary>One reference record in the REFERENCES section.</summary>
internal sealed record InspectorReferenceListRow(InspectorReferenceRow Reference) : InspectorListRow;

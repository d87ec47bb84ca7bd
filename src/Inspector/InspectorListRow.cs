namespace TalnoLor.Inspector;

/// <summary>One row the Design Inspector's lists draw; the row type picks its template.</summary>
internal abstract record InspectorListRow;

namespace TalnoLor.ConstraintEngine;

/// <summary>One property a <c>set_property</c> command sets: its name and value text.</summary>
internal sealed record ConstraintProperty(string Name, string Value);

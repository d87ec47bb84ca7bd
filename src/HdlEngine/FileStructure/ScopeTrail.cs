namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>The breadcrumb of the scopes around the caret, as shown and as read by a screen reader.</summary>
internal sealed record ScopeTrail(string Text, string AccessibleName);

namespace TalnoLor;

/// <summary>One run of a highlighted name: a span of the text and whether it matches the query.</summary>
internal readonly record struct HighlightSegment(int Start, int Length, bool IsMatch);

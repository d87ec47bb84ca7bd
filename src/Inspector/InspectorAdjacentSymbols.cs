namespace TalnoLor.Inspector;

/// <summary>The symbols declared just before and just after the inspected one in its file, by key.</summary>
internal sealed record InspectorAdjacentSymbols(string? PreviousKey, string? NextKey)
{
    public static readonly InspectorAdjacentSymbols None = new(null, null);
}

namespace TalnoLor.Completion;

/// <summary>How a typed prefix selects completion names: a case-insensitive start, and an exact match that ranks first.</summary>
internal static class CompletionPrefix
{
    public static bool Matches(string name, string prefix) =>
        prefix.Length == 0 || name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsExact(string name, string prefix) =>
        prefix.Length > 0 && string.Equals(name, prefix, StringComparison.Ordinal);
}

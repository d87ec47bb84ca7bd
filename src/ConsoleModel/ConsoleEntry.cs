using System.Globalization;

namespace TalnoLor.ConsoleModel;

/// <summary>One console line: when, how severe, from where, in which session, and its text.</summary>
internal sealed class ConsoleEntry
{
    public long Sequence { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public ConsoleSeverity Severity { get; init; }
    public ConsoleSource Source { get; init; }
    public ConsoleCategory Category { get; init; }
    public ConsoleEntryKind Kind { get; init; } = ConsoleEntryKind.Message;
    public long SessionId { get; init; }
    public string Message { get; init; } = "";
    public string? Details { get; init; }
    public ConsoleSourceLocation? Location { get; init; }

    /// <summary>The lower-case text a search matches against.</summary>
    public string SearchText { get; init; } = "";

    /// <summary>Builds the searchable text: message, details, source, category, session name and location.</summary>
    public static string BuildSearchText(string message, string? details, ConsoleSource source,
        ConsoleCategory category, string? sessionName, ConsoleSourceLocation? location)
    {
        var parts = new[]
        {
            message, details ?? "", ConsoleText.SourceLabel(source), category.ToString(), sessionName ?? "",
            location?.CopyText ?? "",
        };
        return string.Join("\n", parts.Where(p => p.Length > 0)).ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>The query as it is matched: trimmed and lower-case; empty for none.</summary>
    public static string NormalizeQuery(string? query) =>
        string.IsNullOrWhiteSpace(query) ? "" : query.Trim().ToLower(CultureInfo.InvariantCulture);

    /// <summary>Whether the entry matches a normalized query (an empty query matches everything).</summary>
    public bool Matches(string normalizedQuery) =>
        normalizedQuery.Length == 0 || SearchText.Contains(normalizedQuery, StringComparison.Ordinal);
}

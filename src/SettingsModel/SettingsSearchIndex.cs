namespace TalnoLor.SettingsModel;

/// <summary>The result of matching a query against the catalog.</summary>
internal sealed record SettingsSearchResult
{
    /// <summary>The normalised query.</summary>
    public required string Query { get; init; }

    /// <summary>The matching descriptors, in catalog order.</summary>
    public required IReadOnlyList<SettingDescriptor> Matches { get; init; }

    /// <summary>The distinct sections that contain a match, in page order.</summary>
    public required IReadOnlyList<SettingsSection> Sections { get; init; }

    /// <summary>True when a query was given at all.</summary>
    public bool IsActive => Query.Length > 0;

    /// <summary>True when there is at least one match to show.</summary>
    public bool HasResults => Matches.Count > 0;

    /// <summary>The first section with a match, for scrolling on Enter.</summary>
    public SettingsSection? FirstSection => Sections.Count > 0 ? Sections[0] : null;

    /// <summary>The first matching descriptor, for scrolling within its section.</summary>
    public SettingDescriptor? FirstMatch => Matches.Count > 0 ? Matches[0] : null;

    /// <summary>
    /// One honest sentence describing the outcome.
    /// </summary>
    /// <remarks>
    /// "No settings match" is said plainly rather than silently showing nothing - an empty
    /// page would look like a broken one. Count and section count are both useful: "3
    /// settings in 1 section" tells the reader the matches are together.
    /// </remarks>
    public string StatusText
    {
        get
        {
            // An empty query produces no status line at all, rather than "No settings match".
            if (!IsActive) { return string.Empty; }
            // Any count above one reports how many sections were matched, with "section" singular
            // only when there is one, for example "3 settings match in 1 section.".
            return Matches.Count switch
            {
                0 => "No settings match. Stored values are unchanged.",
                1 => "1 setting matches.",
                _ => $"{Matches.Count} settings match in {Sections.Count} " +
                     (Sections.Count == 1 ? "section." : "sections."),
            };
        }
    }

    /// <summary>An inactive, empty result.</summary>
    public static readonly SettingsSearchResult Empty =
        new() { Query = "", Matches = [], Sections = [] };
}

/// <summary>
/// Matches a query against the settings catalog.
/// </summary>
/// <remarks>
/// Matching over the catalog means every setting the catalog knows about is findable, and a
/// new descriptor is searchable with no second registration.
/// </remarks>
internal static class SettingsSearchIndex
{
    /// <summary>
    /// Spaces, tabs and commas all separate terms, so "font, size" and "font size" give the same
    /// terms.
    /// </summary>
    private static readonly char[] TermSeparators = [' ', '\t', ','];

    /// <summary>Find the settings matching <paramref name="query"/>, in catalog order.</summary>
    /// <param name="query">The raw box text; trimmed and case folded before matching.</param>
    /// <param name="availableScopes">
    /// Which scopes are currently loaded. A project setting is not a match when no project
    /// was ever opened - finding it would promise a place to change it that does not exist.
    /// Null means every scope.
    /// </param>
    public static SettingsSearchResult Search(string query, SettingsScope[]? availableScopes = null)
    {
        var normalised = Normalize(query);
        // A blank or whitespace-only query returns the inactive result instead of matching every
        // setting.
        if (normalised.Length == 0) { return SettingsSearchResult.Empty; }

        // Every term must match, so "project rtl" narrows rather than broadens.
        var terms = normalised.Split(TermSeparators, StringSplitOptions.RemoveEmptyEntries);
        // Null scopes means both scopes. A caller that passes only Application hides every project
        // setting.
        var scopes = availableScopes ?? [SettingsScope.Application, SettingsScope.Project];

        // The scope filter runs first and the result keeps catalog order. Each term reaches
        // Matches already lower-cased.
        var matches = SettingsCatalog.All
            .Where(d => scopes.Contains(d.Scope))
            .Where(d => terms.All(d.Matches))
            .ToList();

        // Sections are ordered by their enum value, which is page order. A match in Project (last)
        // and one in Editor gives Editor first.
        var sections = matches
            .Select(d => d.Section)
            .Distinct()
            .OrderBy(s => (int)s)
            .ToList();

        return new SettingsSearchResult
        {
            Query = normalised,
            Matches = matches,
            Sections = sections,
        };
    }

    /// <summary>
    /// Normalise a query: trim and lower case.
    /// </summary>
    public static string Normalize(string? query)
    {
        // Invariant lower-casing makes the query fold the same way under every user culture.
        return string.IsNullOrWhiteSpace(query) ? "" : query.Trim().ToLowerInvariant();
    }

    /// <summary>True when <paramref name="settingId"/> appears in the result.</summary>
    public static bool IsMatch(SettingsSearchResult result, string settingId)
    {
        // Identifiers are compared case-sensitively.
        return result.Matches.Any(d => string.Equals(d.Id, settingId, StringComparison.Ordinal));
    }
}

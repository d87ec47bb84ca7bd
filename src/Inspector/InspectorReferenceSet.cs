namespace TalnoLor.Inspector;

/// <summary>
/// The references of one symbol: the rows in source order, grouped by file, with notes on what
/// the search could not cover and how many rows the cap left out.
/// </summary>
internal sealed record InspectorReferenceSet
{
    /// <summary>
    /// A shared instance with no rows and Available false.
    /// </summary>
    public static readonly InspectorReferenceSet Empty = new();

    public IReadOnlyList<InspectorReferenceRow> Rows { get; init; } = Array.Empty<InspectorReferenceRow>();

    public IReadOnlyList<InspectorReferenceFileGroup> Groups { get; init; } = Array.Empty<InspectorReferenceFileGroup>();

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>True when other project files were searched too.</summary>
    public bool IsProjectWide { get; init; }

    /// <summary>Records found but not listed because of the row cap.</summary>
    public int Truncated { get; init; }

    /// <summary>True when references could be computed for the symbol at all.</summary>
    public bool Available { get; init; }

    /// <summary>The file whose include context the references were computed in, when the symbol sits in an included file.</summary>
    public string? IncludeContextFilePath { get; init; }

    /// <summary>
    /// Includes rows dropped by the cap: 2000 listed plus 5 truncated gives 2005.
    /// </summary>
    public int TotalCount => Rows.Count + Truncated;

    /// <summary>What the list leaves out, or null when it is complete.</summary>
    public string? CompletenessNote
    {
        get
        {
            // Notes come first, then the truncation sentence, joined by spaces. The result is null
            // when there is neither. Invariant culture keeps the numbers independent of the user's
            // locale.
            var parts = new List<string>(Notes);
            if (Truncated > 0)
                parts.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Only the first {Rows.Count} are listed; {Truncated} more are not shown."));
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }
    }
}

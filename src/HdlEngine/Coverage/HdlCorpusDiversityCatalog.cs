using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Which diversity categories each corpus project covers. Every view is computed from the
/// recorded rows; the first commit carries none of them, so no category is credited.
/// </summary>
internal static class HdlCorpusDiversityCatalog
{
    public static readonly IReadOnlyList<HdlCorpusDiversityEntry> Entries = new List<HdlCorpusDiversityEntry>();

    /// <summary>Distinct organisations represented, sorted ordinally.</summary>
    public static IReadOnlyList<string> Organisations =>
        Entries.Select(e => e.Organisation).Distinct(StringComparer.Ordinal).OrderBy(o => o, StringComparer.Ordinal).ToList();

    /// <summary>The names of the single categories set in <paramref name="categories"/>.</summary>
    public static string[] CategoryNames(HdlCorpusDiversityCategory categories) =>
        Enum.GetValues<HdlCorpusDiversityCategory>()
            .Where(c => c != HdlCorpusDiversityCategory.None && categories.HasFlag(c))
            .Select(c => c.ToString())
            .ToArray();

    /// <summary>Categories no project in the corpus covers.</summary>
    public static IReadOnlyList<HdlCorpusDiversityCategory> AbsentEverywhere
    {
        get
        {
            var covered = Entries.Aggregate(HdlCorpusDiversityCategory.None, (all, e) => all | e.Categories);
            return Enum.GetValues<HdlCorpusDiversityCategory>()
                .Where(c => c != HdlCorpusDiversityCategory.None && !covered.HasFlag(c))
                .ToList();
        }
    }
}

/*
 * Compares and copies the metadata fields that project file entries carry besides their path and
 * markings. SameMetadata checks ids, fingerprint, classification and index state ordinally, then
 * hands declared units and unknown JSON keys to helpers that count null and empty as equal. The
 * clone helpers copy units and unknown keys into new collections, so a copied entry shares no list
 * or dictionary with its source.
 */
using System.Text.Json;

namespace TalnoLor;

/// <summary>The identity and metadata fields of a project file entry: ids, copies and comparison.</summary>
internal static class RtlProjectFileMetadata
{
    /// <summary>A new stable file id.</summary>
    internal static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>True when both entries carry the same id, fingerprint, classification, index state, units and unknown keys.</summary>
    internal static bool SameMetadata(RtlProjectFile a, RtlProjectFile b) =>
        string.Equals(a.Id, b.Id, StringComparison.Ordinal)
        && string.Equals(a.Fingerprint, b.Fingerprint, StringComparison.Ordinal)
        && string.Equals(a.Classification, b.Classification, StringComparison.Ordinal)
        && string.Equals(a.IndexState, b.IndexState, StringComparison.Ordinal)
        && SameUnits(a.DeclaredUnits, b.DeclaredUnits)
        && SameUnknown(a.UnknownProperties, b.UnknownProperties);

    /// <summary>
    /// Each unit becomes a new object, so edits on the copy leave the source's units unchanged; a
    /// null list stays null.
    /// </summary>
    internal static List<RtlProjectDeclaredUnit>? CloneUnits(List<RtlProjectDeclaredUnit>? units) =>
        units?.Select(u => new RtlProjectDeclaredUnit { Name = u.Name, Kind = u.Kind, Line = u.Line }).ToList();

    /// <summary>
    /// JsonElement.Clone makes each value usable after the JsonDocument it was read from is
    /// disposed; the copy uses ordinal keys whatever comparer the source had.
    /// </summary>
    internal static Dictionary<string, JsonElement>? CloneUnknown(Dictionary<string, JsonElement>? unknown) =>
        unknown?.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.Ordinal);

    private static bool SameUnits(List<RtlProjectDeclaredUnit>? a, List<RtlProjectDeclaredUnit>? b)
    {
        // Null counts as empty: null against an empty list is the same, null against a one-unit
        // list differs.
        if (a is null || b is null) return (a?.Count ?? 0) == 0 && (b?.Count ?? 0) == 0;
        // Units are compared pairwise in order, so the same units listed in another order count as
        // different.
        return a.Count == b.Count && a.Zip(b).All(p =>
            string.Equals(p.First.Name, p.Second.Name, StringComparison.Ordinal)
            && string.Equals(p.First.Kind, p.Second.Kind, StringComparison.Ordinal)
            && p.First.Line == p.Second.Line);
    }

    private static bool SameUnknown(Dictionary<string, JsonElement>? a, Dictionary<string, JsonElement>? b)
    {
        if (a is null || b is null) return (a?.Count ?? 0) == 0 && (b?.Count ?? 0) == 0;
        // Values are compared by raw JSON text, so the same value written differently, such as 1
        // and 1.0, counts as a difference.
        return a.Count == b.Count && a.All(kv =>
            b.TryGetValue(kv.Key, out var other) && kv.Value.GetRawText() == other.GetRawText());
    }
}

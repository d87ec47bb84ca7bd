namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>The rows the outline tree shows, the items among them in order, and the items hidden in collapsed categories.</summary>
internal sealed class HdlOutlineProjection
{
    public static readonly HdlOutlineProjection Empty =
        new(Array.Empty<HdlOutlineRow>(), new HashSet<string>(StringComparer.Ordinal));

    public HdlOutlineProjection(IReadOnlyList<HdlOutlineRow> rows, IReadOnlySet<string> collapsedIdentities)
    {
        Rows = rows;
        VisibleItems = rows.Where(r => r.RowKind == HdlOutlineRowKind.Item && r.Item != null).Select(r => r.Item!).ToList();
        VisibleIdentities = VisibleItems.Select(i => i.Identity).ToHashSet(StringComparer.Ordinal);
        CollapsedIdentities = collapsedIdentities;
    }

    public IReadOnlyList<HdlOutlineRow> Rows { get; }
    public IReadOnlyList<HdlOutlineItem> VisibleItems { get; }
    public IReadOnlySet<string> VisibleIdentities { get; }

    /// <summary>Items that match but sit in a collapsed category.</summary>
    public IReadOnlySet<string> CollapsedIdentities { get; }
}

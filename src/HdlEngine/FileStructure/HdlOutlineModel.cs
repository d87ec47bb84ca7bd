namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>The outline of one document revision: its items in source order, indexed by identity.</summary>
internal sealed class HdlOutlineModel
{
    public static readonly HdlOutlineModel Empty = new(Array.Empty<HdlOutlineItem>(), "", 0, false);

    public HdlOutlineModel(IReadOnlyList<HdlOutlineItem> items, string filePath, long documentRevision, bool hasSemanticModel)
    {
        Items = items;
        FilePath = filePath;
        DocumentRevision = documentRevision;
        HasSemanticModel = hasSemanticModel;
        ByIdentity = items.GroupBy(i => i.Identity, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public IReadOnlyList<HdlOutlineItem> Items { get; }
    public string FilePath { get; }
    public long DocumentRevision { get; }

    /// <summary>True when a symbol index backed the build, so items carry types and widths.</summary>
    public bool HasSemanticModel { get; }

    public IReadOnlyDictionary<string, HdlOutlineItem> ByIdentity { get; }
    public bool IsEmpty => Items.Count == 0;
}

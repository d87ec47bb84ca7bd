namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// The structure panel for a constraint file: its commands as one list in source order, with no
/// categories to group, hide or fold; an active search keeps only matches.
/// </summary>
internal static class ConstraintOutlineProjection
{
    public static HdlOutlineModel BuildModel(IReadOnlyList<HdlStructureItem>? items, string filePath, long documentRevision)
        => HdlOutlineBuilder.Build(items, symbolIndex: null, foldRegions: null, filePath, documentRevision);

    public static HdlOutlineProjection Project(HdlOutlineModel model, HdlOutlineSearchResult search)
    {
        var rows = new List<HdlOutlineRow>();
        foreach (HdlOutlineItem item in model.Items)
        {
            if (search.IsMatch(item))
                rows.Add(new HdlOutlineRow(HdlOutlineRowKind.Item, item.Category, 0, item, item.Depth));
        }

        return new HdlOutlineProjection(rows, new HashSet<string>(StringComparer.Ordinal));
    }
}

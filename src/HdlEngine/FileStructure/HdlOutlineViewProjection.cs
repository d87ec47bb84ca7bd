namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// Projects an outline model into tree rows under the file-structure settings: grouped by category
/// in the saved order (hidden categories left out, empty ones noted when asked, collapsed ones
/// showing only their header) or as one list in source order; an active search keeps only matches.
/// </summary>
internal static class HdlOutlineViewProjection
{
    public const string GroupByCategory = "GroupByCategory";

    public static HdlOutlineProjection Project(
        HdlOutlineModel model,
        HdlFileStructureSettings settings,
        HdlOutlineSearchResult search,
        IReadOnlySet<string> collapsedCategories)
    {
        var rows = new List<HdlOutlineRow>();
        var collapsed = new HashSet<string>(StringComparer.Ordinal);
        var items = model.Items.Where(search.IsMatch).ToList();

        if (!string.Equals(settings.OrganizationMode, GroupByCategory, StringComparison.Ordinal))
        {
            foreach (var item in items.Where(i => HdlStructureCategories.IsVisible(i.Category, settings)))
                rows.Add(new HdlOutlineRow(HdlOutlineRowKind.Item, item.Category, 0, item, item.Depth));
            return new HdlOutlineProjection(rows, collapsed);
        }

        foreach (var category in HdlOutlineCategoryOrder.Resolve(settings.CategoryOrder))
        {
            if (!HdlStructureCategories.IsVisible(category, settings))
                continue;
            var inCategory = items.Where(i => i.Category == category).ToList();
            if (inCategory.Count == 0)
            {
                if (settings.ShowEmptyCategories && !search.IsActive)
                {
                    rows.Add(new HdlOutlineRow(HdlOutlineRowKind.CategoryHeader, category, 0, null, 0));
                    rows.Add(new HdlOutlineRow(HdlOutlineRowKind.EmptyCategoryNote, category, 0, null, 1));
                }
                continue;
            }
            rows.Add(new HdlOutlineRow(HdlOutlineRowKind.CategoryHeader, category, inCategory.Count, null, 0));
            if (collapsedCategories.Contains(HdlStructureCategories.StableId(category)))
            {
                foreach (var item in inCategory)
                    collapsed.Add(item.Identity);
                continue;
            }
            // Within a category, an item nests under the previous item that encloses it.
            var open = new List<HdlOutlineItem>();
            foreach (var item in inCategory)
            {
                open.RemoveAll(o => !o.Contains(item.Line) || o.Depth >= item.Depth);
                rows.Add(new HdlOutlineRow(HdlOutlineRowKind.Item, category, 0, item, 1 + open.Count));
                open.Add(item);
            }
        }
        return new HdlOutlineProjection(rows, collapsed);
    }
}

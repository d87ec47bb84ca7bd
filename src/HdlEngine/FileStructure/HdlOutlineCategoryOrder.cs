namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// The user's saved order of outline categories (stable ids): resolved to categories, with unknown
/// ids dropped and categories it does not list appended in their default order, and moved one step.
/// </summary>
internal static class HdlOutlineCategoryOrder
{
    public static IReadOnlyList<HdlStructureCategory> Resolve(IReadOnlyList<string>? saved)
    {
        var ordered = new List<HdlStructureCategory>();
        foreach (string id in saved ?? Array.Empty<string>())
        {
            foreach (var category in HdlStructureCategories.AllInOrder)
            {
                if (HdlStructureCategories.StableId(category) == id && !ordered.Contains(category))
                    ordered.Add(category);
            }
        }
        ordered.AddRange(HdlStructureCategories.AllInOrder.Where(c => !ordered.Contains(c)));
        return ordered;
    }

    /// <summary>The saved order after moving <paramref name="category"/> by <paramref name="delta"/> places (clamped).</summary>
    public static List<string> Move(IReadOnlyList<string>? saved, HdlStructureCategory category, int delta)
    {
        var order = Resolve(saved).ToList();
        int from = order.IndexOf(category);
        int to = Math.Clamp(from + delta, 0, order.Count - 1);
        order.RemoveAt(from);
        order.Insert(to, category);
        return order.Select(HdlStructureCategories.StableId).ToList();
    }
}

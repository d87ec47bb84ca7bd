using TalnoLor.Editor;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// Builds the outline model of a document from its structure items: gives each item its category,
/// a stable identity (its parent chain, kind, name and ordinal), the line range it spans, and, from
/// the symbol index of the last check, the symbol it declares with its type, width and direction.
/// </summary>
internal static class HdlOutlineBuilder
{
    public static HdlOutlineModel Build(
        IReadOnlyList<HdlStructureItem>? items,
        HdlSymbolInfoIndex? symbolIndex,
        IReadOnlyList<HdlFoldRegion>? foldRegions,
        string filePath,
        long documentRevision)
    {
        if (items == null || items.Count == 0)
            return new HdlOutlineModel(Array.Empty<HdlOutlineItem>(), filePath, documentRevision, symbolIndex != null);

        var ordered = items.OrderBy(i => i.LineNumber).ThenBy(i => i.Depth).ToList();
        var result = new List<HdlOutlineItem>(ordered.Count);
        var parents = new List<string>();
        var ordinals = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in ordered)
        {
            // The parent chain at this depth: identities of the enclosing items.
            int depth = Math.Max(0, item.Depth);
            if (parents.Count > depth)
                parents.RemoveRange(depth, parents.Count - depth);
            string parent = parents.Count > 0 ? parents[^1] : "";
            string baseId = $"{parent}/{item.Kind}:{item.Name}";
            ordinals.TryGetValue(baseId, out int ordinal);
            ordinals[baseId] = ordinal + 1;
            string identity = ordinal == 0 ? baseId : $"{baseId}#{ordinal}";

            var symbols = symbolIndex != null && item.LineNumber > 0 && item.Name.Length > 0
                ? symbolIndex.Resolve(item.LineNumber, item.Column, item.Name)
                : Array.Empty<HdlSymbolInfo>();
            var symbol = symbols.Count == 1 ? symbols[0] : null;

            result.Add(new HdlOutlineItem
            {
                Source = item,
                Identity = identity,
                Category = HdlStructureCategories.CategoryOf(item.Kind),
                SymbolKey = symbol?.SymbolKey,
                IsAmbiguous = symbols.Count > 1,
                TypeText = symbol?.DeclaredType,
                WidthBits = symbol?.WidthBits,
                Direction = symbol?.Direction,
                EndLine = EndLineOf(item, foldRegions),
            });
            if (parents.Count == depth)
                parents.Add(identity);
        }
        return new HdlOutlineModel(result, filePath, documentRevision, symbolIndex != null);
    }

    /// <summary>The item's own end line, else the end of the fold region that starts on its line.</summary>
    private static int EndLineOf(HdlStructureItem item, IReadOnlyList<HdlFoldRegion>? foldRegions)
    {
        if (item.EndLine > 0)
            return item.EndLine;
        if (foldRegions != null)
        {
            foreach (var region in foldRegions)
            {
                if (region.StartLine == item.LineNumber)
                    return region.EndLine;
            }
        }
        return item.LineNumber;
    }
}

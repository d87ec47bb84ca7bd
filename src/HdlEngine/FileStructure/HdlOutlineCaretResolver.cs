namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>The innermost outline item around a caret position, among the candidate identities.</summary>
internal static class HdlOutlineCaretResolver
{
    public static HdlOutlineItem? Resolve(HdlOutlineModel model, int line, int? column, IReadOnlySet<string> candidates)
    {
        HdlOutlineItem? best = null;
        foreach (var item in model.Items)
        {
            if (!candidates.Contains(item.Identity) || !item.Contains(line))
                continue;
            if (item.Line == line && column is int c && item.EndLine <= item.Line && c < item.Column)
                continue;
            // The latest start wins; at the same start, the deeper item.
            if (best == null || item.Line > best.Line || (item.Line == best.Line && item.Depth > best.Depth))
                best = item;
        }
        return best;
    }
}

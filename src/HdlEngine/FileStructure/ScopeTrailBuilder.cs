/*
 * Builds both a visual breadcrumb joined by Separator and a spoken form that reads the innermost
 * scope first.
 */
namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>Builds the scope trail of a line: the document, then every outline item that encloses it, outermost first.</summary>
internal static class ScopeTrailBuilder
{
    public const string Separator = " \u203A ";

    public static ScopeTrail Build(HdlOutlineModel model, int line, string documentName)
    {
        // Single-line items (EndLine not past Line) never count as scopes; sorting by start line,
        // then depth, puts outer scopes first.
        var chain = model.Items
            .Where(i => i.EndLine > i.Line && i.Contains(line))
            .OrderBy(i => i.Line)
            .ThenBy(i => i.Depth)
            .ToList();
        if (chain.Count == 0)
            return new ScopeTrail(documentName ?? "", string.IsNullOrEmpty(documentName) ? "" : "Scope: " + documentName);
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(documentName))
            parts.Add(documentName);
        parts.AddRange(chain.Select(i => i.DisplayLabel));
        string text = string.Join(Separator, parts);
        // Reversed chain: items A enclosing B in document D read "Scope: KB B, in KA A, in D",
        // with each item's KindLabel before its name.
        string spoken = "Scope: " + string.Join(", in ", chain.AsEnumerable().Reverse().Select(i => i.KindLabel + " " + i.Name))
            + (string.IsNullOrEmpty(documentName) ? "" : ", in " + documentName);
        return new ScopeTrail(text, spoken);
    }
}

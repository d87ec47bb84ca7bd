/*
 * Turns a symbol and its recorded references into sorted reference rows plus a grouping of those
 * rows by file. The declaring file comes from the declaration when it has a path and otherwise
 * from the symbol, and it decides which rows are marked as crossing into another file. Rows are
 * sorted by source location and cut to a fixed cap, with the overflow counted. The set is marked
 * available when the symbol reports references as available or when any row exists.
 */
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Inspector;

/// <summary>
/// Builds the REFERENCES list of a symbol from one file's analysis: the declaration, then every
/// recorded read, write, connection and other use, in source order and grouped by file.
/// </summary>
internal static class InspectorReferenceBuilder
{
    private const int RowCap = 2000;

    public static InspectorReferenceSet Build(HdlSymbolInfo symbol, IReadOnlyList<HdlSymbolReferenceInfo> references)
    {
        string declaringFile = symbol.Declaration is { FilePath.Length: > 0 } declaration ? declaration.FilePath : symbol.FilePath;
        var rows = new List<InspectorReferenceRow>(references.Count + 1);

        // A declaration without a line adds no row; the symbol name is set only when the column is
        // reliable and is otherwise left null.
        if (symbol.Declaration is { HasLine: true } site)
        {
            rows.Add(new InspectorReferenceRow
            {
                Category = InspectorReferenceCategory.Declaration,
                KindLabel = "Declaration",
                Link = Link(site, declaringFile),
                ScopePath = symbol.ScopePath,
                SymbolName = site.ColumnReliable ? symbol.Name : null,
            });
        }

        foreach (HdlSymbolReferenceInfo reference in references)
        {
            rows.Add(new InspectorReferenceRow
            {
                Category = CategoryOf(reference),
                KindLabel = reference.KindLabel,
                Link = reference.Location.HasLine ? Link(reference.Location, declaringFile) : null,
                ScopePath = reference.ScopePath,
                SymbolName = reference.Location.ColumnReliable ? symbol.Name : null,
                Annotation = reference.OwnerBlockKeyword is { Length: > 0 } keyword ? "in " + keyword + " block" : null,
                ConnectedModuleType = reference.ConnectedModuleType is { Length: > 0 } type ? type : null,
                DriverEvidence = reference.DriverEvidence,
            });
        }

        // Sorting happens before the cap, so the rows kept are the first 2000 in source order;
        // with 2150 rows, 150 are dropped and Truncated is 150.
        rows.Sort(CompareBySourceOrder);
        int truncated = 0;
        if (rows.Count > RowCap)
        {
            truncated = rows.Count - RowCap;
            rows.RemoveRange(RowCap, truncated);
        }

        return new InspectorReferenceSet
        {
            Rows = rows,
            Groups = ProjectReferenceSearch.GroupByFile(rows, declaringFile),
            Truncated = truncated,
            Available = symbol.ReferencesAvailable || rows.Count > 0,
        };
    }

    /// <summary>By file, then line, then column; rows without a location last.</summary>
    public static int CompareBySourceOrder(InspectorReferenceRow a, InspectorReferenceRow b)
    {
        // When either row has no link, false sorts before true, so located rows come first and two
        // unlocated rows compare equal.
        if (a.Link is null || b.Link is null)
            return (a.Link is null).CompareTo(b.Link is null);
        int c = StringComparer.OrdinalIgnoreCase.Compare(a.Link.FilePath, b.Link.FilePath);
        if (c != 0) return c;
        c = a.Link.Line.CompareTo(b.Link.Line);
        if (c != 0) return c;
        c = a.Link.Column.CompareTo(b.Link.Column);
        // Rows at the same position fall back to the category enum's order, so a declaration and a
        // use at the same spot always sort the same way.
        return c != 0 ? c : a.Category.CompareTo(b.Category);
    }

    /// <summary>
    /// Every reference kind other than write, read and port-connection actual falls into Other.
    /// </summary>
    private static InspectorReferenceCategory CategoryOf(HdlSymbolReferenceInfo reference) => reference.Kind switch
    {
        HdlReferenceKind.Write => InspectorReferenceCategory.Write,
        HdlReferenceKind.Read => InspectorReferenceCategory.Read,
        HdlReferenceKind.PortConnectionActual => InspectorReferenceCategory.Connection,
        _ => InspectorReferenceCategory.Other,
    };

    /// <summary>
    /// An unreliable column is sent as 0, and a row counts as cross-file only when both paths are
    /// known and name different files.
    /// </summary>
    private static InspectorSourceLink Link(HdlSymbolLocation location, string declaringFile) =>
        new(location.FilePath, location.Line, location.ColumnReliable ? location.Column : 0,
            location.FilePath.Length > 0 && declaringFile.Length > 0
                && !RtlProjectFilePolicy.AreSameFile(location.FilePath, declaringFile));
}

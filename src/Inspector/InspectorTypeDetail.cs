/*
 * Finds an owner's direct members by scanning every symbol in the index and keeping those whose
 * scope path equals the owner's own path, then sorting and capping them. MembersOf picks the scope
 * word from the owner's kind and drops subroutines, constraints and covergroups. ArgumentsOf keeps
 * only the ports of a function or task. Both report through truncated whether the cap cut rows.
 */
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// The members of a class, package or interface and the arguments of a function or task, read
/// from one file's symbol index: the symbols declared directly in the owner's own scope, in
/// declaration order, at most <see cref="MaxRows"/>.
/// </summary>
internal static class InspectorTypeDetail
{
    /// <summary>
    /// For example, 65 matching symbols return the first 64 with truncated set to true.
    /// </summary>
    internal const int MaxRows = 64;

    public static IReadOnlyList<HdlSymbolInfo> MembersOf(HdlSymbolInfoIndex index, string symbolKey, out bool truncated)
    {
        truncated = false;
        if (index.GetSymbol(symbolKey) is not { } owner) return [];

        // An interface is recognised by its KindLabel text rather than its Kind. Any other owner
        // yields an empty list.
        string? label = owner.Kind switch
        {
            HdlSymbolKind.Class => "class",
            HdlSymbolKind.Package => "package",
            _ when string.Equals(owner.KindLabel, "Interface", StringComparison.Ordinal) => "interface",
            _ => null,
        };
        if (label is null) return [];

        // Functions, tasks, class methods, constraints and covergroups are excluded. Everything
        // else declared directly in the scope is kept.
        return Children(index, owner, label,
            s => s.Kind is not (HdlSymbolKind.Function or HdlSymbolKind.Task or HdlSymbolKind.ClassMethod
                or HdlSymbolKind.Constraint or HdlSymbolKind.Covergroup),
            out truncated);
    }

    public static IReadOnlyList<HdlSymbolInfo> ArgumentsOf(HdlSymbolInfoIndex index, HdlSymbolInfo subroutine, out bool truncated)
    {
        truncated = false;
        string? label = subroutine.Kind switch
        {
            HdlSymbolKind.Function => "function",
            HdlSymbolKind.Task => "task",
            _ => null,
        };
        if (label is null) return [];

        return Children(index, subroutine, label, s => s.Kind == HdlSymbolKind.Port, out truncated);
    }

    private static List<HdlSymbolInfo> Children(HdlSymbolInfoIndex index, HdlSymbolInfo owner, string scopeLabel,
        Func<HdlSymbolInfo, bool> accept, out bool truncated)
    {
        string ownScope = scopeLabel + " " + owner.Name;
        // The path is built to match the owner's children. A class fifo at top level, where the
        // scope path is empty or "compilation unit", gives "class fifo". Inside package pkg it
        // gives "package pkg › class fifo". Nested members do not match because their paths are
        // longer.
        string scopePath = owner.ScopePath is "" or "compilation unit" ? ownScope : owner.ScopePath + " › " + ownScope;

        var children = new List<HdlSymbolInfo>();
        // Every call scans all symbol keys, so the cost grows with the whole file's index, not
        // with the owner's size.
        foreach (string key in index.SymbolKeys)
        {
            if (index.GetSymbol(key) is { } symbol
                && string.Equals(symbol.ScopePath, scopePath, StringComparison.Ordinal)
                && accept(symbol))
            {
                children.Add(symbol);
            }
        }

        children.Sort((a, b) =>
        {
            // Symbols without a declaration sort last through int.MaxValue. Equal lines are
            // ordered by column, with a missing column counting as 0.
            int c = (a.Declaration?.Line ?? int.MaxValue).CompareTo(b.Declaration?.Line ?? int.MaxValue);
            return c != 0 ? c : (a.Declaration?.Column ?? 0).CompareTo(b.Declaration?.Column ?? 0);
        });

        // The cap is applied after sorting, so the rows kept are the first 64 in declaration
        // order.
        truncated = children.Count > MaxRows;
        if (truncated) children.RemoveRange(MaxRows, children.Count - MaxRows);
        return children;
    }
}

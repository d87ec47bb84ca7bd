/*
 * HdlReference records one use of a name at a line and column inside a scope. Name, kind, position
 * and scope are fixed at construction, while the resolved symbol and owner-block fields can be set
 * later from inside the assembly. ReferenceGraphResult wraps the list and answers whether any
 * reference resolved to a given symbol.
 */
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

internal sealed class HdlReference
{
    public string Name { get; }
    public string ConnectedModuleType { get; init; } = "";
    public HdlReferenceKind Kind { get; }
    public HdlReferenceForm Form { get; init; }
    public HdlDriverEvidence DriverEvidence { get; init; }
    public int Line { get; }
    public int Column { get; }
    public HdlScope OwningScope { get; }
    public HdlSymbol? ResolvedSymbol { get; internal set; }
    public string OwnerBlockKeyword { get; internal set; } = "";
    public int OwnerBlockLine { get; internal set; }
    public int OwnerBlockColumn { get; internal set; }
    public bool IsResolved => ResolvedSymbol is not null;

    public HdlReference(string name, HdlReferenceKind kind, int line, int column, HdlScope owningScope)
    {
        Name = name;
        Kind = kind;
        Line = line;
        Column = column;
        OwningScope = owningScope;
    }
}

internal sealed class ReferenceGraphResult
{
    public List<HdlReference> References { get; }

    internal ReferenceGraphResult(List<HdlReference> references)
    {
        References = references;
    }

    /// <summary>
    /// Matches by object identity and scans the whole list on each call, so cost grows with the
    /// number of references; unresolved references never match a non-null symbol.
    /// </summary>
    public bool IsReferenced(HdlSymbol symbol) =>
        References.Any(r => ReferenceEquals(r.ResolvedSymbol, symbol));
}

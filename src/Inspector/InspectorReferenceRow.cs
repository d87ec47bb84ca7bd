using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor.Inspector;

/// <summary>One place a symbol is declared, read, written, connected or otherwise referred to.</summary>
internal sealed record InspectorReferenceRow
{
    public InspectorReferenceCategory Category { get; init; }

    /// <summary>What the reference is ("Read", "Port connection", "Instantiation" ...).</summary>
    public string KindLabel { get; init; } = "";

    public InspectorSourceLink? Link { get; init; }

    /// <summary>The declaration the reference sits inside ("module top › always").</summary>
    public string? ScopePath { get; init; }

    /// <summary>The name at the referenced position, when it is the symbol's own name.</summary>
    public string? SymbolName { get; init; }

    public string? Annotation { get; init; }

    /// <summary>
    /// Null, never empty, when built by the reference builder.
    /// </summary>
    public string? ConnectedModuleType { get; init; }

    public HdlDriverEvidence DriverEvidence { get; init; }

    /// <summary>
    /// Gives the location first, then the kind with any annotation, as in "Write: in always block".
    /// An unlinked row gives just the kind.
    /// </summary>
    public string CopyText
    {
        get
        {
            string where = Link?.CopyText ?? "";
            string what = Annotation is { Length: > 0 } ? KindLabel + ": " + Annotation : KindLabel;
            return where.Length > 0 ? where + " " + what : what;
        }
    }
}

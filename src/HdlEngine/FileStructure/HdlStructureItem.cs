/*
 * Holds one outline entry with init-only properties filled by the extractor; position fields left
 * at zero are unset.
 */
namespace TalnoLor.HdlEngine.FileStructure;

internal class HdlStructureItem
{
    public HdlStructureItemKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public int LineNumber { get; init; }
    /// <summary>
    /// Counts from 1 per always keyword within a unit; zero for other kinds.
    /// </summary>
    public int BlockIndex { get; init; }
    public string ClockDisplay { get; init; } = "";
    public int Depth { get; init; }
    public int Column { get; init; }
    public int EndLine { get; init; }
    public int RangeStartLine { get; init; }
    public int RangeStartColumn { get; init; }
    public int EndColumn { get; init; }
    public HdlStructureCrossFileTarget? CrossFileTarget { get; init; }
}

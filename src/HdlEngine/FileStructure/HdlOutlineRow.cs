namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// One row of the outline tree: a category header (with its item count), the "(none)" note of an
/// empty category, or an item at a depth (0 = top level, 1 = under its category, 2+ = under its parent item).
/// </summary>
internal sealed record HdlOutlineRow(HdlOutlineRowKind RowKind, HdlStructureCategory Category, int Count, HdlOutlineItem? Item, int Depth);

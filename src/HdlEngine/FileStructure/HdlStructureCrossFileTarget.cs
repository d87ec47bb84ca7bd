namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// Jump destination in another file for a structure item:
/// FilePath, Line, Column, and Label.
/// </summary>
internal readonly record struct HdlStructureCrossFileTarget(
    string FilePath,
    int Line,
    int Column,
    string Label);

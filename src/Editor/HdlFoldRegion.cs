namespace TalnoLor.Editor
{
    /// <summary>
    /// Immutable value object describing one collapsible block in an HDL source file.
    /// </summary>
    internal readonly record struct HdlFoldRegion(
        int StartOffset,
        int EndOffset,
        int StartLine,
        int EndLine,
        HdlFoldKind Kind,
        string Name,
        string Label,
        string Identity,
        int Depth);
}

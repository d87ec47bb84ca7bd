/*
 * Immutable record of one macro usage with its original location, whether its column is reliable
 * and whether it came from an include, plus a kind and a non-null definition.
 */
namespace TalnoLor.HdlEngine.Preprocessor
{
    internal sealed record HdlMacroUsage(
        string Name,
        string OriginalFilePath,
        int OriginalLine,
        int Column,
        bool ColumnReliable,
        bool IsFromInclude,
        HdlMacroUsageKind Kind,
        HdlMacroDefinition Definition);
}

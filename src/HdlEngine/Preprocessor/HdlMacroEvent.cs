/*
 * Immutable record of a macro event placed after an expanded line; its definition may be null.
 */
namespace TalnoLor.HdlEngine.Preprocessor
{
    internal sealed record HdlMacroEvent(
        int AfterExpandedLine,
        HdlMacroEventKind Kind,
        string Name,
        HdlMacroDefinition? Definition);
}

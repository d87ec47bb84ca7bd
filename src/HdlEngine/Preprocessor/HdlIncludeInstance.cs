/*
 * Immutable record of a resolved path, the requesting path and line, an expanded first-to-last
 * line range and a text length.
 */
namespace TalnoLor.HdlEngine.Preprocessor
{
    internal sealed record HdlIncludeInstance(
        string ResolvedFilePath,
        string RequestingFilePath,
        int RequestingLine,
        int FirstExpandedLine,
        int LastExpandedLine,
        int TextLength);
}

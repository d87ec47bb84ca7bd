/*
 * Records where a node's text sits in a source file as line/column bounds and character offsets,
 * and whether that text came through a macro expansion or an include.
 */
namespace TalnoLor.HdlEngine.Ast
{
    internal readonly record struct HdlAstSourceSpan(
        string FilePath,
        int StartLine,
        int StartColumn,
        int EndLine,
        int EndColumn,
        int StartOffset,
        int EndOffset,
        bool IsFromMacroExpansion,
        bool IsFromInclude)
    {
        /// <summary>
        /// Zero when the offsets are equal or reversed, e.g. start 10 and end 4 give 0 rather than
        /// -6.
        /// </summary>
        public int Length => EndOffset > StartOffset ? EndOffset - StartOffset : 0;

        public static HdlAstSourceSpan Unknown => new(
            FilePath: "",
            StartLine: 0,
            StartColumn: 0,
            EndLine: 0,
            EndColumn: 0,
            StartOffset: 0,
            EndOffset: 0,
            IsFromMacroExpansion: false,
            IsFromInclude: false);

        public override string ToString()
            => string.IsNullOrEmpty(FilePath)
               ? $"{StartLine}:{StartColumn}-{EndLine}:{EndColumn}"
               : $"{FilePath}:{StartLine}:{StartColumn}-{EndLine}:{EndColumn}";
    }
}

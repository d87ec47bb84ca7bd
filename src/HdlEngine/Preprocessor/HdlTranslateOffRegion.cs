namespace TalnoLor.HdlEngine.Preprocessor
{
    /// <summary>Lines between a translate_off and its translate_on pragma, which the preprocessor blanks.</summary>
    internal sealed record HdlTranslateOffRegion(string FilePath, int StartLine, int EndLine);
}

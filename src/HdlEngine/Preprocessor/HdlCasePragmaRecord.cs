namespace TalnoLor.HdlEngine.Preprocessor
{
    /// <summary>A full_case / parallel_case synthesis pragma comment and the line it stands on.</summary>
    internal sealed record HdlCasePragmaRecord(string FilePath, int Line, bool FullCase, bool ParallelCase);
}

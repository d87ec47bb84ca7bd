using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>One approved known-clean corpus file: where it lives, what it covers, where it came from and why it is trusted.</summary>
    internal sealed record HdlKnownCleanCorpusEntry(
        string Path,
        HdlCorpusCategory Category,
        RtlLanguage Language,
        HdlCorpusProvenance Provenance,
        string Origin,
        string License,
        string ProjectName,
        IReadOnlyList<string> IncludeDirectories,
        string Evidence);
}

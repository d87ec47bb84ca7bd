using TalnoLor.HdlEngine;

namespace TalnoLor;

/// <summary>
/// One file's check result kept for reuse: valid while the same parse is cached, the package scope
/// generation is unchanged and the file's external context key is the same.
/// </summary>
internal sealed record HdlFileAnalysisEntry(
    string NormalizedPath,
    HdlParsedFileCacheEntry Parse,
    string ContextKey,
    long PackageScopeGeneration,
    HdlCheckResult Result,
    long ElapsedMilliseconds);

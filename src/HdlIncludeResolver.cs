using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor;

/// <summary>诊断策略：<c>`include</c> 已解析的引用边（可能成环）。</summary>
sealed record RtlIncludeEdge(
    string IncluderPath,
    int Line,
    string IncludedPath,
    string? RequestedPath,
    HdlIncludeResolution Resolution,
    bool IsCycle);

/// <summary>诊断策略：<c>`include</c> 未命中或未读。</summary>
sealed record RtlUnresolvedIncludeRef(
    string IncluderPath,
    int Line,
    string? RequestedPath,
    string? Reason,
    HdlIncludeResolution Resolution);

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// Source-origin record for one `include directive: the raw path as written,
/// the file it resolved to, the directive's line in the original file and a
/// fingerprint of the content that was injected.
/// </summary>
internal sealed record HdlIncludeRecord(
    string RawPath,
    string ResolvedFilePath,
    int OriginalLine,
    string ContentFingerprint,
    HdlIncludeResolution? Resolution = null,
    string? RequestingFilePath = null);

/// <summary>
/// An `include directive that could not be resolved, with the reason why.
/// </summary>
internal sealed record HdlUnresolvedIncludeRecord(
    string RawPath,
    int OriginalLine,
    string Reason,
    string? RequestingFilePath = null,
    HdlIncludeResolution? Resolution = null,
    int ExpandedLine = 0);

/*
 * Enumerations for preprocessor results: how a directive was handled, where an include candidate
 * was looked up and what came of it, macro events and usages, source encodings and load status.
 */
namespace TalnoLor.HdlEngine.Preprocessor;

internal enum HdlDirectiveDisposition
{
    Implemented,
    Preserved,
    Unsupported,
    Malformed,
}

internal enum HdlIncludeCandidateOutcome
{
    NotFound,
    Found,
    OutsideAllowedRoots,
    InvalidPath,
}

internal enum HdlIncludeCandidateSource
{
    IncludingFileDirectory,
    IncludeDirectory,
    ProjectRoot,
    WorkingDirectory,
}

internal enum HdlMacroEventKind
{
    Define,
    Undef,
    UndefineAll,
}

internal enum HdlMacroUsageKind
{
    Expansion,
    ConditionTest,
    Undef,
}

/// <summary>
/// Each member names a Unicode encoding and its byte order; the UTF-8 pair differs only in whether
/// a byte order mark is present.
/// </summary>
internal enum HdlSourceEncodingKind
{
    Utf8NoBom,
    Utf8Bom,
    Utf16Le,
    Utf16Be,
    Utf32Le,
    Utf32Be,
}

internal enum HdlSourceLoadStatus
{
    Loaded,
    TooLarge,
    Unavailable,
}

internal enum PreprocessorSeverity
{
    Error,
    Warning,
}

/*
 * Outcomes of navigating to a source location; Success is the only one that reaches it.
 */
namespace TalnoLor;

internal enum SourceNavigationResult
{
    Success,
    FileNotFound,
    InvalidPath,
    NoLocation,
    UnsupportedTarget,
    OpenFailed,
    EditorUnavailable,
    Canceled
}

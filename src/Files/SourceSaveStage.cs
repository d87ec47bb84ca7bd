namespace TalnoLor.Files;

/// <summary>
/// Which step of the atomic save let an exception escape, for friendly
/// "where it stopped" messaging independent of the underlying exception type.
/// </summary>
internal enum SourceSaveStage
{
    /// <summary>
    /// None means no stage let an exception escape.
    /// </summary>
    None,
    Encode,
    Write,
    Replace,
    Move
}

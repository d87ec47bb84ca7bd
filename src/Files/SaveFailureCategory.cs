namespace TalnoLor.Files;

/// <summary>
/// Classification of an explicit file-save failure.
/// </summary>
internal enum SaveFailureCategory
{
    /// <summary>
    /// None is the zero value and means no failure was recorded.
    /// </summary>
    None,
    ReadOnlyFile,
    ReadOnlyDirectory,
    UnauthorizedAccess,
    FileLocked,
    InvalidPath,
    MissingDirectory,
    PathTooLong,
    DiskFull,
    IoFailure,
    FileDeletedExternally,
    FileReplacedExternally,
    EncodingFailure,
    /// <summary>User canceled the save dialog before anything was written.</summary>
    Canceled,
    Unknown
}

namespace TalnoLor;

/// <summary>Outcome of routing one validated path through the single project-file collection.</summary>
internal enum RtlFileAdmissionResult
{
    /// <summary>
    /// Success is the only value that admits the file.
    /// </summary>
    Success,
    AlreadyExists,
    UnsupportedFileType,
    ProjectMetadata,
    ConstraintFile,
    InvalidPath
}

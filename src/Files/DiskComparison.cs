namespace TalnoLor.Files;

/// <summary>
/// How an open document's last-known on-disk identity currently differs from
/// the file on disk.
/// </summary>
internal enum DiskComparison
{
    /// <summary>
    /// Timestamp/size match the remembered stamp.
    /// </summary>
    Unchanged,
    /// <summary>
    /// The file still exists but its timestamp/size differ from the
    /// remembered stamp.
    /// </summary>
    Changed,
    /// <summary>
    /// Missing means the remembered file is no longer on disk.
    /// </summary>
    Missing,
    Created,
    Unknown
}

namespace TalnoLor.Files
{
    /// <summary>
    /// The last write time and size of a file.
    /// </summary>
    /// <param name="LastWriteTimeUtc">The UTC date and time when the file was last modified.</param>
    /// <param name="Length">The size of the file, in bytes.</param>
    internal readonly record struct FileStamp(System.DateTime LastWriteTimeUtc, long Length);
}

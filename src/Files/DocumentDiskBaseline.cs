using System.Globalization;

namespace TalnoLor.Files;

/// <summary>
/// What a document's file looked like on disk when it was last read or written (existence, write
/// time, size), so a later save or watcher event can tell whether something else changed it.
/// </summary>
internal sealed record DocumentDiskBaseline(string Path, bool Exists, DateTime LastWriteTimeUtc, long Length, bool ReadFailed = false)
{
    /// <summary>No baseline: the document has no file yet.</summary>
    public static DocumentDiskBaseline None { get; } = new("", false, default, 0);

    /// <summary>Whether there is a file state to compare against.</summary>
    public bool IsEstablished => Exists;

    /// <summary>
    /// Reads the file's current state, or takes <paramref name="knownStamp"/> when the caller has just read it;
    /// a file that cannot be examined gives a failed read.
    /// </summary>
    public static DocumentDiskBaseline Capture(string path, FileStamp? knownStamp = null)
    {
        if (knownStamp is { } stamp)
            return new DocumentDiskBaseline(path, true, stamp.LastWriteTimeUtc, stamp.Length);
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new DocumentDiskBaseline(path, true, info.LastWriteTimeUtc, info.Length)
                : new DocumentDiskBaseline(path, false, default, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new DocumentDiskBaseline(path, false, default, 0, ReadFailed: true);
        }
    }

    /// <summary>How <paramref name="current"/> differs from this baseline.</summary>
    public DiskComparison CompareWith(DocumentDiskBaseline current)
    {
        if (current.ReadFailed)
            return DiskComparison.Unknown;
        if (!IsEstablished)
            return current.Exists ? DiskComparison.Created : DiskComparison.Unknown;
        if (!current.Exists)
            return DiskComparison.Missing;
        return current.LastWriteTimeUtc == LastWriteTimeUtc && current.Length == Length
            ? DiskComparison.Unchanged
            : DiskComparison.Changed;
    }

    /// <summary>One sentence saying what changed on disk.</summary>
    public string DescribeChange(DocumentDiskBaseline current) => CompareWith(current) switch
    {
        DiskComparison.Missing => "The file was deleted, moved or renamed on disk.",
        DiskComparison.Changed => string.Create(CultureInfo.InvariantCulture,
            $"The file was changed on disk at {current.LastWriteTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} ({Length:N0} bytes before, {current.Length:N0} bytes now)."),
        DiskComparison.Created => "A file was created on disk at this path.",
        DiskComparison.Unchanged => "The file on disk is unchanged.",
        _ => "RTLStation could not examine the file on disk.",
    };
}

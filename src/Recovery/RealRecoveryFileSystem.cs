/*
 * Backs the recovery file-system interface with direct System.IO calls. Text is read and written
 * as UTF-8 without a byte-order mark, with reads capped in size. Writes are pushed through to disk
 * before returning, so that a finished snapshot can be moved into place.
 */
using System.IO;
using System.Text;
using TalnoLor.Files;

namespace TalnoLor.Recovery;

/// <summary>
/// The production file system for <see cref="RecoveryService"/>, used by the app's own services.
/// </summary>
internal sealed class RealRecoveryFileSystem : IRecoveryFileSystem
{
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// A null maxBytes falls back to BoundedTextFileReader.DefaultMaxBytes.
    /// </summary>
    public string ReadAllText(string path, long? maxBytes = null)
        => BoundedTextFileReader.ReadAllText(path, maxBytes ?? BoundedTextFileReader.DefaultMaxBytes, Utf8NoBom);

    public void WriteAllTextWithFlush(string path, string content)
    {

        // Create truncates any existing file, and FileShare.None keeps other openers out until the
        // write finishes.
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 4096, options: FileOptions.WriteThrough))
        using (var writer = new StreamWriter(fs, Utf8NoBom))
        {
            writer.Write(content);
            writer.Flush();
            // The writer is flushed first so its buffered text reaches the stream before the
            // stream is forced to disk.
            fs.Flush(flushToDisk: true);
        }
    }

    public void Replace(string sourcePath, string destinationPath)
    {
        // File.Replace needs an existing destination and keeps no backup here; otherwise the
        // source is simply moved.
        if (File.Exists(destinationPath))
        {
            File.Replace(sourcePath, destinationPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(sourcePath, destinationPath);
        }
    }

    public void Delete(string path) => File.Delete(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern)
    {
        // A missing directory yields an empty list instead of an exception.
        if (!Directory.Exists(directoryPath)) return Array.Empty<string>();
        return Directory.GetFiles(directoryPath, searchPattern);
    }

    public long GetFileLength(string path) => new FileInfo(path).Length;

    public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);
}

/*
 * Backs ISettingsFileSystem with System.IO calls on the real disk; the write path bypasses
 * caching, so the saved text reaches the device before the call returns.
 */
using System.Text;

namespace TalnoLor;

/// <summary>The disk behind <see cref="ISettingsFileSystem"/>; writes are flushed through to the device.</summary>
internal sealed class RealSettingsFileSystem : ISettingsFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllTextWithFlush(string path, string content)
    {
        // FileMode.Create truncates an existing file, and FileShare.None blocks other openers
        // while writing.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        // UTF-8 without a byte-order mark.
        byte[] bytes = new UTF8Encoding(false).GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
    }

    public void Replace(string sourcePath, string destinationPath, string destinationBackupPath) =>
        File.Replace(sourcePath, destinationPath, destinationBackupPath);

    public void Move(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);

    public void Delete(string path) => File.Delete(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// A missing folder gives an empty list instead of the exception Directory.GetFiles would
    /// throw.
    /// </summary>
    public IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern) =>
        Directory.Exists(directoryPath) ? Directory.GetFiles(directoryPath, searchPattern) : Array.Empty<string>();
}

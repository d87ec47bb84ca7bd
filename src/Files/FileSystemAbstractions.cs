using System.Collections.Generic;
using System.IO;

namespace TalnoLor.Files;

/// <summary>Reads files for content search.</summary>
internal interface IContentSearchFileSystem
{
    long GetLength(string path);
    /// <summary>
    /// maxBytes caps how much of the file is read, so a large file need not be loaded whole.
    /// </summary>
    byte[] Read(string path, int maxBytes);
}

/// <summary>File-system operations used by editor documents.</summary>
internal interface IEditorFileSystem
{
    bool FileExists(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllBytesWithFlush(string path, byte[] bytes);
    /// <summary>
    /// Follows File.Replace: the source replaces the destination, and the old destination is kept
    /// at the backup path.
    /// </summary>
    void Replace(string sourcePath, string destinationPath, string destinationBackupPath);
    void Move(string sourcePath, string destinationPath);
    void Delete(string path);
    FileStamp GetStamp(string path);
}

/// <summary>File-system operations used to scan a folder.</summary>
internal interface IFolderScanFileSystem
{
    IEnumerable<string> EnumerateFiles(string directory);
    IEnumerable<string> EnumerateDirectories(string directory);
    FileAttributes GetDirectoryAttributes(string directory);
    string GetCanonicalPath(string path);
}

/// <summary>Writes source text to disk.</summary>
internal interface ISourceFileWriter
{
    SourceSaveResult Save(string destinationPath, string text, SourceTextEncoding encoding);
}

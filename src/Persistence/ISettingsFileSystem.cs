using System.Collections.Generic;

namespace TalnoLor;

/// <summary>
/// File-system operations used to load and save the settings file.
/// </summary>
internal interface ISettingsFileSystem
{
    bool FileExists(string path);
    string ReadAllText(string path);
    void WriteAllTextWithFlush(string path, string content);
    /// <summary>
    /// Follows File.Replace: the source replaces the destination, and the old destination is kept
    /// at the backup path.
    /// </summary>
    void Replace(string sourcePath, string destinationPath, string destinationBackupPath);
    void Move(string sourcePath, string destinationPath);
    void Delete(string path);
    void CreateDirectory(string path);
    IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern);
}

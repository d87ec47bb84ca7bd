using System;
using System.Collections.Generic;

namespace TalnoLor.Recovery
{
    /// <summary>
    /// Logical file system operations the recovery store needs.
    /// </summary>
    internal interface IRecoveryFileSystem
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        /// <summary>
        /// A null maxBytes leaves the read unbounded; a value limits how much is read.
        /// </summary>
        string ReadAllText(string path, long? maxBytes = null);

        /// <summary>Writes and force-flushes a file for later atomic replacement.</summary>
        void WriteAllTextWithFlush(string path, string content);

        /// <summary>
        /// Pairs with WriteAllTextWithFlush: the flushed file is swapped over the destination in
        /// one step.
        /// </summary>
        void Replace(string sourcePath, string destinationPath);
        void Delete(string path);
        void CreateDirectory(string path);

        /// <summary>Files directly inside <paramref name="directoryPath"/> matching
        /// <paramref name="searchPattern"/>.</summary>
        IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern);

        long GetFileLength(string path);
        /// <summary>
        /// Times are UTC, so comparisons do not shift with time zone changes.
        /// </summary>
        DateTime GetLastWriteTimeUtc(string path);
    }
}

/*
 * Gathers the disk operations the log writer calls behind one interface, so appending, size checks
 * and removal of log files go through whichever implementation is supplied.
 */
using System.Collections.Generic;

namespace TalnoLor.Logging
{
    /// <summary>File system operations the log writer needs.</summary>
    internal interface ILogFileSystem
    {
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        bool FileExists(string path);
        long GetFileLength(string path);
        void Append(string path, string content, bool writeThrough);
        void Delete(string path);
        IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern);
    }
}

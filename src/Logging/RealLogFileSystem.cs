/*
 * Maps each ILogFileSystem call onto System.IO for the file logger. Appends open the file anew for
 * each call, and listing a missing folder yields an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TalnoLor.Logging
{
    /// <summary>The disk behind <see cref="ILogFileSystem"/>.</summary>
    internal sealed class RealLogFileSystem : ILogFileSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public bool FileExists(string path) => File.Exists(path);

        public long GetFileLength(string path) => new FileInfo(path).Length;

        public void Append(string path, string content, bool writeThrough)
        {
            var options = writeThrough ? FileOptions.WriteThrough : FileOptions.None;
            // Append mode writes at the end each time. Sharing read, write and delete leaves the
            // file open to other readers and to deletion while a line is written.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 4096, options);
            // UTF8Encoding(false) emits no byte-order mark, so appending to an existing part never
            // puts a mark mid-file.
            byte[] bytes = new UTF8Encoding(false).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes through to disk, not just out of the stream's buffer.
            if (writeThrough)
                stream.Flush(true);
        }

        public void Delete(string path) => File.Delete(path);

        /// <summary>
        /// ToList takes the whole listing at once, so later deletes of listed files don't run
        /// against a live enumeration.
        /// </summary>
        public IReadOnlyList<string> EnumerateFiles(string directoryPath, string searchPattern) =>
            Directory.Exists(directoryPath)
                ? Directory.EnumerateFiles(directoryPath, searchPattern).ToList()
                : new List<string>();
    }
}

using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Files;

/// <summary>
/// Real file system access over <see cref="System.IO.File"/>.
/// </summary>
/// <remarks>
/// This is the default <see cref="IEditorFileSystem"/>. Writes use the WriteThrough flag and flush to disk.
/// </remarks>
internal sealed class RealEditorFileSystem : IEditorFileSystem
{
    public bool FileExists(string path) => System.IO.File.Exists(path);

    /// <summary>
    /// Reads a source through the bounded loader.
    /// </summary>
    /// <remarks>
    /// Files larger than 16 MiB are refused with an error that carries the file's length.
    /// </remarks>
    public byte[] ReadAllBytes(string path)
    {
        byte[] bytes = HdlSourceTextLoader.ReadBounded(path, HdlSourceSizeLimit.MaxSourceBytes, default(System.Threading.CancellationToken), out bool tooLarge, out long length);
        if (tooLarge)
        {
            throw new HdlSourceTooLargeException(path, length);
        }

        return bytes;
    }

    public void WriteAllBytesWithFlush(string path, byte[] bytes)
    {
        using System.IO.FileStream stream = new(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, bufferSize: 4096, System.IO.FileOptions.WriteThrough);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
    }

    public void Replace(string sourcePath, string destinationPath, string destinationBackupPath) => System.IO.File.Replace(sourcePath, destinationPath, destinationBackupPath);

    public void Move(string sourcePath, string destinationPath) => System.IO.File.Move(sourcePath, destinationPath, overwrite: false);

    public void Delete(string path) => System.IO.File.Delete(path);

    public FileStamp GetStamp(string path)
    {
        System.IO.FileInfo info = new(path);
        return new FileStamp(info.LastWriteTimeUtc, info.Length);
    }
}

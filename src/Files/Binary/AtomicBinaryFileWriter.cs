namespace TalnoLor.Files.Binary;

/// <summary>
/// Writes a byte source to a file safely: into a temporary file beside the destination, flushed to
/// disk, then swapped in, so a failure at any step leaves the destination as it was.
/// </summary>
internal sealed class AtomicBinaryFileWriter
{
    private const int ChunkSize = 1 << 20;

    /// <summary>
    /// Copies the source <paramref name="open"/> returns (with the object that owns it, disposed before the swap)
    /// to <paramref name="destination"/>, reporting bytes written.
    /// </summary>
    public SourceSaveResult Save(string destination, Func<(IBinaryByteSource Source, IDisposable Owner)> open,
        long totalBytes, IProgress<long>? progress = null)
    {
        string temp = destination + ".tmp." + Guid.NewGuid().ToString("N");
        var stage = SourceSaveStage.Write;
        try
        {
            var (source, owner) = open();
            using (owner)
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[ChunkSize];
                long offset = 0, length = Math.Min(totalBytes, source.Length);
                while (offset < length)
                {
                    int read = source.Read(offset, buffer.AsSpan(0, (int)Math.Min(ChunkSize, length - offset)));
                    if (read <= 0)
                        throw new IOException("The source ended before all bytes were written.");
                    output.Write(buffer, 0, read);
                    offset += read;
                    progress?.Report(offset);
                }
                output.Flush(flushToDisk: true);
            }

            if (File.Exists(destination))
            {
                stage = SourceSaveStage.Replace;
                File.Replace(temp, destination, destinationBackupFileName: null);
            }
            else
            {
                stage = SourceSaveStage.Move;
                File.Move(temp, destination);
            }
            var info = new FileInfo(destination);
            return SourceSaveResult.Success(new FileStamp(info.LastWriteTimeUtc, info.Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return SourceSaveResult.Failure(ex, stage);
        }
    }
}

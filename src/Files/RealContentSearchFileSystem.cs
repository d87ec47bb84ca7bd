/*
 * Reads files from disk for content search, with a length query and a read capped at a byte count.
 */
namespace TalnoLor.Files;

/// <summary>The disk behind <see cref="IContentSearchFileSystem"/>.</summary>
internal sealed class RealContentSearchFileSystem : IContentSearchFileSystem
{
    public static RealContentSearchFileSystem Instance { get; } = new();

    public long GetLength(string path) => new FileInfo(path).Length;

    public byte[] Read(string path, int maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[(int)Math.Min(maxBytes, stream.Length)];
        int read = 0;
        while (read < buffer.Length)
        {
            // Read may return fewer bytes than asked, so it loops; if the file shrank meanwhile,
            // only the bytes actually read are returned.
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) break;
            read += n;
        }
        return read == buffer.Length ? buffer : buffer[..read];
    }
}

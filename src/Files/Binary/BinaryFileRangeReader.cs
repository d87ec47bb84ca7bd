/*
 * Keeps one read-only stream open and serves positioned reads from it. The share flags let other
 * processes write, rename or delete the file meanwhile, while Length stays the size seen at
 * opening.
 */
namespace TalnoLor.Files.Binary;

/// <summary>Reads ranges of a file through one open stream, for a background search, copy or save.</summary>
internal sealed class BinaryFileRangeReader : IBinaryByteSource, IDisposable
{
    private readonly FileStream _stream;

    public BinaryFileRangeReader(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        Length = _stream.Length;
    }

    public long Length { get; }

    public int Read(long offset, Span<byte> destination)
    {
        // Reads are clipped to the Length captured at opening, so growth after that is never seen.
        if (offset < 0 || offset >= Length || destination.IsEmpty)
            return 0;
        int wanted = (int)Math.Min(destination.Length, Length - offset);
        _stream.Position = offset;
        int total = 0;
        while (total < wanted)
        {
            // A single Read may return fewer bytes than asked, hence the loop; 0 means the file
            // ended early, and the short count is returned.
            int read = _stream.Read(destination[total..wanted]);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    public void Dispose() => _stream.Dispose();
}

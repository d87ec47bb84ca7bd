using System;
using System.IO;

namespace TalnoLor.Files.Binary;

/// <summary>
/// The bytes of a file on disk, read on demand by offset without loading the file; <see cref="Refresh"/>
/// re-reads the length after the file changed.
/// </summary>
internal sealed class BinaryFileByteSource : IBinaryByteSource
{
    public BinaryFileByteSource(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        Refresh();
    }

    /// <summary>The full path of the file.</summary>
    public string Path { get; }

    public long Length { get; private set; }

    /// <summary>Re-reads the file's length.</summary>
    public void Refresh() => Length = new FileInfo(Path).Length;

    public int Read(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= Length || destination.IsEmpty)
            return 0;
        using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Position = offset;
        int total = 0;
        int wanted = (int)Math.Min(destination.Length, Length - offset);
        while (total < wanted)
        {
            int read = stream.Read(destination[total..wanted]);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}

namespace TalnoLor.Files.Binary;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

/// <summary>The integrity values of one opened version of a file.</summary>
internal sealed record FileChecksums(long Length, uint Crc32Value, string Sha256)
{
    /// <summary>The checksum as eight upper-case hexadecimal digits.</summary>
    public string Crc32Text => Crc32Value.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Computes the checksums of the version of a file that was actually opened. Every byte source is
/// read through its <see cref="IBinaryByteSource.Read"/> contract, strictly forward and exactly once.
/// </summary>
internal static class FileChecksumCalculator
{
    /// <summary>The read granularity.</summary>
    public const int DefaultChunkSize = 1 << 20;

    /// <summary>
    /// Hashes the whole source. <paramref name="progress"/> reports the number of bytes read so far;
    /// cancel through <paramref name="cancellationToken"/>.
    /// </summary>
    public static FileChecksums Compute(
        IBinaryByteSource source,
        CancellationToken cancellationToken = default,
        IProgress<long>? progress = null,
        int chunkSize = DefaultChunkSize)
    {
        // A zero size would make every read return nothing and fail, and a negative one cannot
        // allocate a buffer.
        if (chunkSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(chunkSize));

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        uint crc = uint.MaxValue;
        byte[] buffer = new byte[chunkSize];
        // The length is taken once, so the loop covers exactly the bytes present at the start even
        // if the source later grows.
        long offset = 0, length = source.Length;

        while (offset < length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each request is clamped to what remains, so reads never ask past the captured
            // length. For example, 2.5 MiB in 1 MiB chunks is read as 1, 1 and 0.5 MiB.
            int read = source.Read(offset, buffer.AsSpan(0, (int)Math.Min(chunkSize, length - offset)));
            // A short source must fail here rather than yield checksums of a truncated file.
            if (read <= 0)
                throw new IOException("The file ended or became unreadable before its checksums were complete.");

            var chunk = buffer.AsSpan(0, read);
            crc = Crc32.Append(crc, chunk);
            sha.AppendData(chunk);
            offset += read;
            progress?.Report(offset);
        }

        // Reads are clamped, so the loop exits with offset equal to length; an empty source skips
        // it and reports length 0.
        return new FileChecksums(offset, Crc32.Finish(crc), Convert.ToHexString(sha.GetHashAndReset()));
    }
}

namespace TalnoLor.Files.Binary;

/// <summary>Finds a byte pattern in a byte source, forwards or backwards, chunk by chunk, cancellable.</summary>
internal static class BinaryPatternSearch
{
    private const int ChunkSize = 1 << 20;

    /// <summary>The first match starting at or after <paramref name="start"/> and ending by <paramref name="end"/>, or -1.</summary>
    public static long FindNext(IBinaryByteSource source, byte[] pattern, long start, long end,
        CancellationToken token = default, IProgress<long>? progress = null)
    {
        if (pattern.Length == 0) return -1;
        end = Math.Min(end, source.Length);
        int overlap = pattern.Length - 1;
        byte[] buffer = new byte[ChunkSize + overlap];
        for (long offset = Math.Max(0, start); offset + pattern.Length <= end; offset += ChunkSize)
        {
            token.ThrowIfCancellationRequested();
            int wanted = (int)Math.Min(buffer.Length, end - offset);
            int read = source.Read(offset, buffer.AsSpan(0, wanted));
            int index = buffer.AsSpan(0, read).IndexOf(pattern);
            if (index >= 0) return offset + index;
            progress?.Report(Math.Min(end, offset + ChunkSize));
            if (read < wanted) break;
        }
        return -1;
    }

    /// <summary>The last match starting before <paramref name="before"/> and at or after <paramref name="lowest"/>, or -1.</summary>
    public static long FindPrevious(IBinaryByteSource source, byte[] pattern, long before, long lowest,
        CancellationToken token = default, IProgress<long>? progress = null)
    {
        if (pattern.Length == 0) return -1;
        lowest = Math.Max(0, lowest);
        long lastStart = Math.Min(before - 1, source.Length - pattern.Length);
        byte[] buffer = new byte[ChunkSize + pattern.Length - 1];
        long scanned = 0;
        while (lastStart >= lowest)
        {
            token.ThrowIfCancellationRequested();
            long chunkStart = Math.Max(lowest, lastStart - ChunkSize + 1);
            int wanted = (int)(lastStart - chunkStart + pattern.Length);
            int read = source.Read(chunkStart, buffer.AsSpan(0, wanted));
            int index = buffer.AsSpan(0, read).LastIndexOf(pattern);
            if (index >= 0) return chunkStart + index;
            scanned += lastStart - chunkStart + 1;
            progress?.Report(scanned);
            lastStart = chunkStart - 1;
        }
        return -1;
    }

    /// <summary>
    /// Every non-overlapping match in [<paramref name="start"/>, <paramref name="end"/>), or null when there are
    /// more than <paramref name="maxMatches"/>.
    /// </summary>
    public static List<long>? FindAll(IBinaryByteSource source, byte[] pattern, long start, long end, int maxMatches,
        CancellationToken token = default, IProgress<long>? progress = null)
    {
        var matches = new List<long>();
        long from = start;
        while (true)
        {
            long found = FindNext(source, pattern, from, end, token, progress);
            if (found < 0) return matches;
            if (matches.Count == maxMatches) return null;
            matches.Add(found);
            from = found + pattern.Length;
        }
    }
}

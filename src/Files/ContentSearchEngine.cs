/*
 * Search walks the distinct paths in order. For each one it takes the open document's text from
 * the dictionary, or reads the file through IContentSearchFileSystem and decodes it with
 * HdlSourceTextLoader. It then asks SearchMatcher for match offsets. Each file with matches
 * becomes a ContentFileGroup whose matches carry a line, a column and a one-line preview built by
 * BuildMatch. The running match total is checked against MaxTotalMatches before each file, and
 * progress is reported once per file searched or matched.
 */
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Files;

/// <summary>
/// Searches the text of files for a word or phrase (case-insensitive, optionally whole words), within
/// the search limits; files too large, binary or unreadable are counted rather than searched.
/// </summary>
internal static class ContentSearchEngine
{
    private const int BinaryProbeBytes = 8192;

    /// <param name="openDocuments">Text of open documents by path, searched instead of the disk copy; null for none.</param>
    public static ContentSearchReport Search(
        IReadOnlyList<string> paths,
        IReadOnlyDictionary<string, string>? openDocuments,
        string? rootDirectory,
        string query,
        bool wholeWord,
        ContentSearchLimits limits,
        IContentSearchFileSystem fileSystem,
        IProgress<ContentSearchProgress>? progress = null,
        CancellationToken token = default)
    {
        var groups = new List<ContentFileGroup>();
        int scanned = 0, found = 0, tooLarge = 0, binary = 0, unreadable = 0;
        bool hitLimit = false;
        // An empty query returns an empty report with no files scanned.
        if (string.IsNullOrEmpty(query))
            return new ContentSearchReport(groups, 0, false, 0, 0, 0);

        // Paths that differ only in letter case are searched once, under the first spelling.
        foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            // The cap is checked before a file is read, so the report can stop partway through the
            // list.
            if (found >= limits.MaxTotalMatches)
            {
                hitLimit = true;
                break;
            }
            scanned++;
            string? text = null;
            // Open-document text skips the size limit and the binary check.
            if (openDocuments is not null && openDocuments.TryGetValue(path, out var buffer))
                text = buffer;
            else
            {
                try
                {
                    if (fileSystem.GetLength(path) > limits.MaxFileBytes)
                    {
                        tooLarge++;
                        continue;
                    }
                    byte[] bytes = fileSystem.Read(path, (int)limits.MaxFileBytes);
                    // A zero byte in the first 8192 bytes only triggers a decode. The file is
                    // counted as binary only if the decoded result also reports a NUL.
                    if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, BinaryProbeBytes)) >= 0
                        && HdlSourceTextLoader.Decode(bytes).ContainedNul)
                    {
                        binary++;
                        continue;
                    }
                    text = HdlSourceTextLoader.Decode(bytes).Text;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    unreadable++;
                    continue;
                }
            }

            List<int> offsets = SearchMatcher.FindMatches(text, query, wholeWord);
            if (offsets.Count > 0)
            {
                // The per-file cap is shrunk to the room left under the total cap. For example,
                // with caps of 200 and 5000, found 4900 and 300 offsets, room is 100.
                int room = Math.Min(limits.MaxMatchesPerFile, limits.MaxTotalMatches - found);
                var matches = new List<ContentMatch>(Math.Min(room, offsets.Count));
                int line = 1, counted = 0;
                foreach (int offset in offsets.Take(room))
                {
                    // counted only moves forward, so each character is scanned once for newlines
                    // across all of a file's matches; this relies on the offsets arriving in
                    // ascending order.
                    int lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
                    for (; counted < lineStart; counted++)
                        if (text[counted] == '\n') line++;
                    matches.Add(BuildMatch(text, offset, query.Length, lineStart, line, limits.MaxPreviewChars));
                }
                found += matches.Count;
                // hitLimit is set only when matches were dropped and the total cap is reached;
                // dropping matches because of the per-file cap alone does not set it.
                if (matches.Count < offsets.Count && found >= limits.MaxTotalMatches)
                    hitLimit = true;
                // TotalMatches keeps the full offset count, so the group shows as truncated when
                // room cut it. A file is openable only if the catalog accepts it and the policy
                // gives no reason against it.
                groups.Add(new ContentFileGroup(path, DisplayPathOf(path, rootDirectory), Path.GetFileName(path), matches,
                    offsets.Count, FileTypeCatalog.CanOpenInWorkspace(path) && TextFilePolicy.DescribeWhyNotOpenable(path) is null));
            }
            progress?.Report(new ContentSearchProgress(scanned, found));
        }
        return new ContentSearchReport(groups, scanned, hitLimit, tooLarge, binary, unreadable);
    }

    private static ContentMatch BuildMatch(string text, int offset, int length, int lineStart, int line, int maxPreview)
    {
        // The line ends at the first CR or LF after the match start, so a CRLF line ends before
        // its CR.
        int lineEnd = text.IndexOfAny(new[] { '\r', '\n' }, offset);
        if (lineEnd < 0) lineEnd = text.Length;

        // The preview skips leading indentation. If the match lies more than half the preview
        // width beyond that point, the window starts half a width before the match: with 160
        // characters and a match 300 characters in, it starts 80 characters before the match.
        int previewStart = lineStart;
        while (previewStart < offset && char.IsWhiteSpace(text[previewStart])) previewStart++;
        if (offset - previewStart > maxPreview / 2)
            previewStart = offset - maxPreview / 2;
        int previewEnd = Math.Min(lineEnd, previewStart + maxPreview);
        // A match running past the window widens the window to include it, still clipped at the
        // line end.
        if (previewEnd < offset + length) previewEnd = Math.Min(lineEnd, offset + length);
        string preview = text[previewStart..previewEnd].TrimEnd();
        int inPreview = offset - previewStart;
        // The column is 1-based from the line start. The highlight length is cut to what survives
        // TrimEnd, and is 0 if the trim removed it all.
        return new ContentMatch(line, offset - lineStart + 1, length, text.Substring(offset, length), preview,
            inPreview, Math.Min(length, Math.Max(0, preview.Length - inPreview)));
    }

    private static string DisplayPathOf(string path, string? root)
    {
        if (string.IsNullOrEmpty(root)) return path;
        string relative = Path.GetRelativePath(root, path);
        // A path outside root (relative form starts with "..") or on another root (relative form
        // is still rooted) is shown in full.
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? path : relative;
    }
}

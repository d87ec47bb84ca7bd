/*
 * Saves line markers as records holding each marker's line number and the trimmed, length-capped
 * text of that line and its two neighbours, then maps those records back onto edited text.
 * BuildRecord builds a record from marker lines and a document split by SplitLines. Upsert, Remove
 * and Find work on a caller-owned list, matching paths case-insensitively. Relocate searches a
 * window around each stored line for matching text, ranks the hits by neighbour agreement and then
 * by distance, and returns the sorted lines it resolved. Markers it cannot place are returned
 * unchanged and can be passed back to BuildRecord as quarantined.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor
{
    internal static class LineMarkerPersistenceService
    {
        /// <summary>
        /// Both saving and matching apply this cap, so two long lines match whenever their first
        /// 400 characters (after trimming) are equal.
        /// </summary>
        internal const int MaxContextLength = 400;

        /// <summary>
        /// Treats "\n", "\r" and "\r\n" each as one break, and always adds the text after the last
        /// break. For example, "a\r\nb\n" gives "a", "b", "", and empty text gives one empty line.
        /// </summary>
        internal static IReadOnlyList<string> SplitLines(string text)
        {
            var result = new List<string>();
            int lineStart = 0;

            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];

                if (c == '\n')
                {
                    result.Add(text.Substring(lineStart, index - lineStart));
                    lineStart = index + 1;
                    continue;
                }

                if (c == '\r')
                {
                    result.Add(text.Substring(lineStart, index - lineStart));

                    // Skipping the "\n" of a "\r\n" pair stops it from producing an extra empty
                    // line.
                    if (index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index++;
                    }

                    lineStart = index + 1;
                }
            }

            result.Add(text.Substring(lineStart));
            return result;
        }

        /// <summary>
        /// Trailing whitespace is dropped, so a change to it alone does not stop a marker from
        /// matching.
        /// </summary>
        internal static string NormalizeContext(string lineText)
        {
            string trimmed = lineText.TrimEnd();
            return trimmed.Length <= MaxContextLength ? trimmed : trimmed.Substring(0, MaxContextLength);
        }

        /// <summary>
        /// Line numbers are 1-based. Out-of-range and repeated lines are dropped, valid ones are
        /// stored in ascending order, and quarantined markers are appended after them. Returns null
        /// when no marker remains.
        /// </summary>
        internal static PersistedFileMarkers? BuildRecord(
            string normalizedPath,
            string displayPath,
            IReadOnlyList<int> markerLines,
            IReadOnlyList<string> documentLines,
            IEnumerable<PersistedLineMarker>? quarantined)
        {
            var markers = new List<PersistedLineMarker>();
            var seenLines = new HashSet<int>();

            foreach (int line in markerLines.Distinct().OrderBy(l => l))
            {
                if (line < 1 || line > documentLines.Count)
                {
                    continue;
                }

                if (!seenLines.Add(line))
                {
                    continue;
                }

                // documentLines[line - 2] is the previous line and documentLines[line] is the
                // next. At the first or last line the missing neighbour is stored as "", which
                // NeighbourMatches also returns for out-of-range indexes, so edge markers can
                // still score.
                markers.Add(new PersistedLineMarker
                {
                    Line = line,
                    LineText = NormalizeContext(documentLines[line - 1]),
                    PreviousLineText = line - 2 >= 0 ? NormalizeContext(documentLines[line - 2]) : "",
                    NextLineText = line < documentLines.Count ? NormalizeContext(documentLines[line]) : ""
                });
            }

            if (quarantined != null)
            {
                // Quarantined markers are not range-checked or deduplicated, so each keeps its
                // stored line and context as given.
                markers.AddRange(quarantined);
            }

            if (markers.Count == 0)
            {
                return null;
            }

            return new PersistedFileMarkers
            {
                NormalizedPath = normalizedPath,
                DisplayPath = displayPath,
                SchemaVersion = 1,
                Markers = markers
            };
        }

        internal static void Upsert(List<PersistedFileMarkers> records, PersistedFileMarkers record)
        {
            // Removing every match before adding leaves a single record for this path, whatever
            // the casing of the older ones.
            records.RemoveAll(r => SamePath(r.NormalizedPath, record.NormalizedPath));
            records.Add(record);
        }

        internal static void Remove(List<PersistedFileMarkers> records, string normalizedPath)
        {
            records.RemoveAll(r => SamePath(r.NormalizedPath, normalizedPath));
        }

        internal static PersistedFileMarkers? Find(IReadOnlyList<PersistedFileMarkers> records, string normalizedPath)
        {
            return records.FirstOrDefault(r => SamePath(r.NormalizedPath, normalizedPath));
        }

        /// <summary>
        /// Ignoring case makes "C:\A.v" and "c:\a.v" the same file.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class LineMarkerRelocationCalculator
    {
        /// <summary>
        /// Number of lines searched on each side of the clamped stored line.
        /// </summary>
        internal const int SearchWindow = 60;

        internal readonly record struct RelocationResult(
            IReadOnlyList<int> ResolvedLines,
            IReadOnlyList<PersistedLineMarker> Unresolved);

        /// <summary>
        /// Resolved lines are distinct and sorted, so two markers that land on the same line become
        /// one.
        /// </summary>
        internal static RelocationResult Relocate(
            PersistedFileMarkers record,
            IReadOnlyList<string> documentLines)
        {
            var resolved = new List<int>();
            var unresolved = new List<PersistedLineMarker>();
            var seen = new HashSet<int>();

            foreach (PersistedLineMarker marker in record.Markers)
            {
                int? line = ResolveOne(marker, documentLines);
                if (line is int resolvedLine)
                {
                    if (seen.Add(resolvedLine))
                    {
                        resolved.Add(resolvedLine);
                    }

                    continue;
                }

                unresolved.Add(marker);
            }

            resolved.Sort();
            return new RelocationResult(resolved, unresolved);
        }

        private static int? ResolveOne(PersistedLineMarker marker, IReadOnlyList<string> documentLines)
        {
            int docCount = documentLines.Count;
            if (docCount == 0)
            {
                return null;
            }

            string normalizedStored = LineMarkerPersistenceService.NormalizeContext(marker.LineText);
            int center = Math.Clamp(marker.Line, 1, docCount);
            int searchStart = Math.Max(1, center - SearchWindow);
            int searchEnd = Math.Min(docCount, center + SearchWindow);

            var candidates = new List<(int Line, int Score, int Distance)>();

            for (int line = searchStart; line <= searchEnd; line++)
            {
                string current = LineMarkerPersistenceService.NormalizeContext(documentLines[line - 1]);
                if (current != normalizedStored)
                {
                    continue;
                }

                int score = 0;
                if (NeighbourMatches(marker.PreviousLineText, line - 2, documentLines))
                {
                    score++;
                }

                if (NeighbourMatches(marker.NextLineText, line, documentLines))
                {
                    score++;
                }

                candidates.Add((line, score, Math.Abs(line - marker.Line)));
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            int maxScore = candidates.Max(x => x.Score);
            List<(int Line, int Score, int Distance)> scored = candidates
                .Where(x => x.Score == maxScore)
                .ToList();

            int minDistance = scored.Min(x => x.Distance);
            List<(int Line, int Score, int Distance)> closest = scored
                .Where(x => x.Distance == minDistance)
                .ToList();

            if (closest.Count > 1)
            {
                return null;
            }

            return closest[0].Line;
        }

        /// <summary>
        /// neighbourIndex is 0-based, and an index outside the document compares as "".
        /// </summary>
        private static bool NeighbourMatches(string stored, int neighbourIndex, IReadOnlyList<string> documentLines)
        {
            string current = neighbourIndex >= 0 && neighbourIndex < documentLines.Count
                ? LineMarkerPersistenceService.NormalizeContext(documentLines[neighbourIndex])
                : "";

            return stored == current;
        }
    }
}

using System.Collections.Generic;

namespace TalnoLor
{
    /// <summary>Picks the line marker that Next/Previous moves the caret to, wrapping around the file.</summary>
    internal static class LineMarkerNavigationCalculator
    {
        /// <summary>The first marker below the caret line, else the first marker; null when there is none.</summary>
        internal static int? NextLine(IReadOnlyList<int> markerLines, int caretLine)
        {
            // One pass tracks both the nearest marker below the caret and the smallest marker, so
            // the list need not be sorted and duplicates do no harm. For example, markers {3, 10,
            // 7} with the caret on 10 give no later marker, so the result wraps to 3.
            int? after = null, first = null;
            foreach (int line in markerLines)
            {
                // Strictly greater, so a marker on the caret line itself is skipped and Next
                // always moves.
                if (line > caretLine && (after is null || line < after)) after = line;
                if (first is null || line < first) first = line;
            }
            return after ?? first;
        }

        /// <summary>The last marker above the caret line, else the last marker; null when there is none.</summary>
        internal static int? PreviousLine(IReadOnlyList<int> markerLines, int caretLine)
        {
            // Mirrors NextLine. For example, markers {3, 10, 7} with the caret on 3 give no
            // earlier marker, so the result wraps to 10.
            int? before = null, last = null;
            foreach (int line in markerLines)
            {
                if (line < caretLine && (before is null || line > before)) before = line;
                if (last is null || line > last) last = line;
            }
            return before ?? last;
        }
    }
}

/*
 * Walks at most maxLines lines and classes each non-blank line as tab-indented (a tab first, or
 * right after leading spaces) or space-indented. For space lines it tallies the positive jumps in
 * space count from the previous counted line. Any mix of both classes gives Mixed; otherwise the
 * result is Tabs, Unknown, or Spaces with the most frequent jump as the width.
 */
namespace TalnoLor.Editor;

/// <summary>Detects whether a document is indented with tabs or spaces, and the usual space step.</summary>
internal static class IndentationDetector
{
    /// <summary>Examines at most <paramref name="maxLines"/> lines of <paramref name="text"/>.</summary>
    public static IndentationInfo Detect(string? text, int maxLines)
    {
        if (string.IsNullOrEmpty(text) || maxLines <= 0) return IndentationInfo.Unknown;

        int tabLines = 0, spaceLines = 0, previousSpaces = 0;
        var steps = new Dictionary<int, int>();
        int lineCount = 0;
        int position = 0;
        // The "<=" lets a final empty line after a trailing newline be read; it is blank, so it
        // only uses up one of the maxLines.
        while (position <= text.Length && lineCount < maxLines)
        {
            int end = text.IndexOfAny(['\r', '\n'], position);
            if (end < 0) end = text.Length;
            string line = text.Substring(position, end - position);
            lineCount++;
            // CRLF advances two characters and a lone CR or LF advances one, so each line break
            // counts as one line.
            position = end < text.Length && text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? end + 2 : end + 1;

            // Whitespace-only lines are skipped without touching previousSpaces, so blank lines
            // inside a block do not break a step.
            if (line.Trim().Length == 0) continue;
            if (line[0] == '\t')
            {
                tabLines++;
                continue;
            }
            int spaces = 0;
            while (spaces < line.Length && line[spaces] == ' ') spaces++;
            // Spaces followed by a tab count as a tab line.
            if (spaces < line.Length && line[spaces] == '\t')
            {
                tabLines++;
                continue;
            }
            if (spaces > 0)
            {
                spaceLines++;
                // Only increases are tallied, e.g. indents 0, 4, 8, 4, 8 record step 4 three
                // times; a zero-indent line still resets previousSpaces to 0 below.
                if (spaces > previousSpaces) steps[spaces - previousSpaces] = steps.GetValueOrDefault(spaces - previousSpaces) + 1;
            }
            previousSpaces = spaces;
        }

        if (tabLines > 0 && spaceLines > 0) return new IndentationInfo(IndentationKind.Mixed, 0);
        if (tabLines > 0) return new IndentationInfo(IndentationKind.Tabs, 0);
        if (spaceLines == 0) return IndentationInfo.Unknown;
        // Ties go to the smaller step, e.g. {2: 3, 4: 3} gives 2.
        int width = steps.OrderByDescending(s => s.Value).ThenBy(s => s.Key).Select(s => s.Key).FirstOrDefault();
        return new IndentationInfo(IndentationKind.Spaces, width);
    }
}

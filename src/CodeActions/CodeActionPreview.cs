namespace TalnoLor.CodeActions;

/// <summary>
/// Renders a <see cref="CodeAction"/>'s edits as before/after text without applying
/// them to the editor.
/// </summary>
internal static class CodeActionPreviewBuilder
{
    /// <summary>Lines of context shown either side of each changed range.</summary>
    internal const int ContextLines = 1;

    /// <summary>
    /// Builds the before/after preview for an action against its document text.
    /// </summary>
    /// <param name="action">The action whose edits to render.</param>
    /// <param name="documentText">The document text the edits were computed for.</param>
    /// <returns>The preview, or null when the edits cannot be applied to <paramref name="documentText"/>.</returns>
    public static CodeActionPreview? Build(CodeAction action, string documentText)
    {
        string? after = SourceEditApplier.Apply(documentText, action.Edits);
        if (after == null) return null;

        var before = new SourceTextNavigator(documentText);

        // Group edits by the first line they touch, ascending, widened by context.
        var regions = new List<CodeActionPreviewRegion>();
        int shift = 0;
        foreach (var group in action.Edits
            .Select(e => (Edit: e, Range: LineRangeOf(before, e)))
            .OrderBy(x => x.Range.First)
            .GroupBy(x => x.Range.First))
        {
            int first = group.Key;
            int last = group.Max(x => x.Range.Last);
            int f = Math.Max(1, first - ContextLines);
            int l = Math.Min(before.LineCount, last + ContextLines);
            string beforeText = Slice(before, f, l);

            // The after text is sliced from the first line shifted by earlier regions'
            // line-count changes, stretched by this region's own line-count change.
            var afterNav = new SourceTextNavigator(after);
            // Only this group's edits are applied to the original text; if they fail to apply, the
            // delta is 0.
            int lineDelta = LineDeltaOf(documentText, before.LineCount, group.Select(x => x.Edit).ToList());
            int afterFirst = f + shift;
            int afterLast = Math.Min(afterNav.LineCount, Math.Max(afterFirst, l + shift + lineDelta));
            string afterText = Slice(afterNav, afterFirst, afterLast);
            // Later regions start lower or higher by the line count this group added or removed.
            shift += lineDelta;

            regions.Add(new CodeActionPreviewRegion(f, beforeText, afterText));
        }

        return new CodeActionPreview(action.Title, action.Target.FilePath, action.Explanation, regions)
        {
            ResultingText = after
        };
    }

    private static int LineDeltaOf(string documentText, int beforeLines, List<SourceEdit> edits)
    {
        string? text = SourceEditApplier.Apply(documentText, edits);
        return text == null ? 0 : new SourceTextNavigator(text).LineCount - beforeLines;
    }

    private static (int First, int Last) LineRangeOf(SourceTextNavigator nav, SourceEdit edit)
    {
        int lineFirst = LineAt(nav, edit.Offset);
        // EndOffset - 1 keeps an edit that ends exactly at a line start from counting that next
        // line; the Max keeps zero-length insertions on their own line.
        int lineEnd = LineAt(nav, Math.Max(edit.Offset, edit.EndOffset - 1));
        return (lineFirst, Math.Max(lineFirst, lineEnd));
    }

    private static int LineAt(SourceTextNavigator nav, int offset)
    {
        // Linear scan keeps this dependency-free; lint files are small enough that the
        // alternative (a binary search over OffsetOfLineStart) is not worth the code.
        for (int line = 1; line <= nav.LineCount; line++)
        {
            int start = nav.OffsetOfLineStart(line);
            // The last line ends one past the text length, so an insertion at the very end of the
            // document (offset equal to Text.Length) still maps to the last line.
            int end = (line < nav.LineCount) ? nav.OffsetOfLineStart(line + 1) : nav.Text.Length + 1;
            if (offset >= start && offset < end)
                return line;
        }
        // Offsets past every line fall back to the last line.
        return nav.LineCount;
    }

    private static string Slice(SourceTextNavigator nav, int firstLine, int lastLine)
    {
        var lines = new List<string>();
        for (int l = firstLine; l <= lastLine && l <= nav.LineCount; l++)
            lines.Add(nav.LineText(l));
        return string.Join("\n", lines);
    }
}

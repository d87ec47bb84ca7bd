using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor.Editor;

/// <summary>Toggles a line-comment prefix on a range of document lines as one undoable step.</summary>
internal static class LineCommentEngine
{
    /// <summary>
    /// Uncomments the lines when every non-blank line in the range already starts with <paramref name="prefix"/>
    /// (after its indentation); otherwise comments every non-blank line at the range's smallest indentation.
    /// Blank lines are left alone. Returns true when the lines were commented.
    /// </summary>
    public static bool Toggle(TextDocument document, int firstLine, int lastLine, string prefix)
    {
        firstLine = Math.Clamp(firstLine, 1, document.LineCount);
        lastLine = Math.Clamp(lastLine, firstLine, document.LineCount);

        var lines = new List<(int Number, string Text, int Indent)>();
        for (int number = firstLine; number <= lastLine; number++)
        {
            DocumentLine line = document.GetLineByNumber(number);
            string text = document.GetText(line.Offset, line.Length);
            int indent = LeadingWhitespace(text);
            if (indent < text.Length) lines.Add((number, text, indent));
        }
        if (lines.Count == 0) return false;

        bool allCommented = lines.All(l => string.CompareOrdinal(l.Text, l.Indent, prefix, 0, prefix.Length) == 0);
        using (document.RunUpdate())
        {
            if (allCommented)
            {
                foreach (var (number, text, indent) in lines)
                {
                    int length = prefix.Length;
                    if (indent + length < text.Length && text[indent + length] == ' ') length++;
                    document.Remove(document.GetLineByNumber(number).Offset + indent, length);
                }
                return false;
            }

            int column = lines.Min(l => l.Indent);
            foreach (var (number, _, _) in lines)
            {
                document.Insert(document.GetLineByNumber(number).Offset + column, prefix + " ");
            }
            return true;
        }
    }

    private static int LeadingWhitespace(string text)
    {
        int i = 0;
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
        return i;
    }
}

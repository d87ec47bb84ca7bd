using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Editor;

/// <summary>Finds the TODO and FIXME tags written in the comments of a lexed HDL file, for the TODO panel.</summary>
internal static class HdlCommentTagScanner
{
    /// <summary>The tags the panel lists, in the order of its filter buttons.</summary>
    public static readonly IReadOnlyList<string> Tags = ["TODO", "FIXME"];

    /// <summary>Every tag in the comment tokens, in source order; one per comment line at most.</summary>
    public static List<HdlCommentTag> Scan(IReadOnlyList<Token> tokens)
    {
        var found = new List<HdlCommentTag>();
        foreach (Token token in tokens)
        {
            if (token.Kind is not (TokenKind.LineComment or TokenKind.BlockComment or TokenKind.UnterminatedBlockComment)) continue;

            string text = token.Text;
            int lineStart = 0;
            int lineNumber = token.Line;
            while (lineStart <= text.Length)
            {
                int lineEnd = text.IndexOf('\n', lineStart);
                if (lineEnd < 0) lineEnd = text.Length;
                ScanLine(text, lineStart, lineEnd, token, lineNumber, found);
                lineStart = lineEnd + 1;
                lineNumber++;
            }
        }
        return found;
    }

    /// <summary>The items carrying <paramref name="filter"/>'s tag; "All" (or any other filter) keeps every item.</summary>
    public static List<HdlCommentTag> Filter(IReadOnlyList<HdlCommentTag> items, string filter)
    {
        if (!Tags.Contains(filter)) return items.ToList();
        return items.Where(item => item.Tag == filter).ToList();
    }

    /// <summary>The count shown above the list.</summary>
    public static string CountLabel(int count) => count == 1 ? "1 comment" : $"{count} comments";

    private static void ScanLine(string text, int start, int end, Token token, int lineNumber, List<HdlCommentTag> found)
    {
        for (int i = start; i < end; i++)
        {
            foreach (string tag in Tags)
            {
                if (i + tag.Length > end || string.CompareOrdinal(text, i, tag, 0, tag.Length) != 0) continue;
                if (i > start && IsWordChar(text[i - 1])) continue;
                if (i + tag.Length < end && IsWordChar(text[i + tag.Length])) continue;

                string note = text[(i + tag.Length)..end].TrimStart(':', ' ', '\t', '-').TrimEnd('\r', ' ', '\t');
                if (note.EndsWith("*/", StringComparison.Ordinal)) note = note[..^2].TrimEnd();
                int column = lineNumber == token.Line ? token.Column + (i - start) : i - start + 1;
                found.Add(new HdlCommentTag(tag, note, lineNumber, column, token.StartOffset + i));
                return;
            }
        }
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}

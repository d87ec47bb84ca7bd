/*
 * Colours each editor line by scanning it once as Tcl-like words, tracking whether the next word
 * starts a command; tokens are painted with brushes from the palette given at construction, and no
 * state carries over from one line to the next.
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TalnoLor.ConstraintEngine;

/// <summary>
/// Syntax colours for XDC/SDC constraint files, line by line in Tcl's terms: a command's first word and
/// the first word inside brackets as keywords, <c>-options</c> as directives, comments, strings and numbers.
/// </summary>
internal sealed class ConstraintHighlighter : DocumentColorizingTransformer
{
    private readonly HdlHighlightPalette _palette;

    internal ConstraintHighlighter(HdlHighlightPalette palette) => _palette = palette;

    protected override void ColorizeLine(DocumentLine line)
    {
        var document = CurrentDocument;
        if (document == null || line.Length == 0)
        {
            return;
        }
        string text = document.GetText(line.Offset, line.Length);
        // True at the line's start and after ';' or '[', so the next word counts as a command name
        // and a '#' there opens a comment.
        bool commandStart = true;
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '#' && commandStart)
            {
                Paint(line, start, text.Length, _palette.Comment);
                return;
            }
            if (c is ';' or '[')
            {
                commandStart = true;
                i++;
                continue;
            }
            // A string runs to the next quote not preceded by a backslash; an unclosed string is
            // painted to the line's end.
            if (c == '"')
            {
                i++;
                while (i < text.Length && !(text[i] == '"' && text[i - 1] != '\\')) i++;
                if (i < text.Length) i++;
                Paint(line, start, i, _palette.String);
                commandStart = false;
                continue;
            }
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not (';' or '[' or ']' or '"' or '{' or '}')) i++;
            // Reached on ']', '{' or '}', which no earlier branch consumes; stepping past it keeps
            // the loop from stalling.
            if (i == start)
            {
                i++;
                continue;
            }
            string word = text.Substring(start, i - start);
            if (commandStart)
                Paint(line, start, i, _palette.Keyword);
            else if (word[0] == '-' && word.Length > 1 && char.IsLetter(word[1]))
                Paint(line, start, i, _palette.Preprocessor);
            else if (double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                Paint(line, start, i, _palette.Number);
            // Any word ends command position, including words left unpainted such as plain
            // identifiers.
            commandStart = false;
        }
    }

    /// <summary>
    /// Converts line-relative offsets to document offsets for ChangeLinePart.
    /// </summary>
    private void Paint(DocumentLine line, int start, int end, SolidColorBrush brush) =>
        ChangeLinePart(line.Offset + start, line.Offset + end, element => element.TextRunProperties.SetForegroundBrush(brush));
}

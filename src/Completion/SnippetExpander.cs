namespace TalnoLor.Completion
{
    using System;
    using System.Text;

    /// <summary>
    /// The caret position and text of one fully-expanded snippet.
    /// </summary>
    internal readonly record struct SnippetExpansion(string Text, int CaretOffset);

    /// <summary>
    /// Expands a snippet template into concrete text for insertion, without any knowledge of the editor control.
    /// <para>
    /// A template is authored conceptually: multi-line, one logical indent level per tab, LF line endings, with a
    /// <see cref="CaretMarker"/> marking where the caret lands. This expander re-bases that content onto the line
    /// the snippet is inserted on: every line after the first gets the insertion line's own indentation, and a tab
    /// stands for one "unit" of indent.
    /// </para>
    /// <para>
    /// Pure-function class on purpose: the expansion logic is unit-testable without a WPF control.
    /// </para>
    /// </summary>
    internal static class SnippetExpander
    {
        /// <summary>The marker that gets replaced by the caret.</summary>
        internal const string CaretMarker = "$0";

        /// <summary>
        /// Expands <paramref name="template"/> for insertion on a line whose own leading whitespace is
        /// <paramref name="lineIndent"/>.
        /// </summary>
        /// <param name="template">Authored template text: LF line endings, tabs as one indent unit each.</param>
        /// <param name="lineIndent">
        /// The leading whitespace of the line the caret is being inserted on, verbatim — spaces and tabs exactly as
        /// they appear.
        /// </param>
        /// <param name="indentUnit">What one tab in the template expands to, in the document's own indent style.</param>
        /// <param name="newline">The document's own line ending (its dominant newline).</param>
        public static SnippetExpansion Expand(string template, string lineIndent, string indentUnit, string newline)
        {
            // Only the template is mandatory. The other arguments fall back to defaults below
            // instead of throwing.
            ArgumentNullException.ThrowIfNull(template);
            // A null line indent means continuation lines start at column 0 plus their template
            // indent.
            lineIndent ??= "";
            // An empty newline falls back to LF, the template's own line ending.
            newline = string.IsNullOrEmpty(newline) ? "\n" : newline;
            // An empty indent unit falls back to four spaces per template tab.
            if (string.IsNullOrEmpty(indentUnit)) indentUnit = "    ";

            var sb = new StringBuilder(template.Length + 32);
            int caretOffset = -1;

            // Only '\n' splits lines, so a CR in the template would be copied as text. A trailing
            // LF produces a last line that is just newline plus line indent.
            string[] lines = template.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // The first line continues the insertion line, which already carries its
                // indentation, so it gets no prefix.
                if (i > 0)
                {
                    sb.Append(newline);
                    sb.Append(lineIndent);
                }

                string line = lines[i];

                // Re-base the template's own leading indent: count how many leading tabs this line carries, and
                // write that many units instead of copying them literally.
                int tabs = 0;
                while (tabs < line.Length && line[tabs] == '\t') tabs++;
                // Only leading tabs are re-based; tabs inside the line are copied. Example: indent
                // "  ", unit four spaces and "\t\tx" give "  " plus 8 spaces plus "x".
                for (int t = 0; t < tabs; t++) sb.Append(indentUnit);

                string rest = line.Substring(tabs);
                int markerAt = rest.IndexOf(CaretMarker, StringComparison.Ordinal);
                if (markerAt >= 0 && caretOffset < 0)
                {
                    sb.Append(rest, 0, markerAt);
                    // The offset counts the expanded text, after newline substitution and
                    // indentation, not the template.
                    caretOffset = sb.Length;
                    sb.Append(rest, markerAt + CaretMarker.Length, rest.Length - markerAt - CaretMarker.Length);
                }
                else
                {
                    // Only the first marker places the caret; any further markers are kept as plain text.
                    sb.Append(rest);
                }
            }

            string text = sb.ToString();
            // With no marker the caret lands at the end of the expanded text.
            return new SnippetExpansion(text, caretOffset >= 0 ? caretOffset : text.Length);
        }

        /// <summary>
        /// Returns <c>true</c> when <paramref name="template"/> contains the caret marker.
        /// </summary>
        public static bool HasCaretMarker(string template)
        {
            // A null template has no marker, so this returns false instead of throwing.
            return template is not null && template.Contains(CaretMarker, StringComparison.Ordinal);
        }
    }
}

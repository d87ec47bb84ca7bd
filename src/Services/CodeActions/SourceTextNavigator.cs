using System;
using System.Collections.Generic;

namespace TalnoLor.CodeActions
{
    /// <summary>
    /// Reads positions of a source file by (1-indexed line, 1-indexed column) and splits a line at a
    /// column — without knowing anything about the HDL, which makes this independently testable.
    ///
    /// STATES: OffsetOfLineStart/OffsetOf return -1 rather than clamping, so an operation cannot
    /// silently trim against the wrong line and then report success. What to do with -1 is
    /// decided by the caller.
    ///
    /// UNITS: absolute character offsets into the same string AvalonEdit holds — line endings count
    /// as-is (CRLF is two characters). Columns are character columns, never display tab widths.
    /// </summary>
    internal sealed class SourceTextNavigator
    {
        private readonly string _text;
        private readonly int[] _lineStarts;

        public SourceTextNavigator(string text)
        {
            // Null is read as empty text, which still has one line.
            _text = text ?? "";

            var starts = new List<int> { 0 };
            for (int i = 0; i < _text.Length; i++)
            {
                if (_text[i] == '\n')
                {
                    // A trailing newline adds a start equal to _text.Length, so "a\n" has two
                    // lines, the last one empty.
                    starts.Add(i + 1);
                }
                else if (_text[i] == '\r')
                {
                    // A bare CR opens a new line here; a CRLF is counted once, at its '\n'.
                    if (i + 1 >= _text.Length || _text[i + 1] != '\n') starts.Add(i + 1);
                }
            }
            _lineStarts = starts.ToArray();
        }

        public string Text => _text;

        /// <summary>Total number of lines, counting a final line with no trailing newline.</summary>
        public int LineCount => _lineStarts.Length;

        /// <summary>Absolute offset of the first character of <paramref name="line"/>, or -1 if out of range.</summary>
        public int OffsetOfLineStart(int line)
        {
            // Lines are 1-indexed; 0 and negative values are out of range.
            if (line < 1 || line > _lineStarts.Length) return -1;
            return _lineStarts[line - 1];
        }

        /// <summary>
        /// Absolute offset for (line, column). Column counts characters from 1 on that line; a column
        /// one past the last character is valid (the end-of-line position). Returns -1 when either
        /// coordinate does not name a real position, so callers can refuse rather than guess.
        /// </summary>
        public int OffsetOf(int line, int column)
        {
            int lineStart = OffsetOfLineStart(line);
            if (lineStart < 0 || column < 1) return -1;

            // Example: for line "ab\r\n" at offset 0, column 3 gives 2, the end-of-line position.
            // Column 4 gives 3, which lies inside the CRLF, so the result is -1.
            int offset = lineStart + (column - 1);
            // Must not run past the line's own content into its line ending or the next line.
            if (offset > _text.Length || offset > EndOfLineOffset(line)) return -1;
            return offset;
        }

        /// <summary>
        /// Absolute offset of the end of <paramref name="line"/>'s text, i.e. where its line ending
        /// begins — or the end of the file for the final line. Returns -1 if the line is out of range.
        /// </summary>
        public int EndOfLineOffset(int line)
        {
            int start = OffsetOfLineStart(line);
            if (start < 0) return -1;

            // The final line has no next start, so the end of the file is used.
            int nextStart = line < _lineStarts.Length ? _lineStarts[line] : _text.Length;
            // The next line's start offset covers its terminator; walk back past CR/LF on this line.
            int end = nextStart;
            while (end > start && (_text[end - 1] == '\n' || _text[end - 1] == '\r')) end--;
            return end;
        }

        /// <summary>The text of <paramref name="line"/> excluding its line ending.</summary>
        public string LineText(int line)
        {
            int start = OffsetOfLineStart(line);
            // An out-of-range line yields "", the same as an empty line.
            if (start < 0) return "";
            return _text.Substring(start, EndOfLineOffset(line) - start);
        }

        /// <summary>The leading whitespace of <paramref name="line"/> (spaces and tabs only).</summary>
        public string IndentOf(int line)
        {
            string text = LineText(line);
            int i = 0;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
            return text.Substring(0, i);
        }

        /// <summary>
        /// The line ending that terminates <paramref name="line"/>, machine-exact — never "\n"
        /// assumed. "" for a final line with no trailing newline.
        /// </summary>
        public string NewlineAfter(int line)
        {
            int end = EndOfLineOffset(line);
            // An end equal to the text length means the line runs to the end of the file with no
            // terminator.
            if (end < 0 || end >= _text.Length) return "";
            if (_text[end] == '\r')
            {
                // A CR not followed by LF is returned as a bare "\r".
                return end + 1 < _text.Length && _text[end + 1] == '\n' ? "\r\n" : "\r";
            }
            return _text[end] == '\n' ? "\n" : "";
        }

        /// <summary>
        /// The newline the file mostly uses — "\r\n" on a tie — or the platform newline when the
        /// file has none.
        /// </summary>
        public string DominantNewline()
        {
            int crlfCount = 0;
            int lfCount = 0;
            for (int i = 0; i < _text.Length; i++)
            {
                // Only LF is counted. Bare CR endings count toward neither total, so a file using
                // only CR gets the platform newline.
                if (_text[i] != '\n') continue;
                if (i > 0 && _text[i - 1] == '\r') crlfCount++;
                else lfCount++;
            }

            if (crlfCount == 0 && lfCount == 0) return Environment.NewLine;
            return crlfCount < lfCount ? "\n" : "\r\n";
        }

        /// <summary>
        /// The span covering whole lines <paramref name="firstLine"/> through
        /// <paramref name="lastLine"/>, including the last line's own line ending. (-1, 0) when the
        /// lines do not name a real span.
        /// </summary>
        public (int, int) WholeLineSpan(int firstLine, int lastLine)
        {
            int start = OffsetOfLineStart(firstLine);
            int end = EndOfLineOffset(lastLine) + NewlineAfter(lastLine).Length;
            if (start >= 0 && end >= start) return (start, end - start);
            return (-1, 0);
        }

        /// <summary>True when the text at <paramref name="offset"/> is exactly <paramref name="expected"/>.</summary>
        public bool TextAtEquals(int offset, string expected)
        {
            // A null expected or a negative offset gives false. The comparison is ordinal, so case
            // and culture never count.
            return offset >= 0
                && expected != null
                && offset + expected.Length <= _text.Length
                && string.CompareOrdinal(_text, offset, expected, 0, expected.Length) == 0;
        }
    }
}

using System;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor
{
    internal static class DiagnosticNavigationCalculator
    {
        internal readonly record struct ResolvedCaret(
            int Offset, int Line, int Column, bool WasClamped);

        internal readonly record struct ResolvedSpan(
            int Offset, int Line, int Column, int Length,
            bool WasClamped, bool SpanWasTruncated)
        {
            public bool HasSpan => Length > 0;
        }

        /// <summary>
        /// Line and column are 1-based; a column of zero or less places the caret at the start of
        /// the line and is not reported as clamped.
        /// </summary>
        internal static ResolvedCaret Resolve(TextDocument document, int requestedLine,
                                               int requestedColumn)
        {
            // Held at 1 or more so the clamp range stays valid.
            int lineCount = Math.Max(1, document.LineCount);
            int actualLine = Math.Clamp(requestedLine, 1, lineCount);
            DocumentLine docLine = document.GetLineByNumber(actualLine);

            int actualColumn;
            int offset;

            if (requestedColumn > 0)
            {
                // The column can land just past the last character but never inside the line
                // delimiter: for "abc" at offset 10 (EndOffset 13), column 7 gives offset 13 and
                // column 4, flagged as clamped.
                offset = Math.Min(docLine.Offset + requestedColumn - 1, docLine.EndOffset);
                actualColumn = offset - docLine.Offset + 1;
            }
            else
            {
                actualColumn = 1;
                offset = docLine.Offset;
            }

            bool wasClamped = actualLine != requestedLine ||
                              (requestedColumn > 0 && actualColumn != requestedColumn);

            return new ResolvedCaret(offset, actualLine, actualColumn, wasClamped);
        }

        /// <summary>
        /// An explicit end line and column take precedence over a length; with neither, the span is
        /// empty.
        /// </summary>
        internal static ResolvedSpan ResolveSpan(TextDocument document, int requestedLine,
                                                  int requestedColumn,
                                                  int? requestedEndLine, int? requestedEndColumn,
                                                  int? requestedLength)
        {
            var start = Resolve(document, requestedLine, requestedColumn);
            // Without a start column only a caret at line start is resolved, never a span.
            if (requestedColumn <= 0)
                return new ResolvedSpan(start.Offset, start.Line, start.Column, 0,
                                         start.WasClamped, false);

            int? endOffset = null;
            bool truncated = false;

            if (requestedEndLine is > 0 && requestedEndColumn is > 0)
            {
                var end = Resolve(document, requestedEndLine.Value, requestedEndColumn.Value);
                endOffset = end.Offset;
                // A clamped end position marks the span as truncated.
                truncated = end.WasClamped;
            }
            else if (requestedLength is > 0)
            {
                // Length-based spans stop at the end of the start line: start 11, length 5 and
                // line end 13 give end 13, truncated.
                int lineEnd = document.GetLineByNumber(start.Line).EndOffset;
                int requestedEnd = start.Offset + requestedLength.Value;
                endOffset = Math.Min(requestedEnd, lineEnd);
                truncated = endOffset != requestedEnd;
            }

            // A missing end, or one at or before the start, yields an empty span that keeps the
            // caret.
            if (endOffset is not > 0 || endOffset <= start.Offset)
                return new ResolvedSpan(start.Offset, start.Line, start.Column, 0,
                                         start.WasClamped, truncated);

            // Capping at TextLength keeps the range inside the document.
            int length = Math.Min(endOffset.Value, document.TextLength) - start.Offset;
            if (length <= 0)
                return new ResolvedSpan(start.Offset, start.Line, start.Column, 0,
                                         start.WasClamped, true);

            return new ResolvedSpan(start.Offset, start.Line, start.Column, length,
                                     start.WasClamped, truncated);
        }
    }
}

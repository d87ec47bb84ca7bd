using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor
{
    /// <summary>
    /// The document version and text a set of diagnostics was computed against, so their
    /// positions can be carried forward to the current version after edits.
    /// </summary>
    internal sealed class DiagnosticBaseline
    {
        private readonly string? _text;
        private int[]? _lineStarts;

        private DiagnosticBaseline(ITextSourceVersion? version, string? text)
        {
            Version = version;
            _text = text;
        }

        /// <summary>A baseline with no known version: positions cannot be carried.</summary>
        public static DiagnosticBaseline Unknown { get; } = new(null, null);

        public ITextSourceVersion? Version { get; }

        public bool HasText => _text is not null;

        /// <summary>
        /// The text is taken from the snapshot, so later edits to the document do not change it.
        /// </summary>
        public static DiagnosticBaseline Of(ITextSourceVersion? version, ITextSource? snapshot)
            => new(version, snapshot?.Text);

        /// <summary>The document's version and text as they are now.</summary>
        public static DiagnosticBaseline Current(TextDocument document)
            => Of(document.Version, document.CreateSnapshot());

        /// <summary>Offset in the baseline text where 1-based <paramref name="line"/> starts, or -1.</summary>
        public int LineStartOffset(int line)
        {
            if (_text is null || line <= 0) return -1;
            // Line starts are computed once, on the first call.
            _lineStarts ??= ComputeLineStarts(_text);
            return line <= _lineStarts.Length ? _lineStarts[line - 1] : -1;
        }

        private static int[] ComputeLineStarts(string text)
        {
            // Text that ends with a break gets a final empty line starting at the text length.
            var starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n') starts.Add(i + 1);
                else if (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')) starts.Add(i + 1);
            }

            return starts.ToArray();
        }
    }
}

/*
 * Formats source locations and label/value pairs into rows that the inspector shows, copies and
 * exposes to accessibility tools. InspectorRow's factory methods set each row's kind and value
 * state, and LinkTo takes both its shown value and its copy text from an InspectorSourceLink.
 * Sections group rows under a header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalnoLor.Inspector
{
    /// <summary>要素行（Link）が指すソース位置。列は1始まりの文字列・行も1始まり。</summary>
    internal sealed record InspectorSourceLink(string FilePath, int Line, int Column, bool IsCrossFile)
    {
        /// <summary>
        /// A link with an empty path or a line of zero or less cannot be opened.
        /// </summary>
        public bool IsNavigable => FilePath.Length > 0 && Line > 0;

        public string DisplayText
        {
            get
            {
                string position = Column > 0
                    ? string.Create(CultureInfo.InvariantCulture, $"Line {Line}, Col {Column}")
                    : string.Create(CultureInfo.InvariantCulture, $"Line {Line}");
                return IsCrossFile && FileName.Length > 0 ? FileName + ", " + position : position;
            }
        }

        /// <summary>
        /// Uses the full path, as in "src/a.cs:12:5", and leaves out the column when it is zero or
        /// less.
        /// </summary>
        public string CopyText => Column > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{FilePath}:{Line}:{Column}")
            : string.Create(CultureInfo.InvariantCulture, $"{FilePath}:{Line}");

        public string FileName
        {
            get
            {
                if (FilePath.Length == 0) return "";
                // If GetFileName throws ArgumentException, the raw path is used instead.
                try { return Path.GetFileName(FilePath); }
                catch (ArgumentException) { return FilePath; }
            }
        }

        /// <summary>
        /// Reads "current file" when the path is empty, and leaves out the column.
        /// </summary>
        public string AccessibleName =>
            string.Create(CultureInfo.InvariantCulture, $"Source location, {(FileName.Length > 0 ? FileName : "current file")}, line {Line}");
    }

    /// <summary>Inspector表示と同じ行モデルから派生する安全なUI Automationテキスト。</summary>
    internal sealed record InspectorAccessibleSection(string Header, IReadOnlyList<string> Rows);

    /// <summary>1行。AccessibleNameはLabel + Valueの純粋派生。</summary>
    internal sealed record InspectorRow(
        string Label,
        string Value,
        InspectorRowKind RowKind,
        InspectorValueState ValueState,
        string? CopyText,
        InspectorSourceLink? Link)
    {
        /// <summary>
        /// When no copy text is given, the shown value is copied.
        /// </summary>
        public static InspectorRow Known(string label, string value, string? copyText = null)
            => new(label, value, InspectorRowKind.Value, InspectorValueState.Known, copyText ?? value, null);

        /// <summary>
        /// Unresolved rows carry no copy text, so CanCopy is false for them.
        /// </summary>
        public static InspectorRow Unresolved(string label, string value, InspectorValueState state)
            => new(label, value, InspectorRowKind.Value, state, null, null);

        public static InspectorRow Notice(string text)
            => new("", text, InspectorRowKind.Notice, InspectorValueState.NotApplicable, null, null);

        public static InspectorRow Warning(string text)
            => new("", text, InspectorRowKind.Warning, InspectorValueState.NotApplicable, null, null);

        public static InspectorRow LinkTo(string label, InspectorSourceLink link)
            => new(label, link.DisplayText, InspectorRowKind.Link, InspectorValueState.Known, link.CopyText, link);

        public bool CanCopy => CopyText is { Length: > 0 };

        /// <summary>
        /// Notice and warning rows have an empty label, so only their text is read.
        /// </summary>
        public string AccessibleName => Label.Length == 0 ? Value : $"{Label}, {Value}";
    }

    /// <summary>見出し配下に行を持つセクション。</summary>
    internal sealed record InspectorSection(string Header, IReadOnlyList<InspectorRow> Rows);
}

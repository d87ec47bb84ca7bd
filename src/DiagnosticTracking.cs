using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor
{
    /// <summary>
    /// Keeps one document's shown diagnostics on their text while the user edits: each position is
    /// recorded against the baseline the check ran on and carried to the document's current version
    /// when asked for.
    /// </summary>
    internal sealed class DiagnosticTracking
    {
        private readonly TextDocument _document;
        private List<Tracked> _tracked = new();
        private bool _attached;
        private bool _layoutDirty;

        public DiagnosticTracking(TextDocument document)
        {
            _document = document;
            _document.Changed += OnDocumentChanged;
            _attached = true;
        }

        /// <summary>Shows <paramref name="diagnostics"/>, positioned in the text of <paramref name="baseline"/>.</summary>
        public void Publish(IReadOnlyList<HdlSyntaxError> diagnostics, DiagnosticBaseline baseline)
        {
            // Positions are carried only when the baseline has text and a version of this same
            // document. Otherwise each diagnostic keeps its reported line.
            bool carried = baseline.Version is { } version && baseline.HasText
                           && version.BelongsToSameDocumentAs(_document.Version);
            var tracked = new List<Tracked>(diagnostics.Count);
            foreach (HdlSyntaxError diagnostic in diagnostics)
            {
                // The offset is the baseline line start plus the 1-based column, clamped at the
                // line start. For example, line start 120 and column 5 give 124. A line missing
                // from the baseline gives an entry with no position.
                int lineStart = carried ? baseline.LineStartOffset(diagnostic.Line) : -1;
                tracked.Add(lineStart < 0
                    ? new Tracked(diagnostic, -1, null)
                    : new Tracked(diagnostic, lineStart + Math.Max(diagnostic.Column - 1, 0), baseline.Version));
            }

            _tracked = tracked;
            _layoutDirty = true;
        }

        /// <summary>
        /// The diagnostic's line in the current text. False when the diagnostic is not tracked; when it
        /// is, <paramref name="valid"/> says whether the line still stands in the document.
        /// </summary>
        public bool TryGetCurrentLine(HdlSyntaxError diagnostic, out int line, out bool valid)
        {
            line = diagnostic.Line;
            valid = false;
            // Matched by reference, so an equal diagnostic from another run is not found.
            Tracked? entry = _tracked.Find(t => ReferenceEquals(t.Diagnostic, diagnostic));
            if (entry is null) return false;

            // With no position, the reported line is used unchanged. It is valid only if the
            // document still has that line.
            if (entry.Version is null)
            {
                valid = line >= 1 && line <= _document.LineCount;
                return true;
            }

            int current;
            try
            {
                // AfterInsertion keeps the marker behind any text typed exactly at its offset.
                current = entry.Version.MoveOffsetTo(_document.Version, entry.Offset, AnchorMovementType.AfterInsertion);
            }
            catch (ArgumentException)
            {
                // When the versions cannot be related, the entry stays tracked but its line is
                // reported as not valid.
                return true;
            }

            // Keeps GetLocation away from an offset outside the current text. The line is then
            // reported as not valid.
            if (current < 0 || current > _document.TextLength) return true;
            line = _document.GetLocation(current).Line;
            valid = true;
            return true;
        }

        /// <summary>The shown diagnostics that pass <paramref name="include"/>, at their current lines.</summary>
        public IEnumerable<(int Line, HdlSyntaxError Diagnostic)> CurrentMarkers(Func<HdlSyntaxError, bool> include)
        {
            // Runs lazily. The copy fixes the set when enumeration starts, and an entry that is no
            // longer tracked by the time it is reached is skipped.
            foreach (Tracked entry in _tracked.ToArray())
            {
                if (include(entry.Diagnostic) && TryGetCurrentLine(entry.Diagnostic, out int line, out bool valid) && valid)
                    yield return (line, entry.Diagnostic);
            }
        }

        public IEnumerable<HdlSyntaxError> DiagnosticsOnLine(int line)
        {
            foreach ((int current, HdlSyntaxError diagnostic) in CurrentMarkers(_ => true))
            {
                if (current == line) yield return diagnostic;
            }
        }

        /// <summary>True once after the shown set or the text changed since the last call.</summary>
        public bool ConsumeLayoutDirty()
        {
            bool dirty = _layoutDirty;
            _layoutDirty = false;
            return dirty;
        }

        public void Clear()
        {
            _tracked = new List<Tracked>();
            _layoutDirty = true;
        }

        /// <summary>Stops following the document and forgets the shown diagnostics.</summary>
        public void Detach()
        {
            // Detach may be called more than once, but the handler is removed only once.
            if (_attached)
            {
                _document.Changed -= OnDocumentChanged;
                _attached = false;
            }

            Clear();
        }

        /// <summary>
        /// Any edit marks the layout dirty, even one that moves no marker.
        /// </summary>
        private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e) => _layoutDirty = true;

        /// <summary>
        /// An Offset of -1 with a null Version means the entry has no tracked position.
        /// </summary>
        private sealed record Tracked(HdlSyntaxError Diagnostic, int Offset, ITextSourceVersion? Version);
    }
}

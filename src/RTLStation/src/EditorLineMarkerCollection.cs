using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor
{
    /// <summary>The line markers (bookmarks) of one editor tab; while attached to its document they follow edits.</summary>
    internal sealed class EditorLineMarkerCollection
    {
        private readonly List<EditorLineMarker> _markers = new();
        private TextDocument? _document;

        /// <summary>Raised when a marker is added or removed, or the set is re-anchored.</summary>
        public event Action? Changed;

        public IReadOnlyList<EditorLineMarker> Markers => _markers;

        /// <summary>Anchors every marker to the start of its line in <paramref name="document"/>, clamping lines past the end.</summary>
        public void AttachToDocument(TextDocument document)
        {
            DetachFromDocument();
            _document = document;
            var seen = new HashSet<int>();
            _markers.RemoveAll(m =>
            {
                m.Attach(document);
                return !seen.Add(m.Line);
            });
            _markers.Sort((a, b) => a.Line.CompareTo(b.Line));
            Changed?.Invoke();
        }

        /// <summary>Fixes each marker at the line it has reached and stops following the document.</summary>
        public void DetachFromDocument()
        {
            foreach (EditorLineMarker marker in _markers) marker.Detach();
            _document = null;
        }

        /// <summary>Removes the marker on <paramref name="line"/>, or adds one; true when one was added.</summary>
        public bool Toggle(int line)
        {
            EditorLineMarker? existing = _markers.FirstOrDefault(m => m.CurrentLine == line);
            if (existing is not null)
            {
                _markers.Remove(existing);
                Changed?.Invoke();
                return false;
            }

            var marker = new EditorLineMarker(line);
            if (_document is not null) marker.Attach(_document);
            _markers.Add(marker);
            _markers.Sort((a, b) => a.CurrentLine.CompareTo(b.CurrentLine));
            Changed?.Invoke();
            return true;
        }

        /// <summary>Adds the markers restored from the saved settings (lines already relocated).</summary>
        public void SeedRestoredMarkers(IEnumerable<int> lines)
        {
            foreach (int line in lines)
            {
                if (_markers.Any(m => m.CurrentLine == line)) continue;
                var marker = new EditorLineMarker(line);
                if (_document is not null) marker.Attach(_document);
                _markers.Add(marker);
            }
            _markers.Sort((a, b) => a.CurrentLine.CompareTo(b.CurrentLine));
            Changed?.Invoke();
        }

        public void Clear()
        {
            if (_markers.Count == 0) return;
            _markers.Clear();
            Changed?.Invoke();
        }
    }

    /// <summary>One line marker: the line it was placed or last fixed at, and the line it has moved to since.</summary>
    internal sealed class EditorLineMarker
    {
        private TextDocument? _document;
        private ITextSourceVersion? _version;
        private int _offset;

        public EditorLineMarker(int line) => Line = line;

        /// <summary>The line when the marker was last anchored or fixed.</summary>
        public int Line { get; private set; }

        /// <summary>The line the marker's anchor is on now.</summary>
        public int CurrentLine
        {
            get
            {
                if (_document is null || _version is null) return Line;
                int offset = _version.MoveOffsetTo(_document.Version, _offset, AnchorMovementType.AfterInsertion);
                return _document.GetLineByOffset(Math.Clamp(offset, 0, _document.TextLength)).LineNumber;
            }
        }

        internal void Attach(TextDocument document)
        {
            Line = Math.Clamp(Line, 1, document.LineCount);
            _document = document;
            _version = document.Version;
            _offset = document.GetLineByNumber(Line).Offset;
        }

        internal void Detach()
        {
            Line = CurrentLine;
            _document = null;
            _version = null;
        }
    }
}

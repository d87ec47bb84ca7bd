namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// The Binary Inspector's selection: an anchor byte and a caret byte, both inclusive.
    /// <para>
    /// Pure - no UI, clipboard or file access.
    /// </para>
    /// </summary>
    internal readonly record struct HexSelection(long Anchor, long Caret, bool IsEmpty)
    {
        /// <summary>The deselected state: nothing selected, <see cref="Length"/> 0.</summary>
        public static readonly HexSelection None = new(0, 0, IsEmpty: true);

        /// <summary>A one-byte selection with the caret at <paramref name="offset"/>.</summary>
        public static HexSelection At(long offset) => new(offset, offset, IsEmpty: false);

        /// <summary>The selection's first byte - <see cref="Anchor"/> or <see cref="Caret"/>, whichever is lower.</summary>
        public long Start => Math.Min(this.Anchor, this.Caret);

        /// <summary>The selection's last byte, inclusive.</summary>
        public long End => Math.Max(this.Anchor, this.Caret);

        /// <summary>Bytes in the range - 0 while <see cref="IsEmpty"/>, otherwise <c>End - Start + 1</c>.</summary>
        public long Length => this.IsEmpty ? 0 : this.End - this.Start + 1;

        /// <summary>Whether <paramref name="offset"/> falls inside the range.</summary>
        public bool Contains(long offset) => !this.IsEmpty && offset >= this.Start && offset <= this.End;

        /// <summary>A single click: both edges move, the range collapses to one byte.</summary>
        public HexSelection CollapseTo(long offset) => At(offset);

        /// <summary>
        /// A caret move: <paramref name="offset"/> becomes the caret and the anchor stays. On an empty selection the
        /// result is the one byte at <paramref name="offset"/>.
        /// </summary>
        public HexSelection ExtendTo(long offset) => this.IsEmpty ? At(offset) : this with { Caret = offset };

        /// <summary>
        /// Keeps the range inside a document of <paramref name="length"/> bytes: edges past the end pull to the last
        /// byte and an empty document deselects.
        /// </summary>
        public HexSelection Clamp(long length)
        {
            if (this.IsEmpty)
                return this;
            if (length <= 0)
                return None;

            long last = length - 1;
            return new HexSelection(Math.Clamp(this.Anchor, 0, last), Math.Clamp(this.Caret, 0, last), IsEmpty: false);
        }
    }
}

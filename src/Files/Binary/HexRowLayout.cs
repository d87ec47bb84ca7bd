using System.Globalization;
using System.Text;

namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// One row of the Binary Inspector's table: the offset, hex and text columns, in reading order.
    /// </summary>
    internal readonly record struct HexRowText(string Offset, string Hex, string Text);

    /// <summary>
    /// The geometry of the classic hex-viewer table: an offsets column, the hex pairs and the decoded text.
    /// <para>
    /// Offsets are zero-padded upper-case hex, at least eight digits and wider for files past 0xFFFFFFFF bytes.
    /// </para>
    /// </summary>
    internal readonly record struct HexRowLayout(int BytesPerRow, int OffsetDigits)
    {
        /// <summary>The per-row widths the layout supports.</summary>
        public static readonly IReadOnlyList<int> SupportedBytesPerRow = [8, 16, 32];

        /// <summary>Blank columns between the offsets and the hex, and between the hex and the text.</summary>
        public const int ColumnGap = 2;

        /// <summary>The usual bytes per row.</summary>
        public const int DefaultBytesPerRow = 16;

        /// <summary>Whether <paramref name="bytesPerRow"/> is one of <see cref="SupportedBytesPerRow"/>.</summary>
        public static bool IsSupported(int bytesPerRow) => SupportedBytesPerRow.Contains(bytesPerRow);

        /// <summary>The layout for a file of <paramref name="length"/> bytes laid out <paramref name="bytesPerRow"/> wide.</summary>
        public static HexRowLayout For(int bytesPerRow, long length) =>
            IsSupported(bytesPerRow)
                ? new HexRowLayout(bytesPerRow, OffsetDigitsFor(length))
                : throw new ArgumentOutOfRangeException(nameof(bytesPerRow));

        /// <summary>The hex digits the offsets column needs - at least eight.</summary>
        public static int OffsetDigitsFor(long length)
        {
            // Hex digits of the last byte's offset; length 0 and 1 both count as one digit.
            ulong lastByte = (ulong)(length <= 1 ? 0 : length - 1);
            int digits = 1;
            while ((lastByte >>= 4) != 0)
                digits++;
            return Math.Max(8, digits);
        }

        /// <summary>The number of rows (0 for an empty file).</summary>
        public static long RowCount(long length, int bytesPerRow) => length <= 0 ? 0 : (length - 1) / bytesPerRow + 1;
        public long RowCountFor(long length) => RowCount(length, this.BytesPerRow);

        /// <summary>The offset a row starts at.</summary>
        public long RowOffset(long row) => row * this.BytesPerRow;

        /// <summary>The row an offset is on.</summary>
        public long RowOf(long offset) => offset / this.BytesPerRow;

        /// <summary>Zero-based column of the hex column's left edge.</summary>
        public int HexStartColumn => this.OffsetDigits + ColumnGap;

        /// <summary>Zero-based column of byte <paramref name="index"/>'s hex pair (two digits plus a separator).</summary>
        public int HexColumnOf(int index) => this.HexStartColumn + index * 3;

        /// <summary>Zero-based column of the text column's left edge.</summary>
        public int TextStartColumn => this.HexStartColumn + (this.BytesPerRow * 3 - 1) + ColumnGap;

        /// <summary>One byte per text cell; total row width.</summary>
        public int TotalColumns => this.TextStartColumn + this.BytesPerRow;

        /// <summary>
        /// Maps a column to a byte index: the byte whose hex pair or text cell it lands on, null elsewhere.
        /// </summary>
        public int? HitTest(double column)
        {
            if (column >= this.HexStartColumn && column < this.HexStartColumn + this.BytesPerRow * 3)
                return (int)((column - this.HexStartColumn) / 3);
            if (column >= this.TextStartColumn && column < this.TextStartColumn + this.BytesPerRow)
                return (int)(column - this.TextStartColumn);
            return null;
        }

        /// <summary>The table's column header line.</summary>
        public string HeaderText()
        {
            var sb = new StringBuilder(this.TotalColumns);
            sb.Append("Offset".PadRight(this.HexStartColumn));
            for (int index = 0; index < this.BytesPerRow; index++)
            {
                sb.Append(index.ToString("X2", CultureInfo.InvariantCulture));
                if (index < this.BytesPerRow - 1)
                    sb.Append(' ');
            }
            sb.Append(' ', ColumnGap).Append("Decoded Text");
            return sb.ToString();
        }

        /// <summary>Formats one row's offsets cell - zero-padded upper-case hex at this width.</summary>
        public string FormatOffset(long offset)
            => offset.ToString("X" + this.OffsetDigits, CultureInfo.InvariantCulture);

        /// <summary>The three cells of the row starting at <paramref name="offset"/>: its offset, its bytes as space-separated hex pairs, and their decoded text.</summary>
        public HexRowText FormatRow(long offset, ReadOnlySpan<byte> bytes, HexTextDecoding decoding)
        {
            var hex = new StringBuilder(bytes.Length * 3);
            var text = new StringBuilder(bytes.Length);
            for (int index = 0; index < bytes.Length; index++)
            {
                if (index > 0)
                    hex.Append(' ');
                hex.Append(bytes[index].ToString("X2", CultureInfo.InvariantCulture));
                text.Append(HexByteDecoder.Decode(bytes[index], decoding));
            }
            return new HexRowText(this.FormatOffset(offset), hex.ToString(), text.ToString());
        }
    }
}

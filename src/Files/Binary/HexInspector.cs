using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Unicode;

namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// Builds the Binary Inspector decoder values for a byte window. Pure - no UI, clipboard or file access.
    /// </summary>
    internal static class HexInspector
    {
        /// <summary>The largest window the decoders see.</summary>
        public const int MaxInspectedBytes = 64;

        /// <summary>Hex preview cap: 16 bytes, then "...".</summary>
        public const int HexPreviewBytes = 16;

        /// <summary>Binary preview cap: 4 bytes, then "...".</summary>
        public const int BinaryPreviewBytes = 4;

        /// <summary>
        /// Decodes the window (at most <see cref="MaxInspectedBytes"/> bytes) of a selection of
        /// <paramref name="selectionLength"/> bytes: hex and binary previews, the first byte, 16-, 32- and 64-bit
        /// integers in both byte orders (null when the window is shorter), ASCII and UTF-8 text.
        /// </summary>
        public static HexInspectionResult Inspect(ReadOnlySpan<byte> bytes, long selectionLength)
        {
            ReadOnlySpan<byte> window = bytes.Length > MaxInspectedBytes ? bytes[..MaxInspectedBytes] : bytes;
            HexEndianValues none = null!;
            return new HexInspectionResult(
                Preview(window, HexPreviewBytes, selectionLength, b => b.ToString("X2", CultureInfo.InvariantCulture), " "),
                Preview(window, BinaryPreviewBytes, selectionLength, b => Convert.ToString(b, 2).PadLeft(8, '0'), " "),
                window.IsEmpty ? "" : FormatUnsigned(window[0], 2) + ", signed " + ((sbyte)window[0]).ToString(CultureInfo.InvariantCulture),
                window.Length >= 2 ? Unsigned(BinaryPrimitives.ReadUInt16LittleEndian(window), BinaryPrimitives.ReadUInt16BigEndian(window), 4) : none,
                window.Length >= 2 ? Signed(BinaryPrimitives.ReadInt16LittleEndian(window), BinaryPrimitives.ReadInt16BigEndian(window)) : none,
                window.Length >= 4 ? Unsigned(BinaryPrimitives.ReadUInt32LittleEndian(window), BinaryPrimitives.ReadUInt32BigEndian(window), 8) : none,
                window.Length >= 4 ? Signed(BinaryPrimitives.ReadInt32LittleEndian(window), BinaryPrimitives.ReadInt32BigEndian(window)) : none,
                window.Length >= 8 ? Unsigned(BinaryPrimitives.ReadUInt64LittleEndian(window), BinaryPrimitives.ReadUInt64BigEndian(window), 16) : none,
                window.Length >= 8 ? Signed(BinaryPrimitives.ReadInt64LittleEndian(window), BinaryPrimitives.ReadInt64BigEndian(window)) : none,
                DecodeAscii(window, selectionLength),
                DecodeUtf8(window, selectionLength));
        }

        private static HexEndianValues Unsigned(ulong le, ulong be, int digits)
            => new(FormatUnsigned(le, digits), FormatUnsigned(be, digits));

        private static HexEndianValues Signed(long le, long be)
            => new(le.ToString(CultureInfo.InvariantCulture), be.ToString(CultureInfo.InvariantCulture));

        /// <summary>Decimal followed by zero-padded hex, e.g. "240 (0xF0)".</summary>
        private static string FormatUnsigned(ulong value, int digits)
            => value.ToString(CultureInfo.InvariantCulture)
                + " (0x" + value.ToString("X" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + ")";

        private static string Preview(ReadOnlySpan<byte> bytes, int maxBytes, long selectionLength, Func<byte, string> format, string separator)
        {
            int count = Math.Min(bytes.Length, maxBytes);
            var sb = new StringBuilder();
            for (int index = 0; index < count; index++)
            {
                if (index > 0)
                    sb.Append(separator);
                sb.Append(format(bytes[index]));
            }
            if (selectionLength > count)
                sb.Append(" ...");
            return sb.ToString();
        }

        private static string DecodeAscii(ReadOnlySpan<byte> bytes, long selectionLength)
        {
            var sb = new StringBuilder(bytes.Length + 4);
            foreach (byte value in bytes)
                sb.Append(HexByteDecoder.Decode(value));
            if (selectionLength > bytes.Length)
                sb.Append(" ...");
            return sb.ToString();
        }

        /// <summary>
        /// Decodes the window as UTF-8: control characters show as '.', invalid data as "Invalid UTF-8". When the
        /// selection runs past the window, a sequence cut off at the window's end is held back rather than judged
        /// invalid, and " ..." is appended.
        /// </summary>
        public static string DecodeUtf8(ReadOnlySpan<byte> bytes, long selectionLength)
        {
            if (bytes.IsEmpty)
                return "";
            bool truncated = selectionLength > bytes.Length;
            var chars = new char[bytes.Length];
            OperationStatus status = Utf8.ToUtf16(bytes, chars.AsSpan(), out _, out int written, replaceInvalidSequences: false, isFinalBlock: !truncated);
            if (status == OperationStatus.InvalidData)
                return "Invalid UTF-8";

            var sb = new StringBuilder(written + 4);
            for (int i = 0; i < written; i++)
            {
                char c = chars[i];
                if (c < ' ' || c == '\x7F')
                    sb.Append('.');
                else
                    sb.Append(c);
            }
            if (truncated)
                sb.Append(" ...");
            return sb.ToString();
        }
    }
}

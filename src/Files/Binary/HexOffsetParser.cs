using System.Globalization;

namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// Turns a Go-to offset box's text into a byte offset. Pure - no UI, clipboard or file access.
    /// <para>
    /// Accepts plain hex digits, a "0x" prefix or an "h" suffix. Offsets outside the file are refused rather than
    /// clamped.
    /// </para>
    /// </summary>
    internal static class HexOffsetParser
    {
        /// <summary>
        /// Parses <paramref name="input"/> into an offset in [0, <paramref name="fileLength"/>). On failure
        /// <paramref name="error"/> is the exact sentence the panel wants to say, and the offset is 0.
        /// </summary>
        public static bool TryParse(string input, long fileLength, out long offset, out string error)
        {
            offset = 0;
            string text = (input ?? "").Trim();
            if (text.Length == 0)
            {
                error = "Enter a hexadecimal offset.";
                return false;
            }
            if (fileLength <= 0)
            {
                error = "The file is empty - there is no offset to go to.";
                return false;
            }

            string hex = text;
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex[2..];
            else if (hex.EndsWith('h') || hex.EndsWith('H'))
                hex = hex[..^1];
            if (hex.Length == 0 || !hex.All(Uri.IsHexDigit))
            {
                error = $"'{text}' is not a hexadecimal offset.";
                return false;
            }

            // A run wider than 16 digits (and anything else unparsable) is far past any byte offset.
            if (!ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong value)
                || value > (ulong)long.MaxValue)
            {
                error = $"'{text}' is past the end of the file.";
                return false;
            }

            if ((long)value >= fileLength)
            {
                // The offsets column's width, so the message matches the table.
                int digits = HexRowLayout.OffsetDigitsFor(fileLength);
                error = $"Offset 0x{value.ToString("X" + digits, CultureInfo.InvariantCulture)} is past the end "
                      + $"(last byte 0x{(fileLength - 1).ToString("X" + digits, CultureInfo.InvariantCulture)}).";
                return false;
            }

            offset = (long)value;
            error = "";
            return true;
        }
    }
}

namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// Turns a copied byte range into clipboard text. Pure - no UI, clipboard or file access.
    /// </summary>
    internal static class HexCopyFormatter
    {
        /// <summary>The most bytes one copy takes.</summary>
        public const int MaxCopyBytes = 1048576;

        /// <summary>
        /// The clipboard text for the bytes (at most <see cref="MaxCopyBytes"/>): hex pairs separated by spaces,
        /// sixteen to a line; the hex digits run together; or the bytes decoded as printable ASCII.
        /// </summary>
        public static string Format(ReadOnlySpan<byte> bytes, HexCopyFormat format)
        {
            if (bytes.Length > MaxCopyBytes)
                bytes = bytes[..MaxCopyBytes];
            var text = new System.Text.StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                switch (format)
                {
                    case HexCopyFormat.Hexadecimal:
                        if (i > 0) text.Append(i % 16 == 0 ? System.Environment.NewLine : " ");
                        text.Append(bytes[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case HexCopyFormat.CompactBytes:
                        text.Append(bytes[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    default:
                        text.Append(HexByteDecoder.Decode(bytes[i]));
                        break;
                }
            }
            return text.ToString();
        }

        /// <summary>The wording a message uses for <paramref name="format"/>.</summary>
        public static string Describe(HexCopyFormat format) => format switch
        {
            HexCopyFormat.Hexadecimal => "hexadecimal",
            HexCopyFormat.CompactBytes => "compact bytes",
            _ => "decoded text",
        };
    }
}

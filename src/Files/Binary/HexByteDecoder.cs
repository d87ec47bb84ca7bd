namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// Decodes one byte for the decoded-text panel of the Binary Inspector.
    /// <para>
    /// Printable ASCII (0x20-0x7E) is shown as its character; everything else - controls and bytes past 0x7E - gets the
    /// placeholder.
    /// </para>
    /// </summary>
    internal static class HexByteDecoder
    {
        /// <summary>Stands in for every byte the decoder declares unsupported.</summary>
        public const char Placeholder = '.';

        /// <summary>Decodes one byte to its panel cell, <see cref="Placeholder"/> past the supported set.</summary>
        public static char Decode(byte value, HexTextDecoding decoding = HexTextDecoding.Ascii)
            => value is >= 0x20 and <= 0x7E ? (char)value : Placeholder;
    }
}

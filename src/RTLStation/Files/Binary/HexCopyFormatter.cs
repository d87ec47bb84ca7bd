namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// Turns a copied byte range into clipboard text (issue #112). Pure - no UI, clipboard or file access.
    /// </summary>
    internal static class HexCopyFormatter
    {
        /// <summary>The most bytes one copy takes.</summary>
        public const int MaxCopyBytes = 1048576;

        /// <summary>The wording a message uses for <paramref name="format"/>.</summary>
        public static string Describe(HexCopyFormat format) => format switch
        {
            HexCopyFormat.Hexadecimal => "hexadecimal",
            HexCopyFormat.CompactBytes => "compact bytes",
            _ => "decoded text",
        };
    }
}

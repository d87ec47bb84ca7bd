/*
 * Turns the search box's text into a byte array in one pass. Text mode maps each printable ASCII
 * character to its code. Hex mode splits on spaces, tabs, commas, semicolons and line breaks, and
 * reads each token as pairs of hex digits after an optional 0x. Any failure returns false with a
 * message for the user and leaves pattern empty.
 */
using System.Globalization;

namespace TalnoLor.Files.Binary;

/// <summary>Parses the hex viewer's search box into the bytes to find: hex digits ("DE AD", "0xDEAD", "de,ad") or ASCII text.</summary>
internal static class HexSearchPattern
{
    /// <summary>The longest pattern accepted.</summary>
    public const int MaxPatternBytes = 4096;

    public static bool TryParse(string? text, HexSearchMode mode, out byte[] pattern, out string error)
    {
        pattern = Array.Empty<byte>();
        error = "";
        // In hex mode whitespace-only input counts as empty because splitting it yields no bytes;
        // in text mode spaces are searchable characters.
        if (string.IsNullOrEmpty(text) || (mode == HexSearchMode.Hex && string.IsNullOrWhiteSpace(text)))
        {
            error = mode == HexSearchMode.Hex ? "Enter the bytes to find as hex, e.g. DE AD BE EF." : "Enter the text to find.";
            return false;
        }

        var bytes = new List<byte>();
        if (mode == HexSearchMode.Text)
        {
            foreach (char c in text)
            {
                // Only 0x20 through 0x7E pass, so each character is one byte equal to its code;
                // tabs and non-ASCII letters are refused.
                if (c is < ' ' or > '~')
                {
                    error = $"Text search matches printable ASCII only; '{c}' is not.";
                    return false;
                }
                bytes.Add((byte)c);
            }
        }
        else
        {
            foreach (string raw in text.Split(new[] { ' ', '\t', ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "0xDEAD" becomes "DEAD", giving 0xDE then 0xAD. A bare "0x" leaves an empty
                // token, and an odd-length token such as "ABC" is refused just below.
                string token = raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? raw[2..] : raw;
                if (token.Length == 0 || token.Length % 2 != 0)
                {
                    error = $"'{raw}' is not a whole number of bytes: use two hex digits per byte.";
                    return false;
                }
                for (int i = 0; i < token.Length; i += 2)
                {
                    if (!byte.TryParse(token.AsSpan(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte value))
                    {
                        error = $"'{raw}' is not hexadecimal.";
                        return false;
                    }
                    bytes.Add(value);
                }
            }
        }

        // The limit is checked only after the whole input has parsed.
        if (bytes.Count > MaxPatternBytes)
        {
            error = $"The pattern is longer than {MaxPatternBytes:N0} bytes.";
            return false;
        }
        pattern = bytes.ToArray();
        return true;
    }
}

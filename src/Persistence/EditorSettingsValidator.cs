/*
 * Parses #RRGGBB or #AARRGGBB text into a WPF Color, treating six digits as fully opaque;
 * ParseColorOrDefault falls back to a given default and then to black when the text cannot be
 * parsed.
 */
using System.Globalization;
using System.Windows.Media;

namespace TalnoLor;

/// <summary>Reads the editor's stored colours (#RRGGBB or #AARRGGBB), falling back to the default for a damaged value.</summary>
internal static class EditorSettingsValidator
{
    public static bool TryParseColor(string? hex, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        string text = hex.Trim().TrimStart('#');
        if (text.Length is not (6 or 8) || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
            return false;
        // With eight digits the top byte is alpha, e.g. "80112233" gives A=0x80; six digits fit in
        // the low 24 bits, so alpha is forced to 0xFF.
        byte a = text.Length == 8 ? (byte)(value >> 24) : (byte)0xFF;
        color = Color.FromArgb(a, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    public static Color ParseColorOrDefault(string? hex, string defaultHex) =>
        TryParseColor(hex, out var color) ? color
        : TryParseColor(defaultHex, out var fallback) ? fallback
        : Colors.Black;
}

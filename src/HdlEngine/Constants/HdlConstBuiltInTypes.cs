/*
 * Maps a built-in type keyword to its bit width and signedness; unknown names, null and empty
 * input give null from both methods.
 */
namespace TalnoLor.HdlEngine.Constants;

/// <summary>Width and signedness of the built-in integer and scalar types (IEEE 1800 6.11).</summary>
internal static class HdlConstBuiltInTypes
{
    public static int? WidthOf(string? typeName) => Normalize(typeName) switch
    {
        "bit" or "logic" or "reg" or "wire" => 1,
        "byte" => 8,
        "shortint" => 16,
        "int" or "integer" => 32,
        "longint" or "time" => 64,
        _ => null,
    };

    public static bool? IsSigned(string? typeName) => Normalize(typeName) switch
    {
        "byte" or "shortint" or "int" or "integer" or "longint" => true,
        "bit" or "logic" or "reg" or "wire" or "time" => false,
        _ => null,
    };

    /// <summary>
    /// Only surrounding whitespace is trimmed and matching stays case-sensitive, so "Int" is
    /// unknown.
    /// </summary>
    private static string Normalize(string? typeName) => (typeName ?? "").Trim();
}

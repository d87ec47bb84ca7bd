/*
 * Declares lexer-level severities, the Verilog or SystemVerilog mode switch and the HDLL
 * diagnostic ID strings.
 */
namespace TalnoLor.HdlEngine.Lexer;

/// <summary>
/// Unlike SemanticSeverity, this type has a third level, Info; Error is the zero value.
/// </summary>
internal enum DiagnosticSeverity
{
    Error,
    Warning,
    Info,
}

/// <summary>
/// Verilog is the zero value, so an unset mode means Verilog.
/// </summary>
internal enum HdlLanguageMode
{
    Verilog,
    SystemVerilog,
}

/// <summary>Stable diagnostic IDs owned by the lexer.</summary>
internal static class LexerDiagnosticId
{
    /// <summary>
    /// Numbering runs contiguously from HDLL0001 to HDLL0020, so the next free ID is HDLL0021; the
    /// IDs are strings and stay the same when constants are reordered.
    /// </summary>
    public const string InvalidCharacter = "HDLL0001";
    public const string UnterminatedBlockComment = "HDLL0002";
    public const string UnterminatedString = "HDLL0003";
    public const string NestedBlockComment = "HDLL0004";
    public const string InvalidBasedNumberSyntax = "HDLL0005";
    public const string BasedNumberBaseWhitespace = "HDLL0006";
    public const string BasedNumberSignAfterBase = "HDLL0007";
    public const string NumberIllegalDigitForBase = "HDLL0008";
    public const string DecimalXzqMisuse = "HDLL0009";
    public const string NumberLeadingUnderscore = "HDLL0010";
    public const string MalformedRealLiteral = "HDLL0011";
    public const string StringNewlineMustBeEscaped = "HDLL0012";
    public const string InvalidStringEscapeSequence = "HDLL0013";
    public const string InvalidSimpleIdentifier = "HDLL0014";
    public const string EscapedIdentifierUnterminated = "HDLL0015";
    public const string SystemTaskDollarWhitespace = "HDLL0016";
    public const string UnterminatedTripleQuotedString = "HDLL0017";
    public const string NumberZeroSize = "HDLL0018";
    public const string InvalidTimeLiteralUnit = "HDLL0019";
    public const string BasedNumberValueWhitespace = "HDLL0020";
}

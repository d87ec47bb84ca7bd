/*
 * Holds the identifier strings the preprocessor attaches to its diagnostics, one constant per
 * reported problem, covering directives, macros, includes, translate regions, encoding, file size
 * and expansion or output budgets.
 */
namespace TalnoLor.HdlEngine.Preprocessor;

internal static class HdlPreprocessorDiagnosticId
{
    /// <summary>
    /// Every value is a distinct HDLX code, so a new constant must take an unused number rather
    /// than reuse one.
    /// </summary>
    public const string InvalidCompilerDirective = "HDLX0001";
    public const string InvalidDefaultNettype = "HDLX0002";
    public const string InvalidMacroDefine = "HDLX0003";
    public const string UnbalancedConditional = "HDLX0004";
    public const string InvalidInclude = "HDLX0005";
    public const string InvalidTimescale = "HDLX0006";
    public const string UndefinedMacroUsage = "HDLX0007";
    public const string MacroRedefinition = "HDLX0008";
    public const string IncludeFileNotFound = "HDLX0009";
    public const string IncludeCycle = "HDLX0010";
    public const string RecursiveMacroExpansion = "HDLX0011";
    public const string MacroArgumentCountMismatch = "HDLX0012";
    public const string MalformedMacroInvocation = "HDLX0013";
    public const string InvalidTokenPaste = "HDLX0014";
    public const string UnterminatedTranslateOff = "HDLX0015";
    public const string TranslateOnWithoutTranslateOff = "HDLX0016";
    public const string NestedTranslateOff = "HDLX0017";
    public const string SourceEncodingError = "HDLX0018";
    public const string UnsupportedCompilerDirective = "HDLX0019";
    public const string MacroExpansionBudgetExceeded = "HDLX0020";
    public const string SourceFileTooLarge = "HDLX0021";
    public const string IncludeOutsideAllowedRoots = "HDLX0022";
    /// <summary>
    /// This constant is declared ahead of HDLX0023. Member order has no effect on const values, so
    /// each code stays exactly as written.
    /// </summary>
    public const string UnterminatedProtectedRegion = "HDLX0024";
    public const string IncludeOutputBudgetExceeded = "HDLX0023";
}

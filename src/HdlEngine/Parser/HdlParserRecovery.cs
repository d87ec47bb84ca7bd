using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Why a balanced-delimiter scan stopped.
/// </summary>
internal enum HdlBalancedScanStatus
{
    /// <summary>A balanced closing delimiter was found.</summary>
    Completed,

    /// <summary>Scanning reached end-of-file while waiting for the closing delimiter.</summary>
    MissingClosingDelimiter,

    /// <summary>A closing delimiter appeared with no matching opening delimiter.</summary>
    UnexpectedClosingDelimiter,

    /// <summary>Scanning stopped at an earlier semicolon, closing keyword, or directive for this context.</summary>
    ReachedContextBoundary,

    /// <summary>Scanning reached the end of the token stream before finding a boundary.</summary>
    ReachedEndOfFile,

    /// <summary>Scanning stopped at the maximum token count.</summary>
    LimitReached
}

/// <summary>Provenance of a parser diagnostic.</summary>
internal enum HdlDiagnosticOrigin
{
    /// <summary>
    /// Emitted directly by a parser rule that owns this syntax construct; for
    /// example, a missing statement terminator is owned by the statement parser
    /// that scanned to that token. This is the default for the many parser-rule
    /// diagnostics that do not classify recovery provenance explicitly.
    /// </summary>
    Direct,

    /// <summary>
    /// Emitted by a recovery scan after an earlier direct parser or structural
    /// diagnostic established the boundary. Editor output suppresses these when
    /// a second direct diagnostic starts on the same source line, leaving one
    /// visible "primary" diagnostic and hiding the repair cascade.
    /// </summary>
    Recovery,

    /// <summary>
    /// Reserved for related notes that should travel with a primary diagnostic
    /// even under the same-line cascade rule. The constant is defined so callers
    /// do not invent provenance labels ad hoc.
    /// </summary>
    Secondary,
}

/// <summary>Category of a SystemVerilog construct keyword.</summary>
internal enum HdlSvConstructCategory
{
    /// <summary>
    /// DesignUnit is the first member and therefore the default, so a keyword whose category was
    /// never set reads as a design-unit word.
    /// </summary>
    DesignUnit,

    TypeWord,

    ProceduralBlockWord,

    StatementWord,

    ImportExport,

    MemberWord,
}

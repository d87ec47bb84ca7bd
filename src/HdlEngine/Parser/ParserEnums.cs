/*
 * Enumerations the parser uses to label diagnostics, port directions, procedural block forms,
 * randomize call forms, error-recovery stopping points, specify path kinds and time scope kinds;
 * they hold no logic.
 */
namespace TalnoLor.HdlEngine.Parser;

internal enum ParseSeverity
{
    Error,
    Warning,
}

/// <summary>
/// Unknown is the zero member, so an unset PortDirection reads Unknown, not Input.
/// </summary>
internal enum PortDirection
{
    Unknown,
    Input,
    Output,
    Inout,
}

internal enum ProceduralBlockKind
{
    Always,
    AlwaysFf,
    AlwaysComb,
    AlwaysLatch,
    Initial,
    Final,
}

internal enum RandomizeCallForm
{
    ObjectMethod,
    StdScope,
    Bare,
}

internal enum RecoveryBoundary
{
    Semicolon,
    DeclarationBoundary,
    ModuleItemBoundary,
    StatementBoundary,
    ClosingDelimiter,
    EndKeyword,
    CompilationUnitBoundary,
    ConstructBoundary,
}

internal enum SpecifyPathKind
{
    Parallel,
    Full,
}

internal enum TimeScopeKind
{
    TimeUnit,
    TimePrecision,
}

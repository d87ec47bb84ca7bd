using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Syntactic context an expression is parsed in.
/// </summary>
internal enum HdlExpressionParseContext
{
    Normal,
    Constant,
    Parameter,
    Range,
    Lhs,
    Rhs,
    Condition,
    PortConnection,
    Constraint,
    Coverage,
    CoverpointOption,
    BinsRange
}

/// <summary>
/// Members follow the SystemVerilog precedence table from the tightest binding, Postfix, to the
/// loosest, Assignment. Equality, CaseEquality and WildcardEquality share one level in the
/// standard.
/// </summary>
internal enum HdlOperatorCategory
{
    Postfix,
    Unary,
    Power,
    Multiplicative,
    Additive,
    Shift,
    Relational,
    Equality,
    CaseEquality,
    WildcardEquality,
    BitwiseAnd,
    BitwiseXor,
    BitwiseOr,
    LogicalAnd,
    LogicalOr,
    Conditional,
    Assignment
}

internal enum HdlOperatorAssociativity
{
    Left,
    Right,
    NonAssociative
}

internal enum AssignmentPatternKeyKind
{
    Positional,
    Member,
    Index,
    Type,
    Default
}

internal enum CoverageBinArrayKind
{
    None,
    Unsized,
    Sized,
}

internal enum CoverageBinKind
{
    Bins,
    IgnoreBins,
    IllegalBins,
}

/// <summary>
/// These match the coverage transition repetitions [*n], [-&gt;n] and [=n].
/// </summary>
internal enum CoverageRepetitionKind
{
    Consecutive,
    GoTo,
    NonConsecutive,
}

internal enum DistWeightKind
{
    None,
    PerValue,
    Divided,
}

/// <summary>
/// Join waits for all forked processes, JoinAny for the first to finish, and JoinNone for none.
/// </summary>
internal enum ForkJoinKind
{
    Join,
    JoinAny,
    JoinNone
}

/// <summary>
/// Determines how an unrecognized token is treated during declaration parsing.
/// </summary>
internal enum HdlBodyContext
{
    /// <summary>A module body — rejects foreign declaration keywords.</summary>
    ModuleBody,
    /// <summary>A generate block body.</summary>
    GenerateBody,
    /// <summary>An interface body — additionally accepts modport (and gated clocking) items.</summary>
    InterfaceBody,
    /// <summary>A package body — prevents nested module instantiation ambiguity.</summary>
    PackageBody,
    /// <summary>A checker body.</summary>
    CheckerBody,
    /// <summary>A procedural block body — used to scan initial and always blocks.</summary>
    ProceduralBlock,
}

internal enum HdlBodyItemCategory
{
    Empty,
    NullItem,
    TypedDeclaration,
    AssignmentMissingKeyword,
    Instantiation,
    LabeledAssertion,
    UnsupportedConstruct, // end, join, or a deferred SystemVerilog procedural word
    UnrecognizedIdentifierConstruct
}

/// <summary>
/// One body-parsing routine can fill any container that exposes these lists, whatever kind of body
/// it holds.
/// </summary>
internal interface IHdlBodyItemTarget
{
    List<PortDeclarationSyntax> Ports { get; }
    List<DeclarationSyntax> Declarations { get; }
    List<AssignmentSyntax> Assignments { get; }
    List<ProceduralBlockSyntax> ProceduralBlocks { get; }
    List<ModuleInstantiationSyntax> Instantiations { get; }
    /// <summary>
    /// Each entry holds the raw expression text with its line and column, not parsed syntax.
    /// </summary>
    List<(string Text, int Line, int Column)> InstantiationPortExprs { get; }
    List<TaskOrFunctionSyntax> TasksAndFunctions { get; }
    List<TypedefDeclarationSyntax> Typedefs { get; }
    List<EnumDeclarationSyntax> Enums { get; }
    List<StructDeclarationSyntax> Structs { get; }
    List<ConcurrentAssertionSyntax> ConcurrentAssertions { get; }
    List<DefparamStatementSyntax> Defparams { get; }
}

/// <summary>
/// Classifies how an identifier matches the structural pattern of an instantiation.
/// </summary>
internal enum HdlInstantiationShape
{
    /// <summary>
    /// NotInstantiation is the default, so an identifier that has not been classified is never
    /// taken for an instance.
    /// </summary>
    NotInstantiation,
    DefiniteInstantiation,
    PossibleIncomplete,
    MalformedInstantiation,
    InsufficientTokens,
}

internal enum HdlInstantiationEntryReason
{
    PositiveShapeClassification,
    ExplicitGrammarPath,
    RecoveryPath,
    GenericFallback,
}

/*
 * Declares the unary and binary operators, failure reasons and three-valued truth used in constant
 * evaluation; members take values from zero in declaration order.
 */
namespace TalnoLor.HdlEngine.Constants;

internal enum HdlConstUnaryOp
{
    Plus,
    Minus,
    LogicalNot,
    BitwiseNot,
    ReductionAnd,
    ReductionNand,
    ReductionOr,
    ReductionNor,
    ReductionXor,
    ReductionXnor,
}

internal enum HdlConstBinaryOp
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulus,
    Power,
    ShiftLeft,
    ShiftRight,
    ArithShiftLeft,
    ArithShiftRight,
    BitwiseAnd,
    BitwiseOr,
    BitwiseXor,
    BitwiseXnor,
    LogicalAnd,
    LogicalOr,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Equal,
    NotEqual,
    CaseEqual,
    CaseNotEqual,
    WildcardEqual,
    WildcardNotEqual
}

/// <summary>
/// None is the zero value, so a default-initialised reason means no failure was recorded.
/// </summary>
internal enum HdlConstFailureReason
{
    None,
    InvalidConstant,
    UnresolvedSymbol,
    NonConstantSymbol,
    DivideByZero,
    ModulusByZero,
    AnalysisLimitExceeded,
    CircularDependency,
    UnsupportedConstruct,
    UnknownBitsWhereFullyKnownRequired,
    InvalidShift,
    InvalidReplication,
    Cancelled
}

/// <summary>Three-valued truth: a four-state value may be definitely true,
/// definitely false, or unknown.</summary>
internal enum Truth3
{
    /// <summary>
    /// True is the zero value, so default(Truth3) is True rather than Unknown.
    /// </summary>
    True,

    False,

    Unknown,
}

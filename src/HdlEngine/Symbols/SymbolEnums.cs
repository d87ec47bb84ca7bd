/*
 * Enumerations the symbol table uses to classify symbols and scopes, ports, class member
 * qualifiers and visibility, signedness, name resolution kinds and width conversion kinds.
 */
using System;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// Flags: each qualifier is a distinct bit, so several combine in one value. For example, Static |
/// Const is 65, and None is 0.
/// </summary>
[Flags]
internal enum HdlClassMemberQualifiers
{
    None = 0,
    Static = 1,
    Virtual = 2,
    Pure = 4,
    Extern = 8,
    Rand = 16,
    Randc = 32,
    Const = 64,
    Automatic = 128,
}

internal enum HdlMemberVisibility
{
    Public,
    Protected,
    Local,
}

/// <summary>
/// None is the zero member, so a symbol with no direction set reads None rather than Input.
/// </summary>
internal enum HdlPortDirection
{
    None,
    Input,
    Output,
    Inout,
}

internal enum HdlScopeKind
{
    File,
    Module,
    Package,
    Generate,
    Block,
    Function,
    Task,
    Interface,
    Class,
    Constraint,
    Covergroup,
    Checker,
    Program,
}

internal enum HdlSignedness
{
    Unknown,
    Signed,
    Unsigned,
}

/// <summary>
/// Values are implicit and follow declaration order (Module is 0, Unknown is 8), so inserting a
/// member renumbers every member after it.
/// </summary>
internal enum HdlSymbolKind
{
    Module,
    Port,
    Net,
    Variable,
    Parameter,
    LocalParam,
    Integer,
    Genvar,
    Unknown,
    Typedef,
    Enum,
    EnumLiteral,
    Struct,
    Task,
    Function,
    Package,
    Instance,
    Property,
    Sequence,
    Class,
    Checker,
    ClassProperty,
    ClassMethod,
    ClassParameter,
    Constraint,
    Covergroup,
    Coverpoint,
    Cross,
    CoverageBin,
    CovergroupFormal,
    Program,
    Clocking,
    Event,
    Macro,
}

internal enum HdlSymbolResolutionKind
{
    Local,
    Inherited,
    Imported,
    BaseClass,
}

internal enum HdlWidthConversionKind
{
    Unknown,
    Exact,
    ZeroExtension,
    SignExtensionSilent,
    SignExtensionIntoUnsigned,
    Truncation,
    SignedTruncation,
    SuppressedByHeadroom,
    SuppressedByCast,
}

internal enum SymbolSeverity
{
    Error,
    Warning,
}

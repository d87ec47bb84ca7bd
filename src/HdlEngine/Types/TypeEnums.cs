/*
 * Enumerations describing resolved HDL types: alias resolution outcome, compatibility results,
 * two-state or four-state value sets, type category and how well a width is known.
 */
namespace TalnoLor.HdlEngine.Types;

internal enum HdlAliasResolution
{
    Resolved,
    Unresolved,
    Cyclic,
}

internal enum HdlCompatibilityKind
{
    Compatible,
    SuppressedError,
    IncompatibleTypeCategory,
    IncompatibleEnum,
    IncompatibleClass,
}

internal enum HdlFourState
{
    NotApplicable,
    TwoState,
    FourState,
}

/// <summary>
/// Values follow declaration order, so Real, placed after Unresolved and Error, has the value 22.
/// </summary>
internal enum HdlTypeCategory
{
    Scalar,
    PackedVector,
    PackedArray,
    MultiDimPacked,
    FixedUnpackedArray,
    DynamicArray,
    AssociativeArray,
    Queue,
    Struct,
    Union,
    PackedUnion,
    Enum,
    Interface,
    VirtualInterface,
    Class,
    String,
    Chandle,
    Event,
    UserNet,
    Void,
    Unresolved,
    Error,
    Real,
}

internal enum HdlWidthKind
{
    Known,
    Symbolic,
    ParameterDependent,
    Unresolved,
    Invalid,
    NotApplicable,
}

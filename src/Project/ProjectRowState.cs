/*
 * Flags for one project row. Identity bits use bit positions 0 to 13, bits 14 and 15 are left
 * free, and modifier bits start at bit 16. This lets masks separate the two groups.
 */
using System;

namespace TalnoLor;

[Flags]
internal enum ProjectRowState
{
    None = 0,

    // Identity bits occupy only the low 14 positions.
    TopModule = 1 << 0,
    Missing = 1 << 1,
    Inactive = 1 << 2,
    TestFile = 1 << 3,
    SupportRoleFile = 1 << 4,
    LibraryOnly = 1 << 5,
    Unresolved = 1 << 6,
    Circular = 1 << 7,
    Disconnected = 1 << 8,
    UnresolvedReference = 1 << 9,
    IpComponent = 1 << 11,
    IpComponentReference = 1 << 12,
    Normal = 1 << 10,
    SupportedFile = 1 << 13,

    // Row-only modifiers above the identity bits.
    DuplicateDefinition = 1 << 16,
    Warning = 1 << 17,
    Error = 1 << 18,
    PinnedDefinition = 1 << 19,
    InsideIpComponent = 1 << 20,

    /// <summary>
    /// This mask covers bits 0 to 13 (value 16383), and AnyModifier covers bits 16 to 20. For
    /// TopModule | Warning (131073), masking with AnyIdentity leaves TopModule (1).
    /// </summary>
    AnyIdentity = TopModule | Missing | Inactive | TestFile | SupportRoleFile
        | LibraryOnly | Unresolved | Circular | Disconnected | UnresolvedReference
        | IpComponent | IpComponentReference | Normal | SupportedFile,
    AnyModifier = DuplicateDefinition | Warning | Error | PinnedDefinition | InsideIpComponent
}

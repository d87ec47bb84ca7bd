using System;

namespace TalnoLor;

/// <summary>
/// One visual state a project row can be in.
///
/// Presentation state lives beside the node, deliberately not on it: the
/// node is an analysis fact, while a state is a decision the panel makes
/// about how that fact should look.
/// </summary>
[Flags]
internal enum ProjectRowState
{
    /// <summary>
    /// HasFlag(None) is always true, so None must not be tested with HasFlag or placed in a
    /// precedence list.
    /// </summary>
    None = 0,

    // Identity - exactly one of these is the row's identity.
    TopModule = 1 << 0,
    Missing = 1 << 1,
    Unresolved = 1 << 2,
    Inactive = 1 << 3,
    Circular = 1 << 4,
    LibraryOnly = 1 << 5,
    Disconnected = 1 << 6,
    Normal = 1 << 8,

    // Severity - refines the identity without changing it. A missing file
    // is still a Missing row, it is an Error row.
    Warning = 1 << 10,
    /// <summary>
    /// Resolve adds at most one of Warning and Error, and Error takes precedence.
    /// </summary>
    Error = 1 << 11,

    // Additional facts that stand on their own: a module can be both the
    // active hierarchy's definition and a duplicate elsewhere, and an
    // instance reference is informational, not a problem.
    DuplicateDefinition = 1 << 12,
    PinnedDefinition = 1 << 13,
    UnresolvedReference = 1 << 14,
    IpComponent = 1 << 15,
    IpComponentReference = 1 << 16,
    // Lies inside an IP component in the hierarchy.
    InsideIpComponent = 1 << 17,
    TestFile = 1 << 18,
    SupportedFile = 1 << 19,
    SupportRoleFile = 1 << 21
}

/// <summary>
/// Severity of a row, in increasing order of concern.
/// </summary>
internal enum ProjectRowSeverity
{
    /// <summary>
    /// Declared so the numeric value rises with concern.
    /// </summary>
    Healthy,
    Informational,
    Warning,
    Error
}

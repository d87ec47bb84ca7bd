using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// A named typedef kept DISTINCT from its underlying type.
///
/// <para><c>typedef logic [7:0] byte_t; byte_t x;</c> must keep its identity: diagnostics
/// can depend on whether something is the alias or the underlying type, and
/// <c>typedef enum</c> vs <c>typedef struct</c> are not interchangeable. Conversely a
/// typedef that refers back to itself must NOT recurse forever.</para>
///
/// <para><see cref="Resolved"/> is set when the typedef is canonicalized, and the
/// resolution status is recorded so a failed or cyclic chain produces an error type
/// rather than a hang.</para>
/// </summary>
internal sealed record HdlTypeAlias
{
    /// <summary>The typedef name as written (not qualified-resolved by this layer).</summary>
    public required string Name { get; init; }

    /// <summary>Source position of the typedef, for AST-object attribution.</summary>
    public int Line { get; init; }
    /// <summary>
    /// Together with Line, this gives the typedef declaration's own position, not the position of
    /// any use of the alias.
    /// </summary>
    public int Column { get; init; }

    /// <summary>The text of what the alias names, e.g. <c>logic [7:0]</c>,
    /// <c>some_enum_t</c> or <c>::pkg::x_t</c>. Kept as text at this layer;
    /// <see cref="HdlTypeCanonicalizer.CanonicalizeTypedef"/> resolves it to a
    /// <see cref="HdlCanonicalType"/>.</summary>
    public required string ReferencedTypeText { get; init; }

    /// <summary>
    /// The fully resolved underlying type, or <c>null</c> while unresolved / after a
    /// fatal resolution error. Alias-ness is carried by <see cref="Name"/>.
    /// </summary>
    public HdlCanonicalType? Resolved { get; init; }

    /// <summary>
    /// Chain of alias names resolved so far to reach <see cref="Resolved"/>, in order.
    /// Used to detect a cyclic resolution order and to keep diagnostics pointing at the
    /// first alias.
    /// </summary>
    public IReadOnlyList<string> Chain { get; init; } = Array.Empty<string>();

    /// <summary>Resolution outcome for THIS alias. <see cref="HdlAliasResolution.Cyclic"/>
    /// and <see cref="HdlAliasResolution.Unresolved"/> always imply
    /// <see cref="Resolved"/> is <c>null</c> (an error type is produced instead).</summary>
    public HdlAliasResolution Resolution { get; init; } = HdlAliasResolution.Unresolved;

    /// <summary>Names in the dependency cycle, when <see cref="Resolution"/> is
    /// <see cref="HdlAliasResolution.Cyclic"/>; empty otherwise.</summary>
    public IReadOnlyList<string> CycleMembers { get; init; } = Array.Empty<string>();

    /// <summary>True when the chain resolved as a self/mutually-recursive typedef.
    /// Alias canonicalization checks this before trusting
    /// <see cref="Resolved"/> (SV 6.18, 6.22).</summary>
    public bool IsCyclic => Resolution == HdlAliasResolution.Cyclic;
}

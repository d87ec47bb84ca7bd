/*
 * Net strength kinds and the edge kind of a sensitivity-list entry.
 */
using System.Collections.Concurrent;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Grammar;

namespace TalnoLor.HdlEngine.Parser;

internal enum NetStrengthKind
{
    Charge,
    Drive,
    Unrecognized
}

/// <summary>
/// None is zero, so an unset entry has no edge.
/// </summary>
internal enum HdlSensitivityEdgeKind
{
    None,
    Posedge,
    Negedge,
}

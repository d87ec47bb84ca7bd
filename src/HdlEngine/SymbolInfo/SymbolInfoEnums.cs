/*
 * Enumerations for the outcome and certainty of symbol information queries: constant values,
 * driver evidence, elaboration availability, lookup outcome and overall state.
 */
namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// NotApplicable is the zero member, so an unset field reads NotApplicable rather than Known.
/// </summary>
internal enum HdlConstantValueState
{
    NotApplicable,
    Known,
    PartiallyUnknown,
    Unknown,
    Unresolved,
    NotStaticallyEvaluable,
    EvaluationFailed,
    Stale,
}

internal enum HdlDriverEvidenceState
{
    Complete,
    Incomplete,
    Unknown,
}

internal enum HdlElaborationState
{
    NotApplicable,
    Unavailable,
    Available,
    NotElaborated,
}

internal enum HdlSymbolInfoOutcome
{
    Resolved,
    Ambiguous,
    NotASymbol,
    Unresolved,
    Unavailable,
}

internal enum HdlSymbolInfoState
{
    NotApplicable,
    Known,
    PartiallyKnown,
    Unknown,
    Unresolved,
    Unavailable,
}

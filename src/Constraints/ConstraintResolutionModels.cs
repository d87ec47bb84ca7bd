namespace TalnoLor.Constraints;

/// <summary>Result of resolving a port referenced by a constraint.</summary>
internal enum ConstraintPortResolutionState
{
    Resolved,
    /// <summary>
    /// Bit-select and wildcard matches are resolved outcomes, kept apart from a plain Resolved.
    /// </summary>
    ResolvedBitSelect,
    ResolvedWildcard,
    NotFound,
    OutOfRange,
    NoTopModule,
    PortListIncomplete,
    AmbiguousTopModule,
    UnsupportedQuery
}

/// <summary>Result of resolving the top module that constraints apply to.</summary>
internal enum ConstraintTopModuleState
{
    Resolved,
    NotSelected,
    NotFound,
    Ambiguous,
    PortListIncomplete
}

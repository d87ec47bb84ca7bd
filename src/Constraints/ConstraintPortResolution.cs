using System;
using System.Collections.Generic;

namespace TalnoLor.Constraints;

/// <summary>What a constraint query resolved to against the top module's ports.</summary>
internal sealed record ConstraintPortResolution(
    ConstraintPortResolutionState State,
    ConstraintQueryName Query,
    IReadOnlyList<ConstraintPortMatch> Matches)
{
    /// <summary>A unique close port name for a literal query that found nothing.</summary>
    public string? NearMiss { get; init; }

    /// <summary>The decimal bit select the query carried, if any.</summary>
    public long? BitIndex { get; init; }

    /// <summary>The port's declared range (low, high) when a bit select was checked against it.</summary>
    public (long Low, long High)? Bounds { get; init; }

    /// <summary>True for a wildcard query.</summary>
    public bool IsPattern { get; init; }

    /// <summary>True when the result proves a defect: the complete port list has no such port, or the bit is outside it.</summary>
    public bool IsProvableDefect
        => State is ConstraintPortResolutionState.NotFound or ConstraintPortResolutionState.OutOfRange;

    public static ConstraintPortResolution Of(ConstraintPortResolutionState state, ConstraintQueryName query)
        => new(state, query, Array.Empty<ConstraintPortMatch>());
}

using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Shared by the semantic analyzers of one run so that one root cause (an unknown class, a
/// missing coverpoint, ...) is reported once instead of once per use.
/// </summary>
internal sealed class HdlCascadeSuppressionContext
{
    private readonly HashSet<string> _emittedRoots = new(StringComparer.Ordinal);

    /// <summary>True the first time a root-cause key is seen (report it); false afterwards (suppress it).</summary>
    public bool TryEmitRoot(string key) => _emittedRoots.Add(key);
}

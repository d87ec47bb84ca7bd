using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.ConstraintEngine;

namespace TalnoLor.Constraints;

/// <summary>One top-level port as read from the elaboration. Fields mirror
/// <see cref="NetlistObject"/> so a verdict built from a port looks the same as one that would be built from a
/// module instance placed on a canvas.</summary>
internal readonly record struct ConstraintTopPort(string Name, string Direction, string FilePath, int Line,
    int Column, long? Low, long? High)
{
    /// <summary>True when both ends of the port's range are known.</summary>
    public bool BoundsKnown => Low.HasValue && High.HasValue;
}

/// <summary>
/// One place a constraint file mentions a port: an <c>add_pin_location -port_name</c> assignment or a
/// <c>get_ports</c> reference.
/// <para>
/// <see cref="WrittenName"/> keeps whatever the file wrote, slot braces and all, because a diagnostic has to
/// point at the name the user can see. <see cref="BitIndex"/> is the recognised <c>[n]</c> suffix, kept as its
/// own field so a lookup can compare bit selects without re-parsing.
/// </para>
/// </summary>
internal sealed record ConstraintPortUsage(
    string PortName,
    string FilePath,
    string Command,
    string Summary,
    ConstraintSpan Span,
    string WrittenName = null,
    long? BitIndex = null,
    string PackagePin = null,
    string IoStandard = null)
{
    /// <summary>The name as the file wrote it when there is one, otherwise the stored port name.</summary>
    public string DisplayName => string.IsNullOrEmpty(WrittenName) ? PortName : WrittenName;

    /// <summary>True when the command carried a <c>PACKAGE_PIN</c> value, which is the Place and Route fact we
    /// actually check for against <c>get_ports</c>.</summary>
    public bool IsPinAssignment => !string.IsNullOrEmpty(PackagePin);
}

/// <summary>A constraint file that was read from disk, with its parsed content. The full text is taken from
/// <see cref="ConstraintDocument.SourceText"/>.</summary>
internal sealed record ConstraintFileEntry(string FilePath, ConstraintDocument Document);

/// <summary>
/// What the constraint panel knows about the current design: its top-level ports, the files layered over it,
/// and every place any of those files mentions an object.
/// <para>
/// Built once per pass by <see cref="ConstraintDesignIndexBuilder"/> and handed around as an immutable value.
/// Every lookup a rule makes comes through here, so the rules themselves need no design context at all.
/// </para>
/// </summary>
internal sealed class ConstraintDesignIndex
{
    /// <summary>What the elaboration knew about the top module. Anything other than Resolved means the port
    /// list is not a list of everything, which is what decides whether a name that is not there is actually
    /// missing.</summary>
    public ConstraintTopModuleState TopState { get; }

    /// <summary>The top-module identity the panel established.</summary>
    public string TopModuleName { get; }

    /// <summary>Top-level ports in declaration order.</summary>
    public IReadOnlyList<ConstraintTopPort> TopPorts { get; }

    /// <summary>Every skeleton file that parsed, oldest first.</summary>
    public IReadOnlyList<ConstraintFileEntry> Files { get; }

    /// <summary>
    /// Ordinal lookup. A duplicate name keeps the first declared port, and empty names are never
    /// keys.
    /// </summary>
    private readonly Dictionary<string, ConstraintTopPort> _byName;

    // Folded-name index for case descipancy. Built eagerly next to _byName - one map
    // entry per distinct port name. First port wins if two ports fold to the same string.
    private readonly Dictionary<string, string> _byFoldedName;

    private readonly Dictionary<string, List<ConstraintPortUsage>> _usages;

    private const int MaxNearMissEdits = 1;

    /// <summary>True only when the elaboration positively established the full top-port list, so rules that
    /// would say a port is missing are willing to say so. Otherwise a name that is not found leaves them
    /// silent, and they say that instead.</summary>
    public bool CanProvePortAbsence => TopState == ConstraintTopModuleState.Resolved;

    /// <summary>True when there is at least one file carrying elaborated constraints.</summary>
    public bool HasConstraintFiles => Files.Count > 0;

    /// <summary>
    /// The lists are kept as given, not copied, so callers must not change them after construction.
    /// </summary>
    public ConstraintDesignIndex(
        ConstraintTopModuleState topState,
        string topModuleName,
        IReadOnlyList<ConstraintTopPort> topPorts,
        IReadOnlyList<ConstraintFileEntry> files,
        IReadOnlyList<ConstraintPortUsage> usages)
    {
        TopState = topState;
        TopModuleName = topModuleName;
        TopPorts = topPorts;
        Files = files;

        _byName = new Dictionary<string, ConstraintTopPort>(StringComparer.Ordinal);
        foreach (var port in topPorts)
        {
            if (port.Name.Length > 0)
                _byName.TryAdd(port.Name, port);
        }

        // Case-insensitive keys mapped to the declared spelling. When several ports fold to the
        // same key, the first declared wins, so the case-fold step never reports ambiguity.
        _byFoldedName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var port in topPorts)
        {
            if (port.Name.Length > 0)
                _byFoldedName.TryAdd(port.Name, port.Name);
        }

        _usages = new Dictionary<string, List<ConstraintPortUsage>>(StringComparer.Ordinal);
        foreach (var usage in usages)
        {
            // Usages are grouped under their exact port name, and each group keeps the order the
            // caller supplied.
            if (!_usages.TryGetValue(usage.PortName, out var list))
            {
                _usages[usage.PortName] = list = new List<ConstraintPortUsage>();
            }
            list.Add(usage);
        }
    }

    /// <summary>Every place the constraint files mention the base name, in file order. Empty when nothing does.</summary>
    public IReadOnlyList<ConstraintPortUsage> UsagesFor(string portName)
        => _usages.TryGetValue(portName, out var list) ? list : new List<ConstraintPortUsage>();

    /// <summary>True when the files mention any port at all, which is how a rule can tell the difference
    /// between a flow that never constrains ports and one that simply does not constrain this one.</summary>
    public bool HasAnyUsage => _usages.Count > 0;

    /// <summary>The pin assignments among <paramref name="portName"/>'s usages, sorted by selected bit ascending
    /// and then by file position for equal bits, so a vector looks at bits in order no matter how the file
    /// happened to write the assignments.</summary>
    public IReadOnlyList<ConstraintPortUsage> PinnedUsagesFor(string portName)
    {
        if (!_usages.TryGetValue(portName, out var list))
            return Array.Empty<ConstraintPortUsage>();

        var pinned = list.Where(u => u.IsPinAssignment).ToList();
        // Zero or one pin assignment needs no sorting.
        if (pinned.Count <= 1)
            return pinned;

        // A missing BitIndex sorts as long.MinValue, so whole-port assignments come before any bit
        // select. OrderBy is stable, so equal keys keep their order, and line then column break
        // ties. For example, bits 3, none and 0 come out as none, 0, 3.
        return pinned.OrderBy(u => u.BitIndex ?? long.MinValue)
            .ThenBy(u => u.Span.Line)
            .ThenBy(u => u.Span.Column)
            .ToList();
    }

    /// <summary>The port a name refers to, or null. Ordinal by design: the longer elaboration is case
    /// sensitive, and "same name, different case" is worth a different message than "no such port".</summary>
    public ConstraintTopPort? FindPort(string name) => _byName.TryGetValue(name, out var port) ? port : null;

    /// <summary>
    /// Resolves a query written in a constraint file against the top-module port list, with nothing canvas-
    /// specific in it - everything a lookup can decide from is already on the index.
    /// </summary>
    /// <remarks>
    /// Literal queries compare ordinally; wildcard queries route through <see cref="ConstraintQueryMatcher"/>.
    /// A query that looks like <c>name[n]</c> where <c>name</c> is a declared port but <c>[n]</c> is out of
    /// its range reports <see cref="ConstraintPortResolutionState.OutOfBounds"/> with the name still bound
    /// to the port. A near-miss on a literal query surfaces through <see cref="ConstraintPortResolution.NearMiss"/>.
    /// </remarks>
    public ConstraintPortResolution Resolve(ConstraintQueryName query)
    {
        // ----- Early-returns based on the top-module's state -----
        // NotSelected: an unconfigured project. Caller hides every port-name verdict.
        // NotFound / Ambiguous: the designated top could not be resolved - any match
        // would propagate that bad resolution. PortListIncomplete: the elaboration
        // crashed mid-port-list; we cannot say a query has no match because we don't
        // have the full port list.
        ConstraintPortResolutionState? shortCircuit = TopState switch
        {
            ConstraintTopModuleState.NotSelected => ConstraintPortResolutionState.NoTopModule,
            ConstraintTopModuleState.NotFound => ConstraintPortResolutionState.NoTopModule,
            ConstraintTopModuleState.Ambiguous => ConstraintPortResolutionState.AmbiguousTopModule,
            ConstraintTopModuleState.PortListIncomplete => ConstraintPortResolutionState.PortListIncomplete,
            _ => null,
        };
        // No lookup runs unless the top module resolved. The state alone decides the verdict.
        if (shortCircuit is { } state)
            return ConstraintPortResolution.Of(state, query);

        // Empty query falls through as UnsupportedQuery; the matcher is the @-then-*-then-lone-? dispatcher.
        string text = query.Text;
        if (text.Length == 0)
            return ConstraintPortResolution.Of(ConstraintPortResolutionState.UnsupportedQuery, query);

        // The bit select is split off first, so the pattern and literal checks only see the base
        // name.
        var target = ConstraintQueryMatcher.SplitBitSelect(text);
        // Malformed - unterminated, empty, or not all digits - is UnsupportedQuery.
        if (target.HasUnparsableSelect)
            return ConstraintPortResolution.Of(ConstraintPortResolutionState.UnsupportedQuery, query);

        // The support check runs before the literal check, so a literal test never sees an
        // unsupported pattern.
        if (!ConstraintQueryMatcher.IsSupportedPattern(target.BaseName))
            return ConstraintPortResolution.Of(ConstraintPortResolutionState.UnsupportedQuery, query);

        if (!ConstraintQueryMatcher.IsLiteral(target.BaseName))
            return ResolveWildcard(query, target);

        return ResolveLiteral(query, target);
    }

    private ConstraintPortResolution ResolveLiteral(ConstraintQueryName query, ConstraintQueryTarget target)
    {
        if (!_byName.TryGetValue(target.BaseName, out var port))
        {
            // The near miss is looked up from the base name without its bit select, and the select
            // is carried along so the message can still show it.
            return ConstraintPortResolution.Of(ConstraintPortResolutionState.NotFound, query) with
            {
                NearMiss = FindNearMiss(target.BaseName),
                BitIndex = target.BitIndex,
            };
        }

        // The match keeps the query's bit index even when that index later proves out of range.
        var match = new ConstraintPortMatch(port.Name, port.Direction, port.FilePath, port.Line, port.Column, target.BitIndex);

        // Scalar port / no bit select - resolved on base-name match alone.
        if (target.BitIndex is not { } idx)
            return new ConstraintPortResolution(ConstraintPortResolutionState.Resolved, query, new[] { match });

        // Port without known bounds (e.g. parameterised width that didn't elaborate) - accept the bind with a note.
        if (!port.BoundsKnown)
        {
            // Resolved with the bit index but no Bounds, since there is nothing to check the index
            // against.
            return new ConstraintPortResolution(ConstraintPortResolutionState.Resolved, query, new[] { match })
            {
                BitIndex = idx,
            };
        }

        // Both bounds are inclusive. For example, with Low = 0 and High = 7, index 7 resolves and
        // index 8 gives OutOfRange. The port stays bound and Bounds is set in both cases.
        var bounds = (low: port.Low!.Value, high: port.High!.Value);
        bool inBounds = idx >= bounds.low && idx <= bounds.high;
        return new ConstraintPortResolution(
            inBounds ? ConstraintPortResolutionState.Resolved : ConstraintPortResolutionState.OutOfRange,
            query,
            new[] { match })
        {
            BitIndex = idx,
            Bounds = bounds,
        };
    }

    private ConstraintPortResolution ResolveWildcard(ConstraintQueryName query, ConstraintQueryTarget target)
    {
        // Cap kept low - real designs run a few hundred ports and a runaway [*] should not hand the panel a thousand rows.
        var matches = new List<ConstraintPortMatch>();
        foreach (var port in TopPorts)
        {
            if (ConstraintQueryMatcher.Matches(target.BaseName, port.Name))
            {
                matches.Add(new ConstraintPortMatch(port.Name, port.Direction, port.FilePath, port.Line, port.Column, target.BitIndex));
                // The scan stops at the cap, keeping the first ports in declaration order. Nothing
                // in the result records that it stopped early.
                if (matches.Count >= ConstraintQueryMatcher.MaxWildcardMatches) break;
            }
        }

        // IsPattern lets callers tell an unmatched pattern from a missing literal. Patterns never
        // get a near miss.
        if (matches.Count <= 0)
            return ConstraintPortResolution.Of(ConstraintPortResolutionState.NotFound, query) with { IsPattern = true };

        return new ConstraintPortResolution(ConstraintPortResolutionState.ResolvedWildcard, query, matches)
        {
            BitIndex = target.BitIndex,
            IsPattern = true,
        };
    }

    /// <summary>
    /// Returns the closest port name to <paramref name="name"/> if a unique near-miss exists, else null.
    /// Three checks in order, each terminating if multiple candidates surface:
    /// 1. Case-folded exact match (different case only).
    /// 2. Same length, exactly one character differs.
    /// 3. Name is a prefix or suffix of a port (slot braces, virtio V0_ prefix forms).
    /// </summary>
    private string FindNearMiss(string name)
    {
        // Case fold
        if (_byFoldedName.TryGetValue(name, out var folded) && !string.Equals(folded, name, StringComparison.Ordinal))
            return folded;

        string oneEdit = null;

        // One-edit Levenshtein scan.
        foreach (var port in TopPorts)
        {
            // This is a cheap filter. A port whose length differs by more than one cannot be a
            // single edit away.
            if (Math.Abs(port.Name.Length - name.Length) > MaxNearMissEdits) continue;
            if (!WithinOneEdit(name, port.Name)) continue;
            // A second one-edit candidate makes the whole search return null. It does not fall
            // through to the prefix/suffix check, because two equally close names give no single
            // suggestion.
            if (oneEdit != null) return null;
            oneEdit = port.Name;
        }
        // The prefix/suffix check runs only when no port is one edit away.
        if (oneEdit != null) return oneEdit;

        // Prefix or suffix.
        string decorated = null;
        foreach (var port in TopPorts)
        {
            if (!IsDecoratedForm(name, port.Name)) continue;
            if (decorated != null) return null;
            decorated = port.Name;
        }
        return decorated;
    }

    /// <summary>
    /// This check is symmetric and ignores which side is the query. Equal lengths, including
    /// identical strings, give false. An empty shorter side gives false, otherwise it would match
    /// every port. For example, "clk" against "clk_in" is true by prefix, and "clk" against
    /// "V0_clk" is true by suffix.
    /// </summary>
    internal static bool IsDecoratedForm(string a, string b)
    {
        if (a.Length == b.Length) return false;
        var shorter = a.Length < b.Length ? a : b;
        var longer = a.Length < b.Length ? b : a;
        if (shorter.Length == 0) return false;
        return longer.StartsWith(shorter, StringComparison.Ordinal)
            || longer.EndsWith(shorter, StringComparison.Ordinal);
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> differ by at most 1 in length and at most 1 edit (substitution / insertion / deletion).</summary>
    internal static bool WithinOneEdit(string a, string b)
    {
        // With equal lengths, exactly one substitution counts, so identical strings return false.
        // For example, "led0" against "led1" is true, and "led0" against itself is false.
        if (a.Length == b.Length)
        {
            int mismatches = 0;
            for (int k = 0; k < a.Length; k++)
            {
                if (a[k] != b[k])
                {
                    if (++mismatches > 1) return false;
                }
            }
            return mismatches == 1;
        }

        var shorter = a.Length < b.Length ? a : b;
        var longer = a.Length < b.Length ? b : a;
        if (longer.Length - shorter.Length != 1) return false;

        // Two-pointer walk. Only the longer string may skip, once. For example, "clk" against
        // "clck" skips the second 'c' at j = 2 and then matches the rest.
        int i = 0, j = 0;
        bool usedSkip = false;
        while (i < shorter.Length && j < longer.Length)
        {
            if (shorter[i] == longer[j]) { i++; j++; continue; }
            if (usedSkip) return false;
            usedSkip = true;
            j++; // skip the extra char in the longer string
        }
        // The lengths differ by exactly one here, so the strings always need at least one edit.
        // Reaching this point means exactly one. If the extra character is last, the loop ends
        // before skipping it.
        return true;
    }

    /// <summary>Top-level ports with no constraint anywhere in the skeleton - the "Dangling Port" signal the Hierarchy section shows when a project with constraint files still leaves a port untreated.</summary>
    public IEnumerable<ConstraintTopPort> PortsWithoutUsage()
    {
        // Only exact-name usages count, so a port mentioned with different case still appears
        // here.
        return TopPorts.Where(p => !_usages.ContainsKey(p.Name));
    }

    /// <summary>An index with nothing in it, for the moment before a project has been built or when the top
    /// module has never been resolved.</summary>
    public static readonly ConstraintDesignIndex Empty = new(
        ConstraintTopModuleState.NotSelected, null,
        Array.Empty<ConstraintTopPort>(), Array.Empty<ConstraintFileEntry>(), Array.Empty<ConstraintPortUsage>());
}

using System;
using System.Collections.Generic;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Projection sort comparers with their tie-break rules. All string comparisons are Ordinal.
/// </summary>
internal static class ProblemsSortComparers
{
    /// <summary>
    /// The default source-position order: project path (ordinal), line, column, severity
    /// rank (error first), rule id, then the intrinsic identity for total determinism.
    /// </summary>
    public static IComparer<ProblemsDiagnosticItem> SourcePosition { get; } = new DelegateComparer(
        (a, b) =>
        {
            // Ordinal path order is case-sensitive: "B.v" sorts before "a.v".
            int c = CompareOrdinal(a.CanonicalPath, b.CanonicalPath);
            if (c != 0) return c;
            c = a.Line.CompareTo(b.Line);
            if (c != 0) return c;
            c = a.Column.CompareTo(b.Column);
            if (c != 0) return c;
            // A lower rank sorts first, so at the same line and column an error precedes a
            // warning.
            c = a.SeverityRank.CompareTo(b.SeverityRank);
            if (c != 0) return c;
            c = CompareRule(a, b);
            if (c != 0) return c;
            // Identity is the final tie-break, giving a total order. The result then never depends
            // on the input order or on an unstable sort.
            return CompareOrdinal(a.Identity, b.Identity);
        });

    /// <summary>Severity-first order, then source position.</summary>
    public static IComparer<ProblemsDiagnosticItem> SeverityFirst { get; } = new DelegateComparer(
        (a, b) =>
        {
            // Severity leads; the remaining keys repeat the source-position chain so ties resolve
            // the same way.
            int c = a.SeverityRank.CompareTo(b.SeverityRank);
            if (c != 0) return c;
            c = CompareOrdinal(a.CanonicalPath, b.CanonicalPath);
            if (c != 0) return c;
            c = a.Line.CompareTo(b.Line);
            if (c != 0) return c;
            c = a.Column.CompareTo(b.Column);
            if (c != 0) return c;
            c = CompareRule(a, b);
            if (c != 0) return c;
            return CompareOrdinal(a.Identity, b.Identity);
        });

    /// <summary>Rule-id order (blank rule ids last), then source position.</summary>
    public static IComparer<ProblemsDiagnosticItem> RuleFirst { get; } = new DelegateComparer(
        (a, b) =>
        {
            // Blank rule ids land after every named rule and then fall back to the position chain.
            int c = CompareRule(a, b);
            if (c != 0) return c;
            c = CompareOrdinal(a.CanonicalPath, b.CanonicalPath);
            if (c != 0) return c;
            c = a.Line.CompareTo(b.Line);
            if (c != 0) return c;
            c = a.Column.CompareTo(b.Column);
            if (c != 0) return c;
            c = a.SeverityRank.CompareTo(b.SeverityRank);
            if (c != 0) return c;
            return CompareOrdinal(a.Identity, b.Identity);
        });

    /// <summary>File order (groups already carry the file; within a file, source position).</summary>
    public static IComparer<ProblemsDiagnosticItem> FileFirst { get; } = SourcePosition;

    /// <summary>
    /// Any mode not listed falls back to source position. File mode is the same comparer instance.
    /// </summary>
    public static IComparer<ProblemsDiagnosticItem> For(ProblemsSortMode mode) => mode switch
    {
        ProblemsSortMode.Severity => SeverityFirst,
        ProblemsSortMode.RuleId => RuleFirst,
        ProblemsSortMode.File => FileFirst,
        _ => SourcePosition,
    };

    // Blank rule ids sort last; compared Ordinal.
    private static int CompareRule(ProblemsDiagnosticItem a, ProblemsDiagnosticItem b)
    {
        bool aEmpty = string.IsNullOrEmpty(a.RuleId);
        bool bEmpty = string.IsNullOrEmpty(b.RuleId);
        // Null and "" both count as blank and tie with each other. Example: "" against "R1"
        // returns 1, so the blank sorts last.
        if (aEmpty != bEmpty) return aEmpty ? 1 : -1;
        if (aEmpty) return 0;
        return CompareOrdinal(a.RuleId!, b.RuleId!);
    }

    private static int CompareOrdinal(string a, string b) => StringComparer.Ordinal.Compare(a, b);

    private sealed class DelegateComparer(Comparison<ProblemsDiagnosticItem> compare) : IComparer<ProblemsDiagnosticItem>
    {
        public int Compare(ProblemsDiagnosticItem? x, ProblemsDiagnosticItem? y)
        {
            // Same reference, including two nulls, compares equal. Nulls sort first, so the
            // delegate never sees null.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            return compare(x, y);
        }
    }
}

using System;

namespace TalnoLor.Refactoring {
  /// <summary>
  /// Scope-tree paths in one encoding: levels joined by <see cref="Separator"/>, compared
  /// ordinally. Two comparisons exist -- equality for the level a declaration is framed at,
  /// <see cref="IsSameOrAncestor"/> for everything beneath it.
  /// </summary>
  internal static class RenameScopePaths {
    public const string Separator = " › ";

    /// <summary>The outermost scope; every path lies beneath it.</summary>
    public const string CompilationUnit = "compilation unit";

    /// <summary>
    /// True iff <paramref name="inner"/> is <paramref name="outer"/> or lies beneath it.
    /// This is the collision test.
    /// </summary>
    public static bool IsSameOrAncestor(string outer, string inner) {
      // The compilation unit contains every path, even though no path is written with it as a
      // prefix.
      if (outer == CompilationUnit) return true;
      if (string.Equals(outer, inner, StringComparison.Ordinal)) return true;
      // The separator is appended so that a name sharing only a prefix does not match: "top" is an
      // ancestor of "top › u1" but not of "topx".
      return inner.StartsWith(outer + Separator, StringComparison.Ordinal);
    }

    /// <summary>True iff either scope lexically contains the other.</summary>
    public static bool AreRelated(string a, string b) =>
      IsSameOrAncestor(a, b) || IsSameOrAncestor(b, a);

    /// <summary>The outermost level of a path -- the design unit a scope belongs to.</summary>
    public static string Root(string scopePath) {
      int sep = scopePath.IndexOf(Separator, StringComparison.Ordinal);
      return sep < 0 ? scopePath : scopePath.Substring(0, sep);
    }
  }
}

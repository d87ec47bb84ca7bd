/*
 * Checks a proposed new name for a rename and returns the first objection it finds as a verdict,
 * or Ok when there is none. Validate trims the input and tests, in order, emptiness, identifier
 * shape, reserved words and an unchanged name. Only after those pass does it call CheckCollisions,
 * which compares the name against design units, other declarations, reference sites and module
 * imports taken from the RenameAnalysis.
 */
using System;
using System.IO;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Refactoring;

namespace TalnoLor.Refactoring {
  /// <summary>
  /// The objections, in priority order: empty, malformed, reserved, unchanged, then collisions.
  /// A rename is a find-and-replace, and a name that collides with a design unit, captures a
  /// reference, or is imported into the module produces an edit that lexes but re-parses to
  /// nonsense.
  /// </summary>
  internal static class RenameNameValidator {
    public static RenameNameVerdict Validate(RenameAnalysis analysis, string proposed) {
      // A null proposal is treated as empty, and trimming means " clk " is judged as "clk".
      string name = (proposed ?? "").Trim();
      if (name.Length == 0) return new RenameNameVerdict(RenameNameProblem.Empty, "Enter a new name.");
      if (!IsSimpleIdentifier(name)) return new RenameNameVerdict(
        RenameNameProblem.NotAnIdentifier,
        "A name starts with a letter or underscore and continues with letters, digits, underscores or $.");
      if (analysis.UsesSystemVerilog && VerilogKeywords.For(true).Contains(name))
        return new RenameNameVerdict(RenameNameProblem.ReservedWord,
                                     RenameText.NameReserved(name, "SystemVerilog"));
      if (analysis.UsesVerilog && VerilogKeywords.For(false).Contains(name))
        return new RenameNameVerdict(RenameNameProblem.ReservedWord,
                                     RenameText.NameReserved(name, "Verilog"));
      // When the analysis reports neither language, the name is checked against
      // VerilogKeywords.All.
      if (!analysis.UsesSystemVerilog && !analysis.UsesVerilog && VerilogKeywords.All.Contains(name))
        return new RenameNameVerdict(RenameNameProblem.ReservedWord,
                                     RenameText.NameReserved(name, "Verilog"));
      // The second comparison also treats an escaped target such as "\foo" as unchanged when the
      // proposal is "foo".
      if (string.Equals(name, analysis.Target.Name, StringComparison.Ordinal)
          || string.Equals(name, analysis.Target.Name.TrimStart('\\'), StringComparison.Ordinal))
        return new RenameNameVerdict(RenameNameProblem.Unchanged, RenameText.NameUnchanged(analysis.Target.Name));
      return CheckCollisions(analysis, name);
    }

    /// <summary>
    /// One token, identifier rules. <c>$</c> is allowed past the first character only -- never the
    /// first, which would make the name a system function and change what the file means.
    /// </summary>
    public static bool IsSimpleIdentifier(string name) {
      if (name.Length == 0) return false;
      char first = name[0];
      // Only ASCII letters are accepted, so "_a$1" passes while "$a", "1a" and names with accented
      // letters fail.
      if (!(char.IsAsciiLetter(first) || first == '_')) return false;
      for (int i = 1; i < name.Length; i++) {
        char c = name[i];
        if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '$')) return false;
      }
      return true;
    }

    static RenameNameVerdict CheckCollisions(RenameAnalysis analysis, string name) {
      RenameTarget target = analysis.Target;

      // A module is checked against every design unit name; any other kind is checked only against
      // the types instantiated inside its module.
      if (target.Kind == HdlSymbolKind.Module && analysis.DesignUnitNames.Contains(name))
        return new RenameNameVerdict(RenameNameProblem.Collision, RenameText.NameIsDesignUnit(name));
      if (target.Kind != HdlSymbolKind.Module && analysis.InstantiatedTypesInModule.Contains(name))
        return new RenameNameVerdict(RenameNameProblem.Collision, RenameText.NameIsDesignUnit(name));

      foreach (RenameDeclaration other in analysis.Declarations) {
        if (!string.Equals(other.Name, name, StringComparison.Ordinal)) continue;
        // A same-named declaration in the target's file whose scope contains, or is contained by,
        // the target's scope is a direct collision.
        if (RtlProjectFilePolicy.AreSameFile(other.FilePath, target.DeclaringFile)
            && RenameScopePaths.AreRelated(other.ScopePath, target.ScopePath))
          return new RenameNameVerdict(RenameNameProblem.Collision,
            RenameText.NameCollides(name, other.KindLabel, other.ScopePath, FileName(other.FilePath), other.Line));
        // A more distant declaration still collides if any site in its own file lies at or beneath
        // its scope. That reference would then resolve to it.
        foreach (RenameFileSites file in analysis.Files) {
          if (!RtlProjectFilePolicy.AreSameFile(file.FilePath, other.FilePath)) continue;
          foreach (RenameSite site in file.Sites) {
            // Port connections and parameter overrides are skipped in this capture check.
            if (IsFormal(site)) continue;
            if (RenameScopePaths.IsSameOrAncestor(other.ScopePath, site.ScopePath))
              return new RenameNameVerdict(RenameNameProblem.Collision,
                RenameText.NameCapturesReference(name, FileName(other.FilePath), other.Line, other.ScopePath));
          }
        }
      }

      // This check runs only for non-module targets whose module name is known.
      if (target.Kind != HdlSymbolKind.Module && target.ModuleName is { } module
          && analysis.IsImportedIntoModule(name))
        return new RenameNameVerdict(RenameNameProblem.Collision, RenameText.NameIsImported(name, module));

      return RenameNameVerdict.Ok;
    }

    internal static bool IsFormal(RenameSite site) =>
      site.KindLabel is "Port connection" or "Parameter override";

    private static string FileName(string path) {
      // An empty file name, such as a path ending in a separator, or an ArgumentException falls
      // back to the full path.
      try { return Path.GetFileName(path) is { Length: > 0 } n ? n : path; }
      catch (ArgumentException) { return path; }
    }
  }
}

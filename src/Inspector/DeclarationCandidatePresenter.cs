/*
 * Orders and labels a set of symbol candidates so one can be picked, likely in a menu given the
 * access-key escaping. Order puts candidates declared in the current file first and then sorts by
 * declaration path, line and name. Label, MenuHeader, LocationText and AccessibleName build
 * display strings from one candidate. LocationText and AccessibleName share the current-file test
 * used for sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Inspector;

internal static class DeclarationCandidatePresenter
{
    public const string NoDeclarationText = "declaration not recorded";

    /// <summary>
    /// Sort keys in order: current-file group (0 before 1), path ignoring case (the declaration's
    /// path, else the candidate's own), declaration line with a missing declaration last
    /// (int.MaxValue), then name by ordinal.
    /// </summary>
    public static IReadOnlyList<HdlSymbolInfo> Order(IEnumerable<HdlSymbolInfo> candidates, string currentFilePath)
    {
        return candidates
            .OrderBy(c => InCurrentFile(c, currentFilePath) ? 0 : 1)
            .ThenBy(c => c.Declaration is { FilePath.Length: > 0 } ? c.Declaration.Value.FilePath : c.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Declaration?.Line ?? int.MaxValue)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
    }

    public static string Label(HdlSymbolInfo candidate)
    {
        // An empty KindLabel falls back to the lowercased enum name, so a kind of Port would read
        // "port".
        var heading = (candidate.KindLabel.Length > 0 ? candidate.KindLabel : candidate.Kind.ToString().ToLowerInvariant()) + " " + candidate.Name;
        return candidate.ScopePath.Length > 0 ? heading + "  -  " + candidate.ScopePath : heading;
    }

    public static string MenuHeader(HdlSymbolInfo candidate)
    {
        // A heading is text, not an access-key label: escape rather than underline text as written.
        return Label(candidate).Replace("_", "__", StringComparison.Ordinal);
    }

    public static string LocationText(HdlSymbolInfo candidate, string currentFilePath)
    {
        // Both the availability flag and a non-null declaration are required; otherwise the fixed
        // "declaration not recorded" text is shown.
        return candidate.DeclarationAvailable && candidate.Declaration is { } declaration
            ? declaration.ToDisplayText(InCurrentFile(candidate, currentFilePath))
            : NoDeclarationText;
    }

    public static string AccessibleName(HdlSymbolInfo candidate, string currentFilePath)
    {
        return Label(candidate) + ", " + LocationText(candidate, currentFilePath);
    }

    private static bool InCurrentFile(HdlSymbolInfo candidate, string currentFilePath)
    {
        if (candidate.Declaration is { FilePath.Length: > 0 } declaration && currentFilePath.Length > 0)
            return string.Equals(declaration.FilePath, currentFilePath, StringComparison.OrdinalIgnoreCase);
        // An unknown declaration path or current path counts as the current file, so such
        // candidates sort into the first group.
        return true;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>
/// Canonical, deterministic diagnostic identity used for both de-duplication and signature
/// stability, so the same logical finding always produces the same key and pure display
/// changes (Severity, Title, Message, Suggestion) do NOT change the key.
///
/// The key is built from the canonical path, the rule id, the location, the ordered stable
/// arguments and the declaration-side related locations.
/// </summary>
internal static class RtlDiagnosticIdentity
{
    /// <summary>
    /// Canonicalize a path for identity comparison: normalized full path, lower-cased
    /// invariantly so paths differing only in casing collapse to one artifact.
    /// </summary>
    public static string CanonicalPath(string path)
    {
        // A null path is treated as the empty string rather than throwing.
        return RtlProjectFilePolicy.NormalizePath(path ?? "").ToLowerInvariant();
    }

    /// <summary>
    /// Deterministic de-dup/signature key for a single diagnostic.
    ///
    /// Format: normalized path + rule id + (Line, Column, Length) + (ordered StableArguments)
    ///         + (ordinally sorted declaration-side related locations)
    /// </summary>
    public static string BuildKey(HdlSyntaxError err)
    {
        var b = new System.Text.StringBuilder(96);
        b.Append(CanonicalPath(err.FilePath));
        b.Append('|').Append(err.RuleId ?? "");
        b.Append('|').Append(err.Line.ToString(CultureInfo.InvariantCulture));
        b.Append('|').Append(err.Column.ToString(CultureInfo.InvariantCulture));
        b.Append('|').Append(err.Length.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
        // Ordered caller-supplied stable discriminating arguments, kept in sequence, not sorted.
        if (err.StableArguments.Count > 0)
        {
            b.Append("|args:");
            // Null arguments become empty and surrounding whitespace is trimmed, so " a" and "a"
            // key alike. Because order is kept, (a,b) and (b,a) give different keys.
            b.Append(string.Join(",", err.StableArguments.Select(a => (a ?? "").Trim())));
        }
        // Only declaration/moduleDefinition/portDefinition/overrideSource related locations
        // take part in the key, ordinally sorted so enumeration order does not matter.
        List<string> declarationContextKeys = err.RelatedLocations
            .Where(r => r.Role is "declaration" or "moduleDefinition" or "portDefinition" or "overrideSource")
            .Select(r => string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}",
                CanonicalPath(r.FilePath), r.Line, r.Column))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();
        // The section is left out entirely when there are no declaration-side locations, so such
        // keys carry no trailing "|decl:".
        if (declarationContextKeys.Count > 0)
        {
            b.Append("|decl:");
            b.Append(string.Join(";", declarationContextKeys));
        }
        return b.ToString();
    }
}

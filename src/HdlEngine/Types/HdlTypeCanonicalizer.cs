using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// Builds a <see cref="HdlCanonicalType"/> from a declared type's NODES and source text.
///
/// <para>A string / real / chandle / event / void builtin maps straight to its category;
/// integral builtins get their state behavior from <see cref="HdlFourStateInfo"/> and
/// their width and default signedness from local tables. The canonicalizer adds the
/// packed dimension handling on top and resolves user type references against a supplied
/// type lookup.</para>
///
/// <para>Whitespace between the builtin word and the dimensions is tolerated
/// (<c>logic   [7:0]</c>).</para>
///
/// <para>A type reference that cannot be resolved produces an error-typed
/// <see cref="HdlCanonicalType"/> rather than throwing or leaking an
/// unrelated category.</para>
/// </summary>
internal sealed class HdlTypeCanonicalizer
{
    /// <summary>
    /// Brackets do not nest. [N-1:0] is one dimension, but RangePattern will not fold it, so the
    /// width becomes symbolic "[N-1:0]".
    /// </summary>
    private static readonly Regex DimPattern = new("\\[[^\\]]*\\]", RegexOptions.Compiled);

    /// <summary>
    /// Only plain decimal integers with an optional minus are folded. Parameters, expressions and
    /// based literals are left symbolic.
    /// </summary>
    private static readonly Regex RangePattern = new("\\[\\s*(-?\\d+)\\s*:\\s*(-?\\d+)\\s*\\]", RegexOptions.Compiled);

    private static readonly HashSet<string> BuiltInIntegral = new(StringComparer.Ordinal)
    {
        "bit", "logic", "reg", "byte", "shortint", "int", "integer", "longint", "time",
    };

    private static readonly Dictionary<string, int> BuiltInScalarWidth = new(StringComparer.Ordinal)
    {
        ["bit"] = 1,
        ["logic"] = 1,
        ["reg"] = 1,
        ["byte"] = 8,
        ["shortint"] = 16,
        ["int"] = 32,
        ["integer"] = 32,
        ["longint"] = 64,
        ["time"] = 64,
    };

    private static readonly HashSet<string> SignedByDefault = new(StringComparer.Ordinal)
    {
        "byte", "shortint", "int", "integer", "longint",
    };

    /// <summary>
    /// Name → resolved declaration lookup for user types. Production wires this to the
    /// semantic context; without one, every user type reference is unresolved.
    /// </summary>
    private readonly Func<string, object?> _lookup;

    /// <summary>
    /// Without a lookup, every user type reference resolves to Unresolved.
    /// </summary>
    public HdlTypeCanonicalizer(Func<string, object?>? lookup = null)
        => _lookup = lookup ?? (_ => null);

    /// <summary>
    /// Canonicalize a packed/base type spelled as text, e.g. <c>"logic [7:0]"</c> or
    /// <c>"byte"</c> or <c>"enum myset"</c>.
    /// </summary>
    public HdlCanonicalType Canonicalize(string typeText)
        => Canonicalize(typeText, new HashSet<string>(StringComparer.Ordinal));

    private HdlCanonicalType Canonicalize(string typeText, HashSet<string> visiting)
    {
        string text = (typeText ?? "").Trim();
        // Null and whitespace-only text are both treated as empty and give Unresolved.
        if (text.Length == 0) return HdlErrorType.Unresolved;

        // Strip package qualification (`::pkg::name`); the builtin checks and the
        // lookup below use the BARE name.
        string afterScope = text.Contains("::")
            ? text[(text.LastIndexOf("::", StringComparison.Ordinal) + 2)..].Trim()
            : text;
        // FirstWord stops at the first non-word character, so "logic   [7:0]" and "logic[7:0]"
        // both give "logic". Text that does not start with a word character is returned whole.
        string head = FirstWord(afterScope);

        // Keyword matching is ordinal and case-sensitive, so "Logic" is looked up as a user type.
        switch (head)
        {
            // Non-packed scalars and the null/empty type.
            case "string": return new HdlCanonicalType { Category = HdlTypeCategory.String, Width = HdlTypeWidth.NotApplicable, SourceDeclarationName = "string" };
            case "chandle": return new HdlCanonicalType { Category = HdlTypeCategory.Chandle, Width = HdlTypeWidth.NotApplicable, SourceDeclarationName = "chandle" };
            case "event": return new HdlCanonicalType { Category = HdlTypeCategory.Event, Width = HdlTypeWidth.NotApplicable, SourceDeclarationName = "event" };
            case "void": return new HdlCanonicalType { Category = HdlTypeCategory.Void, Width = HdlTypeWidth.NotApplicable };

            case "real":
            case "shortreal":
            // All three spellings share the Real category. The spelling survives only in
            // SourceDeclarationName and Notes.
            case "realtime":
                return new HdlCanonicalType
                {
                    Category = HdlTypeCategory.Real,
                    Width = HdlTypeWidth.NotApplicable,
                    StateBehavior = HdlFourState.NotApplicable,
                    SourceDeclarationName = head,
                    // All three share the Real category; the spelling is kept here.
                    Notes = head,
                };

            default:
                if (BuiltInIntegral.Contains(head))
                    return CanonicalizeBuiltIn(head, afterScope);

                // typedef / enum / struct reference — resolved via the context lookup.
                // Anything else the lookup returns is unresolved.
                var resolved = _lookup(head);
                // With the default lookup, which always returns null, every user type falls
                // through to Unresolved.
                return resolved switch
                {
                    TypedefDeclarationSyntax td => CanonicalizeTypedef(td, visiting),
                    EnumDeclarationSyntax e     => CanonicalizeEnum(e, visiting),
                    StructDeclarationSyntax s   => CanonicalizeStruct(s, visiting),
                    _ => HdlErrorType.Unresolved,
                };
        }
    }

    /// <summary>
    /// Canonicalize a builtin integral keyword + trailing packed dimensions.
    /// The keyword itself ⇒ base type (bit/logic/byte/int/…); each <c>[M:L]</c> ⇒ one
    /// packed dimension, multiplied into a total known or symbolic width.
    /// </summary>
    public HdlCanonicalType CanonicalizeBuiltIn(string keyword, string fullText)
    {
        // State behavior comes from HdlFourStateInfo; an explicit signed/unsigned
        // qualifier overrides the keyword's default signedness.
        var state = HdlFourStateInfo.ForBuiltIn(keyword);
        // The word boundaries keep "unsigned" from matching "signed", since the preceding 'n' is a
        // word character. If both words appear, signed wins.
        bool hasSigned = Regex.IsMatch(fullText, "\\bsigned\\b");
        bool hasUnsigned = Regex.IsMatch(fullText, "\\bunsigned\\b");
        var sign = hasSigned ? HdlSignedness.Signed : hasUnsigned ? HdlSignedness.Unsigned
                 : SignedByDefault.Contains(keyword) ? HdlSignedness.Signed : HdlSignedness.Unsigned;

        // Ordered list of packed ranges, each bracketed.
        var dims = DimPattern.Matches(fullText).Select(m => m.Value).ToList();

        // Every keyword in BuiltInIntegral has an entry here. The fallback of 1 only applies to
        // keywords outside that set.
        int scalarBits = BuiltInScalarWidth.TryGetValue(keyword, out int sw) ? sw : 1;
        if (dims.Count == 0)
        {
            return new HdlCanonicalType
            {
                Category = HdlTypeCategory.Scalar,
                StateBehavior = state,
                Signedness = sign,
                IsPacked = false,
                Width = HdlTypeWidth.Known(scalarBits),
                SourceDeclarationName = keyword,
            };
        }

        // Multiply every constant dimension into the total width.
        // Symbolic dims keep the width symbolic rather than guessing a number.
        long total = 1;
        bool allConst = true;
        // Each constant range contributes |msb-lsb|+1 whichever way it is written, so [7:0] and
        // [0:7] both count 8. The total is then scaled by the keyword's scalar width: logic
        // [7:0][3:0] gives 8*4*1 = 32, and int [1:0] gives 2*32 = 64. The first non-constant
        // range, or a bound too large for int, stops the loop and makes the whole width symbolic.
        foreach (var d in dims)
        {
            var m = RangePattern.Match(d);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int msb) && int.TryParse(m.Groups[2].Value, out int lsb))
                total *= Math.Abs(msb - lsb) + 1;
            else { allConst = false; break; }
        }
        // Width = product of dims × element width.
        var width = allConst
            ? HdlTypeWidth.Known((int)(total * (scalarBits == 1 ? 1 : scalarBits)))
            : HdlTypeWidth.Symbolic(string.Concat(dims));

        return new HdlCanonicalType
        {
            Category = dims.Count > 1 ? HdlTypeCategory.MultiDimPacked : HdlTypeCategory.Scalar,
            StateBehavior = state,
            Signedness = sign,
            IsPacked = true,
            PackedDimensions = dims,
            Width = width,
            SourceDeclarationName = keyword,
        };
    }

    /// <summary>Canonicalize an enum declaration. The enum's base type is packed; the
    /// literal list becomes the enum's discriminant domain.</summary>
    public HdlCanonicalType CanonicalizeEnum(EnumDeclarationSyntax e)
        => CanonicalizeEnum(e, new HashSet<string>(StringComparer.Ordinal));

    private HdlCanonicalType CanonicalizeEnum(EnumDeclarationSyntax e, HashSet<string> visiting)
    {
        if (!visiting.Add(e.DeclaredName)) return CyclicType(e.DeclaredName, e.Line, e.Column);
        // With no written base type, the enum takes int: 32 bits, signed by default.
        var baseType = string.IsNullOrWhiteSpace(e.BaseTypeText) ? CanonicalizeBuiltIn("int", "int") : Canonicalize(e.BaseTypeText, visiting);
        // Removing the name after recursion limits cycle detection to the current path. Two
        // sibling fields of the same type are therefore not reported as cyclic.
        visiting.Remove(e.DeclaredName);
        return new HdlCanonicalType
        {
            Category = HdlTypeCategory.Enum,
            StateBehavior = baseType.StateBehavior,
            Signedness = baseType.Signedness,
            IsPacked = true,
            Width = baseType.Width,
            EnumBaseType = baseType,
            EnumMembers = e.Literals.Select(l => new HdlEnumMember(l.Name, string.IsNullOrEmpty(l.ValueText) ? null : l.ValueText, l.Line, l.Column)).ToList(),
            SourceDeclarationName = e.DeclaredName,
            SourceLine = e.Line,
            SourceColumn = e.Column,
        };
    }

    /// <summary>Canonicalize a struct / union. For a packed one, width = sum of field
    /// widths for a struct, max for a union (unresolved if any field width is not known).</summary>
    public HdlCanonicalType CanonicalizeStruct(StructDeclarationSyntax s)
        => CanonicalizeStruct(s, new HashSet<string>(StringComparer.Ordinal));

    private HdlCanonicalType CanonicalizeStruct(StructDeclarationSyntax s, HashSet<string> visiting)
    {
        if (!visiting.Add(s.DeclaredName)) return CyclicType(s.DeclaredName, s.Line, s.Column);
        // The field's range is appended after a space so CanonicalizeBuiltIn finds it as packed
        // dimensions of the field's type.
        var fields = s.Fields.Select(f => new HdlTypeField(
            f.Name,
            Canonicalize(string.IsNullOrEmpty(f.RangeText) ? f.TypeText : f.TypeText + " " + f.RangeText, visiting),
            f.Line, f.Column)).ToList();
        visiting.Remove(s.DeclaredName);

        bool isUnion = s.IsUnion;
        var width = HdlTypeWidth.NotApplicable;
        var widths = fields.Select(f => f.Type.Width).ToList();
        // Packed width is the sum of field widths for a struct and the maximum for a union. For
        // fields logic [7:0] and bit, that gives 9 for a struct and 8 for a union. An unpacked
        // struct keeps NotApplicable.
        if (s.IsPacked && fields.Count > 0 && widths.All(w => w.IsKnown))
        {
            width = HdlTypeWidth.Known(isUnion
                ? widths.Max(w => w.BitWidth)
                : widths.Sum(w => w.BitWidth));
        }
        else if (s.IsPacked)
        {
            // No fields, or a field width that couldn't be folded statically: the
            // type does not pretend to a width it doesn't have.
            width = HdlTypeWidth.Unresolved;
        }

        return new HdlCanonicalType
        {
            Category = isUnion ? HdlTypeCategory.PackedUnion : HdlTypeCategory.Struct,
            IsPacked = s.IsPacked,
            IsTaggedUnion = s.IsTagged,
            Fields = fields,
            Width = width,
            SourceDeclarationName = s.DeclaredName,
            SourceLine = s.Line,
            SourceColumn = s.Column,
        };
    }

    /// <summary>
    /// Canonicalize a <c>typedef</c>, preserving alias identity. Self/mutually recursive
    /// typedefs are detected via <paramref name="visiting"/> and produce an error type
    /// rather than crashing or looping (SV 6.18).
    /// </summary>
    public HdlCanonicalType CanonicalizeTypedef(TypedefDeclarationSyntax td, HashSet<string> visiting)
    {
        // Meeting the name again means the typedef chain has come back to itself. visiting here
        // holds the names on the current path, td.Name included, and both Chain and CycleMembers
        // are snapshots of it.
        if (!visiting.Add(td.Name))
        {
            // Cyclic typedef: `typedef u t; typedef t u;` chains. Don't recurse, and don't
            // claim a resolution — record it on the alias object so downstream
            // canonicalization sees IsCyclic.
            var cyclic = new HdlTypeAlias
            {
                Name = td.Name,
                Line = td.Line,
                Column = td.Column,
                ReferencedTypeText = ComposeTypedefText(td),
                Resolution = HdlAliasResolution.Cyclic,
                Chain = visiting.ToList(),
                CycleMembers = visiting.ToList(),
            };
            return new HdlCanonicalType
            {
                Category = HdlTypeCategory.Error,
                Width = HdlTypeWidth.Invalid,
                Alias = cyclic,
                SourceDeclarationName = td.Name,
                SourceLine = td.Line,
                SourceColumn = td.Column,
                Notes = $"cyclic typedef alias '{td.Name}'",
            };
        }
        var text = ComposeTypedefText(td);
        var resolvedUnderlying = Canonicalize(text, visiting);
        visiting.Remove(td.Name);

        // If the recursive Canonicalize hit a cycle, keep that cyclic alias so the
        // caller can distinguish "alias of unknown" from "alias of an error".
        if (resolvedUnderlying.Alias is { IsCyclic: true })
        {
            // Reuse the already-built error type, pointed at this typedef.
            return resolvedUnderlying with
            {
                SourceDeclarationName = td.Name,
                SourceLine = td.Line,
                SourceColumn = td.Column,
            };
        }

        var alias = new HdlTypeAlias
        {
            Name = td.Name,
            Line = td.Line,
            Column = td.Column,
            ReferencedTypeText = text,
            Resolved = HdlErrorType.IsError(resolvedUnderlying) ? null : resolvedUnderlying,
            Chain = new[] { td.Name },
            Resolution = HdlErrorType.IsError(resolvedUnderlying) ? HdlAliasResolution.Unresolved : HdlAliasResolution.Resolved,
        };
        // The underlying type's fields, SourceDeclarationName included, are kept. Only Alias is
        // replaced with this typedef's record.
        return resolvedUnderlying with { Alias = alias };
    }

    /// <summary>The error type of an enum or struct whose own declaration is met again while it is canonicalized.</summary>
    private static HdlCanonicalType CyclicType(string name, int line, int column) => new()
    {
        Category = HdlTypeCategory.Error,
        Width = HdlTypeWidth.Invalid,
        SourceDeclarationName = name,
        SourceLine = line,
        SourceColumn = column,
        Notes = $"cyclic type '{name}'",
    };

    private static string ComposeTypedefText(TypedefDeclarationSyntax td)
        => string.IsNullOrEmpty(td.RangeText)
            ? td.UnderlyingTypeText
            : td.UnderlyingTypeText + " " + td.RangeText;

    /// <summary>Canonicalize an unpacked array dimension applied to an already-known
    /// <see cref="HdlCanonicalType"/> element, forming one array layer.</summary>
    public HdlCanonicalType CanonicalizeUnpackedArray(HdlCanonicalType element, string dimText)
    {
        string text = (dimText ?? "").Trim();
        // Surrounding brackets are optional. "[$]" and "$" classify the same way.
        string inner = text.StartsWith("[") && text.EndsWith("]")
            ? text[1..^1].Trim()
            : text;

        HdlTypeCategory cat;
        string? indexOrBound = null;
        // Order matters here. An empty inner makes a dynamic array, a leading $ makes a queue, and
        // * or any text that canonicalizes to a real type makes an associative array. Everything
        // else, such as 8 or 0:7, is a fixed bound, because a leading number is looked up as a
        // name and comes back unresolved.
        if (inner.Length == 0) cat = HdlTypeCategory.DynamicArray;
        else if (inner.StartsWith("$")) { cat = HdlTypeCategory.Queue; indexOrBound = inner; }
        else if (inner == "*" || !HdlErrorType.IsError(Canonicalize(inner))) { cat = HdlTypeCategory.AssociativeArray; indexOrBound = inner; }
        else { cat = HdlTypeCategory.FixedUnpackedArray; indexOrBound = inner; }

        return new HdlCanonicalType
        {
            Category = cat,
            ElementType = element,
            IndexOrBoundText = indexOrBound,
            UnpackedDimensions = new[] { text },
            Width = HdlTypeWidth.NotApplicable,
            SourceDeclarationName = element.SourceDeclarationName,
        };
    }

    private static string FirstWord(string s)
    {
        int i = 0;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
        return i > 0 ? s[..i] : s;
    }
}

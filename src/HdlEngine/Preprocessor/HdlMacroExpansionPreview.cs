/*
 * Expands a macro body for display by scanning it character by character. String literals are
 * copied untouched, and each backtick reference that the caller allows and the lookup resolves is
 * replaced by that macro's body, itself expanded recursively. A shared set of the names being
 * expanded catches cycles, while the depth and length caps stop runaway growth; any of these makes
 * the whole preview null rather than partial. Function-like calls have their arguments split by
 * TryReadArguments and bound to parameters before HdlPreprocessor.SubstituteParameters fills the
 * body.
 */
using System.Text;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Renders what a macro's body expands to, for display: nested macro references are expanded as the preprocessor would.</summary>
internal static class HdlMacroExpansionPreview
{
    private const int MaxDepth = 32;
    private const int MaxLength = 64 * 1024;

    /// <summary>
    /// The body of <paramref name="definition"/> with every `NAME and `NAME(args) it uses replaced by that macro's
    /// expansion. <paramref name="lookup"/> gives the macros in force; a name <paramref name="mayExpand"/> refuses is
    /// left as written. Null when the expansion recurses, nests too deep or grows too long.
    /// </summary>
    public static string? TryExpand(HdlMacroDefinition definition, Func<string, HdlMacroDefinition?> lookup,
        Func<string, bool> mayExpand)
    {
        // Seeding the set with the previewed macro's own name makes a body that refers to itself
        // fail as a cycle instead of expanding once.
        var active = new HashSet<string>(StringComparer.Ordinal) { definition.Name };
        return Expand(definition.Body, lookup, mayExpand, active, 0);
    }

    private static string? Expand(string text, Func<string, HdlMacroDefinition?> lookup, Func<string, bool> mayExpand,
        HashSet<string> active, int depth)
    {
        if (depth > MaxDepth) return null;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            if (ch == '"')
            {
                int start = i++;
                while (i < text.Length && text[i] != '"') i += text[i] == '\\' ? 2 : 1;
                i = Math.Min(i + 1, text.Length);
                sb.Append(text, start, i - start);
                continue;
            }
            // Only a backtick followed by a letter or underscore starts a reference; any other
            // backtick is copied as a plain character.
            if (ch != '`' || i + 1 >= text.Length || !(char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
            {
                sb.Append(ch);
                i++;
                continue;
            }

            int nameStart = i + 1, nameEnd = nameStart;
            while (nameEnd < text.Length && (char.IsLetterOrDigit(text[nameEnd]) || text[nameEnd] == '_')) nameEnd++;
            string name = text[nameStart..nameEnd];
            HdlMacroDefinition? macro = mayExpand(name) ? lookup(name) : null;
            if (macro == null)
            {
                // A name that is refused or unknown is kept as written, backtick included.
                sb.Append(text, i, nameEnd - i);
                i = nameEnd;
                continue;
            }
            // A name that is already being expanded means a cycle, such as A using B and B using
            // A.
            if (active.Contains(name)) return null;

            string body = macro.Body;
            int next = nameEnd;
            if (macro.IsFunctionLike)
            {
                // A function-like macro must have '(' right after its name, and the parentheses
                // must close; otherwise the reference is kept as written.
                if (nameEnd >= text.Length || text[nameEnd] != '(' || !TryReadArguments(text, nameEnd, out var args, out next))
                {
                    sb.Append(text, i, nameEnd - i);
                    i = nameEnd;
                    continue;
                }
                var values = new List<string>(macro.Parameters.Count);
                for (int p = 0; p < macro.Parameters.Count; p++)
                {
                    // Arguments are not trimmed before joining, so for (x, rest...) called with
                    // (1, 2, 3) the variadic value is " 2, 3".
                    if (macro.Parameters[p].IsVariadic) { values.Add(string.Join(",", args.Skip(p))); break; }
                    string supplied = p < args.Count ? args[p].Trim() : "";
                    values.Add(supplied.Length > 0 ? supplied : macro.Parameters[p].DefaultValue ?? "");
                }
                body = HdlPreprocessor.SubstituteParameters(body, macro.Parameters, values);
            }

            // The name stays active only during its own expansion, so the same macro used twice
            // side by side expands both times.
            active.Add(name);
            string? expanded = Expand(body, lookup, mayExpand, active, depth + 1);
            active.Remove(name);
            if (expanded == null) return null;
            sb.Append(expanded);
            if (sb.Length > MaxLength) return null;
            i = next;
        }
        return sb.ToString();
    }

    /// <summary>Reads the comma-separated arguments of a call whose '(' is at <paramref name="open"/>, nested parentheses and braces kept whole.</summary>
    private static bool TryReadArguments(string text, int open, out List<string> args, out int afterClose)
    {
        args = [];
        afterClose = open;
        int depth = 0, start = open + 1;
        // The loop starts at the '(' itself, so depth is 1 inside the call, and commas split only
        // there: "(a,(b,c))" gives "a" and "(b,c)".
        for (int i = open; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch is '(' or '{' or '[') depth++;
            else if (ch is ')' or '}' or ']')
            {
                depth--;
                if (depth == 0)
                {
                    args.Add(text[start..i]);
                    afterClose = i + 1;
                    return true;
                }
            }
            else if (ch == ',' && depth == 1)
            {
                args.Add(text[start..i]);
                start = i + 1;
            }
        }
        return false;
    }
}
